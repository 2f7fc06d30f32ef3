/*
 * Drives a built game scene with simulated key presses, button clicks and waits of game time, then
 * checks UI state, panel alphas, ship speed and the distance and progress readouts. Each test
 * builds its own scene with GameScene.Build or Scenes.Playing, so no state carries over between
 * tests. GameScene.Wait advances time, and many waits are derived from timing fields on the UI
 * controller (fadeTime, darkenTime, darkHoldTime, restartDelay). Assertions therefore hold only
 * while those waits cover the transitions they measure. The Exit test also feeds a command script
 * through standard input into Program.Main and reads its console output.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class UiTests
{
    // Клавиша нажата на один кадр.
    static void Tap(Key key)
    {
        Host.Press(key);
        GameScene.Wait(GameScene.FrameTime);
        Host.Release(key);
    }

    [Fact]
    public void MenuAndPlay_PlayFadesMenuOutGamePanelInThenShipSails()
    {
        var s = GameScene.Build();
        GameScene.Wait(0.1f);
        Assert.Equal(UIController.UIState.Menu, s.UI.state);
        Assert.Equal(1f, s.Menu.alpha);
        Assert.Equal(0f, s.Game.alpha);

        // W stays held through the Play click and the fade, and is released only after the Game
        // state is reached. Zero speed here shows ship input is ignored while the menu is shown.
        Host.Press(Key.W);
        GameScene.Wait(0.5f);
        Assert.Equal(0f, s.Ship.Speed); // в меню корабль не слушается

        Assert.True(GameScene.Click("Play"));
        // Half of fadeTime puts both panels mid-crossfade. The 0.3–0.7 range leaves room for
        // frame-sized time steps around the ideal 0.5.
        GameScene.Wait(s.UI.fadeTime * 0.5f);
        Assert.InRange(s.Menu.alpha, 0.3f, 0.7f);
        Assert.InRange(s.Game.alpha, 0.3f, 0.7f);
        Assert.False(GameScene.Click("Play"), "во время смены кнопки выключены");

        // The second half of the fade plus 0.1 s of margin must leave both panels fully settled at
        // 0 and 1.
        GameScene.Wait(s.UI.fadeTime * 0.5f + 0.1f);
        Assert.Equal(UIController.UIState.Game, s.UI.state);
        Assert.Equal(0f, s.Menu.alpha);
        Assert.Equal(1f, s.Game.alpha);
        GameScene.Wait(1f);
        Host.Release(Key.W);
        Assert.True(s.Ship.Speed > 2f, "корабль поплыл");
    }

    [Fact]
    public void Exit_ExitButtonQuitsTheApplication()
    {
        GameScene.Build();
        GameScene.Wait(0.1f);
        // The counter shows the quit event fired exactly once. The handler is removed in finally
        // so a failed click does not leave it subscribed.
        var quit = 0;
        System.Action onQuit = () => quit++;
        Application.quitting += onQuit;
        try
        {
            Assert.True(GameScene.Click("Exit"));
        }
        finally
        {
            Application.quitting -= onQuit;
        }
        Assert.Equal(1, quit);
        Assert.False(Application.isPlaying);

        // Из примера: опечатка в клавише или в секундах сообщается и пропускается, Exit выходит
        var output = new System.IO.StringWriter();
        var console = System.Console.Out;
        // The script begins with two lines that must be rejected: an unknown key name and seconds
        // that are not a number. It then waits, clicks Exit and asks for one more wait. Exactly
        // one output line may start with t=, so the final wait after Exit produces no second
        // status line.
        System.Console.SetIn(new System.IO.StringReader("hold Foo\nwait x\nwait 0.1\nclick Exit\nwait 1\n"));
        System.Console.SetOut(output);
        try
        {
            Program.Main(new string[0]);
        }
        finally
        {
            System.Console.SetOut(console);
        }
        // RemoveEmptyEntries drops the empty piece after the trailing newline, so lines[..2] are
        // the two error messages.
        var lines = output.ToString().Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "неизвестная команда: hold Foo", "неизвестная команда: wait x" }, lines[..2]);
        Assert.Single(lines, l => l.StartsWith("t="));
    }

    [Fact]
    public void BackToMenu_EscapeDarkensResetsRunAndOpensMenu()
    {
        var s = Scenes.Playing();
        // With 10 meters per unit, 1.5 s of sailing covers more than 0.02 km.
        s.World.metersPerUnit = 10f;
        s.Weather.SetWeather(WeatherController.WeatherClasses.high);
        // The old root is kept so the check at 110 can see it destroyed. Unity's == reports a
        // destroyed object as null.
        var root = s.World.Root;
        Host.Press(Key.W);
        GameScene.Wait(1.5f);
        Host.Release(Key.W);
        Assert.True(s.World.DistanceKm > 0.02f);

        Tap(Key.Escape);
        GameScene.Wait(s.UI.darkenTime * 0.5f);
        Assert.NotNull(s.UI.darkenPanel);
        Assert.InRange(s.UI.darkenPanel.alpha, 0.2f, 0.8f); // экран темнеет
        Assert.False(s.Ship.controlsEnabled);

        // Covers darkening in, holding dark, darkening out and the menu fade, after which every
        // run value must be back at its start.
        GameScene.Wait(2f * s.UI.darkenTime + s.UI.darkHoldTime + s.UI.fadeTime);
        Assert.Equal(UIController.UIState.Menu, s.UI.state);
        Assert.Equal(0f, s.UI.darkenPanel.alpha);
        Assert.Equal(1f, s.Menu.alpha);
        Assert.Equal(0f, s.Ship.Speed);
        Assert.Equal(0f, s.World.DistanceKm);
        Assert.Equal("0.00km", s.Distance.text);
        Assert.Equal(s.UI.menuWeather, s.Weather.nowWeather);
        Assert.True(root == null && s.World.Root != null, "мир создан заново");
        Assert.True(GameScene.Click("Play"));
    }

    [Fact]
    public void RestartAfterDeath_RunResetsThenMenuOrGameComesBack()
    {
        var s = Scenes.Playing();
        s.World.metersPerUnit = 10f;
        Host.Press(Key.W);
        GameScene.Wait(1f);
        Tap(Key.R);
        Host.Release(Key.W);
        Assert.True(s.Ship.IsDead);
        // 0.2 s short of restartDelay the ship must still be dead. The next wait finishes the
        // delay and adds the darken time plus 0.1 s of margin.
        GameScene.Wait(s.UI.restartDelay - 0.2f);
        Assert.True(s.Ship.IsDead, "ждём restartDelay, корабль тонет");

        GameScene.Wait(0.2f + s.UI.darkenTime + 0.1f);
        Assert.False(s.Ship.IsDead);
        Assert.Equal(0f, s.World.DistanceKm);
        Assert.Equal(UIController.UIState.Menu, s.UI.state); // afterDeath = Menu

        // afterDeath = Game: сразу плыть заново
        s.UI.afterDeath = UIController.AfterDeath.Game;
        GameScene.Wait(s.UI.fadeTime + s.UI.darkenTime);
        Assert.True(GameScene.Click("Play"));
        GameScene.Wait(s.UI.fadeTime + 0.1f);
        Tap(Key.R);
        Assert.True(s.Ship.IsDead);
        GameScene.Wait(s.UI.restartDelay + s.UI.darkenTime + 0.1f);
        Assert.False(s.Ship.IsDead);
        Assert.Equal(UIController.UIState.Game, s.UI.state);
        Assert.True(s.Ship.controlsEnabled);
    }

    [Fact]
    public void Distance_TextShowsKmSailed()
    {
        var s = Scenes.Playing();
        s.World.metersPerUnit = 10f;
        Assert.Equal("0.00km", s.Distance.text);

        Host.Press(Key.W);
        GameScene.Wait(2f);
        Host.Release(Key.W);
        // Expected distance in km is displacement in units × metersPerUnit / 1000. For example, 8
        // units × 10 / 1000 = 0.08 km.
        var km = s.Ship.DistanceTravelled.magnitude * 10f / 1000f;
        Assert.True(km > 0.05f);
        Assert.InRange(s.World.DistanceKm - km, -0.002f, 0.002f);
        Assert.Matches(new Regex(@"^\d+\.\d\dkm$"), s.Distance.text);
        var shown = float.Parse(s.Distance.text.Replace("km", ""), CultureInfo.InvariantCulture);
        // Example: a DistanceKm of 0.0867 shows as "0.08km", and the difference of 0.0067 lies
        // within [0, 0.0101].
        Assert.InRange(s.World.DistanceKm - shown, 0f, 0.0101f); // сотые вниз
    }

    [Fact]
    public void ProgressBar_FillAndMarkerFollowDistanceSmoothly()
    {
        var s = Scenes.Playing();
        s.World.metersPerUnit = 50f; // быстрее, чем полоса догоняет с минимальным шагом
        var p = s.Progress;
        Assert.Equal(0f, p.fill.anchorMax.x);

        Host.Press(Key.W);
        GameScene.Wait(2f);
        Host.Release(Key.W);
        var t = p.fill.anchorMax.x;
        // After 2 s the fill must have moved past 0.1 but still trail the true Progress by more
        // than 0.02. The marker's anchor must stay equal to the fill.
        Assert.True(t > 0.1f && t < p.Progress - 0.02f, "полоса плавно догоняет путь");
        Assert.Equal(t, p.marker.anchorMin.x);

        Host.Press(Key.Space);
        GameScene.Wait(3f);
        Host.Release(Key.Space);
        // Progress is DistanceKm divided by endDistanceKm. After three more seconds the fill and
        // marker must match it to 4 decimal places.
        Assert.Equal(s.World.DistanceKm / s.World.endDistanceKm, p.Progress, 4);
        Assert.Equal(p.Progress, p.fill.anchorMax.x, 4);
        Assert.Equal(p.Progress, p.marker.anchorMin.x, 4);
    }

    [Fact]
    public void Cameras_VNextAndCameraButtonsSwitchOneCamera()
    {
        var s = GameScene.Build();
        GameScene.Wait(0.1f);
        var cams = s.Switcher.cameras;
        // Checks the switcher invariant: only camera i is active and it is Camera.main. Every
        // camera button except camera i's is interactable.
        void On(int i)
        {
            Assert.Equal(i, s.Switcher.CurrentIndex);
            Assert.Equal(cams.Select((c, k) => k == i), cams.Select(c => c.gameObject.activeSelf));
            Assert.Equal(cams[i], Camera.main);
            Assert.Equal(cams.Select((c, k) => k != i), s.Switcher.cameraButtons.Select(b => b.interactable));
        }

        On(0);
        Tap(Key.V);
        On(1);
        Assert.True(GameScene.Click("Next"));
        // The wait lets the click take effect before the check.
        GameScene.Wait(0.04f);
        On(2);
        Assert.True(GameScene.Click("2D"));
        GameScene.Wait(0.04f);
        On(0);
        Assert.False(GameScene.Click("2D"), "кнопка текущей камеры выключена");
    }

    // Play не срабатывает, пока идёт смена экрана.
    [Fact]
    public void UIController_PlayIgnoredWhileFading()
    {
        var s = GameScene.Build();
        GameScene.Wait(0.1f);
        var started = 0;
        // The listener counts game starts, so a second start caused by the direct Play() call
        // would show as 2.
        s.UI.onGameStarted.AddListener(() => started++);

        Assert.True(GameScene.Click("Play"));
        GameScene.Wait(s.UI.fadeTime * 0.5f);
        s.UI.Play();
        GameScene.Wait(s.UI.fadeTime + 0.1f);
        Assert.Equal(UIController.UIState.Game, s.UI.state);
        Assert.Equal(1, started);
        Assert.Equal(0f, s.Menu.alpha);
    }

    // Неверный формат надписи: запасной вид "0.00km"; пустой — вид по умолчанию.
    [Fact]
    public void DistanceText_BrokenOrEmptyFormatFallsBackToKm()
    {
        var s = GameScene.Build();
        GameScene.Wait(0.1f);
        s.World.distanceFormat = "{0:0.0} км";
        s.World.ResetDistance();
        Assert.Equal("0.0 км", s.Distance.text);
        // Format "{1}" refers to an argument that does not exist, so string formatting fails and
        // the fallback text is shown.
        s.World.distanceFormat = "{1}";
        s.World.ResetDistance();
        Assert.Equal("0.00km", s.Distance.text);
        // A working format is set again first, so the empty-format check shows the fallback
        // replacing "0.0 км", not a leftover fallback text.
        s.World.distanceFormat = "{0:0.0} км";
        s.World.ResetDistance();
        s.World.distanceFormat = "";
        s.World.ResetDistance();
        Assert.Equal("0.00km", s.Distance.text);
    }

    // Номер вне списка ничего не меняет; стартовый номер зажат в список; Next идёт по кругу.
    [Fact]
    public void CameraSwitcher_OutOfRangeIgnoredAndNextWraps()
    {
        var s = GameScene.Build();
        // Set before the first update. The start index 7 is clamped to the last of the three
        // cameras, 2.
        s.Switcher.startCamera = 7;
        GameScene.Wait(0.1f);
        Assert.Equal(2, s.Switcher.CurrentIndex);
        s.Switcher.Select(-1);
        s.Switcher.Select(3);
        Assert.Equal(2, s.Switcher.CurrentIndex);
        Assert.True(s.Switcher.cameras[2].gameObject.activeSelf);
        // Next from the last index, 2, wraps to 0.
        s.Switcher.Next();
        Assert.Equal(0, s.Switcher.CurrentIndex);
        Assert.Equal(s.Switcher.cameras[0], Camera.main);
    }

    // Путь обнулился — полоса сразу назад; onReached один раз на каждое достижение цели.
    [Fact]
    public void ProgressBar_ResetsAtOnceAndReachedFiresOnce()
    {
        var s = Scenes.Playing();
        s.World.metersPerUnit = 10f;
        s.UI.afterDeath = UIController.AfterDeath.Game;
        var p = s.Progress;
        // The bar's target is fixed at 0.05 km instead of the world's end distance. At 10 m per
        // unit, 3 s of sailing goes past it.
        p.targetFromWorld = false;
        p.targetKm = 0.05f;
        var reached = 0;
        p.onReached.AddListener(() => reached++);

        Host.Press(Key.W);
        GameScene.Wait(3f);
        Assert.Equal(1f, p.fill.anchorMax.x, 3);
        Assert.Equal(1, reached);

        // The bar must drop to 0 within one frame and clear Reached, so the second run can fire
        // onReached again and bring the total to 2.
        s.UI.RestartRun();
        GameScene.Wait(GameScene.FrameTime);
        Assert.Equal(0f, p.fill.anchorMax.x, 3);
        Assert.False(p.Reached);

        GameScene.Wait(3f);
        Host.Release(Key.W);
        Assert.Equal(2, reached);
    }
}
