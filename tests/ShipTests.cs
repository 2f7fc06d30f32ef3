using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class ShipTests
{
    [Fact]
    public void Sailing_HoldingWSpeedsUpWhileWorldAndWaterMoveTowardShip()
    {
        var s = Scenes.Playing();
        s.World.islands.count = 0;
        s.World.floating.count = 0;
        s.World.Respawn();
        var shipX = s.Ship.transform.position.x;
        var worldX = s.World.Root.position.x;
        var scroll = s.Water.ScrollOffset.x;

        Host.Press(Key.W);
        GameScene.Wait(2f);

        Assert.Equal(s.Ship.maxForwardSpeed, s.Ship.Speed, 2);
        Assert.Equal(shipX, s.Ship.transform.position.x, 3);
        Assert.True(s.World.Root.position.x < worldX - 5f, "мир едет навстречу");
        Assert.True(s.Water.ScrollOffset.x > scroll + 5f, "вода прокручивается");

        Host.Release(Key.W);
        GameScene.Wait(1f);
        Assert.True(s.Ship.Speed < s.Ship.maxForwardSpeed - 1f, "без газа корабль замедляется");
    }
}
