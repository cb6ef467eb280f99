// Stand-in for the Unity player: runs the game's [RuntimeInitializeOnLoadMethod]s, loads the first
// scene from the scene table (Scenes.cs), runs the frame loop at 60 frames a second of real time, and
// turns commands read from standard input (or --script FILE), one a line, into what a player gives Unity.
//
//   dotnet run --project stubs/Player [--scene NAME] [--script FILE] [--data DIR] [-- -cbSWITCH [VALUE] ...]
//
// The game's own -cb... switches (and their values) are left to the game, which reads them from
// Environment.GetCommandLineArgs as it does in a Unity player.
//
// Commands: key K | hold K[+K...] SECONDS | mouse DX DY | point X Y | button left|right|middle [SECONDS] |
// drag left|right|middle DX DY | wheel DY | click NAME | type NAME TEXT | wait SECONDS | ui | quit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace Eltedor.Player
{
    public static class Program
    {
        internal const double FrameSeconds = 1.0 / 60.0;

        public static int Main(string[] args)
        {
            string scene = null, script = null, data = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--scene": scene = value; i++; break;
                    case "--script": script = value; i++; break;
                    case "--data": data = value; i++; break;
                    case var cb when cb.StartsWith("-cb"):
                        if (value != null && !value.StartsWith("-")) i++;
                        break;
                    default:
                        Console.Error.WriteLine("usage: Player [--scene NAME] [--script FILE] [--data DIR] [-cbSWITCH [VALUE] ...]");
                        return 2;
                }
            }

            Engine.Configure(persistentDataPath: data != null ? Path.GetFullPath(data) : null);
            Scenes.Register();

            var commands = new BlockingCollection<string>();
            var reader = new Thread(() => Read(script != null ? new StreamReader(script) : Console.In, commands)) { IsBackground = true };
            reader.Start();

            Engine.Boot(Assembly.Load("Eltedor"), scene);
            return Run(commands);
        }

        static void Read(TextReader input, BlockingCollection<string> commands)
        {
            string line;
            while ((line = input.ReadLine()) != null) commands.Add(line);
        }

        /// <summary>The frame loop at 60 frames a second of real time, taking <paramref name="commands"/> as they
        /// come, until the game quits; its exit code.</summary>
        public static int Run(BlockingCollection<string> commands)
        {
            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            var input = new Commands();
            while (!Engine.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Step((float)(now - last));
                last = now;
                input.Tick(now);

                while (!Engine.QuitRequested && now >= waitUntil && commands.TryTake(out string line))
                    waitUntil = now + input.Execute(line, now);

                double next = last + FrameSeconds - clock.Elapsed.TotalSeconds;
                if (next > 0) Thread.Sleep(TimeSpan.FromSeconds(next));
            }
            return Engine.ExitCode;
        }
    }

    /// <summary>The Player's input commands, each turned into what a player gives Unity.</summary>
    public sealed class Commands
    {
        readonly List<(double at, Action action)> timers = new List<(double, Action)>();

        /// <summary>Runs what a held command does when its time is up.</summary>
        public void Tick(double now)
        {
            foreach (var timer in timers.ToArray())
                if (now >= timer.at)
                {
                    timers.Remove(timer);
                    timer.action();
                }
        }

        /// <summary>Runs one command line; returns the seconds to wait before the next one.</summary>
        public double Execute(string line, double now)
        {
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return 0;
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            string[] args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "key" when InputFeed.TryParseKey(arg, out Key key):
                    InputFeed.Tap(key);
                    return 2 * Program.FrameSeconds;
                case "hold" when args.Length == 2 && Keys(args[0]) is Key[] held && TryNumber(args[1], out double seconds):
                    foreach (Key k in held) InputFeed.Press(k);
                    timers.Add((now + seconds, () => { foreach (Key k in held) InputFeed.Release(k); }));
                    return seconds + 2 * Program.FrameSeconds;
                case "mouse" when args.Length == 2 && TryNumber(args[0], out double dx) && TryNumber(args[1], out double dy):
                    InputFeed.MoveMouse((float)dx, (float)dy);
                    return 2 * Program.FrameSeconds;
                case "point" when args.Length == 2 && TryNumber(args[0], out double x) && TryNumber(args[1], out double y):
                    InputFeed.PointMouse((float)x, (float)y);
                    return 2 * Program.FrameSeconds;
                case "button" when args.Length >= 1 && IsButton(args[0]):
                    double down = args.Length > 1 && TryNumber(args[1], out double d) ? d : 0;
                    InputFeed.MouseButton(true, args[0]);
                    timers.Add((now + down, () => InputFeed.MouseButton(false, args[0])));
                    return down + 2 * Program.FrameSeconds;
                case "drag" when args.Length == 3 && IsButton(args[0]) && TryNumber(args[1], out double ddx) && TryNumber(args[2], out double ddy):
                    InputFeed.MouseButton(true, args[0]);
                    InputFeed.MoveMouse((float)ddx, (float)ddy);
                    timers.Add((now + 2 * Program.FrameSeconds, () => InputFeed.MouseButton(false, args[0])));
                    return 4 * Program.FrameSeconds;
                case "wheel" when TryNumber(arg, out double wheel):
                    InputFeed.Scroll((float)wheel);
                    return 2 * Program.FrameSeconds;
                case "click" when args.Length >= 1:
                    if (!Panels.Click(arg)) Console.Out.WriteLine("no visible element " + arg);
                    return 2 * Program.FrameSeconds;
                case "type" when args.Length >= 1:
                    string[] field = arg.Split(' ', 2);
                    if (!Panels.Type(field[0], field.Length > 1 ? field[1] : "")) Console.Out.WriteLine("no visible text field " + field[0]);
                    return 2 * Program.FrameSeconds;
                case "ui":
                    Console.Out.Write(Panels.Describe());
                    return 0;
                case "wait":
                    return TryNumber(arg, out double s) ? s : 0;
                case "quit":
                    UnityEngine.Application.Quit(0);
                    return 0;
                default:
                    Console.Out.WriteLine("unknown command: " + line);
                    return 0;
            }
        }

        /// <summary>The keys of "w" or "w+leftShift" (held together), or null.</summary>
        static Key[] Keys(string names)
        {
            var keys = new List<Key>();
            foreach (string name in names.Split('+'))
                if (InputFeed.TryParseKey(name, out Key key)) keys.Add(key);
                else return null;
            return keys.ToArray();
        }

        static bool IsButton(string name) => name == "left" || name == "right" || name == "middle";

        static bool TryNumber(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
