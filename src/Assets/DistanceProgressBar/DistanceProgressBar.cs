using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Полоса прогресса по пройденному пути.
//
// Заливка и метка — две независимые части полосы.
// У каждой есть переключатель показа и вид по умолчанию.
// Свои Image (RectTransform) можно подставить через инспектор.
//
// Заливка растягивается, метка двигается.
// Если назначить свои Image, их размер и поворот задаются в инспекторе,
// скрипт меняет только привязку и положение.
[RequireComponent(typeof(RectTransform))]
public class DistanceProgressBar : MonoBehaviour
{
    [Tooltip("Сколько километров нужно проплыть, чтобы полоса заполнилась целиком")]
    [Min(0.001f)]
    public float targetKm = 10f;

    [Tooltip("Да — если в WorldController задан конечный остров, длина берётся оттуда (endDistanceKm), и полоса заполняется ровно к финишу")]
    public bool targetFromWorld = true;

    [Tooltip("WorldController, который считает пройденный путь. Если пусто — найдётся автоматически")]
    public WorldController world;

    [Header("Линия (растягивается)")]
    [Tooltip("Показывать линию заполнения")]
    public bool showFill = true;
    [Tooltip("Своя линия (дочерний UI-объект панели). Если пусто — создаётся автоматически")]
    public RectTransform fill;

    [Tooltip("Цвет линии, созданной автоматически (на свою линию не влияет)")]
    public Color fillColor = new Color(0.15f, 0.45f, 1f, 1f);

    [Header("Метка (двигается)")]
    [Tooltip("Показывать метку")]
    public bool showMarker = true;
    [Tooltip("Своя метка (дочерний UI-объект панели). Размер метки не меняется. Если пусто — создаётся белый квадрат")]
    public RectTransform marker;

    [Tooltip("Цвет метки, созданной автоматически (на свою метку не влияет)")]
    public Color markerColor = Color.white;

    [Tooltip("Да — метка целиком остаётся внутри панели. Нет — по краям панели идёт центр метки, и она наполовину выступает")]
    public bool keepInside = true;

    [Header("Движение")]
    [Tooltip("Плавность: как быстро полоса догоняет настоящее значение. 0 — мгновенно")]
    [Min(0f)]
    public float smoothSpeed = 4f;

    [Tooltip("Вызывается один раз, когда корабль доплыл до targetKm")]
    public UnityEvent onReached;

    RectTransform bar;
    float shown;

    // Дистанция, к которой заполняется полоса.
    // При targetFromWorld она берётся из мира: ровно до конечного острова.
    public float TargetKm
    {
        get
        {
            // The world length is used only when a final island prefab is set and its distance is
            // positive. Otherwise targetKm is used, floored at 0.001 even if set below the
            // inspector minimum, so Progress never divides by zero.
            if (targetFromWorld && world != null && world.endIslandPrefab != null && world.endDistanceKm > 0f)
                return world.endDistanceKm;
            return Mathf.Max(targetKm, 0.001f);
        }
    }

    public float Progress
    {
        get
        {
            if (world == null) return 0f;
            // With no world the bar stays empty. Distance past the target still shows a full bar.
            return Mathf.Clamp01(world.DistanceKm / TargetKm);
        }
    }
    public bool Reached { get; private set; }

    void Awake()
    {
        bar = (RectTransform)transform;
        if (world == null) world = FindFirstObjectByType<WorldController>();
        if (fill == null && showFill) fill = CreatePart("Fill", fillColor);
        if (marker == null && showMarker)
        {
            marker = CreatePart("Marker", markerColor);
            // The auto marker is a square as tall as the panel, at least 4 units. A 20-unit-high
            // panel gives a 20×20 marker.
            float m = Mathf.Max(4f, bar.rect.height);
            marker.sizeDelta = new Vector2(m, m);
        }
        // The bar starts empty and is laid out once before the first Update, so it does not flash
        // at a default layout.
        shown = 0f;
        Apply(shown);
    }

    // Создаёт дочерний UI-объект панели с Image заданного цвета.
    RectTransform CreatePart(string partName, Color color)
    {
        var go = new GameObject(partName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
        {
            // Объект получает слой панели
            layer = gameObject.layer
        };
        var r = go.GetComponent<RectTransform>();
        r.SetParent(transform, false);
        r.SetAsLastSibling();
        var img = go.GetComponent<Image>();
        img.color = color;
        // Generated parts do not catch raycasts, so they never block clicks meant for the UI
        // underneath.
        img.raycastTarget = false;
        return r;
    }

    void Update()
    {
        float p = Progress;
        // Вперёд — плавно догоняем, назад — сразу
        if (p < shown || smoothSpeed <= 0f)
            shown = p;
        else
            shown = Mathf.MoveTowards(shown, p, Mathf.Max(0.02f, p - shown) * smoothSpeed * Time.deltaTime);

        Apply(shown);

        // onReached fires once per crossing of the target. Reached resets when progress drops
        // below 1, so the event can fire again after that.
        if (p >= 1f && !Reached)
        {
            Reached = true;
            onReached?.Invoke();
        }
        else if (p < 1f && Reached)
        {
            Reached = false;
        }
    }

    // При keepInside центр метки смещается внутрь на половину её ширины,
    // и метка целиком остаётся внутри панели. Линия заканчивается на центре метки.
    void Apply(float t)
    {
        t = Mathf.Clamp01(t);
        bool markerOn = marker != null && showMarker;
        // SetActive is called only on a change, not every frame.
        if (marker != null && marker.gameObject.activeSelf != markerOn)
            marker.gameObject.SetActive(markerOn);
        bool fillOn = fill != null && showFill;
        if (fill != null && fill.gameObject.activeSelf != fillOn)
            fill.gameObject.SetActive(fillOn);

        float m = 0f;
        if (markerOn && keepInside)
        {
            float half = marker.rect.width * 0.5f * Mathf.Abs(marker.localScale.x);
            // The offset runs from +half at t=0 to -half at t=1, so the marker's edges meet the
            // panel's edges. A 20-wide marker shifts by +10 at the left end and -10 at the right.
            m = Mathf.Lerp(half, -half, t);
        }

        if (markerOn)
        {
            // метка привязывается к точке t по горизонтали и к середине по вертикали
            marker.anchorMin = marker.anchorMax = new Vector2(t, 0.5f);
            marker.pivot = new Vector2(0.5f, 0.5f);
            marker.anchoredPosition = new Vector2(m, 0f);
        }
        if (fillOn)
        {
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(t, 1f);
            fill.offsetMin = Vector2.zero;
            // The same offset as the marker keeps the fill ending exactly at the marker centre.
            fill.offsetMax = new Vector2(m, 0f);
        }
    }
}
