/*
 * Drives a scene from standard input. The first argument picks the water-clip scene or the game
 * scene. Each line is then split into a command word and one argument, and turned into key
 * presses, clicks, waits, reports or respawns. After each wait the status line is printed. The
 * loop ends when input runs out or Application.quitting fires.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

// Играет роль Unity: строит сцену и гоняет её цикл по командам со стандартного входа.
// dotnet run --project example [waterclip] — без аргумента сцена игры, waterclip — сцена среза по воде.
public static class Program
{
    public static void Main(string[] args)
    {
        var scene = args.Length > 0 && args[0] == "waterclip" ? GameScene.BuildWaterClip() : GameScene.Build();
        var quit = false;
        Application.quitting += () => quit = true;

        string line;
        // quit is checked before ReadLine, so a quit raised during the previous command ends the
        // loop without reading another line.
        while (!quit && (line = Console.ReadLine()) != null)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                continue;
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                // Опечатка в клавише или в секундах — как неизвестная команда (default)
                case "hold" when Enum.TryParse(arg, out Key key):
                    // Enum.TryParse is case-sensitive here, so "hold space" falls to default; it
                    // also accepts numbers, so "hold 3" presses A.
                    Host.Press(key);
                    break;
                case "release" when Enum.TryParse(arg, out Key key):
                    Host.Release(key);
                    break;
                case "tap" when Enum.TryParse(arg, out Key key):
                    Host.Press(key);
                    // Stepping one frame between press and release lets that frame see the key as
                    // both pressed and newly pressed.
                    Host.Step(GameScene.FrameTime);
                    Host.Release(key);
                    break;
                case "click":
                    if (!GameScene.Click(arg))
                        Console.WriteLine("click " + arg + ": кнопка недоступна");
                    break;
                // Invariant culture makes "wait 0.5" mean half a second under any system locale;
                // AllowThousands also lets "wait 1,000" mean 1000 seconds.
                case "wait" when float.TryParse(arg, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var seconds):
                    GameScene.Wait(seconds);
                    Console.WriteLine(Status(scene));
                    break;
                // These guarded labels must stay above the plain report and respawn labels, since
                // cases are tried in order.
                case "report" when scene.World == null:
                case "respawn" when scene.World == null:
                    Console.WriteLine(parts[0] + ": в этой сцене нет мира");
                    break;
                case "report":
                    scene.World.PrintReport();
                    break;
                case "respawn":
                    scene.World.Respawn();
                    break;
                default:
                    Console.WriteLine("неизвестная команда: " + line);
                    break;
            }
        }
    }

    // Строка состояния — то, что видно на экране.
    static string Status(GameScene s)
    {
        var c = CultureInfo.InvariantCulture;
        // A scene without a ship gets a shorter line: the clip box corner and each world object's
        // shader name.
        if (s.Ship == null)
            return string.Format(c, "t={0:0.00} objects={1} clipBoxMin={2} shaders={3}", Time.time, WorldObject.All.Count,
                (Vector3)Shader.GetGlobalVector("_ClipBoxMin"), string.Join(",", WorldObject.All.Select(o => o.GetComponent<Renderer>().sharedMaterial.shader.name)));
        return string.Format(c,
            "t={0:0.00} ui={1} speed={2:0.00} heading={3:0.0} dead={4} distance={5} progress={6:0.00} weather={7} {8} rain={9:0.00} camera={10} objects={11} finished={12}",
            Time.time, s.UI.state, s.Ship.Speed, s.Ship.transform.eulerAngles.y, s.Ship.IsDead ? "yes" : "no",
            s.Distance.text, s.Progress.Progress, s.Weather.nowWeather, s.Day.IsNight ? "night" : "day",
            s.Rain.Intensity, s.Switcher.Current != null ? s.Switcher.Current.name : "none",
            WorldObject.All.Count, s.World.Finished ? "yes" : "no");
    }
}
