// Stand-in for the game's script host: it loads a built script assembly, creates each class in it that
// derives from Script, and runs frames, driven by typed lines that stand for the player and the world.
// It prints what the player would see: notifications, each new help text, and each change to a ped.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace ScriptHost
{
    public class Host
    {
        const int Frame = 10;
        readonly List<Script> _scripts;
        string _help, _controls = "controls enabled";

        // In real time each frame and each Script.Wait also sleeps, so that clock-based counters move.
        public Host(string assemblyPath, TextWriter output, bool realTime)
        {
            Game.Reset(output, realTime);
            _scripts = Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract)
                .Select(t => (Script)Activator.CreateInstance(t)).ToList();
        }

        public bool RealTime { set { Game.RealTime = value; } }
        public int GameTime { get { return Game.GameTime; } }

        public static void Main(string[] args)
        {
            var host = new Host(args[0], Console.Out, true);
            string line;
            while ((line = Console.ReadLine()) != null) host.Run(line);
        }

        // ped human|animal X Y Z, kill N, player X Y Z HEADING, vehicle, foot,
        // down KEY, up KEY, press KEY (down, a frame, up), wait MS
        public void Run(string line)
        {
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            var player = Ped.All[1];
            switch (w[0])
            {
                case "ped":
                    var handle = Ped.All.Keys.Max() + 1;
                    Ped.All[handle] = new Ped.State { Human = w[1] == "human", Position = At(w, 2) };
                    Game.Say("ped " + handle + " added");
                    break;
                case "kill": new Ped(int.Parse(w[1])).Kill(); break;
                case "player":
                    player.Position = At(w, 1);
                    player.Heading = float.Parse(w[4], CultureInfo.InvariantCulture);
                    break;
                case "vehicle": player.OnFoot = false; break;
                case "foot": player.OnFoot = true; break;
                case "down": Key(w[1], true); break;
                case "up": Key(w[1], false); break;
                case "press":
                    Key(w[1], true);
                    RunFrame();
                    Key(w[1], false);
                    break;
                case "wait":
                    var ms = int.Parse(w[1]);
                    var clock = Stopwatch.StartNew();
                    for (var t = 0; Game.RealTime ? clock.ElapsedMilliseconds < ms : t < ms; t += Frame) RunFrame();
                    break;
                default: Game.Say("unknown line: " + line); break;
            }
        }

        static Vector3 At(string[] w, int i)
        {
            var v = w.Skip(i).Take(3).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        void Key(string name, bool down)
        {
            var key = (Keys)Enum.Parse(typeof(Keys), name, true);
            if (down) Game.Held.Add(key);
            else Game.Held.Remove(key);
            foreach (var script in _scripts) script.RaiseKey(down, key);
        }

        void RunFrame()
        {
            Script.Wait(Frame);
            foreach (var script in _scripts)
            {
                if (Game.GameTime - script.LastTick < script.Interval) continue;
                script.LastTick = Game.GameTime;
                script.RaiseTick();
            }
            if (Game.Help != null && Game.Help != _help) Game.Say("help: " + Game.Help);
            _help = Game.Help;
            Game.Help = null;
            var controls = Game.Enabled == null ? "controls enabled" : "controls disabled but " + string.Join(", ", Game.Enabled);
            if (controls != _controls) Game.Say(_controls = controls);
            Game.Enabled = null;
            Game.HeldBefore = new HashSet<Keys>(Game.Held);
        }
    }
}
