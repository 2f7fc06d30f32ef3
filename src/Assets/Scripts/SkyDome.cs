using UnityEngine;

/// <summary>
/// Держит прикреплённое к камере небо (купол со звёздами).
///
/// Небо ставится центром в камеру и масштабируется так, чтобы его радиус был
/// заданной долей дальности камеры (sizeOfFarPlane), — тогда его не обрежет far clip.
/// Радиус считается по границам всех дочерних мешей.
/// Небо может медленно вращаться вокруг вертикали и затемняться ночью вместе со светом.
/// </summary>
[ExecuteAlways]
public class SkyDome : MonoBehaviour
{
    [Tooltip("Камера, вокруг которой держится небо. Если пусто — основная камера (с тегом MainCamera)")]
    public Camera targetCamera;

    [Tooltip("Размер неба в долях от дальности камеры (Far Clip Plane). Меньше 1, чтобы углы неба не обрезались")]
    [Range(0.1f, 0.95f)]
    public float sizeOfFarPlane = 0.5f;

    [Tooltip("Поворот неба, градусы. Можно повернуть так, чтобы красивая часть была в кадре")]
    public Vector3 rotation = Vector3.zero;

    [Tooltip("Скорость медленного вращения неба вокруг вертикали, градусов в секунду (0 — стоит)")]
    public float spinSpeed = 0f;

    [Header("Ночь")]
    [Tooltip("Затемнять небо ночью и в плохую погоду вместе со светом (нужен DayCircle на сцене и материал HDRP/Unlit)")]
    public bool darkenAtNight = true;

    [Tooltip("Самое тёмное небо: 0 — чёрное, 1 — не темнеет")]
    [Range(0f, 1f)]
    public float minBrightness = 0.12f;

    static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");

    Renderer[] renderers;
    MaterialPropertyBlock block;
    /// <summary>
    /// -1 means "not measured yet". LateUpdate measures again while this stays at or below zero,
    /// for example when meshes are assigned later.
    /// </summary>
    float baseRadius = -1f;
    float spin;

    void OnEnable()
    {
        // Passing true includes inactive children, so a child enabled later still gets shadows
        // turned off and its brightness set.
        renderers = GetComponentsInChildren<Renderer>(true);
        foreach (var r in renderers)
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        MeasureRadius();
    }

    // радиус «оболочки» неба — самый дальний угол границ всех дочерних мешей.
    // считается в координатах неба, не зависит от его масштаба и вращения
    void MeasureRadius()
    {
        baseRadius = -1f;
        float radius = 0f;
        var filters = GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            var mesh = filters[i].sharedMesh;
            if (mesh == null) continue;

            Bounds b = mesh.bounds;
            Matrix4x4 toLocal = Matrix4x4.identity;
            Transform t = filters[i].transform;
            // The walk stops at this transform, so the dome's own scale and rotation never enter
            // the radius. LateUpdate changes exactly those every frame.
            while (t != null && t != transform)
            {
                // The parent transform goes on the left, so the matrix maps from the mesh's space
                // up to the dome's space.
                toLocal = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * toLocal;
                t = t.parent;
            }

            for (int c = 0; c < 8; c++)
            {
                // Bits 0, 1 and 2 of c pick the sign for x, y and z. For example, c = 5 gives (+,
                // -, +), and c = 0..7 covers all 8 corners.
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                radius = Mathf.Max(radius, toLocal.MultiplyPoint3x4(corner).magnitude);
            }
        }

        // Near-zero or empty bounds keep -1. This leaves the scale untouched and avoids dividing
        // by zero.
        if (radius > 1e-5f) baseRadius = radius;
    }

    void LateUpdate()
    {
        Camera cam = targetCamera != null ? targetCamera : Camera.main;
        if (cam == null) return;

        if (baseRadius <= 0f) MeasureRadius();
        // Spin only builds up in play mode. Under ExecuteAlways in the editor the dome keeps its
        // set rotation.
        if (Application.isPlaying) spin += spinSpeed * Time.deltaTime;

        // центр неба — в камере; поворот — накопленное вращение плюс заданный поворот
        transform.SetPositionAndRotation(cam.transform.position, Quaternion.Euler(0f, spin, 0f) * Quaternion.Euler(rotation));

        if (baseRadius > 0f)
        {
            // Example: far plane 1000 and size 0.5 give 500. With parent scale 2 and baseRadius
            // 10, the local scale is 500 / 2 / 10 = 25.
            float worldRadius = cam.farClipPlane * sizeOfFarPlane;
            Transform p = transform.parent;
            // Abs and the 1e-5 floor keep a mirrored or zero parent scale from giving a negative
            // or infinite scale.
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            transform.localScale = new Vector3(
                worldRadius / Mathf.Max(Mathf.Abs(ps.x), 1e-5f) / baseRadius,
                worldRadius / Mathf.Max(Mathf.Abs(ps.y), 1e-5f) / baseRadius,
                worldRadius / Mathf.Max(Mathf.Abs(ps.z), 1e-5f) / baseRadius);
        }

        UpdateBrightness();
    }

    // дневной свет в яркость неба
    void UpdateBrightness()
    {
        if (renderers == null) return;

        float b = 1f;
        // Outside play mode the sky stays at full brightness.
        if (darkenAtNight && Application.isPlaying && DayCircle.Instance != null)
        {
            b = Mathf.Clamp(DayCircle.Instance.CurrentIntensityFactor, minBrightness, 1f);
        }

        if (block == null) block = new MaterialPropertyBlock();
        foreach (var r in renderers)
        {
            if (r == null) continue;
            // Reading the block first keeps any other properties already set on the renderer. Only
            // _UnlitColor is overwritten.
            r.GetPropertyBlock(block);
            block.SetColor(UnlitColorId, new Color(b, b, b, 1f));
            r.SetPropertyBlock(block);
        }
    }
}
