/*
 * Builds a looping world-space particle system above the water once at Start, then each frame
 * eases the rain strength toward the value mapped from the current weather state. Emission rate,
 * wind drift and drop colour all follow from that strength. Start fills missing references,
 * creates the particles, then sets Intensity straight to its target, so a scene that opens
 * mid-storm starts at full rain instead of fading in. Colour darkening only reaches the material
 * made at runtime; an assigned rainMaterial is never recoloured.
 */
using UnityEngine;




//Скрипт управляет частицами дождя: сам создаёт систему частиц над водой и двигает капли.
//У него не физика. Нет коллайдеров и Rigidbody,
//Он просто создаёт и двигает капли дождя

//Скрипт спрашивает у WeatherController, какая сейчас погода, и в зависимости от неё задаёт силу дождя.
//Цвет капель темнеет, когда света мало (по DayCircle)
public class RainController : MonoBehaviour
{
    [Header("Ссылки")]
    [Tooltip("Погода. Если пусто — найдётся автоматически")]
    public WeatherController weather;
    [Tooltip("Вода: над ней идёт дождь. Если пусто — найдётся автоматически")]
    public WaterController water;
    [Tooltip("Корабль: при его движении капли сносит назад. Необязательно")]
    public ShipController ship;
    [Tooltip("Материал капель. Если пусто — создаётся из шейдера Custom/RainDrop")]
    public Material rainMaterial;

    [Header("Сила дождя по погоде (0 — нет дождя, 1 — максимальный)")]
    //Скрипт спрашивает у погоды, какой сейчас nowWeather (enum)
    //Т.Е. если WeatherController сказал "дождь = medium", скрипт просто берёт готовое число rainAtMedium из Инспектора
    //То есть это заранее настроенные силы для стадий дождя
    //Сила дождя плавно идёт к этому числу за changeDuration секунд
    [Range(0, 1)] public float rainAtNone = 0f;
    [Range(0, 1)] public float rainAtSmall;
    [Range(0, 1)] public float rainAtMedium = 0.25f;
    [Range(0, 1)] public float rainAtHigh = 1f;

    [Tooltip("За сколько секунд дождь полностью усиливается или стихает")]
    [Min(0.01f)] public float changeDuration = 6f;

    [Header("Капли")]
    [Tooltip("Капель в секунду при максимальном дожде")]
    [Min(0)] public float maxDropsPerSecond = 2500f;
    [Tooltip("Скорость падения")]
    [Min(1)] public float fallSpeed = 22f;
    [Tooltip("Толщина капли")]
    [Min(0.001f)] public float dropWidth = 0.03f;
    [Tooltip("Длина штриха капли (вытягивается по скорости)")]
    [Min(0)] public float dropStretch = 0.035f;
    [Tooltip("Цвет и прозрачность капель")]
    public Color dropColor = new Color(0.8f, 0.88f, 1f, 0.45f);

    [Header("Ветер")]
    [Tooltip("Снос капель по X и Z при максимальном дожде (при слабом дожде ветер слабее)")]
    public Vector2 wind = new Vector2(-6f, 0f);

    [Header("Область")]
    [Tooltip("Высота над водой, с которой падают капли")]
    [Min(1)] public float height = 14f;
    [Tooltip("Запас области по X с каждой стороны (чтобы при ветре дождь закрывал края)")]
    [Min(0)] public float extraLengthX = 8f;

    // Current rain strength assigned with WeatherController states
    public float Intensity { get; private set; }

    ParticleSystem ps;
    Material runtimeMaterial;

    /// <summary>
    /// Cached once so the per-frame SetColor avoids a string lookup.
    /// </summary>
    static readonly int ColorId = Shader.PropertyToID("_Color");

    void Start()
    {
        if (weather == null) weather = FindFirstObjectByType<WeatherController>();
        if (water == null) water = FindFirstObjectByType<WaterController>();
        if (ship == null) ship = FindFirstObjectByType<ShipController>();

        // The system is created with zero emission; the first Update sets the real rate from
        // Intensity.
        CreateParticles();
        Intensity = TargetIntensity();
    }

    void OnDestroy()
    {
        // Only the runtime-made material is owned here; an assigned rainMaterial is left alone.
        if (runtimeMaterial != null) Destroy(runtimeMaterial);
    }

    void Update()
    {
        if (ps == null) return;

        // Example: changeDuration 6 and a target of 0.25 from 0 gives a ramp of 0.25 × 6 = 1.5
        // seconds.
        Intensity = Mathf.MoveTowards(Intensity, TargetIntensity(), Time.deltaTime / changeDuration);

        var emission = ps.emission;
        // Example: 2500 × 0.25 = 625 drops per second at medium.
        emission.rateOverTime = maxDropsPerSecond * Intensity;

        // Example: wind (-6, 0) gives -2.4 on X at strength 0 and -6 at strength 1.
        Vector2 w = wind * Mathf.Lerp(0.4f, 1f, Intensity);
        // The ship's velocity is subtracted so drops drift backward relative to a moving ship.
        if (ship != null) w -= ship.WorldVelocity;

        var v = ps.velocityOverLifetime;
        v.x = w.x;
        // Falling comes from startSpeed along the system's rotated +Z, so no vertical extra
        // velocity is needed.
        v.y = 0;
        v.z = w.y;

        if (runtimeMaterial != null)
        {
            float light = DayCircle.Instance != null ? DayCircle.Instance.CurrentIntensityFactor : 1f;
            Color c = dropColor;
            // Light 0 gives 0.2 and light 1 gives 1, so drops never go fully black; example: light
            // 0.5 gives 0.6. Alpha is kept.
            float paleness = Mathf.Lerp(0.2f, 1f, Mathf.Clamp01(light));
            runtimeMaterial.SetColor(ColorId, new Color(c.r * paleness, c.g * paleness, c.b * paleness, c.a));
        }
    }

    float TargetIntensity()
    {
        // Without weather the target is 0, so any rain fades out.
        if (weather == null) return 0f;
        switch (weather.nowWeather)
        {
            case WeatherController.WeatherClasses.small:  return rainAtSmall;
            case WeatherController.WeatherClasses.medium: return rainAtMedium;
            case WeatherController.WeatherClasses.high:   return rainAtHigh;
            // Covers none and any other enum value.
            default: return rainAtNone;
        }
    }

    void CreateParticles()
    {
        Vector3 center = water != null ? water.transform.position : transform.position;
        // Fallback sizes apply when no water exists; example: water 40 long with extraLengthX 8
        // gives a 56-unit-wide emitter.
        float lengthX = (water != null ? water.lengthX : 40f) + extraLengthX * 2f;
        float widthZ = water != null ? water.widthZ : 12f;
        float depthY = water != null ? water.depthY : 6f;

        GameObject go = new GameObject("RainParticles");
        go.transform.SetParent(transform, false);
        go.transform.position = center + Vector3.up * height;
        go.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // +Z системы частиц смотрит вниз

        ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared so all modules are set before the single Play at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = new ParticleSystem.MinMaxCurve(fallSpeed * 0.85f, fallSpeed * 1.15f);
        // Lifetime lets even the slowest drop fall from the emitter to the water floor; example:
        // (14 + 6) / (22 × 0.85) ≈ 1.07 s.
        main.startLifetime = (height + depthY) / (fallSpeed * 0.85f);
        main.startSize = new ParticleSystem.MinMaxCurve(dropWidth * 0.7f, dropWidth * 1.3f);
        main.startColor = Color.white; // цвет задаётся материалом
        main.gravityModifier = 0f;
        // Cap is rate × lifetime with 20% headroom plus 100; defaults give ceil(2500 × 1.0695 ×
        // 1.2) + 100 = 3309.
        main.maxParticles = Mathf.CeilToInt(maxDropsPerSecond * (height + depthY) / (fallSpeed * 0.85f) * 1.2f) + 100;

        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box; // ось Y коробки — ширина по Z сцены
        // Local X spans the water length, local Y maps to world Z after the rotation, and the thin
        // third axis keeps drops starting at one height.
        shape.scale = new Vector3(lengthX, widthZ, 0.1f);

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        // World space makes the values written in Update act on world axes despite the 90°
        // rotation.
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = 0f; vel.y = 0f; vel.z = 0f;

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch; // растягиваются по скорости — капли-штрихи
        // Streak length grows with drop speed, so faster or wind-blown drops draw longer.
        r.velocityScale = dropStretch;
        r.lengthScale = 1f;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        if (rainMaterial != null)
        {
            r.sharedMaterial = rainMaterial;
        }
        else
        {
            // If the shader is missing, no material is set and runtimeMaterial stays null, so
            // colour updates are skipped.
            Shader shader = Shader.Find("Custom/RainDrop");
            if (shader != null)
            {
                runtimeMaterial = new Material(shader) { name = "RainDrop (auto)" };
                runtimeMaterial.SetColor(ColorId, dropColor);
                r.sharedMaterial = runtimeMaterial;
            }
            else
            {
                Debug.LogWarning("RainController: шейдер Custom/RainDrop не найден. " +
                                 "Добавьте RainDrop.shader в проект или назначьте rainMaterial.", this);
            }
        }

        ps.Play();
    }
}
