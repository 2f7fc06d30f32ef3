/*
 * When an object matching the tag or the component name enters this trigger, each renderer under
 * it gets its own copies of the clipping material, carrying the zone's world centre, shape, size
 * and softness. On exit the saved shared materials go back and the copies are destroyed. Two
 * dictionaries keyed by renderer hold the originals and the copies, and a key in them marks a
 * renderer as currently clipped. Every ApplyClip call first restores entries whose renderer is
 * destroyed or inactive, since those never get an exit. OnDestroy restores whatever is still
 * clipped.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Мягкая обрезка объектов по границе зоны. На объекты, входящие в зону (тег или
/// компонент-метка), подменяется материал-обрезка: шейдер Custom/ClipByZone режет
/// всё за пределами зоны (сфера или бокс — в зависимости от типа коллайдера),
/// кромка мягкая (softness). На время обрезки выключается PhysicController.visibleInWater.
/// На выходе из зоны оригинальные материалы возвращаются.
/// </summary>
[RequireComponent(typeof(Collider))]
public class ClipZoneVolume : MonoBehaviour
{
    [Header("Что обрезать")]
    [Tooltip("Тег объектов, которые нужно обрезать (например, Fish)")]
    public string targetTag = "Fish";
    [Tooltip("Либо компонент-метка (если тег не нужен)")]
    public string targetComponent = "";

    [Header("Материал обрезки")]
    [Tooltip("Материал с шейдером Custom/ClipByZone")]
    public Material clipMaterial;

    [Header("Параметры зоны для шейдера")]
    public bool useSphere = true;
    public float sphereRadius = 5f;
    public Vector3 boxHalfExtents = new Vector3(45f, 10f, 12.5f);
    [Range(0.001f, 1f)] public float softness = 0.05f;

    /// <summary>
    /// Original shared materials of each clipped renderer. A key here means the renderer is already
    /// clipped, so a repeated enter is skipped and the originals are not overwritten by copies.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
    /// <summary>
    /// Material instances created for each clipped renderer. This component owns them and destroys
    /// them when the renderer is restored.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> clipped = new Dictionary<Renderer, Material[]>();

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset. Turning the collider
    /// into a trigger is what makes OnTriggerEnter and OnTriggerExit fire.
    /// </summary>
    private void Reset()
    {
        Collider col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!Matches(other.gameObject)) return;
        ApplyClip(other.gameObject, true);
    }

    private void OnTriggerExit(Collider other)
    {
        if (!Matches(other.gameObject)) return;
        ApplyClip(other.gameObject, false);
    }

    private bool Matches(GameObject go)
    {
        // Either check is enough, and an empty string turns that check off. For example, targetTag
        // "Fish" with an empty targetComponent matches only objects tagged Fish.
        if (!string.IsNullOrEmpty(targetTag) && go.CompareTag(targetTag)) return true;
        if (!string.IsNullOrEmpty(targetComponent) && go.GetComponent(targetComponent) != null) return true;
        return false;
    }

    private void ApplyClip(GameObject go, bool enable)
    {
        // The true argument includes inactive children, so their materials are swapped as well.
        Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);

        // Параметры шейдера берём из коллайдера зоны, в мировых размерах (с масштабом зоны).
        // Бокс — половина его размера, сфера и капсула — радиус.
        bool sphere = useSphere;
        Vector3 boxHalf = boxHalfExtents;
        float sphereR = sphereRadius;
        Collider col = GetComponent<Collider>();
        if (col != null)
        {
            // Bounds extents are a world-space axis-aligned box, so they include the zone's scale.
            // A capsule of radius 1 and height 4 at scale 1 gives extents (1,2,1), and the largest
            // value, 2, becomes the sphere radius. Any other collider type keeps the inspector
            // values.
            Vector3 ext = col.bounds.extents;
            if (col is BoxCollider) { sphere = false; boxHalf = ext; }
            else if (col is SphereCollider) { sphere = true; sphereR = ext.x; }
            else if (col is CapsuleCollider) { sphere = true; sphereR = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)); }
        }

        // Объекты, уничтоженные или выключенные в зоне, выхода не получат: их материалы возвращаем, копии освобождаем.
        foreach (Renderer gone in new List<Renderer>(originals.Keys))
        {
            // Live, active renderers stay clipped; only destroyed or disabled ones are restored
            // here.
            if (gone != null && gone.gameObject.activeInHierarchy) continue;
            if (gone != null) gone.sharedMaterials = originals[gone];
            foreach (Material mat in clipped[gone]) if (mat != null) Object.Destroy(mat);
            originals.Remove(gone);
            clipped.Remove(gone);
        }

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer rend = renderers[i];
            if (rend == null) continue;

            if (enable)
            {
                if (originals.ContainsKey(rend)) continue;

                originals[rend] = rend.sharedMaterials;
                Material[] origMats = rend.sharedMaterials;
                Material[] newMats = new Material[origMats.Length];

                for (int m = 0; m < origMats.Length; m++)
                {
                    // Each slot gets its own instance, copied from clipMaterial or from the
                    // original when none is set. Setting the zone parameters therefore never
                    // changes a shared asset.
                    Material mat = new Material(clipMaterial != null ? clipMaterial : origMats[m]);

                    // Переносим текстуру и цвет исходного материала
                    if (mat.HasProperty("_BaseColorMap") && origMats[m] != null && origMats[m].HasProperty("_BaseColorMap"))
                    {
                        mat.SetTexture("_BaseColorMap", origMats[m].GetTexture("_BaseColorMap"));
                    }

                    if (mat.HasProperty("_BaseColor") && origMats[m] != null && origMats[m].HasProperty("_BaseColor"))
                    {
                        mat.SetColor("_BaseColor", origMats[m].GetColor("_BaseColor"));
                    }

                    // Центр зоны — центр границ коллайдера в мировых координатах.
                    Vector3 worldCenter = transform.position;
                    // This works out to col.bounds.center, so the shader uses the collider's
                    // centre even when the collider is offset from the transform.
                    if (col != null) worldCenter += col.bounds.center - transform.position;
                    mat.SetVector("_ClipCenter", worldCenter);
                    // The mode picks the unused parameter and zeroes it: sphere mode sends box
                    // half (0,0,0), box mode sends radius 0, and _ClipMode is 0 for a sphere and 1
                    // for a box.
                    mat.SetFloat("_ClipRadius", sphere ? sphereR : 0f);
                    mat.SetVector("_ClipBoxHalf", sphere ? Vector3.zero : boxHalf);
                    mat.SetFloat("_ClipSoftness", softness);
                    mat.SetFloat("_ClipMode", sphere ? 0f : 1f);
                    mat.EnableKeyword("_CLIP_ON");

                    newMats[m] = mat;
                }

                clipped[rend] = newMats;
                // All slots are assigned at once through sharedMaterials, so the renderer never
                // points at a half-built array.
                rend.sharedMaterials = newMats;

                // На время обрезки отключаем видимость в воде.
                PhysicController phys = go.GetComponent<PhysicController>();
                if (phys != null) phys.visibleInWater = false;
            }
            else
            {
                // A renderer that was never clipped, or was already restored, is skipped, so an
                // exit without a matching enter does nothing.
                if (!originals.TryGetValue(rend, out Material[] orig)) continue;

                rend.sharedMaterials = orig;
                originals.Remove(rend);

                if (clipped.TryGetValue(rend, out Material[] mats))
                {
                    for (int m = 0; m < mats.Length; m++)
                    {
                        if (mats[m] != null) Object.Destroy(mats[m]);
                    }
                    clipped.Remove(rend);
                }

                PhysicController phys = go.GetComponent<PhysicController>();
                if (phys != null) phys.visibleInWater = true;
            }
        }
    }

    /// <summary>
    /// OnDestroy loops over a copy of the keys because ApplyClip removes them. The prune step
    /// inside ApplyClip also restores renderers that are already gone.
    /// </summary>
    private void OnDestroy()
    {
        // Зона уничтожена с объектами внутри: возвращаем им свои материалы.
        foreach (Renderer rend in new List<Renderer>(originals.Keys))
            if (rend != null) ApplyClip(rend.gameObject, false);
    }

    private void OnDrawGizmosSelected()
    {
        // The gizmo draws the inspector sphere or box fields, not the collider-derived size that
        // is sent to the shader.
        Gizmos.color = new Color(0.2f, 0.8f, 1f, 0.25f);
        if (useSphere)
        {
            Gizmos.DrawWireSphere(transform.position, sphereRadius);
        }
        else
        {
            Gizmos.DrawWireCube(transform.position, boxHalfExtents * 2f);
        }
    }
}
