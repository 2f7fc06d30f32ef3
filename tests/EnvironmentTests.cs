using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Mode = WeatherController.ChangeMode;
using Weather = WeatherController.WeatherClasses;

public class EnvironmentTests
{
    // Что вода отдала шейдеру: блок свойств её MeshRenderer.
    static MaterialPropertyBlock Block(WaterController water)
    {
        var block = new MaterialPropertyBlock();
        water.GetComponent<MeshRenderer>().GetPropertyBlock(block);
        return block;
    }

    static AudioSource Loop(AudioManager audio, string clip)
    {
        return audio.GetComponents<AudioSource>().First(a => a.loop && a.clip != null && a.clip.name == clip);
    }

    [Fact]
    public void Waves_LayeredSurfaceMovesWithSlopeNormalMeshAndScroll()
    {
        var s = Scenes.Playing();
        var w = s.Water;
        var amp = w.CurrentAmplitude;
        var heights = Enumerable.Range(0, 40).Select(i => w.GetHeight(i - 20f, 1f)).ToArray();
        Assert.True(heights.Max() - heights.Min() > amp * 0.5f, "волны неровные");
        Assert.All(heights, h => Assert.InRange(h, -amp - 0.01f, amp + 0.01f));

        // наклон и нормаль — по той же высоте
        var dx = (w.GetHeight(3.05f, 1f) - w.GetHeight(2.95f, 1f)) / 0.1f;
        var dz = (w.GetHeight(3f, 1.05f) - w.GetHeight(3f, 0.95f)) / 0.1f;
        Assert.Equal(Mathf.Atan(dx) * Mathf.Rad2Deg, w.GetSlopeAngle(3f, 1f), 2);
        var n = w.GetNormal(3f, 1f);
        var expected = new Vector3(-dx, 1f, -dz).normalized;
        Assert.True((n - expected).magnitude < 0.01f, "нормаль против склона");

        // прокрутка: узор уезжает назад на сдвиг
        var ahead = w.GetHeight(5f, 1f);
        w.AddScroll(new Vector2(2f, 0f));
        Assert.Equal(ahead, w.GetHeight(3f, 1f), 4);

        // волны бегут со временем, корабль стоит
        var now = w.GetHeight(3f, 1f);
        GameScene.Wait(0.2f);
        Assert.NotEqual(now, w.GetHeight(3f, 1f));

        // меш: бассейн lengthX x widthZ, вниз на depthY, вверх — с запасом на гребень
        var bounds = w.GetComponent<MeshRenderer>().bounds;
        Assert.Equal(new Vector3(w.lengthX, amp + 0.5f + w.depthY, w.widthZ), bounds.size);
        Assert.Equal(-w.depthY, bounds.min.y, 4);
        var p = Block(w).GetVector(Shader.PropertyToID("_WaveParams"));
        Assert.Equal(w.waveCount, (int)p.x);
        Assert.Equal(amp, p.z, 4);
    }

    [Fact]
    public void Waves_CalmZoneFlatInsideBlendedToOuterRadiusAndCleared()
    {
        var s = Scenes.Playing();
        var w = s.Water;
        float inside = w.GetHeight(5.5f, 1f), middle = w.GetHeight(11f, 1f), outside = w.GetHeight(15f, 1f);
        Assert.True(Mathf.Abs(middle) > 0.05f);

        w.SetCalmZone(new Vector3(5f, 0f, 1f), 4f, 8f);
        Assert.Equal(0f, w.GetHeight(5.5f, 1f), 5);
        Assert.Equal(Vector3.up, w.GetNormal(5.5f, 1f));
        // посередине между радиусами S-кривая даёт ровно половину волны
        Assert.Equal(middle * 0.5f, w.GetHeight(11f, 1f), 4);
        Assert.Equal(outside, w.GetHeight(15f, 1f), 5);

        w.ClearCalmZone();
        Assert.Equal(inside, w.GetHeight(5.5f, 1f), 5);
    }

    [Fact]
    public void Waves_WeatherMultipliersBlendBySmoothStepAndRepeatDoesNotRestart()
    {
        var s = GameScene.Build();
        var w = s.Water;
        w.weatherBlendTime = 1f;
        GameScene.Wait(0.1f);

        w.SetWeatherMultipliers(3f, 1f, 1f);
        GameScene.Wait(0.2f);
        // медленное начало: SmoothStep(0.2) = 0.104, а не 0.2
        Assert.Equal(1f + 2f * 0.104f, w.CurrentAmplitude, 3);

        w.SetWeatherMultipliers(3f, 1f, 1f);
        GameScene.Wait(0.6f);
        Assert.Equal(1f + 2f * Mathf.SmoothStep(0f, 1f, 0.8f), w.CurrentAmplitude, 3);
        GameScene.Wait(0.4f);
        Assert.Equal(3f, w.CurrentAmplitude, 4);
    }

    [Fact]
    public void Waves_FoamDataSkipsObjectsOutsideWaterHiddenOrWithoutFoam()
    {
        var s = GameScene.Build();
        s.World.rocks.count = s.World.seaweed.count = s.World.fish.count = s.World.islands.count = s.World.floating.count = 0;
        GameScene.Wait(0.1f);
        var buoy = new GameObject("Buoy", typeof(PhysicController)).GetComponent<PhysicController>();
        buoy.floatOnWater = false;
        buoy.transform.position = new Vector3(8f, 0f, 2f);
        var foamCount = Shader.PropertyToID("_WaveParams");
        GameScene.Wait(0.02f);
        // корабль и буй: центр относительно воды и полуразмеры контура
        Assert.Equal(2f, Block(s.Water).GetVector(foamCount).w);
        Assert.Equal(new Vector4(8f, 2f, 1f, 1f), Block(s.Water).GetVectorArray(Shader.PropertyToID("_FoamObjects"))[1]);

        buoy.transform.position = new Vector3(s.Water.lengthX * 0.5f + 3f, 0f, 2f);
        GameScene.Wait(0.02f);
        Assert.Equal(1f, Block(s.Water).GetVector(foamCount).w);

        buoy.transform.position = new Vector3(8f, 0f, 2f);
        buoy.outline = buoy.wake = false;
        GameScene.Wait(0.02f);
        Assert.Equal(1f, Block(s.Water).GetVector(foamCount).w);

        s.Ship.GetComponent<PhysicController>().visibleInWater = false;
        GameScene.Wait(0.02f);
        Assert.Equal(0f, Block(s.Water).GetVector(foamCount).w);
    }

    [Fact]
    public void Weather_ChangesAfterIntervalOfSailingForwardAndSetsWaterAndLight()
    {
        var s = Scenes.Playing();
        s.Weather.changeInterval = 1f;
        s.Weather.changeMode = Mode.Worse;
        s.Water.weatherBlendTime = 0.5f;
        s.Day.weatherTransitionDuration = 0.2f;

        GameScene.Wait(1.5f);
        Assert.Equal(Weather.None, s.Weather.nowWeather); // стоим — таймер не идёт

        Host.Press(Key.W);
        GameScene.Wait(1.2f);
        Host.Release(Key.W);
        Assert.Equal(Weather.small, s.Weather.nowWeather);

        GameScene.Wait(0.6f);
        Assert.Equal(2f * s.Water.intensity, s.Water.CurrentAmplitude, 3);
        Assert.Equal(0.8f, s.Day.sun.intensity, 3);
    }

    [Fact]
    public void Weather_PickNextWeatherAtLowestAndHighestLevelByMode()
    {
        var w = GameScene.Build().Weather;
        Weather[] Picks(Mode mode, Weather now)
        {
            w.changeMode = mode;
            w.nowWeather = now;
            return Enumerable.Range(0, 200).Select(_ => w.PickNextWeather()).Distinct().OrderBy(x => x).ToArray();
        }

        Assert.Equal(new[] { Weather.small }, Picks(Mode.Neighbour, Weather.None));
        Assert.Equal(new[] { Weather.medium }, Picks(Mode.Neighbour, Weather.high));
        Assert.Equal(new[] { Weather.small, Weather.medium, Weather.high }, Picks(Mode.Random, Weather.None));
        Assert.Equal(new[] { Weather.None, Weather.small, Weather.medium }, Picks(Mode.Random, Weather.high));
        Assert.Equal(new[] { Weather.small }, Picks(Mode.Worse, Weather.None));
        Assert.Equal(new[] { Weather.high }, Picks(Mode.Worse, Weather.high));
    }

    [Fact]
    public void DayAndNight_TakeTurnsEveryPhaseWithEventsAndSunFollows()
    {
        var s = GameScene.Build();
        s.Day.phaseDuration = 1f;
        s.Day.transitionDuration = 0.2f;
        int days = 0, nights = 0;
        s.Day.DayStarted += () => days++;
        s.Day.NightStarted += () => nights++;
        var sun = s.Day.sun;

        GameScene.Wait(0.5f);
        Assert.False(s.Day.IsNight);
        Assert.Equal((1, 0), (days, nights));
        Assert.Equal(1f, sun.intensity, 3);

        GameScene.Wait(1f);
        Assert.True(s.Day.IsNight);
        Assert.Equal((1, 1), (days, nights));
        Assert.Equal(s.Day.nightColor.b, sun.color.b, 3);
        Assert.Equal(s.Day.nightIntensityFactor, sun.intensity, 3);

        GameScene.Wait(1f);
        Assert.False(s.Day.IsNight);
        Assert.Equal((2, 1), (days, nights));
        Assert.Equal(s.Day.dayColor.b, sun.color.b, 3);
        Assert.Equal(1f, sun.intensity, 3);
    }

    [Fact]
    public void Rain_DropsOverWaterByWeatherBlownByWindAndShipDarkerAtNight()
    {
        var s = Scenes.Playing();
        s.Weather.autoChange = false;
        s.Rain.changeDuration = 0.1f;
        var ps = s.Rain.gameObject.GetComponentInChildren<ParticleSystem>();
        GameScene.Wait(0.2f);
        Assert.Equal(0, ps.particleCount); // ясно — капель нет

        s.Weather.SetWeather(Weather.medium);
        GameScene.Wait(0.5f);
        Assert.Equal(s.Rain.maxDropsPerSecond * s.Rain.rainAtMedium, ps.emission.rateOverTime.constantMax, 1);
        Assert.InRange(ps.particleCount, 200, 320);
        var drops = new ParticleSystem.Particle[ps.particleCount];
        ps.GetParticles(drops);
        Assert.All(drops, d => Assert.InRange(d.position.z, -s.Water.widthZ * 0.5f, s.Water.widthZ * 0.5f));
        Assert.All(drops, d => Assert.InRange(d.position.y, -s.Water.depthY, s.Rain.height + 0.1f));
        var wind = s.Rain.wind * Mathf.Lerp(0.4f, 1f, s.Rain.rainAtMedium);
        Assert.Equal(wind.x, ps.velocityOverLifetime.x.constantMax, 3);

        var material = ps.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        var dayColor = material.GetColor("_Color");
        Host.Press(Key.W);
        GameScene.Wait(2f);
        Assert.Equal(wind.x - s.Ship.WorldVelocity.x, ps.velocityOverLifetime.x.constantMax, 3);
        Assert.True(ps.velocityOverLifetime.x.constantMax < wind.x - 5f, "корабль идёт — капли сносит назад");

        s.Day.transitionDuration = 0.1f;
        s.Day.phaseDuration = s.Day.Ftime + 0.1f;
        GameScene.Wait(0.5f);
        Assert.True(s.Day.IsNight);
        Assert.True(material.GetColor("_Color").r < dayColor.r * 0.5f, "ночью капли темнее");
    }

    [Fact]
    public void SeaBed_SandReliefUnderWaterScrollsWithDistanceSailed()
    {
        var s = Scenes.Playing();
        var bed = s.SeaBed;
        var mesh = bed.GetComponent<MeshFilter>().sharedMesh;
        var floor = s.Water.transform.position.y - s.Water.depthY;
        Assert.InRange(bed.transform.position.y, floor, floor + 0.1f);
        const int middle = 12 * 81 + 40; // середина сетки 80 x 24 клеток
        var v = mesh.vertices[middle];
        var world = bed.transform.TransformPoint(v);
        var top = mesh.vertices.Take(81 * 25).Select(p => p.y).ToArray();
        Assert.True(top.Max() - top.Min() > 0.3f, "холмы");
        Assert.InRange(top.Min(), 0f, bed.height);
        Assert.Equal(bed.GetHeight(world.x, world.z) - floor, v.y, 4);

        Host.Press(Key.W);
        GameScene.Wait(1.5f);
        Host.Release(Key.W);
        Host.Press(Key.Space); // тормоз: дно догоняет последний кадр хода
        GameScene.Wait(1f);
        Host.Release(Key.Space);
        Assert.Equal(0f, s.Ship.Speed);
        Assert.True(s.Ship.DistanceTravelled.x > 2f);
        var after = mesh.vertices[middle];
        Assert.NotEqual(v.y, after.y);
        Assert.Equal(bed.GetHeight(world.x, world.z) - floor, after.y, 4);
    }

    [Fact]
    public void Sky_FollowsCameraSizedToFarPlaneSpinsAndDarkensAtNight()
    {
        var s = GameScene.Build();
        s.Sky.spinSpeed = 30f;
        s.Day.phaseDuration = 1f;
        s.Day.transitionDuration = 0.1f;
        var dome = s.Sky.gameObject.GetComponentInChildren<MeshRenderer>();
        var block = new MaterialPropertyBlock();
        GameScene.Wait(0.5f);
        Assert.Equal(Camera.main.transform.position, s.Sky.transform.position);
        dome.GetPropertyBlock(block);
        Assert.Equal(1f, block.GetColor(Shader.PropertyToID("_UnlitColor")).r, 3);

        var iso = s.Switcher.cameras[1];
        iso.farClipPlane = 400f;
        Assert.True(GameScene.Click("Iso"));
        GameScene.Wait(0.7f);
        Assert.Equal(iso.transform.position, s.Sky.transform.position);
        // радиус купола-коробки 2 x 2 x 2 — до угла, √3
        Assert.Equal(400f * s.Sky.sizeOfFarPlane / Mathf.Sqrt(3f), s.Sky.transform.localScale.x, 2);
        Assert.Equal(36f, s.Sky.transform.eulerAngles.y, 1);
        dome.GetPropertyBlock(block);
        Assert.Equal(s.Sky.minBrightness, block.GetColor(Shader.PropertyToID("_UnlitColor")).r, 3);
    }

    [Fact]
    public void Sounds_WeatherLoopsCrossfadeWaterFollowsSpeedThunderInStorm()
    {
        var s = Scenes.Playing();
        var a = s.Audio;
        a.crossfadeDuration = 0.2f;
        a.thunderIntervalMs = new Vector2(100f, 200f);
        s.Weather.autoChange = false;
        GameScene.Wait(0.3f);
        var calm = Loop(a, "Calm");
        var water = Loop(a, "Water");
        var thunder = a.GetComponents<AudioSource>().Single(x => !x.loop);
        Assert.Equal(a.weatherVolume, calm.volume, 3);
        Assert.Equal(0f, water.volume, 3); // корабль стоит — воды не слышно

        s.Weather.SetWeather(Weather.high);
        Host.Press(Key.W);
        GameScene.Wait(0.1f);
        var storm = Loop(a, "Storm");
        Assert.InRange(storm.volume, 0.1f, a.weatherVolume - 0.1f);
        Assert.InRange(calm.volume, 0.1f, a.weatherVolume - 0.1f);

        GameScene.Wait(1.5f);
        Assert.Equal(a.weatherVolume, storm.volume, 3);
        Assert.Equal(0f, calm.volume, 3);
        Assert.False(calm.isPlaying);
        Assert.True(water.volume > a.waterVolume * 0.5f, "шум воды растёт со скоростью");
        Assert.True(thunder.isPlaying, "гром в грозу");
    }

    [Fact]
    public void Sounds_ShorterClipListTakesItsLastClipAndEmptyListIsSilent()
    {
        var s = GameScene.Build();
        var a = s.Audio;
        a.WeatherList = a.WeatherList.Take(2).ToArray();
        a.crossfadeDuration = 0.1f;
        GameScene.Wait(0.1f);
        s.Weather.SetWeather(Weather.high);
        GameScene.Wait(0.3f);
        string[] Playing() => a.GetComponents<AudioSource>().Where(x => x.loop && x.isPlaying).Select(x => x.clip.name).OrderBy(x => x).ToArray();
        Assert.Equal(new[] { "Breeze", "Water" }, Playing());

        a.Water = new AudioClip[0];
        GameScene.Wait(0.3f);
        Assert.Equal(new[] { "Breeze" }, Playing());
    }
}
