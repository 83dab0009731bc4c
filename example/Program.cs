// The example host: does the host's part that the game and BepInEx do in a real install. It loads the
// plug-in through the BepInEx chainloader stand-in, opens the game stand-in's title scene, runs frames at
// 60 a second and acts on one typed command a frame (the commands are listed in the README).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using RalveVan;
using RalveVan.Coop;
using RalveVan.Mining;
using RalveVan.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

/// <summary>
/// Main and Run share the two static fields: Run sets _quit and _waitUntil from typed commands, and
/// the frame loop in Main reads them before each frame.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Each frame advances the engine by a fixed 1/60 s (about 16.67 ms), however long the frame
    /// really took.
    /// </summary>
    const float FrameTime = 1f / 60f;
    static bool _quit;
    /// <summary>
    /// The unscaled time before which no queued command is taken; the wait command moves it
    /// forward.
    /// </summary>
    static float _waitUntil;

    static void Main(string[] args)
    {
        // Only --game is read here; the rest of the command line (e.g. +connect_lobby ID) is left
        // for the plug-in, which scans the process's own arguments.
        string game = "game";
        // The loop stops one short of the end so args[i + 1] always exists; a trailing --game with
        // no value is ignored, and if the flag is given more than once the last one wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--game") game = args[i + 1];
        Directory.CreateDirectory(game);
        // The folder becomes the current directory, so the save files, which SaveSlots.SavePathFor
        // builds from Environment.CurrentDirectory, land under it.
        Environment.CurrentDirectory = Path.GetFullPath(game);

        Panel.Main = new Panel();
        GameScenes.Register();
        Chainloader.LoadPlugins(typeof(CoopPlugin).Assembly);
        SceneManager.LoadScene(GameScenes.Title);

        // The reader thread only enqueues and the frame loop only dequeues, so typed lines keep
        // their order.
        var commands = new ConcurrentQueue<string>();
        // End of input leaves the loop running until quit.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) commands.Enqueue(line); })
            { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        long frame = 0;
        while (!_quit)
        {
            // At most one command is run per frame, and only once any wait has passed. Lines typed
            // during a wait stay queued.
            if (Time.unscaledTime >= _waitUntil && commands.TryDequeue(out var cmd))
            {
                // A failing command, including the FormatException from Num, is printed and the
                // loop carries on.
                try { Run(cmd.Trim()); }
                catch (Exception e) { Console.WriteLine("command failed: " + e.Message); }
            }
            EngineLoop.RunFrame(FrameTime);
            frame++;
            // Frame n should end at n × 16.67 ms of real time. For example, after frame 60 the
            // target is 1000 ms, and if 990 ms have passed the loop sleeps 10 ms. When it is
            // behind, it does not sleep, so frames run back to back until it catches up.
            var ahead = frame * FrameTime * 1000 - clock.ElapsedMilliseconds;
            if (ahead > 0) Thread.Sleep((int)ahead);
        }
        EngineLoop.Reset();
    }

    static void Run(string line)
    {
        if (line.Length == 0) return;
        // The line is trimmed and not empty, so a[0] exists and the line starts with it. rest is
        // therefore everything after the command word, spaces inside it kept, as click, hover and
        // fire need.
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = line.Substring(a[0].Length).Trim();
        // The sortie and ship are looked up again for every command. Outside a sortie they are
        // null, and the commands that use ?. then do nothing.
        var sortie = Object.FindAnyObjectByType<MiningSortie>();
        var ship = sortie != null ? sortie.Ship : null;
        switch (a[0].ToLowerInvariant())
        {
            case "key":
                if (a.Length == 2 && Enum.TryParse(a[1], true, out Key key) && key != Key.None) Keyboard.current.Press(key);
                else Console.WriteLine("unknown key: " + rest);
                break;
            case "pad":
                if (a.Length == 2 && (a[1] == "lb" || a[1] == "rb" || a[1] == "a" || a[1] == "b")) In.PressPad(a[1]);
                else Console.WriteLine("pad takes lb, rb, a or b");
                break;
            case "stick": In.SetStick(Num(a, 1), Num(a, 2)); break;
            case "click":
            case "hover":
                var el = Panel.Main.FindVisible(rest);
                if (el == null) Console.WriteLine("nothing visible named " + rest);
                else if (a[0] == "click") el.SimulateClick();
                else el.SimulateHover();
                break;
            case "screen":
                foreach (var (depth, _, text) in Panel.Main.Visible())
                    Console.WriteLine(new string(' ', depth * 2) + text);
                break;
            case "objects":
                foreach (var go in EngineLoop.Objects)
                {
                    var p = go.transform.position;
                    Console.WriteLine($"{go.name} active={go.activeInHierarchy} ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");
                }
                break;
            // For example, wait 2 typed at unscaled time 5 holds further commands until time 7
            // while frames keep running.
            case "wait": _waitUntil = Time.unscaledTime + Num(a, 1); break;
            case "launch": Object.FindAnyObjectByType<GameRoot>()?.TryLaunch(); break;
            case "portal": sortie?.OpenJumpPortal(); break;
            case "move": ship?.FlyTo(new Vector3(Num(a, 1), 0f, Num(a, 2))); break;
            case "fire": Fire(ship != null ? ship.GetComponent<WeaponSystem>() : null, rest); break;
            // The numbers are cast to int, which truncates toward zero: tile 1.9 -2.7 gives (1,
            // -2).
            case "tile": sortie?.DestroyTile((int)Num(a, 1), (int)Num(a, 2)); break;
            case "hit": Object.FindAnyObjectByType<EnemyManager>()?.DamageTarget(1, (int)Num(a, 1), (int)Num(a, 2)); break;
            case "enemyshot": Object.FindAnyObjectByType<EnemyManager>()?.Attack(0); break;
            case "loot":
                if (ship == null) break;
                // sortie is not null here because ship came from it. The crystals appear 3 units
                // along +x from the ship, and the tile index is -1 when that point lies off the
                // field.
                var at = ship.transform.position + new Vector3(3f, 0f, 0f);
                ship.GetComponent<ResourceSystem>().Spawn(sortie.Field.WorldToTileIndex(at), at, 5, "amber");
                break;
            case "die": ship?.Die(); break;
            // DevClearAll raises no tile events, but the next MiningSortie.Update sees AliveCount
            // at 0 and calls StructureCleared.
            case "clear": sortie?.Field?.DevClearAll(); break;
            case "return": sortie?.BeginReturnHome(1f, 0.5f); break;
            case "quit": _quit = true; break;
            default: Console.WriteLine("unknown command: " + a[0]); break;
        }
    }

    static void Fire(WeaponSystem ws, string kind)
    {
        if (ws == null) { Console.WriteLine("no ship to fire from"); return; }
        // The weapon name is matched case-sensitively, unlike the command word.
        switch (kind)
        {
            case "bolt": ws.FireBolt(); break;
            case "probe": ws.FireProbe(); break;
            case "beam": ws.FireBeam(); break;
            case "stream": ws.FireStream(); break;
            case "blast": ws.FireBlast(); break;
            case "orb": ws.FireOrbs(); break;
            case "wave": ws.FireWave(); break;
            case "arc": ws.FireArc(); break;
            default: Console.WriteLine("unknown weapon: " + kind); break;
        }
    }

    /// <summary>Argument i as a number; a missing or bad one throws, which the loop prints.</summary>
    static float Num(string[] a, int i) =>
        i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : throw new FormatException("bad or missing number in: " + string.Join(' ', a));
}
