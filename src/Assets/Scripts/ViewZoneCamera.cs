using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Камера видит только те объекты, которые попадают в зону видимости: коллайдеры
/// с выбранным тегом (триггеры невидимых объектов). Всё, что не попало в такую
/// зону, не рисуется.
///
/// Установка в Unity:
/// 1. В Project Settings → Tags and Layers добавить тег (например «View Zone») и слой
///    (например «Hidden From Camera»).
/// 2. На коллайдеры-триггеры невидимых объектов поставить этот тег.
/// 3. Камере повесить этот скрипт и указать те же имена тега и слоя.
/// </summary>
[RequireComponent(typeof(Camera))]
[DefaultExecutionOrder(1000)]
public class ViewZoneCamera : MonoBehaviour
{
    [Tooltip("Тег коллайдеров-триггеров, внутри которых объекты видны камере")]
    public string viewZoneTag = "View Zone";

    [Tooltip("Слой для скрытых объектов. Его нужно создать в Project Settings → Tags and Layers; из Culling Mask камеры он исключится сам")]
    public string hiddenLayerName = "Hidden From Camera";

    [Tooltip("Запас: плюс — объект показывается чуть раньше, чем коснётся зоны; минус — только когда зайдёт глубже")]
    public float visibilityMargin = 0f;

    readonly List<Collider> viewZones = new List<Collider>();
    Camera cam;
    int hiddenLayer = -1;
    int savedCullingMask;
    bool maskChanged;

    void OnEnable()
    {
        cam = GetComponent<Camera>();
        // NameToLayer returns -1 for an unknown layer. -1 is then passed on to SetVisible.
        hiddenLayer = string.IsNullOrEmpty(hiddenLayerName) ? -1 : LayerMask.NameToLayer(hiddenLayerName);

        if (hiddenLayer >= 0)
        {
            savedCullingMask = cam.cullingMask;
            // Example: layer 8 clears bit 256, so this camera skips that layer while other cameras
            // keep it.
            cam.cullingMask &= ~(1 << hiddenLayer);
            // OnDisable restores the mask only if it was changed here.
            maskChanged = true;
        }
        else
        {
            Debug.LogWarning(
                $"ViewZoneCamera: слой \"{hiddenLayerName}\" не создан (Project Settings → Tags and Layers). " +
                $"Пока его нет, объекты вне зоны скрываются выключением отрисовки — для всех камер сразу.", this);
        }

        FindViewZones();
    }

    void OnDisable()
    {
        // вернуть видимость всем скрытым объектам
        var all = WorldObject.All;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] != null && !all[i].Visible)
                all[i].SetVisible(true, hiddenLayer);
        }

        if (maskChanged && cam != null)
            cam.cullingMask = savedCullingMask;
        maskChanged = false;
    }

    void LateUpdate()
    {
        var all = WorldObject.All;
        for (int i = 0; i < all.Count; i++)
        {
            var obj = all[i];
            if (obj == null) continue;

            bool inside = IsInsideViewZone(obj);
            // SetVisible is called only on a change, not every frame.
            if (inside != obj.Visible)
                obj.SetVisible(inside, hiddenLayer);
        }
    }

    // собрать все коллайдеры-триггеры с нужным тегом. Их можно добавить
    // и позже — вызвать этот метод заново
    public void FindViewZones()
    {
        viewZones.Clear();
        if (string.IsNullOrEmpty(viewZoneTag)) return;

        GameObject[] tagged;
        try
        {
            // Unity throws for a tag that is not defined. The catch leaves the list empty, so
            // everything stays visible.
            tagged = GameObject.FindGameObjectsWithTag(viewZoneTag);
        }
        catch (UnityEngine.UnityException)
        {
            Debug.LogWarning(
                $"ViewZoneCamera: тег \"{viewZoneTag}\" не создан (Project Settings → Tags and Layers). " +
                $"Камера будет видеть все объекты.", this);
            return;
        }

        foreach (var go in tagged)
        {
            var cols = go.GetComponents<Collider>();
            for (int i = 0; i < cols.Length; i++)
            {
                // Only triggers count. Solid colliders with the tag are ignored.
                if (cols[i].isTrigger) viewZones.Add(cols[i]);
            }
        }

        if (viewZones.Count == 0)
            Debug.LogWarning(
                $"ViewZoneCamera: не найдено ни одного коллайдера-триггера с тегом \"{viewZoneTag}\". Камера будет видеть все объекты.", this);
    }

    // сфера объекта (его центр + радиус) задевает хотя бы одну активную зону
    bool IsInsideViewZone(WorldObject obj)
    {
        // без зон камера видит всё
        if (viewZones.Count == 0) return true;

        Vector3 center = obj.transform.position + obj.centerOffset;
        float radius = obj.radius + visibilityMargin;

        for (int i = 0; i < viewZones.Count; i++)
        {
            var col = viewZones[i];
            // The list is not rebuilt, so destroyed, disabled or inactive zones are skipped here.
            if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;

            // col.bounds is a world axis-aligned box. A rotated zone is tested against its larger
            // enclosing box.
            Bounds b = col.bounds;
            if (radius > 0f)
            {
                // центр сферы внутри или почти внутри ящика
                if (b.SqrDistance(center) <= radius * radius) return true;
            }
            else
            {
                // Expand adds half its argument to each side. With radius -0.5 each side shrinks
                // by 0.5, so the center must be 0.5 deep. Radius 0 is a plain containment test.
                b.Expand(radius * 2f);
                if (b.Contains(center)) return true;
            }
        }

        return false;
    }
}
