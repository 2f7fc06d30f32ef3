using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class ShipTests
{
    [Fact]
    public void Sailing_WSpaceADAndSMoveTheWorldWhileShipRidesTheWaves()
    {
        var s = Scenes.Playing();
        // No islands or barrels, so nothing stops the ship or takes the W run.
        s.World.islands.count = 0;
        s.World.floating.count = 0;
        s.World.Respawn();
        var ship = s.Ship.transform;
        var start = ship.position;
        var worldX = s.World.Root.position.x;
        var scroll = s.Water.ScrollOffset.x;
        var doors = 0;
        s.Ship.onCloseDoor.AddListener(() => doors++);

        // Газ: корабль разгоняется и качается на волнах, а едет мир
        Host.Press(Key.W);
        // Tilt is 1 minus the y of the ship's up axis: 0 when level, 0.02 is about 11°.
        float minY = float.MaxValue, maxY = float.MinValue, maxTilt = 0f;
        for (var i = 0; i < 100; i++)
        {
            GameScene.Wait(GameScene.FrameTime);
            minY = Mathf.Min(minY, ship.position.y);
            maxY = Mathf.Max(maxY, ship.position.y);
            maxTilt = Mathf.Max(maxTilt, 1f - (ship.rotation * Vector3.up).y);
        }
        Assert.Equal(s.Ship.maxForwardSpeed, s.Ship.Speed, 2);
        // Only the world moves in X and Z; the ship keeps its start there and moves only in Y and
        // rotation.
        Assert.Equal(start.x, ship.position.x, 3);
        Assert.Equal(start.z, ship.position.z, 3);
        Assert.True(s.World.Root.position.x < worldX - 5f, "мир едет");
        Assert.True(s.Water.ScrollOffset.x > scroll + 5f, "вода едет");
        Assert.True(maxY - minY > 0.2f, "качается");
        Assert.True(maxTilt > 0.02f, "кренится");

        // D поворачивает вправо: мир едет ещё и вбок
        Host.Press(Key.D);
        GameScene.Wait(0.5f);
        Host.Release(Key.D);
        // A right turn makes WorldVelocity.y negative; Heading() below flips the sign so right is
        // positive.
        Assert.True(s.Ship.WorldVelocity.y < -1f, "вправо");
        Host.Press(Key.A);
        // A is held three times longer than D so the heading swings back through straight and past
        // it to the left.
        GameScene.Wait(1.5f);
        Host.Release(Key.A);
        Assert.True(s.Ship.WorldVelocity.y > 1f, "влево");

        // Без газа ход падает, пробел тормозит сильнее и закрывает дверь
        Host.Release(Key.W);
        GameScene.Wait(0.5f);
        // Coasting for 0.5 s loses some speed but not all: it stays at 4 or above and at least 0.5
        // under maximum.
        Assert.InRange(s.Ship.Speed, 4f, s.Ship.maxForwardSpeed - 0.5f);
        Host.Press(Key.Space);
        GameScene.Wait(0.7f);
        Host.Release(Key.Space);
        Assert.Equal(0f, s.Ship.Speed);
        // Exactly one door close comes from this one Space press.
        Assert.Equal(1, doors);

        // S на спокойной посадке приподнимает нос
        s.Ship.waveTiltAmount = 0f;
        GameScene.Wait(1f);
        Assert.InRange((ship.rotation * Vector3.right).y, -0.02f, 0.02f);
        Host.Press(Key.S);
        GameScene.Wait(1f);
        Assert.InRange((ship.rotation * Vector3.right).y, 0.2f, 0.3f);
    }

    [Fact]
    public void Death_RSinksTheShip()
    {
        var s = Scenes.Playing();
        // The scene is not restarted after death, so the sunk ship can be checked.
        s.UI.restartOnDeath = false;
        var deaths = 0;
        s.Ship.onDeath.AddListener(() => deaths++);

        Host.Press(Key.R);
        GameScene.Wait(2f);
        var p = s.Ship.transform.position;
        Assert.True(s.Ship.IsDead);
        Assert.Equal(1, deaths);
        // The ship must end more than 2 below the water surface at its own X and Z.
        Assert.True(p.y < s.Water.GetHeight(p.x, p.z) - 2f, "утонул");
    }

    [Fact]
    public void Collisions_ShipPushesABarrelAwayAndStopsAtAnIslandThatBouncesBarrels()
    {
        var s = Scenes.Playing();
        s.World.islands.count = 1;
        s.World.floating.count = 1;
        s.World.Respawn();
        var barrel = s.World.floating.instances[0];
        var island = s.World.islands.instances[0];
        void Put(WorldObject o, float x, float z)
        {
            o.transform.SetPositionAndRotation(new Vector3(x, o.transform.position.y, z), Quaternion.identity);
            o.physics.Rebase();
        }
        var hits = 0;
        s.Ship.onCollision.AddListener(() => hits++);

        // Бочка впереди: удар замедляет корабль, бочку отталкивает вперёд
        Put(barrel, 3f, 0f);
        Put(island, 20f, 8f);
        var barrelX = barrel.transform.localPosition.x;
        var before = 0f;
        Host.Press(Key.W);
        // The loop stops on the first hit, so before holds the speed of the frame just before
        // impact.
        for (var i = 0; i < 100 && hits == 0; i++)
        {
            before = s.Ship.Speed;
            GameScene.Wait(GameScene.FrameTime);
        }
        Host.Release(Key.W);
        Assert.Equal(1, hits);
        // The impact must cut speed by more than 40%.
        Assert.True(s.Ship.Speed < before * 0.6f, "замедлился");
        GameScene.Wait(1f);
        // A second later the ship and barrel no longer overlap.
        Assert.Null(s.Ship.FindCollision());
        Assert.True(barrel.transform.localPosition.x > barrelX + 1f, "бочка отплыла");

        // Остров впереди не сдвигается, корабль в него не входит ни на кадр
        Put(barrel, -10f, -6f);
        Put(island, 7f, 0f);
        var islandLocal = island.transform.localPosition;
        var gap = float.MaxValue;
        Host.Press(Key.W);
        for (var i = 0; i < 100; i++)
        {
            GameScene.Wait(GameScene.FrameTime);
            gap = Mathf.Min(gap, island.transform.position.x - s.Ship.transform.position.x);
        }
        Host.Release(Key.W);
        Assert.Equal(islandLocal, island.transform.localPosition);
        // Lower bound is the half sizes 1.5 and 3 summed and scaled by collisionSize: the ship
        // never gets closer, even for one frame.
        Assert.InRange(gap, (1.5f + 3f) * s.Ship.collisionSize - 0.01f, 3.7f);

        // Бочку толкнули в остров: она отскакивает, не заходя внутрь
        Put(barrel, island.transform.position.x - 4f, 2f);
        // Pushed along +X straight at the island 4 units away.
        barrel.physics.Push(new Vector2(6f, 0f));
        gap = float.MaxValue;
        for (var i = 0; i < 50; i++)
        {
            GameScene.Wait(GameScene.FrameTime);
            gap = Mathf.Min(gap, islandLocal.x - barrel.transform.localPosition.x);
        }
        // The barrel stops within 0.1 of contact and never goes below it.
        Assert.InRange(gap, 3.4f - 0.01f, 3.5f);
        Assert.True(barrel.physics.RelativeVelocity.x < 0f, "отскок");
    }

    [Fact]
    public void CollisionModes_DeathKillsOnContactAndOffIgnoresIt()
    {
        var s = Scenes.Playing();
        s.UI.restartOnDeath = false;
        s.World.islands.count = 0;
        s.World.floating.count = 1;
        s.World.Respawn();
        var barrel = s.World.floating.instances[0];
        var hits = 0;
        s.Ship.onCollision.AddListener(() => hits++);

        s.Ship.collisionMode = ShipController.CollisionMode.Off;
        barrel.transform.position = new Vector3(1f, barrel.transform.position.y, 0f);
        barrel.physics.Rebase();
        Host.Press(Key.W);
        GameScene.Wait(0.5f);
        // Off: корабль проходит сквозь бочку, она едет только вместе с миром
        Assert.Equal(0, hits);
        // The barrel keeps its start X minus the ship's run: after travelling 3 it sits at 1 − 3 =
        // −2.
        Assert.Equal(1f - s.Ship.DistanceTravelled.x, barrel.transform.position.x, 3);
        Assert.False(s.Ship.IsDead);

        s.Ship.collisionMode = ShipController.CollisionMode.Death;
        // Moved back under the ship; one frame in Death mode is enough to kill.
        barrel.transform.position = new Vector3(1f, barrel.transform.position.y, 0f);
        GameScene.Wait(GameScene.FrameTime);
        Assert.True(s.Ship.IsDead);
    }

    [Fact]
    public void Floating_BarrelRidesAndTiltsWithTheWavesFootprintFromModelWakeFromWaterSpeed()
    {
        var s = Scenes.Playing();
        s.World.islands.count = 0;
        s.World.floating.count = 1;
        s.World.Respawn();
        var barrel = s.World.floating.instances[0];
        // Starting exactly floatOffset above the water, so the height error starts at 0.
        barrel.transform.position = new Vector3(10f, s.Water.GetHeight(10f, 4f) + 1.5f, 4f);
        barrel.physics.floatOffset = 1.5f;
        barrel.physics.Rebase();

        // Бочка на волнах: держится на своей высоте над водой и наклоняется по волне
        float maxError = 0f, minY = float.MaxValue, maxY = float.MinValue, alongWave = 0f, upright = 0f;
        for (var i = 0; i < 100; i++)
        {
            GameScene.Wait(GameScene.FrameTime);
            var p = barrel.transform.position;
            var normal = s.Water.GetNormal(p.x, p.z);
            maxError = Mathf.Max(maxError, Mathf.Abs(p.y - s.Water.GetHeight(p.x, p.z) - 1.5f));
            minY = Mathf.Min(minY, p.y);
            maxY = Mathf.Max(maxY, p.y);
            // For an unrotated barrel this dot equals normal.y, so alongWave beats upright only if
            // the barrel tilts with the wave: by 2 over 100 frames, 0.02 a frame on average.
            alongWave += Vector3.Dot(barrel.transform.rotation * Vector3.up, normal);
            upright += normal.y;
        }
        Assert.True(maxError < 0.4f, "высота");
        Assert.True(maxY - minY > 0.2f, "качается");
        Assert.True(alongWave > upright + 2f, "наклон");

        // Корабль плывёт: мир с бочкой едет вместе с водой
        Host.Press(Key.W);
        GameScene.Wait(2f);

        // След: у корабля — его ход по воде, у бочки, плывущей с водой, — нет
        Assert.Equal(s.Ship.Speed, s.Ship.GetComponent<PhysicController>().RelativeVelocity.x, 1);
        Assert.Equal(0f, barrel.physics.RelativeVelocity.magnitude, 1);

        // Контур по модели: остров 6 x 6 с масштабом 2 x 0.5
        var model = Object.Instantiate(s.IslandPrefab, new Vector3(0f, 0f, 8f), Quaternion.identity);
        model.transform.localScale = new Vector3(2f, 1f, 0.5f);
        var physics = model.AddComponent<PhysicController>();
        // Footprint is half size: 6 x 6 scaled by 2 and 0.5 is 12 x 3, half of it 6 x 1.5.
        Assert.Equal(new Vector2(6f, 1.5f), physics.footprint);
    }

    [Fact]
    public void ShipParticles_EmittedBubblesDriftBackWithTheWorld()
    {
        var s = Scenes.Playing();
        var bubbles = s.Ship.gameObject.GetComponentInChildren<ParticleSystem>();
        // GetParticles fills at most the buffer length, 100.
        var buffer = new ParticleSystem.Particle[100];
        Host.Press(Key.W);
        GameScene.Wait(1f);
        Assert.True(bubbles.GetParticles(buffer) > 5);
        var particleX = buffer[0].position.x;
        var worldX = s.World.Root.position.x;

        GameScene.Wait(0.5f);
        bubbles.GetParticles(buffer);
        var worldShift = s.World.Root.position.x - worldX;
        Assert.True(worldShift < -1f);
        // Particles move with the world, within 0.1 of the world's shift.
        Assert.Equal(worldShift, buffer[0].position.x - particleX, 1);
    }

    [Fact]
    public void Fish_SwimForward()
    {
        var s = Scenes.Playing();
        var fish = s.World.fish.instances[0];
        fish.transform.position = new Vector3(-5f, -3f, 0f);
        var speed = fish.GetComponent<Fish>().speed;

        GameScene.Wait(0.5f);

        // After 0.5 s the fish is speed × 0.5 along its forward.
        var expected = new Vector3(-5f, -3f, 0f) + fish.transform.forward * (speed * 0.5f);
        Assert.True(Vector3.Distance(expected, fish.transform.position) < 0.01f, "рыба плывёт");
    }

    [Fact]
    public void RectsOverlap_ApartTouchingOverlappingAndTurned()
    {
        var half = new Vector2(1f, 1f);
        var up = new Vector2(0f, 1f);
        // cos 45° and sin 45°: the second rect turned by 45°.
        var turned = new Vector2(0.70710677f, 0.70710677f);

        // Half sizes 1 and 1 at distance 2.1 leave a 0.1 gap.
        Assert.False(PhysicController.RectsOverlap(Vector2.zero, half, up, new Vector2(2.1f, 0f), half, up, out _, out _));

        // Touching counts as overlap with depth 0; the normal points from the second rect toward
        // the first.
        Assert.True(PhysicController.RectsOverlap(Vector2.zero, half, up, new Vector2(2f, 0f), half, up, out var normal, out var depth));
        Assert.Equal(0f, depth, 4);
        Assert.Equal(new Vector2(-1f, 0f), normal);

        // Overlap is 2 − 1.5 = 0.5 on Y and 2 − 0.2 = 1.8 on X, so the smaller Y overlap wins.
        Assert.True(PhysicController.RectsOverlap(Vector2.zero, half, up, new Vector2(0.2f, -1.5f), half, up, out normal, out depth));
        Assert.Equal(0.5f, depth, 4);
        Assert.Equal(new Vector2(0f, 1f), normal);

        // Повёрнутый на 45°: коробки по X и Z пересекаются, но по оси повёрнутого — нет
        Assert.False(PhysicController.RectsOverlap(Vector2.zero, half, up, new Vector2(2.3f, 2.3f), half, turned, out _, out _));
        Assert.True(PhysicController.RectsOverlap(Vector2.zero, half, up, new Vector2(1.6f, 1.6f), half, turned, out normal, out depth));
        // On the turned axis the first box projects to 1.414 and the second to 1, sum 2.414; the
        // centres are 1.6 × 1.414 = 2.263 apart, so depth is 0.151. At 2.3 they are 3.25 apart: no
        // overlap.
        Assert.Equal(2.4142135f - 1.6f * 1.4142135f, depth, 4);
        Assert.True(Vector2.Dot(normal, -turned) > 0.9999f);
    }

    [Fact]
    public void Heading_StopsAtMaxTurnAngleOnBothSides()
    {
        var s = Scenes.Playing();
        s.World.islands.count = 0;
        s.World.floating.count = 0;
        s.World.Respawn();
        s.Ship.maxTurnAngle = 20f;
        // Heading in degrees from WorldVelocity; a right turn gives a positive angle.
        float Heading() => Mathf.Atan2(-s.Ship.WorldVelocity.y, s.Ship.WorldVelocity.x) * Mathf.Rad2Deg;

        Host.Press(Key.W);
        GameScene.Wait(1f);
        Host.Press(Key.D);
        GameScene.Wait(1.5f);
        Assert.Equal(20f, Heading(), 2);
        Host.Release(Key.D);
        Host.Press(Key.A);
        GameScene.Wait(2f);
        Assert.Equal(-20f, Heading(), 2);
    }

    [Fact]
    public void DeathHoldTime_RestartsWhenTheCabinComesUpInTime()
    {
        var s = Scenes.Playing();
        // Under water 0.2 s, up for one frame, under 0.2 s again: alive only if surfacing restarts
        // the count; 0.12 s more makes 0.32 > 0.3.
        s.Ship.deathHoldTime = 0.3f;
        var cabin = s.Ship.deathCollider.transform;
        var above = cabin.localPosition;
        var below = new Vector3(0f, -3f, 0f);

        cabin.localPosition = below;
        GameScene.Wait(0.2f);
        cabin.localPosition = above;
        GameScene.Wait(GameScene.FrameTime);
        cabin.localPosition = below;
        GameScene.Wait(0.2f);
        Assert.False(s.Ship.IsDead);
        GameScene.Wait(0.12f);
        Assert.True(s.Ship.IsDead);
    }

    [Fact]
    public void ForwardAndLiftNose_TheKeyPressedLaterWins()
    {
        var s = Scenes.Playing();
        // S first, W one frame later: W must win and the ship speeds up.
        Host.Press(Key.S);
        GameScene.Wait(GameScene.FrameTime);
        Host.Press(Key.W);
        GameScene.Wait(1f);
        var speed = s.Ship.Speed;
        Assert.True(speed > 3f, "W позже");

        Host.Release(Key.S);
        GameScene.Wait(GameScene.FrameTime);
        // S pressed again after W becomes the later key and slows the ship.
        Host.Press(Key.S);
        GameScene.Wait(0.5f);
        Assert.True(s.Ship.Speed < speed, "S позже");
    }
}
