using UnityEngine;

/// <summary>
/// Один раз при старте ставит всем объектам мира клип-материал (Custom/ClipByWater) и проставляет
/// границы клипа по бассейну воды. Если воды в сцене нет, ничего не делает.
/// </summary>
public class WaterClipper : MonoBehaviour
{
    public Material clipMaterial; // материал с шейдером Custom/ClipByWater

    void Start()
    {
        WaterController w = FindFirstObjectByType<WaterController>();
        if (w == null) return;

        // каждому рендереру мира — свой экземпляр клип-материала
        foreach (var obj in WorldObject.All)
        {
            if (obj == null) continue;
            // Passing true includes inactive children, so objects switched on later already have
            // the clip material.
            foreach (var mr in obj.GetComponentsInChildren<Renderer>(true))
            {
                if (mr == null) continue;
                // Each renderer gets a fresh instance, so the texture and colour copied for one
                // object never reach another.
                Material clippedMat = new Material(clipMaterial);
                Material original = mr.sharedMaterial;
                // With no original material, the renderer keeps the clip material's own texture
                // and colour.
                if (original != null)
                {
                    // копируем текстуру и цвет в материал с клипом, если такие есть
                    if (clippedMat.HasProperty("_BaseColorMap") && original.HasProperty("_BaseColorMap"))
                        clippedMat.SetTexture("_BaseColorMap", original.GetTexture("_BaseColorMap"));
                    if (clippedMat.HasProperty("_BaseColor") && original.HasProperty("_BaseColor"))
                        clippedMat.SetColor("_BaseColor", original.GetColor("_BaseColor"));
                }
                mr.sharedMaterial = clippedMat;
            }
        }
        // границы клипа — по размеру и центру бассейна
        Vector3 min = w.transform.position - new Vector3(w.lengthX * 0.5f, 100f, w.widthZ * 0.5f);
        // These are the same bounds as WaterClipManager uses: the full pool along X and Z, and
        // ±100 along Y.
        Vector3 max = w.transform.position + new Vector3(w.lengthX * 0.5f, 100f, w.widthZ * 0.5f);
        Shader.SetGlobalVector("_ClipBoxMin", min);
        Shader.SetGlobalVector("_ClipBoxMax", max);
        Shader.SetGlobalFloat("_Softness", 0.05f);
    }
}
