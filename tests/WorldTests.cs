/*
 * Checks how the world fills and behaves: spawning of rocks, seaweed, fish, islands and floating
 * objects up to their counts at the edge of a zone around the water; placement on the seabed and
 * the water surface; shared clip-material copies; wrapping across the zone; and repeatable
 * respawns. Further tests cover weighted prefab picking and migration of the old prefab list,
 * WorldObject visibility and bounds, the fill report, the end-of-level island with its celebration
 * effects, view zones that hide objects by layer, and the clip-zone and water-clip material swaps.
 * Most tests start from Scenes.Playing and advance time with GameScene.Wait. Several checks rely
 * on fixed scene numbers: a 40 × 12 water area, an edge at |x| = 26 and |z| = 10, and hidden layer
 * 8.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class WorldTests
{
    [Fact]
    public void WorldFilling_KindsAppearOneByOneAtZoneEdgeUpToTheirCounts()
    {
        var s = GameScene.Build();
        // The seed is set before the first update so that spawning uses it.
        s.World.seed = 1;
        GameScene.Wait(0.5f);
        // After 0.5 s only a few objects exist, because kinds appear one at a time.
        Assert.InRange(s.World.Root.childCount, 2, 8);

        GameScene.Wait(5f);
        // 12 + 20 + 8 + 2 + 6 = 48, matching the root's child count, so the root holds only these
        // instances.
        Assert.Equal(new[] { 12, 20, 8, 2, 6 }, new[] { s.World.rocks.instances.Count, s.World.seaweed.instances.Count,
            s.World.fish.instances.Count, s.World.islands.instances.Count, s.World.floating.instances.Count });
        Assert.Equal(48, s.World.Root.childCount);
        // Зона: вода 40 x 12 и запас 6 x 4; камни и водоросли стоят там, где появились — на её краю
        foreach (var o in s.World.rocks.instances)
            Assert.True(Mathf.Abs(Mathf.Abs(o.transform.position.x) - 26f) < 0.01f || Mathf.Abs(Mathf.Abs(o.transform.position.z) - 10f) < 0.01f);
        foreach (var o in s.World.seaweed.instances)
            Assert.Equal(26f, Mathf.Abs(o.transform.position.x), 2);
        foreach (var o in s.World.fish.instances)
            Assert.InRange(o.transform.position.y, -4.5f, -1.5f);
    }

    [Fact]
    public void WorldFilling_SandWavesSolidIslandsClipMaterialsWrapAndRespawn()
    {
        var s = Scenes.Playing();
        var w = s.World;
        foreach (var o in w.rocks.instances)
        {
            var p = o.transform.position;
            // The bottom of each rock's bounds sits rocksSink below the seabed height at its x, z,
            // to 3 decimal places.
            Assert.Equal(s.SeaBed.GetHeight(p.x, p.z) - w.rocksSink, o.GetComponent<Renderer>().bounds.min.y, 3);
        }
        GameScene.Wait(2f);
        foreach (var o in w.floating.instances)
        {
            var p = o.transform.position;
            Assert.True(o.physics.floatOnWater);
            Assert.InRange(p.y - s.Water.GetHeight(p.x, p.z), -0.5f, 0.5f);
        }
        foreach (var o in w.islands.instances)
            Assert.True(o.physics.solid && !o.physics.pushable && !o.physics.floatOnWater);

        // Материалы — копии HDRP/Lit со срезом, одна копия на исходный материал
        var rock = w.rocks.instances[0];
        var mat = rock.GetComponent<Renderer>().sharedMaterial;
        Assert.Equal("Custom/WorldObjectLitClip", mat.shader.name);
        Assert.Equal("Rock (clip)", mat.name);
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), mat.GetColor("_BaseColor"));
        // Both rocks reference the same material object, so one copy serves every instance that
        // uses the same source material.
        Assert.Same(mat, w.rocks.instances[1].GetComponent<Renderer>().sharedMaterial);

        // Вышел за край зоны — возвращается с другой стороны; водоросли — только сбоку
        rock.transform.position = new Vector3(27f, -5f, 0f);
        var weed = w.seaweed.instances[0];
        weed.transform.position = new Vector3(0f, -5f, 11f);
        GameScene.Wait(0.02f);
        Assert.Equal(-26f, rock.transform.position.x, 3);
        Assert.Equal(-26f, weed.transform.position.x, 3);
        Assert.InRange(weed.transform.position.z, -10f, 10f);

        // Respawn: новый корень, то же зерно — тот же мир
        var oldRoot = w.Root;
        // Two respawns without a wait between them. The first rock's position after each must
        // match, because the seed is the same. The first root must be destroyed.
        w.Respawn();
        var first = w.rocks.instances[0].transform.position;
        w.Respawn();
        GameScene.Wait(0.02f);
        Assert.True(oldRoot == null);
        Assert.Equal(12, w.rocks.instances.Count);
        Assert.Equal(first, w.rocks.instances[0].transform.position);
    }

    [Fact]
    public void WorldFilling_EmptyListWarnsOncePerRespawn()
    {
        var s = Scenes.Playing();
        var warnings = new List<string>();
        Application.LogCallback log = (text, stack, type) =>
        {
            if (type == LogType.Warning)
                warnings.Add(text);
        };
        Application.logMessageReceived += log;
        // Neither entry has a usable prefab: one is null and one is a default PrefabChance. So no
        // rocks spawn, and each of the two respawns logs one warning naming «Rock». Seaweed is
        // unaffected.
        s.World.rocks.objects = new List<WorldController.PrefabChance> { null, new WorldController.PrefabChance() };
        s.World.Respawn();
        GameScene.Wait(0.1f);
        s.World.Respawn();
        Application.logMessageReceived -= log;

        Assert.Empty(s.World.rocks.instances);
        Assert.Equal(20, s.World.seaweed.instances.Count);
        Assert.Equal(2, warnings.FindAll(t => t.Contains("«Rock»")).Count);
    }

    [Fact]
    public void WorldFilling_PickFollowsChancesAndMigrateOldListMovesPrefabs()
    {
        GameScene.Build();
        // Only a (chance 3) and b (chance 1) can be drawn. The null entry and the prefab-less
        // entry with chance 100 are skipped, and c with chance 0 never appears. a is expected 3/4
        // × 4000 = 3000 times, ±150.
        GameObject a = new GameObject("A"), b = new GameObject("B"), c = new GameObject("C");
        var cat = new WorldController.SpawnCategory();
        cat.objects.Add(new WorldController.PrefabChance { prefab = a, chance = 3f });
        cat.objects.Add(null);
        cat.objects.Add(new WorldController.PrefabChance { prefab = null, chance = 100f });
        cat.objects.Add(new WorldController.PrefabChance { prefab = b, chance = 1f });
        cat.objects.Add(new WorldController.PrefabChance { prefab = c, chance = 0f });
        var rnd = new System.Random(7);
        var picks = new Dictionary<GameObject, int> { [a] = 0, [b] = 0, [c] = 0 };
        for (var i = 0; i < 4000; i++)
            picks[cat.Pick(rnd)]++;
        Assert.InRange(picks[a], 2850, 3150);
        Assert.Equal(0, picks[c]);

        // Все шансы нулевые — любой с равной вероятностью
        cat.objects[0].chance = 0f;
        cat.objects[3].chance = 0f;
        picks = new Dictionary<GameObject, int> { [a] = 0, [b] = 0, [c] = 0 };
        for (var i = 0; i < 3000; i++)
            picks[cat.Pick(rnd)]++;
        Assert.All(picks.Values, n => Assert.InRange(n, 900, 1100));

        cat.objects = new List<WorldController.PrefabChance> { null, new WorldController.PrefabChance() };
        Assert.Null(cat.Pick(rnd));

        // Migration appends the non-null old prefabs a and b after the two existing entries, each
        // with chance 1, and empties the old list. A second call has nothing to move and returns
        // false.
        cat.prefabs = new List<GameObject> { a, null, b };
        Assert.True(cat.MigrateOldList());
        Assert.Empty(cat.prefabs);
        Assert.Equal(new[] { a, b }, cat.objects.GetRange(2, 2).ConvertAll(e => e.prefab));
        Assert.Equal(1f, cat.objects[3].chance);
        Assert.False(cat.MigrateOldList());
    }

    [Fact]
    public void WorldObject_SetVisibleWithAndWithoutHiddenLayerAndMeasureBounds()
    {
        GameScene.Build();
        var go = new GameObject("Buoy", typeof(MeshFilter), typeof(MeshRenderer));
        // Each mesh spans −1..1. Top is raised by 2, so the combined bounds span y −1..3 around
        // the object at x 10. That gives a center offset of (0, 1, 0) and a radius of |(1, 2, 1)|
        // ≈ 2.449. The particle child 50 units away does not widen them.
        go.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-1f, -1f, -1f), new Vector3(1f, 1f, 1f) } };
        var top = new GameObject("Top", typeof(MeshFilter), typeof(MeshRenderer));
        top.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-1f, -1f, -1f), new Vector3(1f, 1f, 1f) } };
        top.transform.SetParent(go.transform, false);
        top.transform.localPosition = new Vector3(0f, 2f, 0f);
        top.layer = 4;
        var spray = new GameObject("Spray", typeof(ParticleSystem));
        spray.transform.SetParent(go.transform, false);
        spray.transform.localPosition = new Vector3(50f, 0f, 0f);
        go.transform.position = new Vector3(10f, 0f, 0f);
        var obj = go.AddComponent<WorldObject>();

        obj.MeasureBounds();
        Assert.Equal(new Vector3(0f, 1f, 0f), obj.centerOffset);
        Assert.Equal(new Vector3(1f, 2f, 1f).magnitude, obj.radius, 4);

        obj.SetVisible(false, 8);
        // Hiding twice must not overwrite the remembered layers: showing again restores 0 on the
        // root and 4 on the child.
        obj.SetVisible(false, 8);
        Assert.False(obj.Visible);
        Assert.Equal(8, go.layer);
        Assert.Equal(8, top.layer);
        obj.SetVisible(true, 8);
        Assert.Equal(0, go.layer);
        Assert.Equal(4, top.layer);

        // A hidden layer of −1 disables renderers instead of changing layers, so the child keeps
        // layer 4.
        obj.SetVisible(false, -1);
        Assert.False(top.GetComponent<Renderer>().enabled);
        Assert.Equal(4, top.layer);
        obj.SetVisible(true, -1);
        Assert.True(obj.Visible && go.GetComponent<Renderer>().enabled && top.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void Report_PrintsWhatWasCreated()
    {
        var s = Scenes.Playing();
        var lines = new List<string>();
        Application.LogCallback log = (text, stack, type) => lines.Add(text);
        Application.logMessageReceived += log;
        s.World.PrintReport();
        Application.logMessageReceived -= log;

        // The report arrives as a single log message holding the counts for each kind.
        var report = Assert.Single(lines);
        Assert.Contains("Rock: нужно 12, префабов в списке 1, создано 12", report);
        Assert.Contains("Island: нужно 2, префабов в списке 1, создано 2", report);
        Assert.Contains("идёт наполнение: нет", report);
    }

    [Fact]
    public void EndOfLevel_IslandAppearsAheadNearsCalmsAndTouchFinishesThenRRestarts()
    {
        var s = Scenes.Playing();
        s.World.endDistanceKm = 0.05f;
        // With no regular islands or floating objects, the only island is the end island. Respawn
        // applies the new counts.
        s.World.islands.count = 0;
        s.World.floating.count = 0;
        s.World.Respawn();
        var started = 0;
        s.UI.onGameStarted.AddListener(() => started++);
        Host.Press(Key.W);
        // Polls in 0.02 s steps, at most 500 times (10 s), until the end island exists.
        for (var i = 0; i < 500 && s.World.EndIslandObject == null; i++)
            GameScene.Wait(0.02f);
        var island = s.World.EndIslandObject;
        Assert.NotNull(island);
        // Ближний край острова (полуразмер 4) плюс полкорпуса корабля — на краю зоны, X = 26
        var x = island.transform.position.x;
        // Near edge = x − half size 4 − half hull 1.5, and it must land within 0.3 of the zone
        // edge at 26.
        Assert.InRange(x - 4f - 1.5f, 25.7f, 26f);

        GameScene.Wait(1f);
        Assert.True(island.transform.position.x < x - 3f, "остров приближается");
        var p = island.transform.position;
        // The water height at the island is 0 to 4 decimal places: the calm named in the test
        // title.
        Assert.Equal(0f, s.Water.GetHeight(p.x, p.z), 4);
        Assert.False(s.World.Finished);

        for (var i = 0; i < 500 && !s.World.Finished; i++)
            GameScene.Wait(0.02f);
        Assert.True(s.World.Finished);
        Assert.False(s.Ship.controlsEnabled);
        Assert.True(island.GetComponent<EndIsland>().IsCelebrating);
        Assert.Equal(UIController.UIState.Finish, s.UI.state);
        Host.Release(Key.W);
        GameScene.Wait(s.UI.fadeTime + 0.1f);
        Assert.Equal(1f, s.Menu.alpha);
        Assert.Equal("0.05km", s.Distance.text);

        // R after the finish restarts straight into Game. The ship is not sunk, the island is
        // destroyed, the distance resets, and onGameStarted fires exactly once.
        Host.Press(Key.R);
        GameScene.Wait(0.02f);
        Host.Release(Key.R);
        GameScene.Wait(2f);
        Assert.False(s.Ship.IsDead, "R после финиша не топит корабль");
        Assert.Equal(1, started);
        Assert.Equal(UIController.UIState.Game, s.UI.state);
        Assert.False(s.World.Finished);
        Assert.True(island == null);
        Assert.Equal("0.00km", s.Distance.text);
    }

    [Fact]
    public void Celebration_EffectsPlayForEffectDurationThenStop()
    {
        var s = GameScene.Build();
        var island = Object.Instantiate(s.EndIslandPrefab, Vector3.zero, Quaternion.identity).GetComponent<EndIsland>();
        // Set before Celebrate. 1 s into the 2 s effect both effects play, and after 1.1 s more
        // they have stopped.
        island.effectDuration = 2f;
        GameScene.Wait(0.5f);
        Assert.All(island.effects, e => Assert.Equal(0, e.particleCount));

        island.Celebrate();
        GameScene.Wait(1f);
        Assert.Equal(2, island.effects.Length);
        Assert.All(island.effects, e => Assert.True(e.isPlaying && e.particleCount > 0));
        GameScene.Wait(1.1f);
        Assert.False(island.IsCelebrating);
        Assert.All(island.effects, e => Assert.False(e.isPlaying));

        island.Celebrate();
        GameScene.Wait(0.5f);
        // StopEffects ends the celebration early and also clears the emitted particles.
        island.StopEffects();
        Assert.False(island.IsCelebrating);
        Assert.All(island.effects, e => Assert.True(!e.isPlaying && e.particleCount == 0));
    }

    [Fact]
    public void ViewZones_ObjectsOutsideAreHiddenInsideShownAllShownWhenDisabled()
    {
        var s = Scenes.Playing();
        var cam = Camera.main;
        var rock = s.World.rocks.instances[0];
        // The main camera's culling mask excludes layer 8. A rock far from the camera starts on
        // that layer and hidden.
        Assert.Equal(0, cam.cullingMask & (1 << 8));
        Assert.Equal(8, rock.gameObject.layer);
        Assert.False(rock.Visible);

        // Moving the rock to the origin shows it and returns it to layer 0 after one update.
        rock.transform.position = new Vector3(0f, -5f, 0f);
        GameScene.Wait(0.02f);
        Assert.Equal(0, rock.gameObject.layer);
        Assert.True(rock.Visible);

        // With every ViewZoneCamera disabled, all objects are shown off layer 8, and the camera
        // renders layer 8 again.
        foreach (var c in s.Switcher.cameras)
            c.GetComponent<ViewZoneCamera>().enabled = false;
        Assert.All(WorldObject.All, o => Assert.True(o.Visible && o.gameObject.layer != 8));
        Assert.NotEqual(0, cam.cullingMask & (1 << 8));
    }

    [Fact]
    public void ClipZone_FishInZoneGetsClipMaterialThenGetsOwnBack()
    {
        var s = Scenes.Playing();
        var fish = s.World.fish.instances[0];
        var renderer = fish.GetComponent<Renderer>();
        var own = renderer.sharedMaterial;

        // Inside the zone the fish gets a ClipByZone material with radius 4 that keeps its base
        // color. Moved to x = 10, it gets back the very same material object.
        fish.transform.position = new Vector3(0f, -3f, 0f);
        GameScene.Wait(0.02f);
        var clip = renderer.sharedMaterial;
        Assert.Equal("Custom/ClipByZone", clip.shader.name);
        Assert.Equal(new Vector4(0f, -3f, 0f, 0f), clip.GetVector("_ClipCenter"));
        Assert.Equal(4f, clip.GetFloat("_ClipRadius"));
        Assert.Equal(own.GetColor("_BaseColor"), clip.GetColor("_BaseColor")); // цвет рыбы сохранён

        fish.transform.position = new Vector3(10f, -3f, 0f);
        GameScene.Wait(0.02f);
        Assert.Same(own, renderer.sharedMaterial);

        // Зона с масштабом: радиус для шейдера — мировой
        s.ClipZone.transform.localScale = Vector3.one * 2f;
        fish.transform.position = new Vector3(0f, -3f, 0f);
        GameScene.Wait(0.02f);
        Assert.Equal(8f, renderer.sharedMaterial.GetFloat("_ClipRadius"));
    }

    [Fact]
    public void WaterClip_ClipBoxFollowsWaterAndWorldMaterialsGoToClipByWater()
    {
        var s = GameScene.BuildWaterClip();
        var rock = GameObject.Find("Rock").GetComponent<Renderer>();
        var own = rock.sharedMaterial;
        GameScene.Wait(0.02f);
        Assert.Equal(new Vector4(-20f, -100f, -6f, 0f), Shader.GetGlobalVector("_ClipBoxMin"));
        Assert.All(WorldObject.All, o => Assert.Equal("Custom/ClipByWater", o.GetComponent<Renderer>().sharedMaterial.shader.name));
        // WaterClipper даёт камню свой экземпляр клип-материала с его цветом и текстурой
        Assert.Equal(s.Clipper.clipMaterial.name, rock.sharedMaterial.name);
        Assert.Equal(own.GetColor("_BaseColor"), rock.sharedMaterial.GetColor("_BaseColor"));
        Assert.Same(own.GetTexture("_BaseColorMap"), rock.sharedMaterial.GetTexture("_BaseColorMap"));

        // Moving the water by (5, 1, 0) shifts the clip box minimum by the same amount, from (−20,
        // −100, −6) to (−15, −99, −6). A WorldObject added after startup also gets ClipByWater.
        s.Water.transform.position = new Vector3(5f, 1f, 0f);
        var buoy = new GameObject("Buoy", typeof(MeshFilter), typeof(MeshRenderer));
        buoy.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
        buoy.AddComponent<WorldObject>();
        GameScene.Wait(0.02f);
        Assert.Equal(new Vector4(-15f, -99f, -6f, 0f), Shader.GetGlobalVector("_ClipBoxMin"));
        Assert.Equal("Custom/ClipByWater", buoy.GetComponent<Renderer>().sharedMaterial.shader.name);
    }
}
