using UnityEngine;

/// <summary>
/// Управляет погодой. Категория задаётся в Inspector (enum). Погода влияет
/// на WaterController и DayCircle.
///
/// Как повесить главный компонент на сцену (3 шага):
///   1. GameObject → Create Empty → переименуй "WeatherController".
///   2. Перетащи этот скрипт (Project) на этот объект. Вода назначится сама.
///   3. В Inspector → погода: None / Small / Medium / High.
///
/// Смена погоды по времени в пути (фиктивный день):
///   - Таймер идёт, только пока игрок плывёт ВПЕРЁД. Стоит/назад/не движется —
///     таймер не тянется, погода не меняется. Так "день" на реке = ход вперёд.
///   - Через каждые changeInterval секунд хода погода меняется сама.
///   - Куда меняется — задаётся полем changeMode в Inspector.
/// </summary>
public class WeatherController : MonoBehaviour
{
    [Header("Смена погоды по времени в пути")]
    [Tooltip("Менять погоду автоматически. Таймер идёт, только пока игрок плывёт вперёд (зажата клавиша хода и корабль движется)")]
    public bool autoChange = true;

    [Tooltip("Сколько секунд хода вперёд проходит между сменами погоды")]
    [Min(1f)]
    public float changeInterval = 30f;

    [Tooltip("Как выбирается новая погода: Neighbour — на один уровень вверх или вниз (плавно), Random — любая другая, Worse — каждый раз на уровень хуже")]
    public ChangeMode changeMode = ChangeMode.Neighbour;

    [Tooltip("Корабль, по которому определяется движение вперёд. Если пусто — найдётся автоматически")]
    public ShipController ship;

    [Tooltip("Сколько секунд хода уже набрано до следующей смены (только для просмотра)")]
    public float travelTimer;

    [Tooltip("Текущая погода. Можно менять прямо в Inspector во время игры или через SetWeather()")]
    public WeatherClasses nowWeather = WeatherClasses.None;

    [Tooltip("Вода, на которую влияет погода. Если пусто — найдётся автоматически")]
    public WaterController water;

    private WeatherClasses appliedWeather;
    private bool applied;

    /// <summary>Сколько секунд хода осталось до следующей смены погоды.</summary>
    public float TimeToNextChange => Mathf.Max(0f, changeInterval - travelTimer);

    /// <summary>
    /// Order matters: PickNextWeather treats these as indices 0..3 with high as the maximum.
    /// </summary>
    public enum WeatherClasses { None, small, medium, high }

    public enum ChangeMode
    {
        [InspectorName("Neighbour — на соседний уровень")] Neighbour,
        [InspectorName("Random — любой другой уровень")] Random,
        [InspectorName("Worse — только хуже, до high")] Worse
    }

    public void Start()
    {
        if (water == null)
            water = FindFirstObjectByType<WaterController>();

        if (ship == null)
            ship = FindFirstObjectByType<ShipController>();

        UpdateWeather();
    }

    private void Update()
    {
        // На случай, если nowWeather поменяли прямо в Inspector во время игры
        if (!applied || appliedWeather != nowWeather)
            UpdateWeather();

        // Without a ship or forward motion the timer pauses and keeps its value rather than
        // resetting.
        if (autoChange && ship != null && ship.IsMovingForward)
        {
            travelTimer += Time.deltaTime;

            if (travelTimer >= changeInterval)
            {
                // The timer restarts from zero, so time past changeInterval in this frame is not
                // carried over.
                travelTimer = 0f;
                SetWeather(PickNextWeather());
            }
        }
    }

    /// <summary>Выбрать следующую погоду по changeMode.</summary>
    public WeatherClasses PickNextWeather()
    {
        int current = (int)nowWeather;

        // Once at high this keeps returning high, so later changes reapply the same weather.
        if (changeMode == ChangeMode.Worse)
            return (WeatherClasses)Mathf.Min(current + 1, (int)WeatherClasses.high);

        if (changeMode == ChangeMode.Random)
        {
            // Любой уровень, кроме текущего
            int next = Random.Range(0, (int)WeatherClasses.high);
            if (next >= current)
                next++;
            return (WeatherClasses)next;
        }

        // Neighbour: соседний уровень вверх или вниз
        int dir = Random.value < 0.5f ? -1 : 1;
        // At an edge the step is mirrored, so None always goes to small and high always goes to
        // medium.
        if (current + dir < 0 || current + dir > (int)WeatherClasses.high)
            dir = -dir;

        return (WeatherClasses)(current + dir);
    }

    /// <summary>Поставить погоду из кода.</summary>
    public void SetWeather(WeatherClasses weather)
    {
        nowWeather = weather;
        UpdateWeather();
    }

    public void UpdateWeather()
    {
        applied = true;
        appliedWeather = nowWeather;

        // A value of 1 means no effect; these stay if nowWeather matches no branch.
        float waterIntensity = 1f;
        float waterSpeed = 1f;
        float waterSize = 1f;

        // Нет погоды — влияния нет
        if (nowWeather == WeatherClasses.None)
        {
            DayCircle.floatsModificatorIntensity = new float[] { 1f, 1f };
            waterIntensity = 1f;
            waterSpeed = 1f;
            waterSize = 1f;
        }

        // Маленькая погода — небольшая волна
        if (nowWeather == WeatherClasses.small)
        {
            DayCircle.floatsModificatorIntensity = new float[] { 0.8f, 0.8f };
            waterIntensity = 2f;
            waterSpeed = 1.15f;
            waterSize = 1.1f;
        }

        // Средняя погода — заметная волна
        if (nowWeather == WeatherClasses.medium)
        {
            DayCircle.floatsModificatorIntensity = new float[] { 0.6f, 0.6f };
            waterIntensity = 2f;
            waterSpeed = 1.6f;
            waterSize = 1.25f;
        }

        // Большая погода — сильная волна
        if (nowWeather == WeatherClasses.high)
        {
            DayCircle.floatsModificatorIntensity = new float[] { 0.5f, 0.6f };
            waterIntensity = 3f;
            waterSpeed = 1.6f;
            waterSize = 1.6f;
        }

        // Without water only DayCircle is affected.
        if (water != null)
            water.SetWeatherMultipliers(waterIntensity, waterSpeed, waterSize);
    }
}
