/*
 * Switches between day and night every phaseDuration seconds and raises DayStarted or NightStarted
 * on each switch, plus once in Start for the starting phase. Each frame NightBlend moves toward 0
 * or 1 over transitionDuration, and the day and night weather multipliers ease toward the static
 * floatsModificatorIntensity. ApplyLight then combines these into CurrentIntensityFactor. That
 * factor sets the global shader sun colour and, when a sun is assigned, the light's colour and its
 * intensity relative to the value read at Start. The first instance registers itself in Instance,
 * and any later components remove themselves.
 */
using UnityEngine;
using System;

public class DayCircle : MonoBehaviour
{
    public static DayCircle Instance;

    /// <summary>
    /// Weather multipliers: index 0 is day, index 1 is night. A missing entry counts as 1 and a
    /// negative one as 0 (see GetModifier).
    /// </summary>
    public static float[] floatsModificatorIntensity = { 1f, 1f };

    [Header("Таймер")]
    [Tooltip("Сколько секунд длится день и сколько ночь")]
    [Min(1f)] public float phaseDuration = 60f;
    [Tooltip("Целые секунды, прошедшие с начала текущего дня/ночи")]
    public int timeInt;
    [Tooltip("Точное время с начала текущего дня/ночи, секунды")]
    public float Ftime;
    [Tooltip("Начинать игру с ночи")]
    public bool startAtNight = false;

    [Header("Освещение (необязательно)")]
    [Tooltip("Солнце (Directional Light). Если пусто — меняются только таймер и события")]
    public Light sun;
    [Tooltip("За сколько секунд освещение плавно переходит от дня к ночи и обратно")]
    [Min(0.01f)] public float transitionDuration = 10f;
    [Tooltip("Цвет солнца днём")]
    public Color dayColor = new Color(1f, 0.96f, 0.88f);
    [Tooltip("Цвет света ночью")]
    public Color nightColor = new Color(0.35f, 0.45f, 0.8f);
    [Tooltip("Яркость днём как доля от исходной яркости источника света (она берётся из него при старте)")]
    [Range(0f, 1f)] public float dayIntensityFactor = 1f;
    [Tooltip("Яркость ночью как доля от исходной яркости источника света")]
    [Range(0f, 1f)] public float nightIntensityFactor = 0.03f;
    [Tooltip("Насколько тёмными могут стать объекты мира ночью (0 — совсем чёрные, 1 — не темнеют)")]
    [Range(0f, 1f)] public float minObjectLight = 0.15f;
    [Tooltip("За сколько секунд свет переходит к новым множителям погоды")]
    [Min(0.01f)] public float weatherTransitionDuration = 5f;
    public float CurrentIntensityFactor { get; private set; } = 1f;

    public bool IsNight { get; private set; }
    public float NightBlend { get; private set; }

    public event Action DayStarted;
    public event Action NightStarted;

    /// <summary>
    /// The sun's intensity as read in Start. Every later intensity is a fraction of this value.
    /// </summary>
    private float baseIntensity;

    // Множители погоды: плавно стремятся к floatsModificatorIntensity
    // (индекс 0 — день, 1 — ночь).
    private float dayModifier = 1f;
    private float nightModifier = 1f;

    private static readonly int WorldSunDirId = Shader.PropertyToID("_WorldSunDir");
    private static readonly int WorldSunColorId = Shader.PropertyToID("_WorldSunColor");

    public void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            // Destroy(this) removes only the duplicate component, not its GameObject.
            Destroy(this);
        }
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    void Start()
    {
        if (sun != null)
            baseIntensity = sun.intensity;

        IsNight = startAtNight;
        NightBlend = IsNight ? 1f : 0f;
        Ftime = 0f;
        timeInt = 0;
        // Start sets the multipliers straight to their targets, so the first frame does not fade
        // in from 1.
        dayModifier = GetModifier(0);
        nightModifier = GetModifier(1);
        ApplyLight();

        if (IsNight)
            NightStarted?.Invoke();
        else
            DayStarted?.Invoke();
    }

    public void Update()
    {
        Ftime += Time.deltaTime;
        // Subtracting keeps the overshoot. With phaseDuration 60 and Ftime reaching 60.02, the new
        // phase starts at 0.02. Only one switch can happen per frame.
        if (Ftime >= phaseDuration)
        {
            Ftime -= phaseDuration;
            IsNight = !IsNight;
            if (IsNight)
                NightStarted?.Invoke();
            else
                DayStarted?.Invoke();
        }

        timeInt = Mathf.FloorToInt(Ftime);

        float target = IsNight ? 1f : 0f;
        // With transitionDuration 10, NightBlend moves 0.1 per second, so a full fade takes 10
        // seconds after each switch.
        NightBlend = Mathf.MoveTowards(NightBlend, target, Time.deltaTime / transitionDuration);

        // Плавно к текущим модификаторам погоды — мгновенный скачок давал бы видимый разрыв.
        float step = Time.deltaTime / weatherTransitionDuration;
        dayModifier = Mathf.MoveTowards(dayModifier, GetModifier(0), step);
        nightModifier = Mathf.MoveTowards(nightModifier, GetModifier(1), step);

        ApplyLight();
    }

    private static float GetModifier(int index)
    {
        float[] modifiers = floatsModificatorIntensity;
        if (modifiers == null || modifiers.Length <= index)
            return 1f;
        return Mathf.Max(0f, modifiers[index]);
    }

    private void ApplyLight()
    {
        // SmoothStep eases both ends. At NightBlend 0.5, t is 0.5, and with default factors and
        // multipliers of 1 the result is Lerp(1, 0.03, 0.5) = 0.515.
        float t = Mathf.SmoothStep(0f, 1f, NightBlend);
        float dayFactor = dayIntensityFactor * dayModifier;
        float nightFactor = nightIntensityFactor * nightModifier;
        CurrentIntensityFactor = Mathf.Lerp(dayFactor, nightFactor, t);

        // minObjectLight is a floor. At full night with a factor of 0.03, the shader colour is
        // nightColor × 0.15, while the light itself drops to 0.03 of base.
        Color worldSunColor = Color.Lerp(dayColor, nightColor, t) * Mathf.Max(CurrentIntensityFactor, minObjectLight);
        Shader.SetGlobalVector(WorldSunColorId, new Vector4(worldSunColor.r, worldSunColor.g, worldSunColor.b, 1f));

        if (sun != null)
        {
            // The vector points from the scene toward the sun, with w = 0 so it is treated as a
            // direction. Without a sun the global keeps whatever value it had before.
            Vector3 worldSunDir = -sun.transform.forward;
            Shader.SetGlobalVector(WorldSunDirId, new Vector4(worldSunDir.x, worldSunDir.y, worldSunDir.z, 0f));
        }

        if (sun == null)
            return;

        sun.color = Color.Lerp(dayColor, nightColor, t);
        sun.intensity = baseIntensity * CurrentIntensityFactor;
    }
}
