using System.Collections.Generic;
using UnityEngine;

// Плавучесть и простые столкновения объектов воды (корабль, мусор, рыбы и т. п.).
// Добавлен и включён — объект сам лежит на поверхности и качается на волнах.
// Выключен — трансформ не трогается, объект полностью в ведении аниматора или кода.
//
// Корабль (объект с ShipController) здесь не качается и не наклоняется.
// Скорость относительно воды считается с учётом сдвига воды
// (WaterController.ScrollOffset), по ней рисуется пенный след.
[DisallowMultipleComponent]
public class PhysicController : MonoBehaviour
{
    /// <summary>
    /// All enabled instances are listed here. CollideWithSolids scans this list to find obstacles.
    /// </summary>
    public static readonly List<PhysicController> Active = new List<PhysicController>();

    [Header("Ссылки")]
    [Tooltip("Вода. Если пусто — найдётся автоматически")]
    public WaterController water;

    [Header("Плавучесть")]
    [Tooltip("Держать объект на поверхности воды и качать на волнах")]
    public bool floatOnWater = true;
    [Tooltip("Насколько центр объекта выше (+) или ниже (-) поверхности воды")]
    public float floatOffset = 0f;
    [Tooltip("Жёсткость выталкивания: чем больше, тем точнее объект следует за волной")]
    [Min(0f)] public float buoyancy = 25f;
    [Tooltip("Гашение вертикальных колебаний")]
    [Min(0f)] public float bobDamping = 5f;
    [Tooltip("Насколько сильно волны наклоняют объект (0 — стоит ровно, 1 — полностью повторяет наклон воды)")]
    [Range(0f, 1.5f)] public float tiltAmount = 0.8f;
    [Tooltip("Как быстро объект наклоняется вслед за волной")]
    [Min(0.1f)] public float tiltResponse = 4f;

    [Header("Столкновения")]
    [Tooltip("Корабль может оттолкнуть этот объект. Выключите для островов и скал: они останутся на месте, а отскочит только корабль")]
    public bool pushable = true;
    [Tooltip("Как быстро объект останавливается после толчка")]
    [Min(0f)] public float pushDamping = 1.5f;
    [Tooltip("Преграда: другие объекты не могут пройти сквозь этот и отскакивают от него. WorldController включает это для островов")]
    public bool solid = false;
    [Tooltip("Упругость отскока от преграды (острова): 0 — объект просто останавливается, 1 — отлетает с той же скоростью")]
    [Range(0f, 1f)] public float solidBounce = 0.4f;

    [Header("Пена")]
    [Tooltip("Определять размер контура по модели")]
    public bool autoSize = true;
    [Tooltip("Половины размера объекта по его локальным осям X и Z (контур обводки на воде)")]
    public Vector2 footprint = new Vector2(1f, 1f);
    [Tooltip("Чёткая линия-обводка по контуру объекта на воде")]
    public bool outline = true;
    [Tooltip("Пенный след при движении относительно воды")]
    public bool wake = true;

    [System.NonSerialized] public bool visibleInWater = true;
    // Скорость относительно движения воды (для пены)
    public Vector2 RelativeVelocity { get; private set; }

    Quaternion baseRotation = Quaternion.identity;
    Quaternion tilt = Quaternion.identity;

    bool isShip;
    bool hasLast;
    Vector3 lastPos;
    Vector2 lastScroll;
    float verticalVelocity;
    Vector2 pushVelocity;

    // Центр контура на воде в локальных координатах объекта:
    // модель не обязана быть отцентрована по своему корню.
    Vector3 footprintCenterLocal;

    void Awake()
    {
        if (water == null) water = FindFirstObjectByType<WaterController>();
        isShip = GetComponent<ShipController>() != null;
    }

    void OnEnable()
    {
        // The Contains check keeps an object from being listed twice.
        if (!Active.Contains(this)) Active.Add(this);
        // Re-enabling drops old velocities and takes the current rotation as the new base, so
        // stale motion is not replayed.
        Rebase();
    }

    void OnDisable() => Active.Remove(this);

    // Толчок извне (корабль врезался)
    public void Push(Vector2 velocity)
    {
        // Pushes add up, so several hits in one frame combine.
        if (pushable) pushVelocity += velocity;
    }

    // Немедленный сдвиг по воде
    public void Shift(Vector2 offset)
    {
        if (!pushable) return;
        var p = transform.position;
        p.x += offset.x; p.z += offset.y;
        transform.position = p;
    }

    // Контур объекта на воде: центр, полуразмеры и направление вперёд (x,z).
    public void GetFootprint(out Vector2 center, out Vector2 half, out Vector2 fwd)
    {
        var c = FootprintCenter;
        center = new Vector2(c.x, c.z);
        half = footprint;
        var f = transform.forward;
        fwd = new Vector2(f.x, f.z);
        // An object pointing straight up or down has no horizontal forward, so +Z is used instead.
        fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : new Vector2(0f, 1f);
    }

    // SAT для двух ориентированных прямоугольников: проверяются оси обоих,
    // возвращаются нормаль и глубина наименьшего перекрытия
    public static bool RectsOverlap(Vector2 cA, Vector2 hA, Vector2 fA,
                                    Vector2 cB, Vector2 hB, Vector2 fB,
                                    out Vector2 normal, out float depth)
    {
        // The right axis is forward rotated a quarter turn: (x, y) becomes (y, -x).
        var rA = new Vector2(fA.y, -fA.x);
        var rB = new Vector2(fB.y, -fB.x);
        var d = cB - cA;
        normal = Vector2.zero; depth = float.MaxValue;
        // Evaluation stops at the first separating axis. normal and depth are meaningful only when
        // this returns true.
        return AxisOverlap(rA, d, hA, rA, fA, hB, rB, fB, ref normal, ref depth)
            && AxisOverlap(fA, d, hA, rA, fA, hB, rB, fB, ref normal, ref depth)
            && AxisOverlap(rB, d, hA, rA, fA, hB, rB, fB, ref normal, ref depth)
            && AxisOverlap(fB, d, hA, rA, fA, hB, rB, fB, ref normal, ref depth);
    }

    static bool AxisOverlap(Vector2 axis, Vector2 d, Vector2 hA, Vector2 rA, Vector2 fA,
                            Vector2 hB, Vector2 rB, Vector2 fB, ref Vector2 normal, ref float depth)
    {
        float radiusA = hA.x * Mathf.Abs(Vector2.Dot(rA, axis)) + hA.y * Mathf.Abs(Vector2.Dot(fA, axis));
        float radiusB = hB.x * Mathf.Abs(Vector2.Dot(rB, axis)) + hB.y * Mathf.Abs(Vector2.Dot(fB, axis));
        float dot = Vector2.Dot(d, axis);
        float o = radiusA + radiusB - Mathf.Abs(dot);
        if (o < 0f) return false;
        // The normal points from B toward A, the way A must move to get out. A at (0,0) and B at
        // (1,0), both with half-width 1 along this axis: o = 1 + 1 - 1 = 1, normal (-1,0), depth
        // 1.
        if (o < depth) { depth = o; normal = dot > 0f ? -axis : axis; }
        return true;
    }

    // Выталкивает объект из преград по нормали наименьшего перекрытия и гасит
    // скорость, направленную в преграду (с отскоком solidBounce)
    void CollideWithSolids(ref Vector3 pos)
    {
        // Only pushable objects that are neither obstacles nor the ship are pushed out of
        // obstacles.
        if (!pushable || solid || isShip) return;
        for (int i = 0; i < Active.Count; i++)
        {
            var other = Active[i];
            if (other == null || other == this || !other.solid || !other.isActiveAndEnabled) continue;
            GetFootprint(out var ca, out var ha, out var fa);
            other.GetFootprint(out var cb, out var hb, out var fb);
            if (!RectsOverlap(ca, ha, fa, cb, hb, fb, out var normal, out var depth)) continue;
            pos.x += normal.x * depth; pos.z += normal.y * depth;
            // The transform is written per overlap because GetFootprint reads the transform. The
            // next obstacle is then tested against the corrected position.
            transform.position = pos;
            float vn = Vector2.Dot(pushVelocity, normal);
            // Only velocity into the obstacle is changed. With vn = -2 and bounce 0.4, the normal
            // component becomes +0.8.
            if (vn < 0f) pushVelocity -= normal * (vn * (1f + solidBounce));
        }
    }

    // Заново принять текущую позицию и поворот как точку для плавания и отсчёта относительной скорости
    public void Rebase()
    {
        pushVelocity = Vector2.zero;
        baseRotation = transform.rotation;
        tilt = Quaternion.identity;
        verticalVelocity = 0f;
        hasLast = false;
        RelativeVelocity = Vector2.zero;
        if (autoSize) MeasureFootprint();
    }

    // Центр контура в мировых координатах
    public Vector3 FootprintCenter => transform.TransformPoint(footprintCenterLocal);

    // Охватывающий прямоугольник всех рендереров объекта в локальном пространстве
    // трансформа; полуразмеры умножаются на масштаб объекта.
    // Сама модель при этом не трогается: контур только измеряется.
    void MeasureFootprint()
    {
        var renderers = GetComponentsInChildren<Renderer>();
        bool have = false;
        Vector3 lo = Vector3.zero, hi = Vector3.zero;
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            // частицы, следы и линии не входят в контур
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            var b = r.localBounds;
            // 8 углов bounds переводятся в локальные координаты объекта
            for (int c = 0; c < 8; c++)
            {
                var local = b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                // Going through world space accounts for child transforms between the renderer and
                // this object.
                var w = transform.InverseTransformPoint(r.transform.TransformPoint(local));
                if (!have) { lo = hi = w; have = true; }
                else { lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w); }
            }
        }
        // With no measurable renderers, the previous footprint and centre are kept.
        if (!have) return;
        var s = transform.lossyScale;
        footprintCenterLocal = (lo + hi) * 0.5f;
        footprintCenterLocal.y = 0f;
        // Local extents times scale give world half-sizes, at least 0.02. A local width of 4 at
        // scale 0.5 gives a half-size of 1.
        footprint = new Vector2(Mathf.Max(0.02f, (hi.x - lo.x) * 0.5f * Mathf.Abs(s.x)),
                                Mathf.Max(0.02f, (hi.z - lo.z) * 0.5f * Mathf.Abs(s.z)));
    }

    void LateUpdate()
    {
        if (water == null) return;
        float dt = Time.deltaTime;
        // A paused frame (dt 0) is skipped, which also avoids dividing by zero below.
        if (dt <= 0f) return;

        var pos = transform.position;

        // толчок со столкновения
        if (pushVelocity != Vector2.zero)
        {
            pos.x += pushVelocity.x * dt;
            pos.z += pushVelocity.y * dt;
            // Exponential decay is frame-rate independent. pushDamping 1.5 leaves about 22% of the
            // speed after one second.
            pushVelocity *= Mathf.Exp(-pushDamping * dt);
            // 0.0004 is a speed of 0.02 squared.
            if (pushVelocity.sqrMagnitude < 0.0004f) pushVelocity = Vector2.zero;
            transform.position = pos;
        }

        CollideWithSolids(ref pos);

        // скорость относительно воды: к сдвигу позиции добавляется сдвиг воды за кадр
        var scroll = water.ScrollOffset;
        if (hasLast)
        {
            // Adding the water's scroll delta turns world motion into motion relative to the
            // water.
            var v = (new Vector2(pos.x - lastPos.x, pos.z - lastPos.z) + (scroll - lastScroll)) / dt;
            // резкие скачки (перенос объекта) не считаются движением
            if (v.sqrMagnitude > 2500f) v = Vector2.zero;
            RelativeVelocity = Vector2.Lerp(RelativeVelocity, v, 1f - Mathf.Exp(-8f * dt));
            if (RelativeVelocity.sqrMagnitude < 0.0004f) RelativeVelocity = Vector2.zero;
        }
        lastPos = pos;
        lastScroll = scroll;
        hasLast = true;

        // Relative velocity is still tracked for the ship and for non-floating objects, before
        // this return.
        if (!floatOnWater || isShip) return;

        float target = water.GetHeight(pos.x, pos.z) + floatOffset;
        // A damped spring pulls the object toward the wave height.
        verticalVelocity += (target - pos.y) * buoyancy * dt;
        verticalVelocity *= Mathf.Exp(-bobDamping * dt);
        pos.y += verticalVelocity * dt;

        // наклон по нормали воды в точке объекта
        var groundTilt = Quaternion.identity;
        if (tiltAmount > 0f)
        {
            var groundNormal = water.GetNormal(pos.x, pos.z);
            var t = Quaternion.FromToRotation(Vector3.up, groundNormal);
            // Unclamped, so a tiltAmount above 1 exaggerates the water's slope.
            groundTilt = Quaternion.SlerpUnclamped(Quaternion.identity, t, tiltAmount);
        }
        tilt = Quaternion.Slerp(tilt, groundTilt, 1f - Mathf.Exp(-tiltResponse * dt));

        lastPos = pos;
        // The tilt is applied on top of the rotation captured in Rebase. A rotation set elsewhere
        // after Rebase is overwritten every frame.
        transform.SetPositionAndRotation(pos, tilt * baseRotation);
    }
}
