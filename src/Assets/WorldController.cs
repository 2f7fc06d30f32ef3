/*
 * Fills a rectangle around the water with objects of five categories, drawn from weighted prefab
 * lists, and keeps their number steady by moving any object that leaves the rectangle to its
 * opposite edge. Respawn builds a fresh root and RNG and starts the staged spawn, SpawnObject
 * places, clips and equips each instance, and LateUpdate calls WrapIfOutside for every instance
 * each frame. The categories array holds the same SpawnCategory objects as the serialized fields,
 * so checks like cat == seaweed are reference comparisons that pick per-category behaviour. In
 * parallel, Update keeps a distance counter. UpdateEndIsland places the end island ahead of the
 * ship when the remaining distance fits inside the zone, moves it back along the ship's course as
 * the ship travels, and calls Finish when the ship reaches one of its touch zones.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Расставляет в зоне вокруг воды предметы пяти видов (камни, водоросли, рыбу, острова и плавающие
/// предметы) и держит их число постоянным. Работает только во время игры, в сцене ничего не создаётся.
///
/// Размер зоны по умолчанию равен размеру самой воды плюс небольшой запас spawnPadding. Каждый
/// объект появляется на краю зоны, за пределами видимости.
/// У каждого типа свои высота, число объектов и список префабов с шансами. Высота задаётся
/// относительно уровня воды в покое. Выбранный префаб ставится на сцену как обычный объект сцены.
/// Так сохраняются настоящий размер модели и скрипты из префаба.
///
/// Если какой-то объект выходит из зоны, WorldController переносит его на противоположную сторону
/// (со случайной сдвижкой по второй оси и случайным поворотом).
///
/// Скорость появления задаётся spawnInterval: объекты создаются по одному с этой
/// паузой, пока каждого типа не наберётся его count.
///
/// Кроме того, считает пройденный путь и в конце уровня ставит конечный остров.
/// </summary>
public class WorldController : MonoBehaviour
{
    [Header("Ссылки")]
    [Tooltip("Вода: по ней определяется зона и уровень поверхности. Если пусто — найдётся автоматически")]
    public WaterController water;
    [Tooltip("Корабль: его движение сдвигает мир. Если пусто — найдётся автоматически")]
    public ShipController ship;

    [Header("Дно (песок)")]
    [Tooltip("Песчаное дно SeaBed. Если пусто — найдётся автоматически. Если дна на сцене нет — камни и водоросли ставятся по своей высоте, как раньше")]
    public SeaBed seaBed;

    [Header("Пройденный путь")]
    [Tooltip("Текст TextMeshPro, в котором показывается пройденный путь в километрах (например, 44.14km). Можно оставить пустым")]
    public TMP_Text distanceText;

    [Tooltip("Сколько метров в одном юнити-юните. 1 — честные метры (на скорости 6 это 1 км за ~3 минуты). Больше — километры набегают быстрее")]
    [Min(0)] public float metersPerUnit = 1f;
    [Tooltip("Вид надписи. {0} — километры; 0.00 — два знака после запятой")]
    public string distanceFormat = "{0:0.00}km";

    /// <summary>
    /// Metres are kept in a double because tiny per-frame increments are added to it over a long
    /// run.
    /// </summary>
    private double distanceMeters;
    /// <summary>
    /// Hundredths of a kilometre last written to the text; -1 never matches a real value, so the
    /// next UpdateDistanceText call always rewrites the label.
    /// </summary>
    private int shownHundredths = -1;

    /// <summary>Пройденный путь в километрах.</summary>
    public float DistanceKm => (float)(distanceMeters / 1000.0);

    /// <summary>Обнулить счётчик (например, при новом заплыве).</summary>
    public void ResetDistance()
    {
        // Resetting the shown value to -1 as well makes the label change right away, even if it
        // already showed 0.00.
        distanceMeters = 0;
        shownHundredths = -1;
        UpdateDistanceText();
    }

    void Update()
    {
        // After Finish the counter is frozen at EndMeters and is no longer changed here.
        if (!Finished)
        {
            // While the end island exists, distance is derived from its position rather than
            // integrated, so the counter reaches EndMeters just as the ship touches the finish
            // zone. Example: 10 km level, endAlong 30, endFinishAlong 8, metersPerUnit 1 gives
            // 10000 - 22 = 9978 m. Otherwise forward speed is integrated and negative speed is
            // ignored: speed 6 over a 0.02 s frame adds 0.12 m.
            if (endIsland != null && metersPerUnit > 0)
                distanceMeters = EndMeters - Mathf.Max(0f, endAlong - endFinishAlong) * metersPerUnit;
            else if (ship != null)
                distanceMeters += Mathf.Max(0f, ship.Speed) * Time.deltaTime * metersPerUnit;
        }
        // Called every frame, but the text is only rebuilt when the hundredths value changes.
        UpdateDistanceText();
    }

    // ------------------------------------------------------------------
    // Конечный остров: появляется на краю зоны прямо по курсу, когда до
    // конца уровня остаётся проплыть как раз до этого края. Вокруг него
    // вода успокаивается, а касание корабля засчитывается как финиш.

    [Tooltip("Длина уровня в километрах: проплыв столько, игрок оказывается у конечного острова")]
    [Min(0)] public float endDistanceKm = 10f;
    [Header("Конец уровня")]
    [Tooltip("Префаб конечного острова (со скриптом EndIsland). Появляется на дальнем краю моря прямо по курсу, когда до конца уровня остаётся проплыть как раз до края. Пусто — уровень бесконечный")]
    public GameObject endIslandPrefab;
    [Tooltip("Высота острова относительно уровня воды в покое")]
    public float endIslandHeight;
    [Tooltip("Тег зоны финиша. Финиш засчитывается, когда корабль вошёл в коллайдер острова с этим тегом (или коснулся самого острова). Если коллайдеров с таким тегом нет — берутся все коллайдеры острова")]
    public string endZoneTag = "EndIsland";
    [Tooltip("Штиль у острова: на таком расстоянии от его края волны плавно сходят на нет, а под самим островом их нет — вода не проходит сквозь остров. 0 — не гасить волны")]
    [Min(0)] public float endCalmWidth = 6f;
    [Tooltip("Вызывается один раз, когда игрок доплыл до конечного острова")]
    public UnityEvent onFinished;

    GameObject endIsland;
    EndIsland endScript;
    Vector3 endAnchor;
    Vector2 endFwd;
    Vector2 endLastTravel;
    float endAlong;          // расстояние от точки появления до острова по курсу
    float endFinishAlong;    // на каком расстоянии по курсу корабль касается зон финиша
    float endRadius;         // полуразмер модели острова в плоскости воды
    float endY;
    readonly List<Vector4> endZones = new List<Vector4>(); // смещение центра и полуразмеры от центра, оси X и Z

    /// <summary>
    /// Set only by Finish and cleared by RemoveEndIsland, so onFinished and Celebrate run at most
    /// once per end island.
    /// </summary>
    public bool Finished { get; private set; }
    public GameObject EndIslandObject => endIsland;
    /// <summary>
    /// Level length in metres; for example 10 km gives 10000.
    /// </summary>
    double EndMeters => endDistanceKm * 1000.0;

    [Header("Списки объектов (высота — относительно поверхности воды)")]
    [Tooltip("Камни — на дне")]
    public SpawnCategory rocks = new SpawnCategory(12, -6f, -5.6f);
    [Tooltip("Водоросли — растут со дна")]
    public SpawnCategory seaweed = new SpawnCategory(20, -6f, -6f);
    [Tooltip("Рыба — в толще воды")]
    public SpawnCategory fish = new SpawnCategory(8, -4.5f, -1.5f);
    [Tooltip("Острова — на поверхности")]
    public SpawnCategory islands = new SpawnCategory(2, 0f, 0f);
    [Tooltip("Плавающие предметы (бочки, буи, обломки) — качаются на поверхности")]
    public SpawnCategory floating = new SpawnCategory(6, 0f, 0f, true);

    [Tooltip("Ставить камни на песок (их minHeight/maxHeight тогда не используются)")]
    public bool rocksOnSeaBed = true;
    [Tooltip("Насколько камни утоплены в песок, юниты. Немного утопленный камень выглядит лежащим, а не парящим")]
    public float rocksSink = 0.15f;
    [Tooltip("Ставить водоросли на песок (их minHeight/maxHeight тогда не используются)")]
    public bool seaweedOnSeaBed = true;
    [Tooltip("Насколько водоросли утоплены в песок, юниты — чтобы корень не висел над склоном")]
    public float seaweedSink = 0.1f;
    [Tooltip("Водоросли появляются только с левого и правого края (по X) — с той стороны, куда плывёт корабль. Иначе при движении наискосок они входят в воду через дальнюю стенку и возникают посреди экрана")]
    public bool seaweedFromSidesOnly = true;

    [Header("Скорость появления")]
    [Tooltip("Пауза между созданием объектов, секунды. Объекты создаются по одному, пока каждого типа не наберётся count. 0 — все сразу, как раньше")]
    [Min(0)] public float spawnInterval = 0.1f;

    [Header("Зона спавна")]
    [Tooltip("Вкл: зона равна размеру воды плюс spawnPadding. Выкл: используется areaSize вокруг этого объекта")]
    public bool useWaterSize = true;
    [Tooltip("Насколько зона спавна больше воды по X и Z (с каждой стороны). Объекты появляются на её краю, за пределами зоны видимости")]
    public Vector2 spawnPadding = new Vector2(6f, 4f);
    [Tooltip("Размер зоны по X и Z, если useWaterSize выключен")]
    public Vector2 areaSize = new Vector2(52f, 20f);

    [Header("Срез по границе воды")]
    [Tooltip("Заменять материалы создаваемых объектов на шейдер среза: всё, что выходит за стенки воды, не рисуется. Настройки материала берутся из исходного")]
    public bool clipObjectsToWater = true;
    [Tooltip("Шейдер среза. Перетащите сюда WorldObjectLitClip (копия HDRP/Lit со срезом: свет и тени как обычно). Если пусто — ищется Custom/WorldObjectLitClip, затем простой Custom/WorldObjectClip")]
    public Shader clipShader;

    [Header("Случайность")]
    [Tooltip("Зерно случайности. 0 — каждый запуск разный мир")]
    public int seed;

    const string LitClipShaderName = "Custom/WorldObjectLitClip";
    /// <summary>
    /// The order matches the categories array built in Respawn, so a category index also selects
    /// its name here and its slot in warnedEmpty.
    /// </summary>
    static readonly string[] CategoryNames = { "Rock", "Seaweed", "Fish", "Island", "Floating" };
    static readonly int ClipMarkerId = Shader.PropertyToID("_WorldObjectClipMarker");
    static readonly string[] LitTextures = { "_NormalMap", "_MaskMap", "_EmissiveColorMap" };
    static readonly string[] LitFloats = { "_NormalScale", "_Metallic", "_Smoothness" };

    /// <summary>
    /// Reflection lookup result, cached across all instances; the searched flag stops the lookup
    /// from repeating when the property is not found.
    /// </summary>
    static PropertyInfo allowGpuDrivenProperty;
    static bool allowGpuDrivenSearched;
    static MaterialPropertyBlock gpuDrivenBlock;

    Transform root;
    System.Random rnd;
    SpawnCategory[] categories;
    Coroutine spawnRoutine;
    /// <summary>
    /// One clip copy per source material, so every renderer that shares a source material also
    /// shares its copy; OnDestroy destroys all of them.
    /// </summary>
    readonly Dictionary<Material, Material> clipMaterials = new Dictionary<Material, Material>();
    /// <summary>
    /// One flag per category so the empty-list warning is logged once per Respawn rather than on
    /// every spawn attempt.
    /// </summary>
    readonly bool[] warnedEmpty = new bool[CategoryNames.Length];

    public Transform Root => root;
    public bool IsSpawning => spawnRoutine != null;

    void UpdateEndIsland()
    {
        // Needs both the ship's course and travel and the water's calm zone; without them the end
        // island is neither created nor moved.
        if (ship == null || water == null)
            return;

        if (endIsland == null)
        {
            // An empty prefab, a zero length or zero metersPerUnit make the level endless;
            // Finished stops a second island from appearing after the finish.
            if (endIslandPrefab == null || endDistanceKm <= 0f || metersPerUnit <= 0f || Finished)
                return;

            // Remaining level distance converted to world units: 10000 m total with 9970 m covered
            // at 1 m per unit leaves 30 units.
            var remaining = (float)((EndMeters - distanceMeters) / metersPerUnit);
            // Появляется, когда до конца уровня остаётся не больше, чем до края зоны по курсу.
            if (remaining > DistanceToEdgeAhead())
                return;

            SpawnEndIsland(Mathf.Max(0f, remaining));
        }

        // Мир сдвигается навстречу кораблю: остров уезжает назад на пройденный по курсу путь.
        var endTravel = ship.DistanceTravelled;
        // Only the part of the travel change along the course recorded at spawn moves the island;
        // sideways travel leaves endAlong unchanged.
        endAlong -= Vector2.Dot(endTravel - endLastTravel, endFwd);
        endLastTravel = endTravel;

        // The island stays on the line from the spawn point along that course, at height endY, and
        // its rotation is never changed.
        var pos = new Vector3(endAnchor.x + endFwd.x * endAlong, endY, endAnchor.z + endFwd.y * endAlong);
        endIsland.transform.position = pos;

        // The calm zone is refreshed every frame at the new position: the inner radius covers the
        // model, and waves fade out over the next endCalmWidth units.
        if (endCalmWidth > 0f)
            water.SetCalmZone(pos, endRadius, endRadius + endCalmWidth);
        else
            water.ClearCalmZone();

        if (!Finished && ShipInEndZone(pos))
            Finish();
    }

    /// <summary>Расстояние по курсу корабля до края зоны; если курса нет, возвращается 0.</summary>
    float DistanceToEdgeAhead()
    {
        // Returns how far the ship can go along BaseForward before leaving the zone, taking the
        // nearer of the X and Z edge crossings.
        GetArea(out var c, out var half);
        var p = ship.transform.position;
        var d = ship.BaseForward;
        var best = float.MaxValue;
        // Example with half (30, 14), the ship at the zone centre and direction (0.6, 0.8): X
        // gives 30 / 0.6 = 50 and Z gives 14 / 0.8 = 17.5, so the result is 17.5. Components below
        // 0.0001 are skipped to avoid dividing by almost zero.
        if (Mathf.Abs(d.x) > 0.0001f)
            best = Mathf.Min(best, (Mathf.Sign(d.x) * half.x - (p.x - c.x)) / Mathf.Abs(d.x));
        if (Mathf.Abs(d.y) > 0.0001f)
            best = Mathf.Min(best, (Mathf.Sign(d.y) * half.y - (p.z - c.z)) / Mathf.Abs(d.y));
        // If both components are skipped, best stays at MaxValue and 0 is returned, so the island
        // appears as soon as any distance remains; a ship already past an edge also gets 0.
        return best == float.MaxValue ? 0f : Mathf.Max(0f, best);
    }

    void SpawnEndIsland(float remaining)
    {
        GetArea(out var center, out _);
        // The ship position and course at this moment become fixed references; later movement is
        // measured from endLastTravel.
        endAnchor = ship.transform.position;
        endFwd = ship.BaseForward;
        endLastTravel = ship.DistanceTravelled;
        endY = center.y + endIslandHeight;
        // The island is first created at the anchor so that the zone offsets below are measured
        // against a known position; UpdateEndIsland then moves it to endAlong along the course.
        endIsland = Instantiate(endIslandPrefab, new Vector3(endAnchor.x, endY, endAnchor.z), endIslandPrefab.transform.rotation);
        endIsland.name = "EndIsland";
        endScript = endIsland.GetComponentInChildren<EndIsland>(true);
        if (clipObjectsToWater)
            ApplyClipMaterials(endIsland);

        // The island gets a PhysicController set to not float, not be pushed and be solid; Rebase
        // is called after the water and flags are assigned.
        var physics = endIsland.GetComponent<PhysicController>();
        if (physics == null)
            physics = endIsland.AddComponent<PhysicController>();
        physics.water = water;
        physics.floatOnWater = false;
        physics.pushable = false;
        physics.solid = true;
        physics.Rebase();

        var islandPos = endIsland.transform.position;
        // Each entry stores the centre offset in X and Z from the island pivot, followed by half
        // sizes in X and Z; the offsets stay valid because the island later only moves and never
        // rotates.
        endZones.Clear();

        // Габарит модели: по нему считается штиль и зона касания.
        var hasBounds = false;
        // Renderer bounds are merged into one box; particle, trail and line renderers are skipped
        // so effects do not inflate the size.
        var bounds = new Bounds(islandPos, Vector3.zero);
        foreach (var r in endIsland.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                continue;
            if (!hasBounds)
            {
                bounds = r.bounds;
                hasBounds = true;
            }
            else
                bounds.Encapsulate(r.bounds);
        }
        // endRadius is the larger horizontal half size and drives the calm zone; with no renderers
        // it falls back to 1 and no model zone is added.
        endRadius = hasBounds ? Mathf.Max(bounds.extents.x, bounds.extents.z) : 1f;
        if (hasBounds)
            endZones.Add(new Vector4(bounds.center.x - islandPos.x, bounds.center.z - islandPos.z, bounds.extents.x, bounds.extents.z));

        // Transforms are synced first so the collider bounds read below match where the island was
        // just placed.
        Physics.SyncTransforms();
        var colliders = endIsland.GetComponentsInChildren<Collider>(true);
        var hasTagged = false;
        // Any collider with the tag, even a disabled one, switches the filter on; otherwise every
        // enabled, active collider becomes a finish zone.
        if (!string.IsNullOrEmpty(endZoneTag))
        {
            foreach (var col in colliders)
            {
                if (col.gameObject.tag == endZoneTag)
                {
                    hasTagged = true;
                    break;
                }
            }
        }
        foreach (var col in colliders)
        {
            if (!col.enabled || !col.gameObject.activeInHierarchy)
                continue;
            if (hasTagged && col.gameObject.tag != endZoneTag)
                continue;
            var b = col.bounds;
            endZones.Add(new Vector4(b.center.x - islandPos.x, b.center.z - islandPos.z, b.extents.x, b.extents.z));
        }

        // Дальше всего вынесенная навстречу кораблю зона решает, где засчитывается финиш.
        var shipR = ShipRadius();
        endFinishAlong = 0f;
        foreach (var z in endZones)
        {
            // Distance from the island pivot back toward the ship at which the ship's circle
            // touches this box's near side along the course. Example: course (1, 0), centre offset
            // (0, 0), half sizes (5, 3), ship radius 1.5 gives 0 + 5 + 0 + 1.5 = 6.5.
            var reach = -(z.x * endFwd.x + z.y * endFwd.y) + Mathf.Abs(endFwd.x) * z.z + Mathf.Abs(endFwd.y) * z.w + shipR;
            endFinishAlong = Mathf.Max(endFinishAlong, reach);
        }
        // Putting the pivot that much beyond the remaining distance means the ship touches the
        // farthest-reaching zone just as the counter reaches the level length.
        endAlong = remaining + endFinishAlong;
    }

    float ShipRadius()
    {
        if (ship == null)
            return 0.5f;
        // The larger hull dimension halved is treated as a circle radius; for example hull 4 by
        // 1.5 gives 2.
        return Mathf.Max(ship.hullLength, ship.hullWidth) * 0.5f;
    }

    bool ShipInEndZone(Vector3 islandPos)
    {
        var p = ship.transform.position;
        var r = ShipRadius();
        foreach (var z in endZones)
        {
            // Box test with both half sizes enlarged by the ship radius: a zone at x 10 with half
            // size 5 and radius 2 counts any ship x from 3 to 17.
            if (Mathf.Abs(p.x - (islandPos.x + z.x)) <= z.z + r
                && Mathf.Abs(p.z - (islandPos.z + z.y)) <= z.w + r)
                return true;
        }
        return false;
    }

    void Finish()
    {
        Finished = true;
        // The counter is set to exactly the level length, so the label ends on the full distance.
        distanceMeters = EndMeters;
        if (ship != null)
            ship.controlsEnabled = false;
        if (endScript != null)
            endScript.Celebrate();
        onFinished?.Invoke();
    }

    void RemoveEndIsland()
    {
        if (endIsland != null)
            Destroy(endIsland);
        endIsland = null;
        endScript = null;
        endZones.Clear();
        // Clearing Finished lets the next end island trigger a finish again.
        Finished = false;
        if (water != null)
            water.ClearCalmZone();
    }

    void UpdateDistanceText()
    {
        if (distanceText == null)
            return;

        // Metres divided by 10 give hundredths of a kilometre, cut down rather than rounded: 4414
        // m gives 441, shown as 4.41km.
        var hundredths = (int)(distanceMeters / 10.0);
        if (hundredths == shownHundredths)
            return;
        shownHundredths = hundredths;

        // The invariant culture keeps a dot as the decimal separator; a format string that
        // string.Format rejects falls back to the fixed two-decimal form with a km suffix.
        var format = string.IsNullOrEmpty(distanceFormat) ? "{0:0.00}km" : distanceFormat;
        try
        {
            distanceText.text = string.Format(CultureInfo.InvariantCulture, format, hundredths / 100f);
        }
        catch (System.FormatException)
        {
            distanceText.text = (hundredths / 100f).ToString("0.00", CultureInfo.InvariantCulture) + "km";
        }
    }

    void OnValidate()
    {
        // In the editor, prefabs from the old list without chances move into objects, with chance
        // 1 each.
        foreach (var c in new[] { rocks, seaweed, fish, islands, floating })
        {
            if (c != null)
                c.MigrateOldList();
        }
    }

    void Awake()
    {
        if (water == null)
            water = FindFirstObjectByType<WaterController>();
        if (ship == null)
            ship = FindFirstObjectByType<ShipController>();
        if (seaBed == null)
            seaBed = FindFirstObjectByType<SeaBed>();
    }

    void Start()
    {
        Respawn();
    }

    void OnDestroy()
    {
        RemoveEndIsland();
        // Destroying the root removes every spawned instance, because all of them are its
        // children.
        if (root != null)
            Destroy(root.gameObject);
        // The clip materials were created with new Material, so they are destroyed here together
        // with the controller.
        foreach (var m in clipMaterials.Values)
        {
            if (m != null)
                Destroy(m);
        }
        clipMaterials.Clear();
    }

    void LateUpdate()
    {
        // Runs in LateUpdate, after Update has already used the previous frame's endAlong for the
        // distance.
        if (Application.isPlaying)
            UpdateEndIsland();

        if (root == null || categories == null)
            return;

        GetArea(out var center, out var half);
        // A zone with a zero half size would put objects on a single line, so wrapping is skipped.
        if (half.x <= 0f || half.y <= 0f)
            return;

        for (var c = 0; c < categories.Length; c++)
        {
            var cat = categories[c];
            for (var i = 0; i < cat.instances.Count; i++)
            {
                var obj = cat.instances[i];
                if (obj != null)
                    WrapIfOutside(obj, cat, center, half);
            }
        }
    }

    [ContextMenu("Respawn")]
    public void Respawn()
    {
        if (!Application.isPlaying)
            return;

        // A fixed seed gives the same sequence of picks and positions on every Respawn; 0 seeds
        // from the system clock.
        rnd = seed == 0 ? new System.Random() : new System.Random(seed);
        // Rebuilt on each call so that inspector edits to the category fields apply to the new
        // spawn.
        categories = new[] { rocks, seaweed, fish, islands, floating };

        // The end island is removed first so that its calm zone and finish state do not carry over
        // into the new world.
        RemoveEndIsland();
        if (root != null)
            Destroy(root.gameObject);
        root = new GameObject("WorldObjects").transform;
        // The new root is added to the ship's objectsWorld list so that the ship's movement moves
        // it.
        RegisterRootInShip();

        // The ship gets a PhysicController wired to the water only when it has none; an existing
        // one is left as it is.
        if (ship != null && ship.GetComponent<PhysicController>() == null)
            ship.gameObject.AddComponent<PhysicController>().water = water;

        for (var c = 0; c < categories.Length; c++)
            categories[c].instances.Clear();
        // Instance lists are cleared because the old objects went with the old root; the warnings
        // are reset so empty lists are reported again.
        System.Array.Clear(warnedEmpty, 0, warnedEmpty.Length);

        // Stopping a spawn that is still running keeps it from adding objects under the new root.
        if (spawnRoutine != null)
            StopCoroutine(spawnRoutine);
        spawnRoutine = null;

        // With a zero interval every category is filled at once, one category after another, in
        // the same frame.
        if (spawnInterval <= 0f)
        {
            for (var c = 0; c < categories.Length; c++)
                for (var i = 0; i < categories[c].count; i++)
                    SpawnObject(c, i);
            return;
        }

        spawnRoutine = StartCoroutine(SpawnGradually());
    }

    [ContextMenu("Отчёт: что создано")]
    public void PrintReport()
    {
        if (!Application.isPlaying || categories == null)
        {
            Debug.Log("WorldController: отчёт работает только во время игры.", this);
            return;
        }

        var waterPos = water != null ? water.transform.position : Vector3.zero;
        // The report measures "inside the water" against the water's own half sizes, without
        // spawnPadding.
        var halfX = water != null ? water.lengthX * 0.5f : 0f;
        var halfZ = water != null ? water.widthZ * 0.5f : 0f;

        var report = new StringBuilder("WorldController — отчёт (идёт наполнение: " + (IsSpawning ? "да" : "нет") + ")\n");
        for (var c = 0; c < categories.Length; c++)
        {
            var cat = categories[c];

            var prefabCount = 0;
            if (cat.objects != null)
            {
                foreach (var entry in cat.objects)
                {
                    if (entry != null && entry.prefab != null)
                        prefabCount++;
                }
            }

            var created = 0;
            var insideWater = 0;
            var visible = 0;
            var noModel = 0;
            var minY = float.MaxValue;
            var maxY = float.MinValue;
            var layers = new HashSet<string>();
            foreach (var obj in cat.instances)
            {
                if (obj == null)
                    continue;
                created++;
                var p = obj.transform.position;
                // Each object with at least one enabled renderer in an active hierarchy counts
                // once toward the visible total.
                if (Mathf.Abs(p.x - waterPos.x) <= halfX && Mathf.Abs(p.z - waterPos.z) <= halfZ)
                    insideWater++;
                minY = Mathf.Min(minY, p.y);
                maxY = Mathf.Max(maxY, p.y);
                layers.Add(LayerMask.LayerToName(obj.gameObject.layer));

                var renderers = obj.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0)
                    noModel++;
                foreach (var r in renderers)
                {
                    if (r.enabled && r.gameObject.activeInHierarchy)
                    {
                        visible++;
                        break;
                    }
                }
            }

            report.Append(CategoryNames[c])
                .Append(": нужно ").Append(cat.count)
                .Append(", префабов в списке ").Append(prefabCount)
                .Append(", создано ").Append(created)
                .Append(", из них над водой (внутри её границ) ").Append(insideWater)
                .Append(", с включённой моделью ").Append(visible);
            if (noModel > 0)
                report.Append(", без модели вообще ").Append(noModel);
            if (created > 0)
                report.Append(", высота Y от ").Append(minY.ToString("0.0"))
                    .Append(" до ").Append(maxY.ToString("0.0"))
                    .Append(", слои: ").Append(string.Join(", ", layers));
            report.Append("\n");
        }

        if (water != null)
            report.Append("Вода: поверхность Y = ").Append(waterPos.y.ToString("0.0"))
                .Append(", дно Y = ").Append((waterPos.y - water.depthY).ToString("0.0")).Append("\n");
        if (seaBed != null && seaBed.isActiveAndEnabled)
            report.Append("Песок под центром воды: Y = ").Append(seaBed.GetHeight(waterPos.x, waterPos.z).ToString("0.0")).Append("\n");

        Debug.Log(report.ToString(), this);
    }

    IEnumerator SpawnGradually()
    {
        // Fills round-robin: each pass spawns object index in every category that still needs one.
        // With counts 12, 20, 8, 2, 6 the first two passes spawn five objects each, and later
        // passes spawn fewer as counts run out, until only seaweed remains.
        var index = 0;
        var any = true;
        // The loop ends on the first pass in which no category still needs an object, one pass
        // after the largest count is reached.
        while (any)
        {
            any = false;
            for (var c = 0; c < categories.Length; c++)
            {
                if (index >= categories[c].count)
                    continue;
                any = true;
                // The wait comes only after a successful spawn; a category with no prefabs skips
                // its turns without delay and ends up with fewer objects.
                if (SpawnObject(c, index) && spawnInterval > 0f)
                    yield return new WaitForSeconds(spawnInterval);
            }
            index++;
        }
        // Clearing the handle makes IsSpawning false and tells Respawn there is nothing to stop.
        spawnRoutine = null;
    }

    bool SpawnObject(int c, int i)
    {
        if (root == null)
            return false;

        GetArea(out var center, out var half);
        var cat = categories[c];
        // Migration also runs at spawn time, so old lists work even if OnValidate has not run.
        cat.MigrateOldList();
        var prefab = cat.Pick(rnd);
        if (prefab == null)
        {
            // The warning is logged only once per category and only when objects were actually
            // requested.
            if (cat.count > 0 && !warnedEmpty[c])
            {
                warnedEmpty[c] = true;
                Debug.LogWarning("WorldController: в списке «" + CategoryNames[c] + "» нет ни одного префаба (список objects пуст или в нём пустые строки) — объекты этого типа не создаются.", this);
            }
            return false;
        }

        // With seaweedFromSidesOnly, seaweed starts on the left or right X edge at a random Z;
        // everything else uses a random point on the perimeter.
        var pos = cat == seaweed && seaweedFromSidesOnly
            ? new Vector3(center.x + (rnd.Next(2) == 0 ? -half.x : half.x), center.y, center.z + RandomRange(-half.y, half.y))
            : RandomEdgePoint(center, half);
        // Height is random between minHeight and maxHeight above the zone centre's Y, which
        // GetArea takes from the water's Y whenever water is set.
        pos.y = center.y + RandomRange(cat.minHeight, cat.maxHeight);

        // Parented to the root so the ship's movement carries it; the prefab's own rotation and
        // scale are kept.
        var go = Instantiate(prefab, pos, prefab.transform.rotation, root);
        go.name = CategoryNames[c] + "_" + i;
        if (clipObjectsToWater)
            ApplyClipMaterials(go);

        var obj = go.GetComponent<WorldObject>();
        if (obj == null)
            obj = go.AddComponent<WorldObject>();
        // The prefab rotation is saved first, so each later yaw is applied to it rather than added
        // to the previous yaw.
        obj.baseRotation = go.transform.rotation;
        RandomizeYaw(obj, cat);
        // Placed on the seabed after the yaw because the renderer bounds depend on rotation.
        PlaceOnSeaBed(go.transform, cat);

        // Floating categories always get a PhysicController attached to the water; other
        // categories only keep one the prefab already has.
        if (cat.floats)
        {
            obj.physics = go.GetComponent<PhysicController>();
            if (obj.physics == null)
                obj.physics = go.AddComponent<PhysicController>();
            obj.physics.water = water;
            obj.physics.Rebase();
        }
        else
            obj.physics = go.GetComponent<PhysicController>();

        // Islands become solid and not pushable; only a newly added controller is also told not to
        // float, while one from the prefab keeps its setting.
        if (cat == islands)
        {
            if (obj.physics == null)
            {
                obj.physics = go.AddComponent<PhysicController>();
                obj.physics.floatOnWater = false;
            }
            obj.physics.water = water;
            obj.physics.pushable = false;
            obj.physics.solid = true;
            obj.physics.Rebase();
        }

        // Bounds are measured last, after position, rotation and physics are final.
        obj.MeasureBounds();
        cat.instances.Add(obj);
        return true;
    }

    void ApplyClipMaterials(GameObject go)
    {
        // Shader lookup order: the assigned shader, then the lit clip shader, then the simple clip
        // shader.
        if (clipShader == null)
            clipShader = Shader.Find(LitClipShaderName);
        if (clipShader == null)
            clipShader = Shader.Find("Custom/WorldObjectClip");
        if (clipShader == null)
        {
            Debug.LogWarning("WorldController: шейдер среза (Custom/WorldObjectLitClip) не найден — объекты не будут срезаться по границе воды.", this);
            // Turning the option off makes the warning appear once and stops later spawns from
            // searching again.
            clipObjectsToWater = false;
            return;
        }

        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                continue;
            ExcludeFromGpuResidentDrawer(r);
            // sharedMaterials returns a copy of the array, so the edited array has to be assigned
            // back.
            var mats = r.sharedMaterials;
            for (var m = 0; m < mats.Length; m++)
                mats[m] = GetClipMaterial(mats[m]);
            r.sharedMaterials = mats;
        }
    }

    /// <summary>Убирает рендерер из GPU Resident Drawer, чтобы срез шейдера к нему применялся.</summary>
    static void ExcludeFromGpuResidentDrawer(Renderer r)
    {
        // The property is looked up once for all controllers; if this Unity version lacks it, or
        // it is read-only, the reflection step is skipped.
        if (!allowGpuDrivenSearched)
        {
            allowGpuDrivenSearched = true;
            allowGpuDrivenProperty = typeof(MeshRenderer).GetProperty("allowGPUDrivenRendering",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        // Any exception from the reflective set is ignored, so the property block below is still
        // applied.
        if (r is MeshRenderer && allowGpuDrivenProperty != null && allowGpuDrivenProperty.CanWrite)
        {
            try
            {
                allowGpuDrivenProperty.SetValue(r, false);
            }
            catch (System.Exception)
            {
            }
        }

        // One block is shared by all renderers; it only sets the marker property to 1.
        if (gpuDrivenBlock == null)
        {
            gpuDrivenBlock = new MaterialPropertyBlock();
            gpuDrivenBlock.SetFloat(ClipMarkerId, 1f);
        }
        r.SetPropertyBlock(gpuDrivenBlock);
    }

    Material GetClipMaterial(Material src)
    {
        // Null slots and materials already using the clip shader pass through unchanged, so a
        // material is never wrapped twice.
        if (src == null || src.shader == clipShader)
            return src;
        // A cached copy that has been destroyed reads as null and is built again.
        if (clipMaterials.TryGetValue(src, out var cached) && cached != null)
            return cached;

        // Копия HDRP/Lit со срезом понимает все настройки исходного материала.
        if (clipShader.name == LitClipShaderName && src.shader != null && src.shader.name == "HDRP/Lit")
        {
            // The queue is read before the shader is swapped and written back after it, so the
            // copy keeps the source's render queue.
            var queue = src.renderQueue;
            var copy = new Material(src) { name = src.name + " (clip)" };
            copy.shader = clipShader;
            copy.renderQueue = queue;
            clipMaterials[src] = copy;
            return copy;
        }

        // For other shaders a fresh material is built and only known properties are copied across.
        var mat = new Material(clipShader) { name = src.name + " (clip)" };

        var hasTexture = (src.HasProperty("_BaseColorMap") && src.GetTexture("_BaseColorMap") != null)
            || (src.HasProperty("_MainTex") && src.GetTexture("_MainTex") != null);
        if (!hasTexture)
            Debug.LogWarning("WorldController: в материале «" + src.name + "» (шейдер " + (src.shader != null ? src.shader.name : "нет") + ") нет текстуры — объект будет одноцветным. Назначьте префабу его обычный материал HDRP/Lit с текстурой.", src);

        if (src.HasProperty("_BaseColor"))
            mat.SetColor("_BaseColor", src.GetColor("_BaseColor"));
        else if (src.HasProperty("_Color"))
            mat.SetColor("_BaseColor", src.GetColor("_Color"));

        // The colour texture comes from _BaseColorMap or, failing that, _MainTex, and always goes
        // into _BaseColorMap along with its tiling and offset.
        var texName = src.HasProperty("_BaseColorMap") ? "_BaseColorMap" : src.HasProperty("_MainTex") ? "_MainTex" : null;
        if (texName != null && src.GetTexture(texName) != null)
        {
            mat.SetTexture("_BaseColorMap", src.GetTexture(texName));
            mat.SetTextureScale("_BaseColorMap", src.GetTextureScale(texName));
            mat.SetTextureOffset("_BaseColorMap", src.GetTextureOffset(texName));
        }

        foreach (var name in LitTextures)
        {
            if (mat.HasProperty(name) && src.HasProperty(name) && src.GetTexture(name) != null)
                mat.SetTexture(name, src.GetTexture(name));
        }
        foreach (var name in LitFloats)
        {
            if (mat.HasProperty(name) && src.HasProperty(name))
                mat.SetFloat(name, src.GetFloat(name));
        }
        if (mat.HasProperty("_EmissiveColor") && src.HasProperty("_EmissiveColor"))
            mat.SetColor("_EmissiveColor", src.GetColor("_EmissiveColor"));
        // The alpha cutoff is copied into _Cutoff only when the source has alpha clipping on; a
        // flag value above 0.5 counts as on.
        if (src.HasProperty("_AlphaCutoffEnable") && src.GetFloat("_AlphaCutoffEnable") > 0.5f && src.HasProperty("_AlphaCutoff"))
            mat.SetFloat("_Cutoff", src.GetFloat("_AlphaCutoff"));

        clipMaterials[src] = mat;
        return mat;
    }

    /// <summary>Добавляет корень созданных объектов в список мира корабля, чтобы его движение их сдвигало.</summary>
    void RegisterRootInShip()
    {
        if (ship == null)
            return;

        // The array is rebuilt without null entries, such as a destroyed earlier root, and the
        // root is added only once.
        var list = new List<Transform>();
        if (ship.objectsWorld != null)
        {
            foreach (var t in ship.objectsWorld)
            {
                if (t != null)
                    list.Add(t);
            }
        }
        if (!list.Contains(root))
            list.Add(root);
        ship.objectsWorld = list.ToArray();
    }

    void GetArea(out Vector3 center, out Vector2 half)
    {
        // Example: water 40 by 12 with padding (6, 4) gives half sizes (26, 10) around the water's
        // position.
        if (useWaterSize && water != null)
        {
            center = water.transform.position;
            half = new Vector2(water.lengthX * 0.5f + spawnPadding.x, water.widthZ * 0.5f + spawnPadding.y);
        }
        else
        {
            // Without water sizing the zone centres on this object, but its height still follows
            // the water surface when water is set.
            center = transform.position;
            if (water != null)
                center.y = water.transform.position.y;
            half = new Vector2(areaSize.x * 0.5f, areaSize.y * 0.5f);
        }
        // Negative sizes or padding are clamped to zero, which makes LateUpdate skip wrapping.
        half.x = Mathf.Max(half.x, 0f);
        half.y = Mathf.Max(half.y, 0f);
    }

    /// <summary>
    /// The side is chosen in proportion to its length: with half sizes (26, 10) a draw from [0, 36)
    /// below 26 puts the point on a Z edge (chance 26/36), otherwise on an X edge.
    /// </summary>
    Vector3 RandomEdgePoint(Vector3 center, Vector2 half)
    {
        float x, z;
        // Сторона выбирается пропорционально её длине.
        if (RandomRange(0f, half.x + half.y) < half.x)
        {
            x = RandomRange(-half.x, half.x);
            z = rnd.Next(2) == 0 ? -half.y : half.y;
        }
        else
        {
            x = rnd.Next(2) == 0 ? -half.x : half.x;
            z = RandomRange(-half.y, half.y);
        }
        return new Vector3(center.x + x, center.y, center.z + z);
    }

    void WrapIfOutside(WorldObject obj, SpawnCategory cat, Vector3 center, Vector2 half)
    {
        var t = obj.transform;
        var p = t.position;
        var x = p.x - center.x;
        var z = p.z - center.z;
        // A point exactly on an edge is still inside, so freshly spawned objects on the perimeter
        // are not wrapped straight away.
        var outX = x < -half.x || x > half.x;
        var outZ = z < -half.y || z > half.y;

        if (cat == seaweed && seaweedFromSidesOnly && (outX || outZ))
        {
            // Водоросли возвращаются с той стороны, куда плывёт корабль.
            var vx = ship != null ? ship.WorldVelocity.x : 0f;
            // Seaweed comes back on the X edge matching the sign of the ship's X velocity; when
            // that is under 0.01 it goes to the side opposite its current one. Example: x -27 with
            // half 26 and no motion gives x = 26.
            x = (Mathf.Abs(vx) > 0.01f ? Mathf.Sign(vx) : (x < 0f ? 1f : -1f)) * half.x;
            z = RandomRange(-half.y, half.y);
        }
        else if (outX)
        {
            // X is checked before Z, so an object leaving through a corner comes back on the
            // opposite X edge with a new random Z.
            x = x < 0f ? half.x : -half.x;
            z = RandomRange(-half.y, half.y);
        }
        else if (outZ)
        {
            z = z < 0f ? half.y : -half.y;
            x = RandomRange(-half.x, half.x);
        }
        else
            return;

        // Height is drawn again from the category range; yaw, seabed placement, Rebase and bounds
        // then follow in that order.
        t.position = new Vector3(center.x + x, center.y + RandomRange(cat.minHeight, cat.maxHeight), center.z + z);
        RandomizeYaw(obj, cat);
        PlaceOnSeaBed(t, cat);
        if (obj.physics != null)
            obj.physics.Rebase();
        obj.MeasureBounds();
    }

    /// <summary>Ставит камни и водоросли нижним краем модели на песок, немного утапливая.</summary>
    void PlaceOnSeaBed(Transform t, SpawnCategory cat)
    {
        // Only rocks and seaweed with their flags on are moved, and only when the seabed is
        // active.
        if (seaBed == null || !seaBed.isActiveAndEnabled)
            return;

        float sink;
        if (cat == rocks && rocksOnSeaBed)
            sink = rocksSink;
        else if (cat == seaweed && seaweedOnSeaBed)
            sink = seaweedSink;
        else
            return;

        var p = t.position;
        // Starts from the pivot, so with no usable renderer the pivot itself is put on the sand.
        var bottom = p.y;
        var found = false;
        foreach (var r in t.GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                continue;
            var y = r.bounds.min.y;
            if (!found || y < bottom)
            {
                bottom = y;
                found = true;
            }
        }

        var ground = seaBed.GetHeight(p.x, p.z);
        // Shifts the object so its lowest point sits sink below the sand. Example: pivot -5.8,
        // lowest point -6.3, sand -7.0, sink 0.15 gives a shift of -0.85, so the pivot ends at
        // -6.65 and the lowest point at -7.15.
        p.y += ground - sink - bottom;
        t.position = p;
    }

    void RandomizeYaw(WorldObject obj, SpawnCategory cat)
    {
        // The yaw is multiplied on the left, so it turns the saved rotation about the world up
        // axis.
        obj.transform.rotation = cat.randomYaw
            ? Quaternion.Euler(0f, RandomRange(0f, 360f), 0f) * obj.baseRotation
            : obj.baseRotation;
    }

    float RandomRange(float a, float b)
    {
        // Uniform in [a, b); equal bounds always give that value, and swapped bounds still give a
        // value between them.
        return a + (float)rnd.NextDouble() * (b - a);
    }

    [System.Serializable]
    public class PrefabChance
    {
        [Tooltip("Префаб. Размер берётся из префаба как есть")]
        public GameObject prefab;
        [Tooltip("Шанс появления относительно остальных префабов списка. 10 и 1 — первый будет встречаться в 10 раз чаще. 0 — не появляется. Сумма не обязана быть равна 100")]
        [Min(0)] public float chance = 1f;
    }

    [System.Serializable]
    public class SpawnCategory
    {
        [Tooltip("Объекты плавают: держатся на поверхности, качаются на волнах, вокруг них рисуется обводка (PhysicController)")]
        public bool floats;
        [Tooltip("Префабы этого типа и шанс каждого. Чем больше шанс, тем чаще префаб выбирается")]
        public List<PrefabChance> objects = new List<PrefabChance>();
        /// <summary>
        /// Old list without chances; it is kept only so MigrateOldList can move its entries into
        /// objects.
        /// </summary>
        [HideInInspector]
        public List<GameObject> prefabs = new List<GameObject>();
        [Tooltip("Сколько объектов этого типа держать в зоне")]
        [Min(0)] public int count = 10;
        [Tooltip("Нижняя граница высоты относительно уровня воды в покое (0 — поверхность, минус — глубже)")]
        public float minHeight = -6f;
        [Tooltip("Верхняя граница высоты относительно уровня воды в покое")]
        public float maxHeight = -5f;
        [Tooltip("Случайный поворот вокруг вертикальной оси")]
        public bool randomYaw = true;

        /// <summary>
        /// Live instances of this category are not serialized; they are filled by SpawnObject and
        /// emptied by Respawn.
        /// </summary>
        [System.NonSerialized]
        public readonly List<WorldObject> instances = new List<WorldObject>();

        public SpawnCategory()
        {
        }

        public SpawnCategory(int count, float minHeight, float maxHeight, bool floats = false)
        {
            this.count = count;
            this.minHeight = minHeight;
            this.maxHeight = maxHeight;
            this.floats = floats;
        }

        /// <summary>Переносит префабы из старого списка без шансов в objects.</summary>
        public bool MigrateOldList()
        {
            // Returns true only when something was moved; clearing the old list afterwards makes
            // repeat calls do nothing.
            if (prefabs == null || prefabs.Count == 0)
                return false;
            if (objects == null)
                objects = new List<PrefabChance>();
            foreach (var p in prefabs)
            {
                if (p != null)
                    objects.Add(new PrefabChance { prefab = p, chance = 1f });
            }
            prefabs.Clear();
            return true;
        }

        /// <summary>Случайный префаб с учётом шансов; если все шансы нулевые — любой с равной вероятностью.</summary>
        public GameObject Pick(System.Random rnd)
        {
            if (objects == null)
                return null;

            // First pass counts usable entries and sums the chances, treating negative chances as
            // zero.
            var total = 0f;
            var valid = 0;
            for (var i = 0; i < objects.Count; i++)
            {
                var entry = objects[i];
                if (entry == null || entry.prefab == null)
                    continue;
                valid++;
                total += Mathf.Max(0f, entry.chance);
            }
            if (valid == 0)
                return null;

            // If every chance is zero, each usable entry gets weight 1: with three entries the
            // roll falls in [0, 3).
            var equal = total <= 0f;
            var roll = (float)rnd.NextDouble() * (equal ? valid : total);
            GameObject last = null;
            for (var i = 0; i < objects.Count; i++)
            {
                var entry = objects[i];
                if (entry == null || entry.prefab == null)
                    continue;
                var weight = equal ? 1f : Mathf.Max(0f, entry.chance);
                if (weight <= 0f)
                    continue;
                last = entry.prefab;
                // Walks the weights: chances 10 and 1 give a roll in [0, 11), so rolls below 10
                // pick the first prefab and the rest pick the second.
                if (roll < weight)
                    return entry.prefab;
                roll -= weight;
            }
            // If rounding leaves the roll past the last weight, the last entry with a positive
            // weight is returned.
            return last;
        }
    }
}
