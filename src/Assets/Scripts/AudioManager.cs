using UnityEngine;

/// <summary>
/// Фоновые звуки, завязанные на уже существующую логику:
///  - погода: WeatherController.WeatherClasses (None/small/medium/high) выбирает зацикленный
///    фон погоды и, во время грозы (high), раскаты грома поверх него;
///  - шум воды: зацикленный звук воды, громкость которого следует за SpeedNormalized корабля.
/// На любом объекте сцены. В инспекторе назначаются клипы: WeatherList[i] соответствует
/// weather.nowWeather == i, Water[i] — той же погоде
/// (можно положить один клип — он будет для любой погоды), groza — раскаты грома.
/// </summary>
public class AudioManager : MonoBehaviour
{
    // Два зацикленных канала (активный + предыдущий, плавно затухающий) — смена погоды
    // или скорости корабля происходит через crossfade, без щелчка.
    private class LoopChannel
    {
        private readonly AudioSource[] sources = new AudioSource[2];
        private readonly float[] fade = new float[2];
        private int active = 0;

        public LoopChannel(GameObject host)
        {
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource s = host.AddComponent<AudioSource>();
                s.loop = true;
                s.playOnAwake = false;
                s.spatialBlend = 0f;
                s.volume = 0f;
                sources[i] = s;
            }
        }

        public void SetClip(AudioClip clip)
        {
            if (sources[active].clip == clip)
                return;
            active = 1 - active;
            sources[active].clip = clip;
            fade[active] = 0f;
            if (clip != null)
                sources[active].Play();
        }

        // fadeStep — на сколько за кадр сдвигается каждый канал (1 / длительность crossfade в секундах);
        // volume — целевая громкость активного канала до умножения на fade.
        public void Update(float volume, float fadeStep)
        {
            for (int i = 0; i < sources.Length; i++)
            {
                bool isActive = (i == active) && sources[i].clip != null;
                fade[i] = Mathf.MoveTowards(fade[i], isActive ? 1f : 0f, fadeStep);
                sources[i].volume = volume * fade[i];
                if (!isActive && fade[i] <= 0f && sources[i].isPlaying)
                    sources[i].Stop();
                if (isActive && !sources[i].isPlaying)
                    sources[i].Play();
            }
        }
    }

    [Header("Клипы")]
    [Tooltip("Фон погоды без грома: 0 — None, 1 — small, 2 — medium, 3 — high")]
    public AudioClip[] WeatherList;
    [Tooltip("Раскаты грома (выбирается случайный)")]
    public AudioClip[] groza;
    [Tooltip("Шум воды при движении корабля: 0 — None, 1 — small, 2 — medium, 3 — high. " +
             "Можно положить один клип — он будет для любой погоды")]
    public AudioClip[] Water;

    [Header("Громкость")]
    [Range(0f, 1f)] public float weatherVolume = 0.6f;
    [Range(0f, 1f)] public float waterVolume = 0.7f;
    [Range(0f, 1f)] public float thunderVolume = 1f;

    [Header("Плавность")]
    [Tooltip("За сколько секунд один зацикленный звук сменяется другим при смене погоды")]
    [Min(0.01f)] public float crossfadeDuration = 3f;
    [Tooltip("Как быстро шум воды нарастает и стихает вслед за скоростью корабля")]
    [Min(0.01f)] public float waterResponse = 2f;
    [Tooltip("Громкость воды, когда корабль стоит, как доля от waterVolume (0 — вода слышна только в движении)")]
    [Range(0f, 1f)] public float waterIdleVolume = 0f;

    [Header("Гром")]
    [Tooltip("Пауза между раскатами в миллисекундах: от (x) и до (y)")]
    public Vector2 thunderIntervalMs = new Vector2(4000f, 12000f);
    [Tooltip("Случайное изменение высоты звука грома, чтобы раскаты не звучали одинаково")]
    [Range(0f, 0.3f)] public float thunderPitchVariation = 0.1f;

    [Header("Ссылки")]
    [Tooltip("Погода. Если пусто — найдётся автоматически")]
    public WeatherController weather;
    [Tooltip("Корабль. Если пусто — найдётся автоматически")]
    public ShipController ship;

    private LoopChannel weatherChannel;
    private LoopChannel waterChannel;
    private AudioSource thunderSource;
    private float nextThunderTime = -1f;
    private float waterLevel; // 0..1, сглаженная абсолютная скорость корабля
    private bool wasStorm;

    void Start()
    {
        if (weather == null)
            weather = FindFirstObjectByType<WeatherController>();
        if (ship == null)
            ship = FindFirstObjectByType<ShipController>();

        weatherChannel = new LoopChannel(gameObject);
        waterChannel = new LoopChannel(gameObject);

        thunderSource = gameObject.AddComponent<AudioSource>();
        thunderSource.loop = false;
        thunderSource.playOnAwake = false;
        thunderSource.spatialBlend = 0f;
    }

    void Update()
    {
        if (weatherChannel == null)
            return;

        int level = weather != null ? (int)weather.nowWeather : 0;
        float fadeStep = Time.unscaledDeltaTime / crossfadeDuration;

        weatherChannel.SetClip(PickByLevel(WeatherList, level));
        weatherChannel.Update(weatherVolume, fadeStep);

        float speedTarget = ship != null ? Mathf.Abs(ship.SpeedNormalized) : 0f;
        waterLevel = Mathf.MoveTowards(waterLevel, Mathf.Clamp01(speedTarget), Time.deltaTime * waterResponse);
        waterChannel.SetClip(PickByLevel(Water, level));
        waterChannel.Update(waterVolume * Mathf.Lerp(waterIdleVolume, 1f, waterLevel), fadeStep);

        UpdateThunder();
    }

    // Гром — только во время грозы (WeatherController.WeatherClasses.high), раскаты через
    // случайные интервалы, расписание сбрасывается, когда гроза кончается.
    private void UpdateThunder()
    {
        bool storm = weather != null && weather.nowWeather == WeatherController.WeatherClasses.high;
        if (!storm)
        {
            wasStorm = false;
            return;
        }

        if (!wasStorm)
        {
            wasStorm = true;
            ScheduleNextThunder();
        }

        if (Time.time < nextThunderTime)
            return;

        ScheduleNextThunder();
        if (groza == null || groza.Length == 0)
            return;

        AudioClip clip = groza[Random.Range(0, groza.Length)];
        if (clip == null)
            return;

        thunderSource.pitch = 1f + Random.Range(-thunderPitchVariation, thunderPitchVariation);
        thunderSource.PlayOneShot(clip, thunderVolume * Random.Range(0.75f, 1f));
    }

    private void ScheduleNextThunder()
    {
        float minMs = Mathf.Max(0f, Mathf.Min(thunderIntervalMs.x, thunderIntervalMs.y));
        float maxMs = Mathf.Max(minMs, Mathf.Max(thunderIntervalMs.x, thunderIntervalMs.y));
        nextThunderTime = Time.time + Random.Range(minMs, maxMs) / 1000f;
    }

    // level: 0 — None, 1 — small, 2 — medium, 3 — high.
    // Список может быть короче 4: берём последний клип, null — если список пуст.
    private static AudioClip PickByLevel(AudioClip[] list, int level)
    {
        if (list == null || list.Length == 0)
            return null;
        return list[Mathf.Clamp(level, 0, list.Length - 1)];
    }
}
