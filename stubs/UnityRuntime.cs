// Stand-in for Unity's runtime services: Time, the player loop, coroutines, Debug, Application, PlayerPrefs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    // The clock. The host advances it (Time.Advance / PlayerLoop.Frame / FixedStep); during FixedUpdate time and deltaTime read the fixed clock.
    public static class Time
    {
        static double t, unscaled, fixedT;
        static float dt = 0.02f;
        internal static bool inFixed;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float deltaTime => inFixed ? fixedDeltaTime : dt * timeScale;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? fixedT : Math.Max(t, fixedT);
        public static double fixedTimeAsDouble => fixedT;
        public static float unscaledTime => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => Math.Max(unscaled, fixedT);

        // Starts a new frame of the given length (seconds, unscaled).
        public static void Advance(float frameSeconds)
        {
            dt = frameSeconds; unscaled += frameSeconds; t += frameSeconds * timeScale; frameCount++;
        }
        // Moves the fixed clock by one fixedDeltaTime.
        public static void AdvanceFixed() => fixedT += fixedDeltaTime;
        public static void Reset() { t = unscaled = fixedT = 0; dt = 0.02f; frameCount = 0; timeScale = 1; fixedDeltaTime = 0.02f; inFixed = false; }
    }

    // Runs the message methods of live MonoBehaviours the way Unity's frame does.
    public static class PlayerLoop
    {
        internal enum Phase { Update, Fixed, Late, EndOfFrame }
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(double at, Action act)> timers = new List<(double, Action)>();
        static double fixedAccumulator;
        public static bool autoSimulatePhysics = true;

        internal static void Register(MonoBehaviour b) { lock (behaviours) behaviours.Add(b); }
        internal static void Later(float seconds, Action a) => timers.Add((Time.timeAsDouble + seconds, a));
        static MonoBehaviour[] Live()
        {
            lock (behaviours) { behaviours.RemoveAll(b => b.destroyed); return behaviours.ToArray(); }
        }

        // One frame: fixed steps due (FixedUpdate, physics), Start, Update, LateUpdate, coroutines, timers.
        public static void Frame(float seconds)
        {
            Time.Advance(seconds);
            fixedAccumulator += Math.Min(seconds, Time.maximumDeltaTime) * Time.timeScale;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-9)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                FixedStep();
            }
            RunStarts();
            Send("Update");
            RunTimers();
            StepCoroutines(Phase.Update);
            Send("LateUpdate");
            StepCoroutines(Phase.EndOfFrame);
        }
        // One fixed step: FixedUpdate on every behaviour, then Physics.Simulate, then WaitForFixedUpdate coroutines.
        public static void FixedStep()
        {
            Time.AdvanceFixed();
            Time.inFixed = true;
            try
            {
                RunStarts();
                Send("FixedUpdate");
                if (autoSimulatePhysics) Physics.Simulate(Time.fixedDeltaTime);
                StepCoroutines(Phase.Fixed);
            }
            finally { Time.inFixed = false; }
        }
        public static void RunStarts()
        {
            foreach (var b in Live())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }
        }
        public static void Send(string message)
        {
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Messages.Send(b, message);
        }
        static void RunTimers()
        {
            var due = timers.Where(x => x.at <= Time.timeAsDouble + 1e-9).ToList();
            foreach (var x in due) { timers.Remove(x); x.act(); }
        }
        static void StepCoroutines(Phase p)
        {
            foreach (var b in Live())
                if (b.isActiveAndEnabled)
                    foreach (var c in b.coroutines.ToArray()) { c.Step(p, false); if (c.done) b.coroutines.Remove(c); }
        }
        public static void Clear() { lock (behaviours) behaviours.Clear(); timers.Clear(); fixedAccumulator = 0; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        readonly IEnumerator root;
        object waitingOn;
        double waitUntil;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        internal void Step(PlayerLoop.Phase phase, bool first)
        {
            if (done) return;
            switch (waitingOn)
            {
                case WaitForSeconds _: if (phase != PlayerLoop.Phase.Update || Time.timeAsDouble < waitUntil) return; break;
                case WaitForFixedUpdate _: if (phase != PlayerLoop.Phase.Fixed) return; break;
                case WaitForEndOfFrame _: if (phase != PlayerLoop.Phase.EndOfFrame) return; break;
                case Coroutine c: if (!c.done) return; break;
                default: if (!first && phase != PlayerLoop.Phase.Update) return; break;
            }
            waitingOn = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForSeconds w) waitUntil = Time.timeAsDouble + w.seconds;
                waitingOn = y;
                return;
            }
            done = true;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Every line logged, for hosts that read the log.
        public static event Action<string, LogType> logged;
        static void Write(LogType type, object m)
        {
            var s = m?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? s : $"[{type}] {s}");
            logged?.Invoke(s, type);
        }
        public static void Log(object m) => Write(LogType.Log, m);
        /// <summary>
        /// The context object is ignored here, unlike Unity, which uses it to highlight that object
        /// in the Editor when the log entry is selected.
        /// </summary>
        public static void Log(object m, Object context) => Write(LogType.Log, m);
        public static void LogWarning(object m) => Write(LogType.Warning, m);
        public static void LogWarning(object m, Object context) => Write(LogType.Warning, m);
        public static void LogError(object m) => Write(LogType.Error, m);
        public static void LogError(object m, Object context) => Write(LogType.Error, m);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => Write(LogType.Exception, e);
    }


    public static class Application
    {
        // The host sets this to the folder it wants saves in.
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
        /// <summary>
        /// This is a settable fixed string here; Unity's version is read-only and comes from the
        /// project's Player Settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static int GetInt(string key, int def = 0) => values.TryGetValue(key, out var v) && v is int i ? i : def;
        public static float GetFloat(string key, float def = 0) => values.TryGetValue(key, out var v) && v is float f ? f : def;
        public static void SetInt(string key, int v) => values[key] = v;
        public static void SetFloat(string key, float v) => values[key] = v;
        public static void DeleteAll() => values.Clear();
        /// <summary>
        /// Save does nothing in this stub, so values stay in memory and are lost when the process
        /// ends; Unity's Save writes the preferences to disk.
        /// </summary>
        public static void Save() { }
    }
}
