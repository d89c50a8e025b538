// Stand-in for Unity's player: it does the scene's part (an object carrying ValeguardGame), runs the game's
// [RuntimeInitializeOnLoadMethod] methods, then runs frames in real time until quit or Application.Quit().
// Commands, one a line, from standard input or --script FILE, are applied between frames:
//   screen | click TEXT | click X Y | rightclick ... | altclick ... | drag X Y TOX TOY | scroll X Y NOTCHES | mouse X Y | key NAME | type TEXT | wait SECONDS | quit
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

static class Program
{
    static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();

    static int Main(string[] args)
    {
        int script = Array.IndexOf(args, "--script");
        TextReader source = script >= 0 && script + 1 < args.Length ? File.OpenText(args[script + 1]) : Console.In;
        new Thread(() => { string line; while ((line = source.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true }.Start();

        Assembly game = Assembly.Load("Valeguard");
        PlayerLoop.Boot(game, () => new GameObject("Valeguard").AddComponent(game.GetType("Pritanor.ValeguardGame", true)));
        double waitUntil = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool settled = false;
        while (!PlayerLoop.QuitRequested)
        {
            double frameStart = clock.Elapsed.TotalSeconds;
            PlayerLoop.Frame();
            if (!Input.Idle) settled = false;
            else if (!settled) settled = true;
            else if (frameStart >= waitUntil && commands.TryDequeue(out string command) && !Apply(command.Trim(), ref waitUntil, frameStart)) break;
            double spare = 1.0 / 60 - (clock.Elapsed.TotalSeconds - frameStart);
            if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
        }
        PlayerLoop.Shutdown();
        return 0;
    }

    // Applies one command; false ends the player.
    static bool Apply(string command, ref double waitUntil, double now)
    {
        if (command.Length == 0 || command.StartsWith("#")) return true;
        int space = command.IndexOf(' ');
        string verb = space < 0 ? command : command.Substring(0, space);
        string rest = space < 0 ? "" : command.Substring(space + 1).Trim();
        switch (verb)
        {
            case "quit": return false;
            case "screen":
                foreach (GUI.DrawnText t in GUI.LastFrameTexts)
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "({0:0},{1:0},{2:0},{3:0}) {4}", t.Rect.x, t.Rect.y, t.Rect.width, t.Rect.height, t.Text.Replace("\n", "\\n")));
                Console.WriteLine("--");
                break;
            case "click": case "rightclick": case "altclick":
                if (!Point(rest, out Vector2 p)) { Console.WriteLine("no text: " + rest); break; }
                Input.QueueClick(p.x, p.y, verb == "rightclick" ? 1 : 0, verb == "altclick" ? KeyCode.LeftAlt : KeyCode.None);
                break;
            case "drag":
                float[] d = Numbers(rest);
                if (d.Length == 4) Input.QueueDrag(d[0], d[1], d[2], d[3]); else Console.WriteLine("drag X Y TOX TOY");
                break;
            case "scroll":
                float[] w = Numbers(rest);
                if (w.Length == 3) Input.QueueScroll(w[0], w[1], w[2]); else Console.WriteLine("scroll X Y NOTCHES");
                break;
            case "mouse":
                if (Point(rest, out Vector2 m)) Input.QueueMouseMove(m.x, m.y);
                break;
            case "key":
                if (Enum.TryParse(rest, out KeyCode key)) Input.QueueKey(key); else Console.WriteLine("no key: " + rest);
                break;
            case "type": Input.QueueText(rest); break;
            case "wait": waitUntil = now + double.Parse(rest, CultureInfo.InvariantCulture); break;
            default: Console.WriteLine("unknown command: " + command); break;
        }
        Console.Out.Flush();
        return true;
    }

    static float[] Numbers(string argument) => argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    // "X Y" in screen pixels, or the centre of the last-drawn text equal to the argument.
    static bool Point(string argument, out Vector2 point)
    {
        string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        {
            point = new Vector2(x, y);
            return true;
        }
        GUI.DrawnText match = GUI.LastFrameTexts.LastOrDefault(t => t.Text.Trim() == argument);
        point = match.Rect.center;
        return match.Text != null;
    }
}
