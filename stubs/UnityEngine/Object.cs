// Часть заглушки движка Unity (stand-in for the Unity engine): объекты, компоненты, иерархия.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model for code that runs outside the engine. A destroyed object
    /// compares equal to null. A game object keeps an ordered component list whose first entry is
    /// its Transform, and transforms form a parent-child tree through which world position,
    /// rotation and scale are composed. Instantiate deep-copies a hierarchy through Cloner, which
    /// maps each original object and component to its clone so that references inside the copy
    /// point at the copies. Creation, activation, destruction and coroutines are handed to Host.
    /// </summary>
    public enum HideFlags { DontSave = 52 }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";

        public string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        [NonSerialized] public HideFlags hideFlags;

        // Как в Unity: уничтоженный объект равен null.
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // Only a GameObject or a Component can be instantiated in this stub, because any other
            // Object fails this cast with an InvalidCastException. Unity can also instantiate
            // other objects, such as a ScriptableObject.
            var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<object, object>();
            var clone = Cloner.CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            clone.transform.SetPositionAndRotation(position, rotation);
            Host.Activate(clone);
            return (T)map[original];
        }

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
                Host.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
                Host.DestroyNow(obj);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var go in Host.Scene())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (typeof(T) == typeof(GameObject))
                    return (T)(Object)go;
                var found = go.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    // Копия иерархии для Instantiate: поля компонентов копируются, ссылки внутрь иерархии
    // переводятся на клоны (и в массивах, и в списках).
    static class Cloner
    {
        public static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            var clone = CloneObject(source, map, pairs);
            foreach (var pair in pairs)
                CopyFields(pair.Key, pair.Value, map);
            return clone;
        }

        static GameObject CloneObject(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.tagName = source.tagName;
            go.layer = source.layer;
            go.activeSelfField = source.activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            pairs.Add(new KeyValuePair<Component, Component>(source.transform, go.transform));
            foreach (var c in source.components)
            {
                if (c is Transform)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in source.transform.children)
            {
                var childClone = CloneObject(child.gameObject, map, pairs);
                childClone.transform.SetParent(go.transform, false);
            }
            return go;
        }

        // Как сериализатор Unity: пустые сериализуемые поля нового компонента получают значения
        // (строка — "", массив и список — пустые, сериализуемый класс вроде UnityEvent — новый).
        internal static void InitSerialized(object target, int depth = 0)
        {
            // Nesting stops after four levels here, while Unity's serializer allows ten levels
            // before it stops.
            for (var t = target.GetType(); t != null && t != typeof(Component) && depth < 4; t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) || f.GetValue(target) != null)
                        continue;
                    var type = f.FieldType;
                    if (type == typeof(string))
                        f.SetValue(target, "");
                    else if (type.IsArray)
                        f.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                    else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(target, Activator.CreateInstance(type));
                    else if (type.IsClass && type.IsSerializable && !typeof(Object).IsAssignableFrom(type) && !(type.Namespace ?? "").StartsWith("System"))
                    {
                        var value = Activator.CreateInstance(type, true);
                        InitSerialized(value, depth + 1);
                        f.SetValue(target, value);
                    }
                }
            }
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Transform) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every writable field that is not marked NonSerialized is copied here,
                    // including private fields without SerializeField. Unity's Instantiate copies
                    // only serialized fields and leaves the others at their defaults.
                    if (f.IsInitOnly || f.IsNotSerialized)
                        continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
                return null;
            if (value is Object)
                return map.TryGetValue(value, out var clone) ? clone : value;
            var type = value.GetType();
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (var i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsClass && type.IsSerializable && !(type.Namespace ?? "").StartsWith("System"))
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal string tagName = "Untagged";
        [NonSerialized] internal bool activeSelfField = true;
        [NonSerialized] internal bool asset;
        [NonSerialized] int layerIndex;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            Host.objects.Add(this);
            foreach (var t in components)
            {
                if (t != typeof(RectTransform) && t != typeof(Transform))
                    AddComponent(t);
            }
        }

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        public Transform transform => (Transform)components[0];

        public int layer
        {
            get { return layerIndex; }
            // Any value is accepted in this stub. Unity accepts only layers from 0 to 31.
            set { layerIndex = value; }
        }

        public string tag
        {
            get { return tagName; }
            set
            {
                if (!Host.tags.Contains(value))
                    throw new UnityException("Tag: " + value + " is not defined.");
                tagName = value;
            }
        }

        public bool CompareTag(string tag) => tagName == tag;

        public bool activeSelf => activeSelfField;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfField)
                        return false;
                }
                return true;
            }
        }

        // Объект сцены, а не ассет (префаб): ему идут сообщения, его видит поиск.
        internal bool InScene => !destroyed && !transform.root.gameObject.asset;

        public void SetActive(bool value)
        {
            if (activeSelfField == value)
                return;
            var before = Host.LiveBehaviours(this);
            activeSelfField = value;
            Host.ApplyActivity(this, before);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { req.required, req.alsoRequired })
                {
                    if (t != null && GetComponent(t) == null)
                        AddComponent(t);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Cloner.InitSerialized(c);
            Attach(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null)
                AddComponent<ParticleSystemRenderer>();
            Host.AwakeAdded(c);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                    return c;
            }
            return null;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(string type)
        {
            foreach (var c in components)
            {
                if (!c.destroyed && c.GetType().Name == type)
                    return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            Collect(list, false, true);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            foreach (var c in components)
            {
                if (!c.destroyed && c is T t)
                    list.Add(t);
            }
            if (!children)
                return;
            foreach (var child in transform.children)
                child.gameObject.Collect(list, true, includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public static GameObject Find(string name)
        {
            foreach (var go in Host.Scene())
            {
                // The whole name is compared here, so a name with slashes is taken literally.
                // Unity's GameObject.Find treats slashes as a path through the hierarchy.
                if (go.name == name && go.activeInHierarchy)
                    return go;
            }
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            if (!Host.tags.Contains(tag))
                throw new UnityException("Tag: " + tag + " is not defined.");
            var list = new List<GameObject>();
            foreach (var go in Host.Scene())
            {
                if (go.tagName == tag && go.activeInHierarchy)
                    list.Add(go);
            }
            return list.ToArray();
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject owner;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enabledCalled;
        [NonSerialized] internal bool started;

        public GameObject gameObject
        {
            get { return owner; }
            internal set { owner = value; }
        }

        public Transform transform => owner.transform;

        /// <summary>
        /// This is read-only in this stub. In Unity, setting a component's name renames its game
        /// object.
        /// </summary>
        public new string name => owner.name;

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        // Компонент движка оживает вместе с объектом сцены (аналог Awake для встроенных компонентов).
        internal virtual void OnEngineAwake()
        {
        }
    }

    public class Behaviour : Component
    {
        bool enabledField = true;

        public bool enabled
        {
            get { return enabledField; }
            set
            {
                if (enabledField == value)
                    return;
                var before = Host.LiveBehaviours(gameObject);
                enabledField = value;
                Host.ApplyActivity(gameObject, before);
            }
        }

        public bool isActiveAndEnabled => enabledField && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Host.coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.done = true;
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] Transform parentField;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// There is no setter here, so reparenting has to go through SetParent. Unity's
        /// Transform.parent can also be assigned directly.
        /// </summary>
        public Transform parent => parentField;

        public Transform root => parentField == null ? this : parentField.root;

        public int childCount => children.Count;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            if ((object)parentField != null)
                parentField.children.Remove(this);
            parentField = newParent;
            if ((object)newParent != null)
                newParent.children.Add(this);
            if (!worldPositionStays)
                return;
            position = pos;
            rotation = rot;
            var ps = newParent != null ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public void SetAsLastSibling()
        {
            // A root transform is left where it is in this stub. Unity would move it to the end of
            // the scene's root objects.
            if (parentField == null)
                return;
            parentField.children.Remove(this);
            parentField.children.Add(this);
        }

        public Vector3 position
        {
            get { return parentField == null ? localPosition : parentField.TransformPoint(localPosition); }
            set { localPosition = parentField == null ? value : parentField.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentField == null ? localRotation : parentField.rotation * localRotation; }
            set { localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value; }
        }

        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);

        /// <summary>
        /// This is read-only in this stub, like forward below. Both properties can be assigned in
        /// Unity.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentField == null ? p : parentField.TransformPoint(p);
        }

        // Мировой габарит локального бокса: восемь его углов через трансформ.
        internal Bounds WorldBounds(Vector3 center, Vector3 extents)
        {
            var result = new Bounds(TransformPoint(center), Vector3.zero);
            for (var c = 0; c < 8; c++)
            {
                result.Encapsulate(TransformPoint(center + Vector3.Scale(extents,
                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f))));
            }
            return result;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = parentField == null ? point : parentField.InverseTransformPoint(point);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }
}
