// Stand-in for Unity's player loop, Time, coroutines, yield instructions, Debug, Random and Screen:
// not Unity; only what the mod calls. Frames (stand-in-only) is the frame loop the example host ticks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Equals the sum of the ticked dt values rather than wall-clock time, so time spent
        /// between Tick calls never shows up here, unlike Unity, which reads a real clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
    }

    // stand-in-only: the frame loop
    public static class Frames
    {
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<Invocation> Invokes = new List<Invocation>();

        // called after FixedUpdate when game time runs: Animators in AnimatePhysics mode advance by dt
        internal static event Action<float> PhysicsStep;

        // called once per frame after coroutines, before LateUpdate: the other Animators advance by dt
        internal static event Action<float> AnimationStep;

        private sealed class Invocation
        {
            internal MonoBehaviour Owner;
            internal string Method;
            internal float Due;
            internal float Repeat;
        }

        // one frame of dt seconds (scaled by Time.timeScale for game time)
        public static void Tick(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            // fixedTime simply copies time here, whereas in Unity it advances in whole
            // fixedDeltaTime steps.
            Time.fixedTime = Time.time;

            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.Started && mb.isActiveAndEnabled)
                {
                    mb.Started = true;
                    Messages.Call(mb, "Start");
                }
            }
            if (Time.deltaTime > 0f)
            {
                // FixedUpdate and PhysicsStep run exactly once in every frame whose deltaTime is
                // positive, using that frame's deltaTime and ignoring fixedDeltaTime; Unity sends
                // FixedUpdate once for each whole fixedDeltaTime step that fits in the elapsed
                // game time, for example twice for a 0.04 s frame at the 0.02 default, or not at
                // all for a short frame.
                Send("FixedUpdate");
                PhysicsStep?.Invoke(Time.deltaTime);
            }
            StepRoutines(Step.Fixed);
            Send("Update");
            RunInvokes();
            StepRoutines(Step.Frame);
            AnimationStep?.Invoke(Time.deltaTime);
            Send("LateUpdate");
            StepRoutines(Step.EndOfFrame);
            Object.RunPendingDestroys(false);
        }

        // ticks frames for `seconds` of unscaled time
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < n; i++)
                Tick(dt);
        }

        // destroys the scene's objects, as loading a new scene does; assets and DontDestroyOnLoad objects stay
        public static void Reset()
        {
            Routines.Clear();
            Invokes.Clear();
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is GameObject go && go.transform.parent == null && !Object.Kept.Contains(go))
                    Object.DestroyImmediate(go);
            }
            Object.Pending.Clear();
            // the clocks run on: times a plug-in keeps in static fields stay in the past
            Time.timeScale = 1f;
            Time.deltaTime = Time.unscaledDeltaTime = 1f / 60f;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.Live)
            {
                if (o is MonoBehaviour mb && mb.Awoken)
                    list.Add(mb);
            }
            return list;
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.Started && mb.isActiveAndEnabled)
                    Messages.Call(mb, message);
            }
        }

        // ---- invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            Invokes.Add(new Invocation { Owner = owner, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method)
        {
            Invokes.RemoveAll(i => i.Owner == (object)owner && (method == null || i.Method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            Invokes.Any(i => i.Owner == (object)owner && i.Method == method);

        private static void RunInvokes()
        {
            foreach (Invocation inv in Invokes.ToArray())
            {
                if (inv.Due > Time.time + 1e-6f || !Invokes.Contains(inv))
                    continue;
                if (inv.Owner.Destroyed)
                {
                    Invokes.Remove(inv);
                    continue;
                }
                if (inv.Repeat > 0f)
                    inv.Due += inv.Repeat;
                else
                    Invokes.Remove(inv);
                if (inv.Owner.isActiveAndEnabled)
                    Messages.Call(inv.Owner, inv.Method);
            }
        }

        // ---- coroutines ----

        internal enum Step
        {
            Now,
            Fixed,
            Frame,
            EndOfFrame
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Routines.Add(c);
            c.Advance(Step.Now);
            return c;
        }

        internal static void StopRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.Owner == (object)owner && c.Started(routine))
                    c.Stop();
            }
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.Owner == (object)owner)
                    c.Stop();
            }
        }

        private static void StepRoutines(Step step)
        {
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.Done)
                    continue;
                if (c.Owner.Destroyed || !c.Owner.gameObject.activeInHierarchy)
                {
                    c.Stop();
                    continue;
                }
                c.Advance(step);
            }
            Routines.RemoveAll(c => c.Done);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
            _until = Time.unscaledTime + time;
        }

        public float waitTime { get; set; }
        public override bool keepWaiting => Time.unscaledTime < _until - 1e-6f;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => _predicate();
    }

    // a running coroutine: a stack of enumerators and what the top one waits for
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private readonly IEnumerator _first;
        private object _wait;
        private float _until;
        private int _frame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _first = routine;
            _stack.Push(routine);
        }

        internal bool Started(IEnumerator routine) => ReferenceEquals(_first, routine);

        internal void Stop()
        {
            Done = true;
            _stack.Clear();
        }

        // whether what the coroutine waits for is over at this step of the frame
        private bool Ready(Frames.Step step)
        {
            switch (_wait)
            {
                case null:
                    return step == Frames.Step.Frame && Time.frameCount > _frame;
                case WaitForSeconds _:
                    return step == Frames.Step.Frame && Time.time >= _until - 1e-6f;
                case WaitForEndOfFrame _:
                    return step == Frames.Step.EndOfFrame;
                case WaitForFixedUpdate _:
                    return step == Frames.Step.Fixed && Time.frameCount > _frame;
                case Coroutine other:
                    return other.Done && step == Frames.Step.Frame;
                case CustomYieldInstruction custom:
                    return step == Frames.Step.Frame && !custom.keepWaiting;
                default:
                    return step == Frames.Step.Frame && Time.frameCount > _frame;
            }
        }

        internal void Advance(Frames.Step step)
        {
            if (Done)
                return;
            if (step != Frames.Step.Now && !Ready(step))
                return;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (Done)
                    return;
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    _stack.Push(nested);
                    continue;
                }
                _wait = y;
                _frame = Time.frameCount;
                if (y is WaitForSeconds w)
                    _until = Time.time + w.Seconds;
                if (y is CustomYieldInstruction c && !c.keepWaiting && step == Frames.Step.Now)
                    _wait = null;
                return;
            }
            Done = true;
        }
    }

    public static class Debug
    {
        // stand-in-only: every line logged, and whether lines are echoed to the console
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;

        private static void Write(string kind, object message)
        {
            string line = kind + (message?.ToString() ?? "Null");
            Lines.Add(line);
            if (Echo)
                Console.WriteLine(line);
        }

        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogFormat(string format, params object[] args) => Write("", string.Format(format, args));

        /// <summary>
        /// DrawLine and DrawRay draw nothing here, whereas Unity draws these debug lines in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed, so every run gives the same sequence until InitState is called,
        /// whereas Unity seeds its generator differently on each launch.
        /// </summary>
        private static System.Random _rng = new System.Random(12345);

        public static void InitState(int seed) => _rng = new System.Random(seed);

        public static float value => (float)_rng.NextDouble();

        /// <summary>
        /// NextDouble is below 1, so max itself is never returned here, while Unity's float Range
        /// includes both min and max.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        // max exclusive, like Unity's int overload
        public static int Range(int min, int max) => max > min ? _rng.Next(min, max) : min;

        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f || v.sqrMagnitude < 1e-6f);
                return v.normalized;
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }

        public static Quaternion rotation => Quaternion.LookRotation(onUnitSphere, onUnitSphere);
    }

    public static class Screen
    {
        // stand-in-only: settable size of the pretend screen
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
