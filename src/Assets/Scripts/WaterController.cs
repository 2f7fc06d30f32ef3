/*
 * Renders a box of water whose surface is a sum of up to eight directional wave layers, and
 * answers height, normal and slope queries with the same formula on the CPU. Each Update
 * regenerates the layers when settings change, eases the weather multipliers, and advances scroll
 * and phases in PrepareWaveData. It then rebuilds the grid mesh only when its size or resolution
 * changed, and PushToShader sends wave data, foam objects, the calm zone and clip boxes to the
 * renderer and to shader globals. Vertices are displaced on the GPU, so SampleHeight and the
 * shader formula have to change together.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Runs in edit mode too; there Update uses dt = 0, so the surface is drawn but phases, scroll and
/// weather blends stand still.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class WaterController : MonoBehaviour
{
    [Header("Размеры воды")]
    [Tooltip("Длина воды по X (в юнитах)")]
    [Min(1f)] public float lengthX = 40f;
    [Tooltip("Ширина воды по Z (в юнитах)")]
    [Min(0.1f)] public float widthZ = 12f;
    [Tooltip("Глубина воды вниз от уровня покоя")]
    [Min(0.1f)] public float depthY = 6f;
    [Tooltip("Секций на 1 юнит по X (волны считает видеокарта, можно ставить много)")]
    [Range(1, 64)] public int sectionsPerUnit = 20;
    [Tooltip("Секций на 1 юнит по Z")]
    [Range(1, 32)] public int sectionsPerUnitZ = 6;

    [Header("Волны (сложность)")]
    [Tooltip("Количество слоёв волн, которые складываются вместе")]
    [Range(1, 8)] public int waveCount = 5;
    [Tooltip("Интенсивность: примерная максимальная высота гребня над уровнем покоя")]
    [Min(0f)] public float intensity = 1f;
    [Tooltip("Размер: длина самой большой волны")]
    [Min(0.1f)] public float waveSize = 8f;
    [Tooltip("Скорость волн")]
    public float waveSpeed = 2f;
    [Tooltip("Острота гребней: 0 — плавная синусоида, 1 — острые гребни")]
    [Range(0f, 1f)] public float sharpness = 0.3f;
    [Tooltip("Хаотичность: насколько слои отличаются по длине и скорости")]
    [Range(0f, 1f)] public float chaos = 0.5f;
    [Tooltip("Зерно случайности для набора волн")]
    public int seed = 12345;

    [Header("Направление волн (плоскость XZ)")]
    [Tooltip("Главное направление, градусы. 0 — волны бегут в сторону -X (навстречу кораблю), " +
             "90 — в сторону -Z (на камеру)")]
    [Range(-180f, 180f)] public float waveDirection = 20f;
    [Tooltip("Разброс направлений слоёв. 0 — все волны параллельны, 180 — волны идут со всех сторон")]
    [Range(0f, 180f)] public float directionSpread = 50f;

    [Header("Движение мира")]
    [Tooltip("Постоянная прокрутка воды по X и Z (например, течение). " +
             "Движение корабля добавляется отдельно через AddScroll()")]
    public Vector2 scrollSpeed = Vector2.zero;

    [Header("Погода (множители, плавно меняются)")]
    [Tooltip("За сколько секунд волны переходят к новой погоде. Переход мягкий: медленно начинается и медленно заканчивается")]
    [Min(0f)] public float weatherBlendTime = 8f;
    /// <summary>
    /// Current multipliers used for the waves, rewritten by the weather blend in Update; OnEnable
    /// and OnValidate take their serialized values as the blend target.
    /// </summary>
    [SerializeField] float intensityMul = 1f;
    [SerializeField] float speedMul = 1f;
    [SerializeField] float sizeMul = 1f;

    /// <summary>
    /// Fixed sizes shared with the shader: waveData and the three foam arrays always have these
    /// lengths, and unused slots are zero-filled.
    /// </summary>
    const int MaxWaves = 8;
    const int MaxFoamObjects = 16;
    /// <summary>
    /// Property IDs are looked up once and reused by every instance.
    /// </summary>
    static int WaveDataId = Shader.PropertyToID("_WaveData");
    static int WaveParamsId = Shader.PropertyToID("_WaveParams");
    static int WaveScrollId = Shader.PropertyToID("_WaveScroll");
    static int CalmZoneId = Shader.PropertyToID("_CalmZone");
    static int FoamObjectsId = Shader.PropertyToID("_FoamObjects");
    static int FoamObjectVelId = Shader.PropertyToID("_FoamObjectVel");
    static int FoamObjectRotId = Shader.PropertyToID("_FoamObjectRot");
    static int WorldClipCenterId = Shader.PropertyToID("_WorldClipCenter");
    static int WorldClipHalfId = Shader.PropertyToID("_WorldClipHalf");
    static int ClipBoxMinId = Shader.PropertyToID("_ClipBoxMin");
    static int ClipBoxMaxId = Shader.PropertyToID("_ClipBoxMax");
    static int BoxMinId = Shader.PropertyToID("_WaterBoxMin");
    static int BoxMaxId = Shader.PropertyToID("_WaterBoxMax");

    struct Layer
    {
        public float lengthMul; // относительная длина волны
        public float ampShare;  // доля от интенсивности (нормализована)
        public float speedMul;  // относительная скорость
        public float angleOffset; // смещение направления от главного, ±1 (в долях разброса)
        public float phase;     // накопленная фаза
    }
    /// <summary>
    /// Per-layer random shape built by GenerateLayers; its length must equal waveCount, and Update
    /// regenerates it when it does not.
    /// </summary>
    Layer[] layers;
    /// <summary>
    /// Weather blend targets; the blend eases the current multipliers from the from* values toward
    /// these.
    /// </summary>
    float targetIntensityMul = 1f;
    float targetSpeedMul = 1f;
    float targetSizeMul = 1f;
    // откуда и куда плавно интерполируем текущие множители при смене погоды
    float fromIntensityMul = 1f;
    float fromSpeedMul = 1f;
    float fromSizeMul = 1f;
    float weatherBlend = 1f; // 0..1 прогресс перехода к цели
    /// <summary>
    /// Layer count sent to the shader this frame, at most MaxWaves; SampleHeight loops over the
    /// same count.
    /// </summary>
    int activeWaves;

    // последний использованный вектор волны по слоям — для мягкой компенсации его смены
    readonly Vector2[] lastK = new Vector2[MaxWaves];
    readonly bool[] hasLastK = new bool[MaxWaves];
    /// <summary>
    /// Packed per layer as (kx, kz, phase, amplitude); filled by PrepareWaveData and read both by
    /// the shader and by SampleHeight.
    /// </summary>
    readonly Vector4[] waveData = new Vector4[MaxWaves];
    /// <summary>
    /// Foam slots in water-relative XZ: position with footprint, relative velocity, and horizontal
    /// forward with an outline flag.
    /// </summary>
    readonly Vector4[] foamObjects = new Vector4[MaxFoamObjects];
    readonly Vector4[] foamObjectRot = new Vector4[MaxFoamObjects];
    readonly Vector4[] foamObjectVel = new Vector4[MaxFoamObjects];
    /// <summary>
    /// Exponent derived from sharpness, 1 to 4, applied to each layer's normalized sine.
    /// </summary>
    float wavePower = 1f;
    /// <summary>
    /// Accumulated XZ scroll from scrollSpeed and AddScroll; it is added to sample positions, so
    /// the pattern moves while the mesh stays put.
    /// </summary>
    Vector2 scrollOffset;

    Mesh mesh;
    MeshFilter meshFilter;
    MeshRenderer meshRenderer;
    MaterialPropertyBlock mpb;

    /// <summary>
    /// Set by OnEnable and OnValidate; Update regenerates the layers while it is true.
    /// </summary>
    bool layersDirty = true;
    /// <summary>
    /// Mesh rebuild cache: the grid and box sizes last built, where -1 forces a build.
    /// builtBoundsAmp is the amplitude the current bounds were sized for.
    /// </summary>
    int builtPX = -1, builtPZ = -1;
    float builtLength, builtWidth, builtDepth;
    float builtBoundsAmp = -1f;

    // зона штиля в локальных координатах: (x, y) — центр по X и Z, z — внутренний радиус,
    // w — внешний радиус, w <= 0 — выключено
    Vector4 calmZone;

    /// <summary>
    /// Resets the blend so the serialized multipliers apply at once, and forces layer regeneration
    /// and a mesh rebuild on the next Update.
    /// </summary>
    void OnEnable()
    {
        meshFilter = GetComponent<MeshFilter>();
        meshRenderer = GetComponent<MeshRenderer>();
        targetIntensityMul = intensityMul;
        targetSpeedMul = speedMul;
        targetSizeMul = sizeMul;
        weatherBlend = 1f;
        layersDirty = true;
        builtPX = builtPZ = -1;
        EnsureMaterial();
    }

    void OnDisable()
    {
        // сплошной бассейн больше не нужен, клип сбрасывается в выключенное состояние
        Shader.SetGlobalVector(WorldClipHalfId, Vector4.zero);
        // The clip box is widened to ±100000 so shaders reading it no longer cut anything off once
        // this water is gone.
        Shader.SetGlobalVector(ClipBoxMinId, new Vector4(-100000f, -100000f, -100000f, 0f));
        Shader.SetGlobalVector(ClipBoxMaxId, new Vector4(100000f, 100000f, 100000f, 0f));
        if (mesh != null)
        {
            // Destroy cannot be used outside play mode, hence DestroyImmediate in the editor.
            if (Application.isPlaying) Destroy(mesh);
            else DestroyImmediate(mesh);
            mesh = null;
        }
    }

    /// <summary>
    /// Inspector edits take effect immediately: any running weather blend is dropped and the layers
    /// are rebuilt with the new seed, count or chaos.
    /// </summary>
    void OnValidate()
    {
        layersDirty = true;
        targetIntensityMul = intensityMul;
        targetSpeedMul = speedMul;
        targetSizeMul = sizeMul;
        weatherBlend = 1f;
    }

    void Update()
    {
        // The length check also catches a changed waveCount when OnValidate did not run.
        if (layersDirty || layers == null || layers.Length != waveCount) GenerateLayers();

        float dt = Application.isPlaying ? Time.deltaTime : 0f;

        // плавный переход между погодными режимами (медленно начинается и медленно заканчивается)
        if (weatherBlend < 1f)
        {
            // Progress is linear in time and then eased with SmoothStep; e.g. weatherBlendTime 8
            // and dt 0.02 add 0.0025 per frame, and at progress 0.5 the multipliers sit exactly
            // halfway. A blend time of zero jumps straight to the target.
            weatherBlend = weatherBlendTime > 0f
                ? Mathf.Min(1f, weatherBlend + dt / weatherBlendTime)
                : 1f;
            float s = Mathf.SmoothStep(0f, 1f, weatherBlend);
            intensityMul = Mathf.Lerp(fromIntensityMul, targetIntensityMul, s);
            speedMul = Mathf.Lerp(fromSpeedMul, targetSpeedMul, s);
            sizeMul = Mathf.Lerp(fromSizeMul, targetSizeMul, s);
        }

        scrollOffset += scrollSpeed * dt;

        // Order matters: wave data is prepared before PushToShader uploads it, and EnsureMesh runs
        // first so a rebuilt mesh gets its bounds expanded in the same frame.
        PrepareWaveData(dt);
        EnsureMesh();
        PushToShader();
    }

    /// <summary>
    /// The result is deterministic for a seed: four random numbers are drawn per layer in a fixed
    /// order, so the same seed, count and chaos give the same sea. Clearing hasLastK stops
    /// PrepareWaveData from compensating against vectors from the old layer set.
    /// </summary>
    void GenerateLayers()
    {
        layersDirty = false;
        var rng = new System.Random(seed);
        layers = new Layer[waveCount];
        System.Array.Clear(hasLastK, 0, hasLastK.Length);
        float total = 0f;
        for (int i = 0; i < waveCount; i++)
        {
            float r1 = (float)rng.NextDouble();
            float r2 = (float)rng.NextDouble();
            float r3 = (float)rng.NextDouble();
            float r4 = (float)rng.NextDouble();
            // чем длиннее волна, тем она выше = тем больший вклад в интенсивность
            float lenMul = 1f / (1f + i * 0.75f);
            // The base length falls as 1 / (1 + 0.75 i), giving 1, 0.571 and 0.4 for the first
            // three layers; chaos blends in a random factor from 0.7 to 1.3, and at chaos 0 there
            // is none.
            lenMul *= Mathf.Lerp(1f, Mathf.Lerp(0.7f, 1.3f, r1), chaos);
            // The amplitude share starts equal to the relative length, speed grows with its square
            // root, the start phase is random in 0..2π, and the first layer deviates from the main
            // direction by at most a quarter of the spread.
            layers[i] = new Layer
            {
                lengthMul = Mathf.Max(0.02f, lenMul),
                ampShare = Mathf.Max(0.02f, lenMul),
                speedMul = Mathf.Sqrt(Mathf.Max(0.02f, lenMul)) * Mathf.Lerp(1f, Mathf.Lerp(0.6f, 1.4f, r2), chaos),
                phase = r3 * Mathf.PI * 2f,
                angleOffset = (r4 * 2f - 1f) * (i == 0 ? 0.25f : 1f),
            };
            total += layers[i].ampShare;
        }
        // Normalizing makes the shares sum to 1, so the summed crest never exceeds the amplitude;
        // e.g. two layers at chaos 0 give 1 and 0.571, which become 0.636 and 0.364.
        for (int i = 0; i < waveCount; i++) layers[i].ampShare /= total;
    }

    /// <summary>Готовит слои на CPU: фаза накапливается со временем, а при смене вектора волны
    /// компенсируется, чтобы узор не прыгал. Видеокарта только считает высоту по этим слоям.</summary>
    void PrepareWaveData(float dt)
    {
        // Amplitude and wavelength include the weather multipliers; the wavelength floor keeps
        // kMag finite.
        float amp = intensity * intensityMul;
        float waveLength = Mathf.Max(0.05f, waveSize * sizeMul);
        wavePower = 1f + sharpness * 3f;
        activeWaves = Mathf.Min(layers.Length, MaxWaves);

        for (int i = 0; i < MaxWaves; i++)
        {
            // Unused slots get zero amplitude so the shader adds nothing for them. They also lose
            // their stored vector, so a slot that becomes active again starts without
            // compensation.
            if (i >= activeWaves)
            {
                waveData[i] = Vector4.zero;
                hasLastK[i] = false;
                continue;
            }

            // Wave number is 2π / length; e.g. waveSize 8, sizeMul 1 and lengthMul 1 give about
            // 0.785 per unit. The phase rate is k times the layer speed, so the pattern travels at
            // waveSpeed · speedMul · layer speed units per second whatever its length; wrapping to
            // 0..2π keeps float precision.
            float kMag = 2f * Mathf.PI / (waveLength * layers[i].lengthMul);
            layers[i].phase = Mathf.Repeat(
                layers[i].phase + kMag * waveSpeed * speedMul * layers[i].speedMul * dt,
                Mathf.PI * 2f);

            // The layer angle is the main direction plus its offset times the spread. At angle 0,
            // k points along +X, and with sin(k·p + phase) the crests move toward -X as the phase
            // grows.
            float angle = (waveDirection + layers[i].angleOffset * directionSpread) * Mathf.Deg2Rad;
            Vector2 k = new Vector2(kMag * Mathf.Cos(angle), kMag * Mathf.Sin(angle));

            // при любой смене вектора волны (длины или направления) фаза компенсируется на
            // накопленную прокрутку, чтобы слой не сдвигался скачком
            if (hasLastK[i])
            {
                // The surface term is k·(p + scroll) + phase, so replacing k with k' shifts it by
                // (k − k')·scroll everywhere. Adding dk·scroll to the phase keeps the scroll part
                // unchanged, and only the spatial pattern reshapes. Without this, after long
                // scrolling even a tiny change of wavelength would make the waves jump.
                Vector2 dk = lastK[i] - k;
                if (dk != Vector2.zero)
                    layers[i].phase = Mathf.Repeat(layers[i].phase + Vector2.Dot(dk, scrollOffset), Mathf.PI * 2f);
            }
            lastK[i] = k;
            hasLastK[i] = true;

            waveData[i] = new Vector4(k.x, k.y, layers[i].phase, layers[i].ampShare * amp);
        }
    }

    /// <summary>Высота слоёв в локальной точке — та же формула, что в шейдере, должны совпадать.</summary>
    float SampleHeight(float localX, float localZ)
    {
        // Scroll moves the sample point, as the shader's _WaveScroll input does.
        float x = localX + scrollOffset.x;
        float z = localZ + scrollOffset.y;
        float h = 0f;
        for (int i = 0; i < activeWaves; i++)
        {
            Vector4 w = waveData[i];
            // Each sine is mapped to 0..1, raised to wavePower and mapped back to -1..1, so a
            // higher power narrows crests and widens troughs; with power 4 a mid value of 0.5
            // becomes -0.875. Since the shares sum to 1, the total stays within ±amplitude.
            float s = Mathf.Sin(w.x * x + w.y * z + w.z) * 0.5f + 0.5f;
            h += (Mathf.Pow(s, wavePower) * 2f - 1f) * w.w;
        }
        // зона штиля: внутри внутреннего радиуса ноль, до внешнего — плавный переход (smoothstep)
        if (calmZone.w > 0f)
        {
            float ex = localX - calmZone.x;
            float ez = localZ - calmZone.y;
            // Distance from the calm centre is mapped to 0..1 between the radii and then eased;
            // e.g. inner 2, outer 6 and distance 4 give t 0.5 and halve the height. SetCalmZone
            // keeps outer above inner, so the divisor is never zero.
            float t = Mathf.Clamp01((Mathf.Sqrt(ex * ex + ez * ez) - calmZone.z) / (calmZone.w - calmZone.z));
            h *= t * t * (3f - 2f * t);
        }
        return h;
    }

    void PushToShader()
    {
        if (meshRenderer == null) meshRenderer = GetComponent<MeshRenderer>();
        if (mpb == null) mpb = new MaterialPropertyBlock();
        float amp = intensity * intensityMul;
        int activeFoamObjects = GatherFoamObjects();

        // Reading the renderer's current block first keeps any other per-renderer properties it
        // already holds.
        meshRenderer.GetPropertyBlock(mpb);
        mpb.SetVectorArray(WaveDataId, waveData);       // (kx, kz, фаза, амплитуда)
        mpb.SetVectorArray(FoamObjectsId, foamObjects);
        mpb.SetVectorArray(FoamObjectVelId, foamObjectVel);
        mpb.SetVectorArray(FoamObjectRotId, foamObjectRot);
        // Scalars packed in one vector: layer count, crest exponent, amplitude and foam object
        // count.
        mpb.SetVector(WaveParamsId,
            new Vector4(activeWaves, wavePower, amp, activeFoamObjects));
        mpb.SetVector(WaveScrollId, new Vector4(scrollOffset.x, scrollOffset.y, 0f, 0f));
        mpb.SetVector(CalmZoneId, calmZone);
        // сплошной бассейн: клип по всей высоте (верх — на высоте гребня, низ — на глубине)
        mpb.SetVector(BoxMinId, new Vector4(-lengthX * 0.5f, -depthY, -widthZ * 0.5f, 0f));
        mpb.SetVector(BoxMaxId, new Vector4(lengthX * 0.5f, amp, widthZ * 0.5f, 0f));
        meshRenderer.SetPropertyBlock(mpb);

        Vector3 c = transform.position;
        Shader.SetGlobalVector(WorldClipCenterId, new Vector4(c.x, c.z, 0f, 0f));
        Shader.SetGlobalVector(WorldClipHalfId, new Vector4(lengthX * 0.5f, widthZ * 0.5f, 0f, 0f));
        // сплошной бассейн — общий клип на все предметы и жидкости
        Shader.SetGlobalVector(ClipBoxMinId, new Vector4(c.x - lengthX * 0.5f, -100000f, c.z - widthZ * 0.5f, 0f));
        Shader.SetGlobalVector(ClipBoxMaxId, new Vector4(c.x + lengthX * 0.5f, 100000f, c.z + widthZ * 0.5f, 0f));

        // вершины смещает шейдер, поэтому границы меша расширяются вверх на амплитуду с запасом
        if (mesh != null && !Mathf.Approximately(amp, builtBoundsAmp))
        {
            builtBoundsAmp = amp;
            // Bounds must cover the shader-displaced vertices or the renderer may cull visible
            // water; e.g. amp 1 and depthY 6 give top 1.5, centre y -2.25 and height 7.5, spanning
            // -6 to 1.5. They are recomputed only when the amplitude changes.
            float top = amp + 0.5f;
            mesh.bounds = new Bounds(
                new Vector3(0f, (top - depthY) * 0.5f, 0f),
                new Vector3(lengthX, top + depthY, widthZ));
        }
    }

    /// <summary>
    /// Packs active PhysicController entries into the foam arrays in list order, up to
    /// MaxFoamObjects; later ones are dropped once the slots are full. Returns the filled count and
    /// zeroes the rest.
    /// </summary>
    int GatherFoamObjects()
    {
        int count = 0;
        List<PhysicController> active = PhysicController.Active;
        Vector3 c = transform.position;
        // Centres up to 2 units beyond the pool edge still count, so foam near the rim is kept.
        float halfX = lengthX * 0.5f + 2f;
        float halfZ = widthZ * 0.5f + 2f;
        for (int i = 0; i < active.Count && count < MaxFoamObjects; i++)
        {
            PhysicController p = active[i];
            // Skips objects bound to another water, objects not visible in water, and objects with
            // neither an outline nor a wake to draw.
            if (p == null || (p.water != null && p.water != this)) continue;
            if (!p.visibleInWater || (!p.outline && !p.wake)) continue;

            Vector3 center = p.FootprintCenter;
            float ox = center.x - c.x;
            float oz = center.z - c.z;
            if (Mathf.Abs(ox) > halfX || Mathf.Abs(oz) > halfZ) continue; // центр за границей → пены не будет

            Vector2 vel = p.wake ? p.RelativeVelocity : Vector2.zero;
            Vector3 forward = p.transform.forward;
            // Forward is flattened to XZ and renormalized; a near-vertical forward falls back to
            // +Z to avoid dividing by zero.
            float horizLen = Mathf.Sqrt(forward.x * forward.x + forward.z * forward.z);
            float forwardX = horizLen > 0.0001f ? forward.x / horizLen : 0f;
            float forwardZ = horizLen > 0.0001f ? forward.z / horizLen : 1f;
            // Position is relative to the water's position, the same frame the calm zone uses; the
            // footprint is passed unchanged.
            foamObjects[count] = new Vector4(ox, oz, p.footprint.x, p.footprint.y);
            foamObjectVel[count] = new Vector4(vel.x, vel.y, 0f, 0f);
            foamObjectRot[count] = new Vector4(forwardX, forwardZ, p.outline ? 1f : 0f, 0f);
            count++;
        }
        for (int i = count; i < MaxFoamObjects; i++)
        {
            foamObjects[i] = Vector4.zero;
            foamObjectVel[i] = Vector4.zero;
            foamObjectRot[i] = Vector4.zero;
        }
        return count;
    }

    /// <summary>
    /// Only fills an empty slot: an assigned material is never replaced, and nothing is set if
    /// Custom/Water2D is not found.
    /// </summary>
    void EnsureMaterial()
    {
        MeshRenderer mr = GetComponent<MeshRenderer>();
        if (mr.sharedMaterial == null)
        {
            Shader sh = Shader.Find("Custom/Water2D");
            if (sh != null) mr.sharedMaterial = new Material(sh) { name = "Water2D (auto)" };
        }
    }

    void EnsureMesh()
    {
        if (meshFilter == null) meshFilter = GetComponent<MeshFilter>();
        // Vertices per axis are size times density plus one, at least 2; e.g. 40 × 20 + 1 = 801
        // and 12 × 6 + 1 = 73.
        int px = Mathf.Max(2, Mathf.RoundToInt(lengthX * sectionsPerUnit) + 1);
        int pz = Mathf.Max(2, Mathf.RoundToInt(widthZ * sectionsPerUnitZ) + 1);
        // A rebuild also happens when the MeshFilter holds some other mesh, which restores this
        // one.
        bool needBuild = mesh == null || meshFilter.sharedMesh != mesh ||
                         px != builtPX || pz != builtPZ ||
                         !Mathf.Approximately(builtLength, lengthX) ||
                         !Mathf.Approximately(builtWidth, widthZ) ||
                         !Mathf.Approximately(builtDepth, depthY);
        if (needBuild) BuildMesh(px, pz);
    }

    /// <summary>
    /// Vertex buffer layout: the px × pz top grid, with rows from +Z to -Z and columns from -X to
    /// +X, then top/bottom pairs for the -Z, +Z, -X and +X walls in that order, then four bottom
    /// corners. The triangle code relies on these offsets.
    /// </summary>
    void BuildMesh(int px, int pz)
    {
        if (mesh == null)
        {
            mesh = new Mesh { name = "WaterMesh", hideFlags = HideFlags.DontSave };
        }
        mesh.Clear();
        builtPX = px; builtPZ = pz; builtLength = lengthX; builtWidth = widthZ; builtDepth = depthY;
        // This reset forces PushToShader to expand the bounds again, because assigning triangles
        // makes Unity recompute bounds from the flat vertices.
        builtBoundsAmp = -1f;

        // верх в плоскости XZ (y = 0), стенки по четырём сторонам и дно — под ним
        int topCount = px * pz;
        // Each point on the four edges gets two vertices, and the bottom adds four corners; for
        // 801 × 73 that is 58473 + 3204 + 292 + 4 = 61973, under the 65000 threshold for 16-bit
        // indices.
        int wallCount = px * 2 + px * 2 + pz * 2 + pz * 2;
        int total = topCount + wallCount + 4;

        var verts = new Vector3[total];
        var norms = new Vector3[total];
        var cols = new Color[total];

        float halfX = lengthX * 0.5f, halfZ = widthZ * 0.5f;
        // The size is split into px − 1 segments, so the outermost vertices land exactly on ±half.
        float stepX = lengthX / (px - 1), stepZ = widthZ / (pz - 1);
        {
            // Vertex colours give the top surface, wall rims and wall bottoms distinct values for
            // the shader.
            Color topColor = new Color(0f, 1f, 1f, 1f);
            Color wallTopColor = new Color(0f, 0f, 1f, 1f);
            Color wallBottomColor = new Color(0f, 0f, 0f, 1f);

            // Writes one wall pair: the rim vertex at y 0 and the one below it at -depthY, both
            // with the same normal.
            void SetWall(int wallIndex, float x0, float z0, Vector3 normal)
            {
                verts[wallIndex] = new Vector3(x0, 0f, z0);
                verts[wallIndex + 1] = new Vector3(x0, -depthY, z0);
                norms[wallIndex] = normal;
                norms[wallIndex + 1] = normal;
                cols[wallIndex] = wallTopColor;
                cols[wallIndex + 1] = wallBottomColor;
            }

            for (int j = 0; j < pz; j++)
            {
                float z = halfZ - j * stepZ;
                for (int i = 0; i < px; i++)
                {
                    int k = j * px + i;
                    verts[k] = new Vector3(-halfX + i * stepX, 0f, z);
                    norms[k] = Vector3.up;
                    cols[k] = topColor;
                }
            }

            // The -Z and +Z walls reuse the grid's column x positions, and the -X and +X walls
            // reuse its row z positions, so the wall rims line up with the top edge.
            for (int i = 0; i < px; i++)
            {
                float x = -halfX + i * stepX;
                SetWall(topCount + i * 2, x, -halfZ, Vector3.back);
                SetWall(topCount + (px + i) * 2, x, halfZ, Vector3.forward);
            }

            int wallZ = topCount + px * 4;
            for (int j = 0; j < pz; j++)
            {
                float z = halfZ - j * stepZ;
                SetWall(wallZ + j * 2, -halfX, z, Vector3.left);
                SetWall(wallZ + (pz + j) * 2, halfX, z, Vector3.right);
            }

            // дно
            int b = topCount + px * 4 + pz * 4;
            verts[b + 0] = new Vector3(-halfX, -depthY, halfZ);
            verts[b + 1] = new Vector3(halfX, -depthY, halfZ);
            verts[b + 2] = new Vector3(halfX, -depthY, -halfZ);
            verts[b + 3] = new Vector3(-halfX, -depthY, -halfZ);
            for (int i = 0; i < 4; i++)
            {
                norms[b + i] = Vector3.down;
                cols[b + i] = wallBottomColor;
            }

            int segX = px - 1, segZ = pz - 1;
            // Index count: two triangles per grid cell, two per segment on each of the four walls
            // (12 indices per X segment over two walls, the same for Z), plus two for the bottom.
            var tris = new int[segX * segZ * 6 + segX * 12 + segZ * 12 + 6];
            int t = 0;

            // боковые стенки — два треугольника на участок
            AddWallQuads(tris, ref t, topCount + px * 2, segX, true);
            AddWallQuads(tris, ref t, topCount + px * 4, segZ, false);
            AddWallQuads(tris, ref t, topCount + px * 4 + pz * 2, segZ, true);
            // дно
            int b0 = b;
            int b1 = b + 1, b2 = b + 2, b3 = b + 3;
            tris[t++] = b0; tris[t++] = b2; tris[t++] = b1;
            tris[t++] = b0; tris[t++] = b3; tris[t++] = b2;
            // верх

            for (int j = 0; j < segZ; j++)
                for (int i = 0; i < segX; i++)
                {
                    // Each cell is built from a and its neighbours: a1 in the next column, a2 in
                    // the next row (lower z) and a3 on the diagonal. The winding is clockwise seen
                    // from above, which Unity treats as front-facing, so the top faces up.
                    int a = j * px + i;
                    int a1 = a + 1, a2 = a + px, a3 = a2 + 1;
                    tris[t++] = a; tris[t++] = a1; tris[t++] = a3;
                    tris[t++] = a; tris[t++] = a3; tris[t++] = a2;
                }

            // стенка со стороны -Z
            AddWallQuads(tris, ref t, topCount, segX, false);

            // The index format follows the vertex count and switches to 32-bit above 65000
            // vertices.
            mesh.indexFormat = total > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.colors = cols;
            mesh.triangles = tris;

            // Assigning the mesh points the filter at it, which EnsureMesh checks.
            meshFilter.sharedMesh = mesh;
        }
    }

    /// <summary>
    /// Adds two triangles between each wall pair and the next, where pair i is (top a, bottom a1)
    /// and pair i + 1 is (a2, a3). Opposite walls run the same way along their edge, so one wall of
    /// each pair is flipped and both face outward.
    /// </summary>
    static void AddWallQuads(int[] tris, ref int t, int start, int segments, bool flip)
    {
        for (int i = 0; i < segments; i++)
        {
            int a = start + i * 2;
            int a1 = a + 1, a2 = a + 2, a3 = a + 3;
            if (!flip)
            {
                tris[t++] = a; tris[t++] = a2; tris[t++] = a3;
                tris[t++] = a; tris[t++] = a3; tris[t++] = a1;
            }
            else
            {
                tris[t++] = a; tris[t++] = a3; tris[t++] = a2;
                tris[t++] = a; tris[t++] = a1; tris[t++] = a3;
            }
        }
    }

    /// <summary>
    /// Read-only access to the accumulated scroll and to the current amplitude including the
    /// weather multiplier.
    /// </summary>
    public Vector2 ScrollOffset => scrollOffset;
    public float CurrentAmplitude => intensity * intensityMul;

    /// <summary>Высота поверхности в мировой точке (по X и Z) — то же, что считает шейдер;
    /// для физики плавучести и корабля. Учитывает зону штиля, если она задана.</summary>
    public float GetHeight(float worldX, float worldZ)
    {
        Vector3 c = transform.position;
        // The result is a world-space height: the local wave height added to the water's y.
        return c.y + SampleHeight(worldX - c.x, worldZ - c.z);
    }

    /// <summary>Высота поверхности в мировой точке X (Z — центр воды).</summary>
    public float GetHeight(float worldX) => GetHeight(worldX, transform.position.z);

    /// <summary>Нормаль поверхности (численно по высоте в соседних точках).</summary>
    public Vector3 GetNormal(float worldX, float worldZ)
    {
        Vector3 c = transform.position;
        float lx = worldX - c.x, lz = worldZ - c.z;
        const float step = 0.05f;
        // Central differences 0.05 apart on the same height function; the normal (-dh/dx, 1,
        // -dh/dz) is normalized, so dh/dx 0.5 gives about (-0.447, 0.894, 0).
        float dhdx = (SampleHeight(lx + step, lz) - SampleHeight(lx - step, lz)) / (2f * step);
        float dhdz = (SampleHeight(lx, lz + step) - SampleHeight(lx, lz - step)) / (2f * step);
        return new Vector3(-dhdx, 1f, -dhdz).normalized;
    }

    /// <summary>Наклон поверхности вдоль X — угол в градусах.</summary>
    public float GetSlopeAngle(float worldX, float worldZ)
    {
        Vector3 c = transform.position;
        float lx = worldX - c.x, lz = worldZ - c.z;
        const float step = 0.05f;
        float dhdx = (SampleHeight(lx + step, lz) - SampleHeight(lx - step, lz)) / (2f * step);
        // Only the X derivative counts; e.g. dh/dx 1 gives 45°, and the angle is negative where
        // the surface falls toward +X.
        return Mathf.Atan(dhdx) * Mathf.Rad2Deg;
    }

    /// <summary>Наклон поверхности вдоль X — угол в градусах (Z — центр воды).</summary>
    public float GetSlopeAngle(float worldX) => GetSlopeAngle(worldX, transform.position.z);

    /// <summary>Прибавляет смещение к прокрутке — например, при движении корабля вперёд,
    /// чтобы его следы оставались на месте, пока мимо проплывает вода.</summary>
    public void AddScroll(Vector2 delta)
    {
        // Shifts the sampled pattern. CPU queries see the shift at once, and if a mesh exists the
        // shader data is pushed immediately so foam and waves agree within this frame.
        scrollOffset += delta;
        if (mesh != null) PushToShader(); // чтобы пена корабля на месте в этот же кадр, без лага
    }

    /// <summary>Зона штиля вокруг мировой точки (по X и Z): внутри innerRadius поверхность ровная,
    /// до outerRadius — плавный переход (S-кривая) к обычным волнам.</summary>
    public void SetCalmZone(Vector3 worldCenter, float innerRadius, float outerRadius)
    {
        Vector3 c = transform.position;
        innerRadius = Mathf.Max(0f, innerRadius);
        // The centre is stored relative to the water's current position. Inner is clamped to at
        // least 0 and outer to at least inner + 0.01, which keeps w positive and the falloff
        // divisor non-zero.
        calmZone = new Vector4(worldCenter.x - c.x, worldCenter.z - c.z, innerRadius, Mathf.Max(innerRadius + 0.01f, outerRadius));
    }

    /// <summary>
    /// A w of 0 is the off state that SampleHeight checks.
    /// </summary>
    public void ClearCalmZone() => calmZone = Vector4.zero;

    /// <summary>Задаёт новый множитель интенсивности/скорости/размера — плавно, за weatherBlendTime
    /// секунд, без ступеньки и без перегенерации слоёв.</summary>
    public void SetWeatherMultipliers(float intensityMultiplier, float speedMultiplier, float sizeMultiplier)
    {
        // Intensity is floored at 0 and size at 0.05, while speed is not clamped and may reverse
        // the waves. A request equal to the current target is ignored, so a running blend is not
        // restarted.
        float inten = Mathf.Max(0f, intensityMultiplier), spd = speedMultiplier, sz = Mathf.Max(0.05f, sizeMultiplier);
        if (Mathf.Approximately(inten, targetIntensityMul) && Mathf.Approximately(spd, targetSpeedMul) &&
            Mathf.Approximately(sz, targetSizeMul)) return;
        // Starting from the current values keeps the multipliers continuous when the target
        // changes mid-blend.
        fromIntensityMul = intensityMul; fromSpeedMul = speedMul; fromSizeMul = sizeMul;
        targetIntensityMul = inten; targetSpeedMul = spd; targetSizeMul = sz;
        weatherBlend = 0f;
    }
}
