/*
 * Keeps the shared clip box (_ClipBoxMin, _ClipBoxMax, _Softness) sized to the first
 * WaterController found, and each frame moves the renderers under every WorldObject.All entry onto
 * the Custom/ClipByWater shader. Start caches the water once. LateUpdate runs after every Update
 * in the frame, so it writes the two box vectors after WaterController.Update has written them.
 */
using UnityEngine;

/// <summary>
/// Каждый кадр проставляет границы клипа по бассейну воды и переводит материалы объектов мира
/// на шейдер Custom/ClipByWater — чтобы на объекты в сцене ничего не ставить.
/// </summary>
public class WaterClipManager : MonoBehaviour
{
    [Tooltip("Материал с шейдером Custom/ClipByWater")]
    public Material clipMaterial;
    [Tooltip("Мягкость края обрезки")] public float softness = 0.05f;
    private WaterController water;
    private float lastMinX, lastMaxX;

    void Start()
    {
        water = FindFirstObjectByType<WaterController>();
        if (water == null) Debug.LogError("WaterController не найден!");
    }

    void LateUpdate()
    {
        if (water == null || clipMaterial == null) return;

        // The box is centred on the water's position with half its length and width and reaches
        // 100 units up and down; e.g. lengthX 40 and widthZ 12 at the origin give min (-20, -100,
        // -6) and max (20, 100, 6).
        Vector3 min = water.transform.position - new Vector3(water.lengthX * 0.5f, 100f, water.widthZ * 0.5f);
        Vector3 max = water.transform.position + new Vector3(water.lengthX * 0.5f, 100f, water.widthZ * 0.5f);

        Shader.SetGlobalVector("_ClipBoxMin", min);
        Shader.SetGlobalVector("_ClipBoxMax", max);
        Shader.SetGlobalFloat("_Softness", softness);

        // перепроверка только объектов мира, не всей сцены
        var allObjects = WorldObject.All;
        for (int i = 0; i < allObjects.Count; i++)
        {
            WorldObject obj = allObjects[i];
            if (obj == null) continue;
            foreach (var mr in obj.GetComponentsInChildren<Renderer>())
            {
                if (mr.sharedMaterial == null) continue;
                // Renderers already on the clip shader are skipped, so a renderer is converted
                // again only when its material is swapped back.
                if (mr.sharedMaterial.shader.name != "Custom/ClipByWater")
                {
                    Material newMat = new Material(mr.sharedMaterial);
                    newMat.shader = Shader.Find("Custom/ClipByWater");
                    mr.sharedMaterial = newMat;
                }
            }
        }
    }
}
