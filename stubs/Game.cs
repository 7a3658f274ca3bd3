// Stand-in for the game and its .NET script host (v2 API): only the members of GTA, GTA.Math and
// GTA.Native that the scripts in src/ call, written from those callers. They act on a small world of
// peds that the stand-in host program (Host.cs) drives from typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public enum Control { Jump = 22, Context = 51, FrontendCancel = 202 }

    public abstract class Script
    {
        internal int LastTick;
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public int Interval { get; set; }

        // The script pauses while game time runs on.
        public static void Wait(int ms)
        {
            // Unlike the game, where Wait hands control back so that frames and other scripts run
            // meanwhile, this stub only adds ms to the game clock and, in real-time mode, sleeps.
            Game.GameTime += ms;
            if (Game.RealTime) Thread.Sleep(ms);
        }

        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        internal void RaiseKey(bool down, Keys key) { (down ? KeyDown : KeyUp)?.Invoke(this, new KeyEventArgs(key)); }
    }

    public static class UI
    {
        public static void Notify(string message) { Game.Say("notification: " + message); }
    }

    public sealed class Player
    {
        public Ped Character { get { return new Ped(1); } }
    }

    public static class Game
    {
        internal static TextWriter Out;
        internal static bool RealTime;
        internal static string HelpText, Help;
        internal static SortedSet<int> Enabled;
        internal static readonly HashSet<string> AnimDicts = new HashSet<string>();
        internal static HashSet<Keys> Held = new HashSet<Keys>(), HeldBefore = new HashSet<Keys>();
        static readonly Dictionary<Keys, Control> Bindings = new Dictionary<Keys, Control> { { Keys.E, Control.Context }, { Keys.Space, Control.Jump }, { Keys.Escape, Control.FrontendCancel } };

        public static int GameTime { get; internal set; }
        public static Player Player { get { return new Player(); } }

        /// <summary>
        /// This stub ignores the pad index and reads the keys the host holds, even after
        /// DISABLE_ALL_CONTROL_ACTIONS, whereas the game reports a disabled control as not pressed.
        /// </summary>
        public static bool IsControlPressed(int index, Control control) { return Bound(Held, control); }
        public static bool IsControlJustPressed(int index, Control control) { return Bound(Held, control) && !Bound(HeldBefore, control); }
        public static bool IsControlJustReleased(int index, Control control) { return !Bound(Held, control) && Bound(HeldBefore, control); }

        static bool Bound(HashSet<Keys> keys, Control control)
        {
            return keys.Any(k => Bindings.ContainsKey(k) && Bindings[k] == control);
        }

        internal static void Say(string line) { Out.WriteLine(line); }

        // A new world: time 0, no key held, only the player (handle 1) at the origin, facing north.
        internal static void Reset(TextWriter output, bool realTime)
        {
            Out = output;
            RealTime = realTime;
            GameTime = 0;
            Help = null;
            Enabled = null;
            AnimDicts.Clear();
            Held.Clear();
            HeldBefore.Clear();
            Ped.All.Clear();
            Ped.All[1] = new Ped.State();
        }
    }

    public sealed class Ped
    {
        internal sealed class State
        {
            public Vector3 Position;
            public float Heading;
            public int Health = 200;
            public bool Human = true, OnFoot = true, Dead, Collision = true, Frozen, Sequence;
            public HashSet<int> NoCollisionWith = new HashSet<int>();
            public List<Tuple<string, int>> Tasks;
            public int TaskStart;
        }

        internal static readonly Dictionary<int, State> All = new Dictionary<int, State>();

        public Ped(int handle) { Handle = handle; }

        public int Handle { get; private set; }
        State S { get { return All[Handle]; } }
        public bool Exists() { return All.ContainsKey(Handle); }
        public Vector3 Position { get { return S.Position; } set { S.Position = value; Log("moved to " + value); } }
        public float Heading { get { return S.Heading; } set { S.Heading = value; } }
        public Vector3 ForwardVector
        {
            get { var rad = Heading * System.Math.PI / 180; return new Vector3(-(float)System.Math.Sin(rad), (float)System.Math.Cos(rad), 0); }
        }
        public int Health { set { Log("health " + (S.Health = value)); } }
        public bool IsDead { get { return S.Dead; } }
        public bool IsHuman { get { return S.Human; } }
        public bool IsOnFoot { get { return S.OnFoot; } }
        public bool HasCollision { set { Log((S.Collision = value) ? "collision on" : "collision off"); } }
        public bool FreezePosition { set { Log((S.Frozen = value) ? "frozen" : "unfrozen"); } }
        public Tasks Task { get { return new Tasks(this, null); } }

        // The index of the running task of the sequence; -1 when none runs.
        public int TaskSequenceProgress
        {
            get
            {
                if (!S.Sequence) return -1;
                var time = Game.GameTime - S.TaskStart;
                for (var i = 0; i < S.Tasks.Count; i++)
                    if ((time -= S.Tasks[i].Item2) < 0) return i;
                return -1;
            }
        }

        public bool IsInRangeOf(Vector3 position, float range) { return Vector3.Distance(Position, position) <= range; }

        public void Kill()
        {
            S.Dead = true;
            S.Health = 0;
            Log("died");
        }

        internal void Resurrect()
        {
            S.Dead = false;
            Log("resurrected");
        }

        internal void CollideWith(int handle, bool collide)
        {
            if (collide) S.NoCollisionWith.Remove(handle);
            else S.NoCollisionWith.Add(handle);
            Log((collide ? "collision with ped " : "no collision with ped ") + handle);
        }

        internal void Play(List<Tuple<string, int>> tasks, bool sequence)
        {
            S.Tasks = tasks;
            S.Sequence = sequence;
            S.TaskStart = Game.GameTime;
            Log("plays " + string.Join(", ", tasks.Select(t => t.Item1)));
        }

        internal void ClearTasks()
        {
            S.Sequence = false;
            Log("tasks cleared");
        }

        internal void Log(string what) { Game.Say("ped " + Handle + " " + what); }
    }

    public sealed class Tasks
    {
        readonly Ped _ped;
        readonly List<Tuple<string, int>> _sequence;

        internal Tasks(Ped ped, List<Tuple<string, int>> sequence)
        {
            _ped = ped;
            _sequence = sequence;
        }

        // Without a duration the animation runs until the ped's tasks are cleared.
        public void PlayAnimation(string animDict, string animName) { PlayAnimation(animDict, animName, 8, int.MaxValue, false, 8); }

        /// <summary>
        /// This stub ignores speed, loop and playback rate and keeps only the animation's name and
        /// duration.
        /// </summary>
        public void PlayAnimation(string animDict, string animName, float speed, int duration, bool loop, float playbackRate)
        {
            var task = Tuple.Create(animDict + " " + animName, duration);
            if (_ped == null) _sequence.Add(task);
            else _ped.Play(new List<Tuple<string, int>> { task }, false);
        }

        public void PerformSequence(TaskSequence sequence) { _ped.Play(sequence.List, true); }
        public void ClearAll() { _ped.ClearTasks(); }
        public void ClearAllImmediately() { _ped.ClearTasks(); }
    }

    public sealed class TaskSequence
    {
        internal readonly List<Tuple<string, int>> List = new List<Tuple<string, int>>();

        public Tasks AddTask { get { return new Tasks(null, List); } }

        // Nothing to seal here: a sequence plays the tasks added to it.
        public void Close() { }
    }

    public static class World
    {
        // The player is not counted among the peds around a point.
        public static Ped GetClosestPed(Vector3 position, float radius)
        {
            return Around(position, radius, 1).OrderBy(p => Vector3.Distance(p.Position, position)).FirstOrDefault();
        }

        public static Ped[] GetNearbyPeds(Ped ped, float radius) { return Around(ped.Position, radius, ped.Handle).ToArray(); }

        static IEnumerable<Ped> Around(Vector3 position, float radius, int except)
        {
            return Ped.All.Keys.Where(h => h != except).Select(h => new Ped(h)).Where(p => p.IsInRangeOf(position, radius));
        }
    }

    public sealed class ScriptSettings
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A plain INI file; the host reads "scripts\x.ini" from the game folder, as on Windows.
        public static ScriptSettings Load(string filename)
        {
            var settings = new ScriptSettings();
            var path = filename.Replace('\\', Path.DirectorySeparatorChar);
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var equals = line.IndexOf('=');
                if (line.Trim().StartsWith("[")) section = line.Trim().Trim('[', ']');
                else if (equals > 0) settings._values[section + "]" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            string value;
            if (!_values.TryGetValue(section + "]" + name, out value)) return defaultvalue;
            return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        internal float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return a + b * -1; }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }

        internal static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)System.Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0:F1}, {1:F1}, {2:F1}", X, Y, Z); }
    }
}

namespace GTA.Native
{
    public enum Hash : ulong
    {
        _SET_TEXT_COMPONENT_FORMAT, _ADD_TEXT_COMPONENT_STRING, _DISPLAY_HELP_TEXT_FROM_STRING_LABEL,
        RESURRECT_PED, REVIVE_INJURED_PED, SET_ENTITY_COLLISION, SET_ENTITY_NO_COLLISION_ENTITY,
        CLEAR_PED_TASKS_IMMEDIATELY, _PLAY_AMBIENT_SPEECH1, HAS_ANIM_DICT_LOADED, REQUEST_ANIM_DICT,
        DISABLE_ALL_CONTROL_ACTIONS, ENABLE_CONTROL_ACTION
    }

    public static class Function
    {
        public static void Call(Hash hash, params object[] arguments) { Call<object>(hash, arguments); }

        // A ped is passed as a Ped or as its handle.
        public static T Call<T>(Hash hash, params object[] arguments)
        {
            var a = arguments;
            switch (hash)
            {
                case Hash._SET_TEXT_COMPONENT_FORMAT: Game.HelpText = ""; break;
                case Hash._ADD_TEXT_COMPONENT_STRING: Game.HelpText += a[0]; break;
                case Hash._DISPLAY_HELP_TEXT_FROM_STRING_LABEL: Game.Help = Game.HelpText; break;
                case Hash.RESURRECT_PED: P(a[0]).Resurrect(); break;
                // This stub only logs the call and leaves the ped's state as it was, while the
                // game's native revives an injured ped.
                case Hash.REVIVE_INJURED_PED: P(a[0]).Log("revived"); break;
                case Hash.SET_ENTITY_COLLISION: P(a[0]).HasCollision = (bool)a[1]; break;
                // As the script uses it: false takes the collision between the two away, true gives it back.
                case Hash.SET_ENTITY_NO_COLLISION_ENTITY: P(a[0]).CollideWith(P(a[1]).Handle, (bool)a[2]); break;
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY: P(a[0]).ClearTasks(); break;
                case Hash._PLAY_AMBIENT_SPEECH1: P(a[0]).Log("says " + a[1]); break;
                case Hash.HAS_ANIM_DICT_LOADED: return (T)(object)Game.AnimDicts.Contains((string)a[0]);
                // This stub counts the dictionary as loaded at once, while the game loads it over
                // later frames.
                case Hash.REQUEST_ANIM_DICT: Game.AnimDicts.Add((string)a[0]); break;
                // Controls stay disabled for the frame.
                case Hash.DISABLE_ALL_CONTROL_ACTIONS: Game.Enabled = new SortedSet<int>(); break;
                case Hash.ENABLE_CONTROL_ACTION: Game.Enabled?.Add((int)a[1]); break;
            }
            return default(T);
        }

        static Ped P(object ped) { return ped as Ped ?? new Ped((int)ped); }
    }
}
