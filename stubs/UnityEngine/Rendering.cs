// Часть заглушки движка Unity (stand-in for the Unity engine): меши, материалы, шейдеры, рендереры,
// камера и свет. Ничего не рисуется: то, что получил бы рендерер, хранится как данные.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Texture : Object
    {
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set
            {
                vertexArray = (Vector3[])value.Clone();
                var b = new Bounds(vertexArray.Length > 0 ? vertexArray[0] : Vector3.zero, Vector3.zero);
                foreach (var v in vertexArray)
                    b.Encapsulate(v);
                bounds = b;
            }
        }

        // Нормали, цвета вершин и формат индексов нужны только отрисовке: заглушка их не хранит.
        public Vector3[] normals { set { } }
        public Color[] colors { set { } }
        /// <summary>
        /// Triangle indices are stored without any check against the vertex count, unlike Unity,
        /// which rejects indices that point past the vertex array.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { set { } }

        public void Clear()
        {
            vertices = new Vector3[0];
            triangles = new int[0];
        }

        public void MarkDynamic()
        {
        }

        public void RecalculateNormals()
        {
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly List<string> names = new List<string>();
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        // Файлы шейдеров проекта — недостающая графика: на любое имя отвечает заглушка с этим именем.
        public static Shader Find(string name)
        {
            // A shader is made and cached under any name, so this never returns null, whereas
            // Unity returns null for a shader it cannot find.
            if (!shaders.TryGetValue(name, out var shader))
                shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        /// <summary>
        /// IDs here are consecutive numbers from zero in order of first request, and the int
        /// overloads look the name up by that index, so an int not handed out here fails; Unity's
        /// IDs are opaque numbers.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id))
            {
                ids[name] = id = names.Count;
                names.Add(name);
            }
            return id;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => globals[names[nameID]] = value;

        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;

        public static void SetGlobalFloat(string name, float value) => globals[name] = value;

        public static Vector4 GetGlobalVector(string name) => globals.TryGetValue(name, out var v) ? (Vector4)v : Vector4.zero;
    }

    // Таблица свойств: общая основа материала и блока свойств.
    class PropertyTable
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default;

        internal static string Name(int id) => Shader.names[id];
    }

    public class Material : Object
    {
        readonly PropertyTable table = new PropertyTable();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source.table.values)
                table.values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Only properties already set on this material count here, whereas Unity answers from the
        /// properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => table.values.ContainsKey(name);

        public void SetColor(string name, Color value) => table.values[name] = value;

        public void SetColor(int nameID, Color value) => SetColor(PropertyTable.Name(nameID), value);

        public Color GetColor(string name) => table.Get<Color>(name);

        public void SetFloat(string name, float value) => table.values[name] = value;

        public float GetFloat(string name) => table.Get<float>(name);

        public void SetVector(string name, Vector4 value) => table.values[name] = value;

        public Vector4 GetVector(string name) => table.Get<Vector4>(name);

        public void SetTexture(string name, Texture value) => table.values[name] = value;

        public Texture GetTexture(string name) => table.Get<Texture>(name);

        // Масштаб и сдвиг текстуры хранятся, как в Unity, в векторе name_ST (xy — масштаб, zw — сдвиг).
        public void SetTextureScale(string name, Vector2 value)
        {
            var st = GetST(name);
            SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = GetST(name);
            SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
        }

        public Vector2 GetTextureScale(string name)
        {
            var st = GetST(name);
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            var st = GetST(name);
            return new Vector2(st.z, st.w);
        }

        Vector4 GetST(string name) => table.values.TryGetValue(name + "_ST", out var v) ? (Vector4)v : new Vector4(1f, 1f, 0f, 0f);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyTable table = new PropertyTable();

        public void SetFloat(int nameID, float value) => table.values[PropertyTable.Name(nameID)] = value;

        public void SetVector(int nameID, Vector4 value) => table.values[PropertyTable.Name(nameID)] = value;

        public void SetColor(int nameID, Color value) => table.values[PropertyTable.Name(nameID)] = value;

        public void SetVectorArray(int nameID, Vector4[] values) => table.values[PropertyTable.Name(nameID)] = (Vector4[])values.Clone();

        public Vector4 GetVector(int nameID) => table.Get<Vector4>(PropertyTable.Name(nameID));

        public Color GetColor(int nameID) => table.Get<Color>(PropertyTable.Name(nameID));

        public Vector4[] GetVectorArray(int nameID) => table.Get<Vector4[]>(PropertyTable.Name(nameID));
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        Material[] materials = new Material[0];
        Dictionary<string, object> block = new Dictionary<string, object>();

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }

        public Bounds localBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        // Мировой габарит собственного габарита меша.
        public Bounds bounds => transform.WorldBounds(localBounds.center, localBounds.extents);

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.table.values.Clear();
            foreach (var pair in block)
                properties.table.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new Dictionary<string, object>(properties.table.values);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
    }

    public enum ParticleSystemRenderMode { Stretch }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale;
        public float lengthScale = 2f;
    }

    public sealed class Camera : Behaviour
    {
        public float farClipPlane = 1000f;
        public int cullingMask = -1;

        // Включённая камера с тегом MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var go in Host.Scene())
                {
                    var cam = go.GetComponent<Camera>();
                    if (cam != null && cam.isActiveAndEnabled && go.CompareTag("MainCamera"))
                        return cam;
                }
                return null;
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public struct LayerMask
    {
        public static int NameToLayer(string layerName) => Array.IndexOf(Host.layers, layerName);

        public static string LayerToName(int layer) => Host.layers[layer] ?? "";
    }

    public static class Gizmos
    {
        public static Color color { set { } }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }
}
