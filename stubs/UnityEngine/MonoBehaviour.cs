// Stand-in for the Unity engine's MonoBehaviour, Time and coroutine types, and for the engine's own
// frame loop (EngineLoop): the host and the tests call EngineLoop.Frame to advance Time and call the
// magic methods by reflection, step coroutines and fire Invoke / InvokeRepeating timers, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(string methodName, float time)
        {
            EngineLoop.Schedule(this, methodName, time, -1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            EngineLoop.Schedule(this, methodName, time, repeatRate);
        }

        public void CancelInvoke() => EngineLoop.CancelTimers(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelTimers(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.HasTimer(this, methodName);

        /// <summary>
        /// No check is made here for an inactive object; Unity refuses to start a coroutine on an
        /// inactive object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Stopped = true;
        }

    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal object Waiting;
        internal float ResumeTime;
        internal bool Stopped;
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }


    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
    }

    /// <summary>
    /// The engine's frame loop. Frame(dt) advances Time by dt seconds, starts new behaviours, runs the
    /// fixed steps that fall in the frame, then Update, coroutines, Invoke timers and LateUpdate.
    /// </summary>
    public static class EngineLoop
    {
        private sealed class Timer
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Rate;
        }

        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_awoken = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        private static readonly List<Timer> s_timers = new List<Timer>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static float s_fixedAccumulator;

        internal static void Register(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) Awaken(behaviour);
        }

        internal static void OnHierarchyActivated(GameObject gameObject)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (b && !s_awoken.Contains(b) && b.gameObject.activeInHierarchy) Awaken(b);
        }

        internal static void OnDestroyed(MonoBehaviour behaviour)
        {
            if (s_awoken.Remove(behaviour)) Call(behaviour, "OnDestroy");
            s_behaviours.Remove(behaviour);
            s_timers.RemoveAll(t => t.Target == behaviour);
        }

        private static void Awaken(MonoBehaviour behaviour)
        {
            s_awoken.Add(behaviour);
            Call(behaviour, "Awake");
            if (behaviour && behaviour.enabled) Call(behaviour, "OnEnable");
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // There is no time scale, so deltaTime always equals the unscaled step.
            Time.deltaTime = deltaTime;
            Time.time += Time.deltaTime;

            foreach (MonoBehaviour b in Live())
                if (s_started.Add(b)) Call(b, "Start");

            s_fixedAccumulator += Time.deltaTime;
            // Every whole fixedDeltaTime in the accumulator runs one FixedUpdate, with no cap;
            // Unity limits a frame's catch-up by Time.maximumDeltaTime.
            while (s_fixedAccumulator >= Time.fixedDeltaTime)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
            }

            Broadcast("Update");
            StepCoroutines();
            FireTimers();
            Broadcast("LateUpdate");
        }

        /// <summary>Runs count frames of deltaTime seconds each.</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        public static void SetFocus(bool hasFocus)
        {
            Application.isFocused = hasFocus;
            foreach (MonoBehaviour b in Live()) Call(b, "OnApplicationFocus", hasFocus);
            Application.RaiseFocusChanged(hasFocus);
        }

        public static void SetPause(bool pauseStatus)
        {
            foreach (MonoBehaviour b in Live()) Call(b, "OnApplicationPause", pauseStatus);
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Live()) Call(b, "OnApplicationQuit");
        }

        private static List<MonoBehaviour> Live()
        {
            s_behaviours.RemoveAll(b => !b);
            return s_behaviours.FindAll(b => b.isActiveAndEnabled && s_awoken.Contains(b));
        }

        private static void Broadcast(string method)
        {
            foreach (MonoBehaviour b in Live())
                if (b && b.isActiveAndEnabled) Call(b, method);
        }

        private static void Call(MonoBehaviour target, string method, params object[] args)
        {
            MethodInfo mi = Find(target.GetType(), method);
            if (mi == null) return;
            try
            {
                mi.Invoke(target, mi.GetParameters().Length == args.Length ? args : null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        private static MethodInfo Find(Type type, string method)
        {
            lock (s_methods)
            {
                if (!s_methods.TryGetValue((type, method), out MethodInfo mi))
                {
                    for (Type t = type; t != null && mi == null; t = t.BaseType)
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.Name == method) { mi = m; break; }
                    s_methods[(type, method)] = mi;
                }
                return mi;
            }
        }

        internal static void Schedule(MonoBehaviour target, string methodName, float time, float repeatRate)
        {
            s_timers.Add(new Timer { Target = target, Method = methodName, Due = Time.time + time, Rate = repeatRate });
        }

        internal static void CancelTimers(MonoBehaviour target, string methodName)
        {
            s_timers.RemoveAll(t => t.Target == target && (methodName == null || t.Method == methodName));
        }

        internal static bool HasTimer(MonoBehaviour target, string methodName)
        {
            return s_timers.Exists(t => t.Target == target && t.Method == methodName);
        }

        private static void FireTimers()
        {
            foreach (Timer t in s_timers.ToArray())
            {
                if (!t.Target) { s_timers.Remove(t); continue; }
                if (t.Due > Time.time || !s_timers.Contains(t)) continue;
                if (t.Rate > 0f) t.Due += t.Rate;
                else s_timers.Remove(t);
                if (t.Target.isActiveAndEnabled || t.Rate <= 0f) Call(t.Target, t.Method);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner };
            co.Routines.Push(routine);
            Step(co);
            if (!co.Done) s_coroutines.Add(co);
            return co;
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                // Only a stop or a destroyed owner ends a coroutine here; Unity also stops
                // coroutines when the owner's object is deactivated.
                if (co.Stopped || !co.Owner) { co.Done = true; s_coroutines.Remove(co); continue; }
                if (!IsReady(co)) continue;
                Step(co);
                if (co.Done) s_coroutines.Remove(co);
            }
        }

        private static bool IsReady(Coroutine co)
        {
            switch (co.Waiting)
            {
                case WaitForSeconds _: return Time.time >= co.ResumeTime;
                case Coroutine inner: return inner.Done || inner.Stopped;
                default: return true;
            }
        }

        private static void Step(Coroutine co)
        {
            while (co.Routines.Count > 0)
            {
                IEnumerator top = co.Routines.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.Routines.Clear();
                    break;
                }
                if (!moved) { co.Routines.Pop(); continue; }
                object yielded = top.Current;
                co.Waiting = yielded;
                if (yielded is IEnumerator nested) { co.Routines.Push(nested); continue; }
                if (yielded is WaitForSeconds w) co.ResumeTime = Time.time + w.Seconds;
                return;
            }
            co.Done = true;
        }
    }
}
