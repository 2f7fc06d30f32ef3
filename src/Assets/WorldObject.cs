using System.Collections.Generic;
using UnityEngine;

// Метка объекта мира, созданного WorldController (камень, водоросль, рыба, остров, плавающий предмет).
// Хранит поворот из префаба, ссылку на плавучесть и сферу вокруг моделей объекта:
// по ней ViewZoneCamera решает, виден ли объект.
public class WorldObject : MonoBehaviour
{
    // Все включённые объекты мира
    public static readonly List<WorldObject> All = new List<WorldObject>();

    [System.NonSerialized] public Quaternion baseRotation = Quaternion.identity;
    [System.NonSerialized] public PhysicController physics;

    [Tooltip("Смещение центра сферы объекта от его позиции (мировые координаты)")]
    public Vector3 centerOffset;
    [Tooltip("Радиус сферы, охватывающей все модели объекта")]
    public float radius;

    // Объект сейчас показан
    public bool Visible { get; private set; } = true;

    // Исходные слои объекта и детей, пока он спрятан на скрытом слое
    readonly Dictionary<GameObject, int> savedLayers = new Dictionary<GameObject, int>();
    // Исходная отрисовка моделей, пока объект спрятан без слоя
    readonly Dictionary<Renderer, bool> savedEnabled = new Dictionary<Renderer, bool>();

    void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
    }

    void OnDisable() => All.Remove(this);

    // Сфера вокруг моделей (частицы, следы и линии не считаются):
    // центр — середина общих границ, радиус — до самого дальнего угла.
    public void MeasureBounds()
    {
        bool have = false;
        var bounds = new Bounds(transform.position, Vector3.zero);
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            if (!have) { bounds = r.bounds; have = true; }
            else bounds.Encapsulate(r.bounds);
        }
        centerOffset = bounds.center - transform.position;
        radius = bounds.extents.magnitude;
    }

    // Спрятать или показать: со скрытым слоем (>= 0) объект и дети переходят на него и обратно
    // на свои слои, без слоя (-1) отрисовка выключается, а потом возвращается прежняя
    public void SetVisible(bool visible, int hiddenLayer)
    {
        Visible = visible;
        if (hiddenLayer >= 0)
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                var go = t.gameObject;
                if (!visible)
                {
                    if (!savedLayers.ContainsKey(go)) savedLayers[go] = go.layer;
                    go.layer = hiddenLayer;
                }
                else if (savedLayers.TryGetValue(go, out var layer))
                    go.layer = layer;
            }
            if (visible) savedLayers.Clear();
            return;
        }

        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (!visible)
            {
                if (!savedEnabled.ContainsKey(r)) savedEnabled[r] = r.enabled;
                r.enabled = false;
            }
            else if (savedEnabled.TryGetValue(r, out var on))
                r.enabled = on;
        }
        if (visible) savedEnabled.Clear();
    }
}
