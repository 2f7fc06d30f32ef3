using Xunit;

// Движок один на процесс: тесты идут по очереди.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Scenes
{
    // Сцена в игре: меню пройдено, корабль управляется, мир создан сразу и одинаково.
    public static GameScene Playing()
    {
        var s = GameScene.Build();
        // Zero interval fills the world at once and seed 1 builds the same world every run.
        s.World.spawnInterval = 0f;
        s.World.seed = 1;
        GameScene.Wait(0.1f);
        Assert.True(GameScene.Click("Play"));
        GameScene.Wait(s.UI.fadeTime + 0.1f);
        return s;
    }
}
