/*
 * Generates a sand seabed mesh under the water: a grid whose heights come from two layers of
 * Perlin noise, plus a skirt of walls along all four edges dropping to the object's origin.
 * LateUpdate snaps the object under the water each frame and refreshes the material. It rebuilds
 * topology only when the water size or grid density changes, and recomputes heights only when
 * scroll, relief settings, floor height or water position change. Noise is sampled at world X/Z
 * plus the ship's DistanceTravelled, so the relief scrolls past while the mesh stays under the
 * water. GetHeight exposes the same sample to other code.
 */
using UnityEngine;
using System.Collections.Generic;




//Этот скрипт создаёт дно прямо под водой.

//Сначала делаем плоскость размером как вода
//Потом берётся шум Перлина и делается плоская карта холмов
//Потом каждый угол этой плоскости поднимается или опускается по этой карте
//Потом к сетке добавляются боковые стенки
//Так не будет пустой дырой видна между сценой воды и дна
//Материал дна тоже создаётся прямо в коде: 
//Всё берётся шейдер HDRP/Lit, Его цвета ставятся по скрипту, а цвет выбирается в Инспекторе через sandColor
//_BaseColor – это какой цвет показывать, когда свет просто падает на поверхность
//_Smoothness – насколько гладкая поверхность и какие есть блики
//_Metallic – насколько поверхность блестит на металл
//Эти названия - встроенные параметры HDRP/Lit


//Здесь нет физики, эти углы нельзя сделать физическим дном.
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SeaBed : MonoBehaviour
{
    [Header("Ссылки")]
    [Tooltip("Вода. Если пусто — найдётся автоматически")]
    public WaterController water;
    [Tooltip("Корабль (по нему дно узнаёт, сколько проплыли). Если пусто — найдётся автоматически")]
    public ShipController ship;
    [Tooltip("Свой материал дна. Если пусто — создаётся обычный HDRP/Lit цвета sandColor")]
    public Material material;
    [Tooltip("Другое число — другой рельеф")]
    public int seed = 0;

    [Header("Вид")]
    [Tooltip("Цвет песка")]
    public Color sandColor = new Color(0.86f, 0.72f, 0.38f, 1f);

    [Header("Рельеф")]
    [Tooltip("Высота холмов над самым дном воды, юниты")]
    [Min(0)] public float height = 1.5f;
    [Tooltip("Ширина холмов: больше — холмы шире и положе")]
    [Min(0.1f)] public float hillSize = 6f;
    [Tooltip("Мелкие неровности поверх холмов (0 — нет)")]
    [Range(0, 1)] public float detail = 0.3f;
    [Tooltip("Сколько клеток сетки на один юнит. Больше — глаже, но тяжелее")]
    [Range(0.5f, 4f)] public float cellsPerUnit = 2f;

    Mesh mesh;
    Material ownMaterial;

    Vector3[] vertices;
    int nx, nz;
    /// <summary>
    /// Count of top grid vertices; skirt vertices are stored from this index on.
    /// </summary>
    int topCount;

    /// <summary>
    /// Sizes used by the last BuildMesh; a difference triggers a rebuild.
    /// </summary>
    float builtLength, builtWidth, builtCells;
    float lastHeight, lastHill, lastDetail, lastBaseY;
    int lastSeed;
    Color lastColor;
    /// <summary>
    /// NaN never compares equal, so the first height pass cannot be skipped.
    /// </summary>
    Vector2 lastScroll = new Vector2(float.NaN, float.NaN);
    Vector2 lastWaterXZ;

    const float Inset = 0.03f; // дно чуть выше и уже «пола» воды

    void Awake()
    {
        if (water == null) water = FindFirstObjectByType<WaterController>();
        if (ship == null) ship = FindFirstObjectByType<ShipController>();
    }

    void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (ownMaterial != null) Destroy(ownMaterial);
    }

    /// <summary>
    /// Without a ship the scroll is zero and the relief stays still.
    /// </summary>
    Vector2 Scroll => ship != null ? ship.DistanceTravelled : Vector2.zero;

    /// <summary>
    /// Samples the same noise as the mesh at world X/Z, added to the water floor, or to this
    /// object's Y when there is no water.
    /// </summary>
    public float GetHeight(float worldX, float worldZ)
    {
        float floor = water != null
            ? water.transform.position.y - water.depthY
            : transform.position.y;
        Vector2 s = Scroll;
        return floor + Relief(worldX + s.x, worldZ + s.y);
    }

    float Relief(float x, float z)
    {
        // Example: seed 1 gives origins 5017.13 and 5031.71.
        float ox = seed * 17.13f + 5000f;
        float oz = seed * 31.71f + 5000f;
        // Dividing by hillSize stretches the noise; with 6, one noise unit spans 6 world units.
        float v = Mathf.PerlinNoise(ox + x / hillSize, oz + z / hillSize);
        if (detail > 0f)
        {
            // Second layer at 3.3 times the frequency, centred by -0.5, adds up to ±0.5 × detail;
            // with detail 0.3 that is ±0.15.
            v += (Mathf.PerlinNoise(ox * 2f + x / hillSize * 3.3f, oz * 2f + z / hillSize * 3.3f) - 0.5f) * detail;
        }
        // Clamped to 0..1 before scaling, so the relief always lies between 0 and height above the
        // floor.
        return Mathf.Clamp01(v) * height;
    }

    void LateUpdate()
    {
        if (water == null) return;

        // --- под водой, вдоль глобальных осей; рельеф прокручивается по пройденному кораблём пути
        Vector3 wp = water.transform.position;
        float floorY = wp.y - water.depthY;
        // Identity rotation and unit scale make local mesh axes equal world axes, matching the
        // world-space noise sampling.
        transform.SetPositionAndRotation(
            new Vector3(wp.x, floorY + Inset, wp.z),
            Quaternion.identity);
        transform.localScale = Vector3.one;

        UpdateMaterial();

        bool rebuilt = false;
        if (mesh == null || builtLength != water.lengthX || builtWidth != water.widthZ || builtCells != cellsPerUnit)
        {
            BuildMesh();
            rebuilt = true;
        }

        Vector2 scroll = Scroll;
        Vector2 waterXZ = new Vector2(wp.x, wp.z); // рельеф считается под водой: сдвиг воды тоже меняет высоты
        // rebuilt is included because BuildMesh allocates a fresh vertex array of zeros.
        if (rebuilt || scroll != lastScroll || height != lastHeight || hillSize != lastHill
            || detail != lastDetail || seed != lastSeed || floorY != lastBaseY || waterXZ != lastWaterXZ)
        {
            lastScroll = scroll;
            lastWaterXZ = waterXZ;
            lastHeight = height;
            lastHill = hillSize;
            lastDetail = detail;
            lastSeed = seed;
            lastBaseY = floorY;
            UpdateHeights(wp, scroll);
        }
    }

    void UpdateMaterial()
    {
        MeshRenderer r = GetComponent<MeshRenderer>();

        if (material != null)
        {
            if (r.sharedMaterial != material) r.sharedMaterial = material;
            return;
        }

        if (ownMaterial == null)
        {
            Shader shader = Shader.Find("HDRP/Lit");
            // Without HDRP/Lit this returns early each frame and retries, since ownMaterial stays
            // null.
            if (shader == null) return;
            ownMaterial = new Material(shader) { name = "SeaBed Sand" };
            ownMaterial.SetFloat("_Smoothness", 0.1f);
            ownMaterial.SetFloat("_Metallic", 0f);
            // A sentinel unlike a normal colour, so the next check pushes sandColor on the first
            // pass.
            lastColor = new Color(-1, 0, 0, 0);
        }
        if (lastColor != sandColor)
        {
            lastColor = sandColor;
            ownMaterial.SetColor("_BaseColor", sandColor);
        }
        if (r.sharedMaterial != ownMaterial) r.sharedMaterial = ownMaterial;
    }

    // --- mesh ---------------------------------------------------------------

    void BuildMesh()
    {
        builtLength = water.lengthX;
        builtWidth = water.widthZ;
        builtCells = cellsPerUnit;

        // Example: 40 units at 2 cells per unit gives 80 segments. The 250 clamp keeps the total
        // at most 63001 + 2008 = 65009 vertices, under the 65536 limit of the mesh's default
        // 16-bit indices.
        nx = Mathf.Clamp(Mathf.RoundToInt(builtLength * cellsPerUnit), 1, 250);
        nz = Mathf.Clamp(Mathf.RoundToInt(builtWidth * cellsPerUnit), 1, 250);
        topCount = (nx + 1) * (nz + 1);
        // Two vertices (top and bottom) per edge point across the front and back rows and the left
        // and right columns.
        int capCount = 2 * (2 * (nx + 1) + 2 * (nz + 1)); // цоколь

        vertices = new Vector3[topCount + capCount];

        // Capacity: 6 indices per grid cell plus 6 per wall segment across 2 × nx + 2 × nz
        // segments.
        var tris = new List<int>(nx * nz * 6 + (nx + nz) * 12);
        for (int iz = 0; iz < nz; iz++)
        {
            for (int ix = 0; ix < nx; ix++)
            {
                // i is the cell's lower-left vertex in row-major order; i1 is the one directly
                // above it in the next row.
                int i = iz * (nx + 1) + ix;
                int i1 = i + nx + 1;
                tris.Add(i);  tris.Add(i1);       tris.Add(i + 1);
                tris.Add(i + 1);  tris.Add(i1);   tris.Add(i1 + 1);
            }
        }

        // Block order front row, back row, left column, right column must match the order
        // UpdateHeights writes skirt vertices. flip reverses winding so opposite walls face
        // opposite ways.
        int v = topCount;
        AddSkirtTris(tris, ref v, nx, true);
        AddSkirtTris(tris, ref v, nx, false);
        AddSkirtTris(tris, ref v, nz, false);
        AddSkirtTris(tris, ref v, nz, true);

        if (mesh == null) mesh = new Mesh { name = "SeaBed" };
        // Cleared first so old triangles never index past a new, shorter vertex array.
        mesh.Clear();
        // Heights are rewritten often while the ship moves.
        mesh.MarkDynamic();
        mesh.vertices = vertices;
        mesh.triangles = tris.ToArray();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    // Стенки из пар вершин: верхняя (с края рельефа) и нижняя под ней.
    // segments — число отрезков по соответствующей стороне: nx для торцов, nz для боков.
    static void AddSkirtTris(List<int> tris, ref int v, int segments, bool flip)
    {
        for (int k = 0; k < segments; k++)
        {
            // a and b are top vertices of neighbouring pairs, a2 and b2 the bottoms beneath them.
            int a = v + k * 2;
            int a2 = a + 1;
            int b = a + 2;
            int b2 = a + 3;
            if (flip)
            {
                tris.Add(a); tris.Add(b); tris.Add(a2);
                tris.Add(b); tris.Add(b2); tris.Add(a2);
            }
            else
            {
                tris.Add(a); tris.Add(a2); tris.Add(b);
                tris.Add(b); tris.Add(a2); tris.Add(b2);
            }
        }
        // Advances past this block's (segments + 1) vertex pairs so the next block starts right
        // after it.
        v += (segments + 1) * 2;
    }

    void UpdateHeights(Vector3 waterPos, Vector2 scroll)
    {
        // The grid shrinks by Inset on each side.
        float lx = builtLength - Inset * 2f;
        float lz = builtWidth - Inset * 2f;

        int i = 0;
        for (int iz = 0; iz <= nz; iz++)
        {
            // Example: iz 0 gives -lz/2 and iz nz gives +lz/2, centred on the transform.
            float az = (iz / (float)nz - 0.5f) * lz;
            for (int ix = 0; ix <= nx; ix++)
            {
                float ax = (ix / (float)nx - 0.5f) * lx;
                // Sample point is water position plus local offset plus scroll, the same world
                // mapping GetHeight uses.
                vertices[i] = new Vector3(ax, Relief(waterPos.x + ax + scroll.x, waterPos.z + az + scroll.y), az);
                i++;
            }
        }

        int skirt = topCount;
        for (int ix = 0; ix <= nx; ix++)
        {
            // Each edge vertex is copied as a wall top, then again at y 0, the object's base
            // level, so a wall's height equals the relief there.
            Vector3 t = vertices[ix];
            vertices[skirt++] = t;
            t.y = 0f;
            vertices[skirt++] = t;
        }
        for (int ix = 0; ix <= nx; ix++)
        {
            Vector3 t = vertices[nz * (nx + 1) + ix];
            vertices[skirt++] = t;
            t.y = 0f;
            vertices[skirt++] = t;
        }
        for (int iz = 0; iz <= nz; iz++)
        {
            Vector3 t = vertices[iz * (nx + 1)];
            vertices[skirt++] = t;
            t.y = 0f;
            vertices[skirt++] = t;
        }
        for (int iz = 0; iz <= nz; iz++)
        {
            Vector3 t = vertices[iz * (nx + 1) + nx];
            vertices[skirt++] = t;
            t.y = 0f;
            vertices[skirt++] = t;
        }

        mesh.vertices = vertices;
        // Skirt vertices are separate indices, so top normals are not averaged with the walls.
        mesh.RecalculateNormals();
        // Bounds are set by hand to cover 0..height with margin, enough for any clamped relief.
        mesh.bounds = new Bounds(
            new Vector3(0f, height * 0.5f, 0f),
            new Vector3(builtLength, height + 0.1f, builtWidth));
    }
}
