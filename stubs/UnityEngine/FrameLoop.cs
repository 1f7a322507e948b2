// Stand-in for the Unity player's frame loop (Unity engine core): scene loading, the lifecycle calls
// in Unity's order, coroutines, Time (game time advances a fixed step a frame), the main thread's
// SynchronizationContext (work posted by async code, Firebase continuations and UniTask runs here,
// between frames) and Destroy at the end of the frame. The Player and the tests drive it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class FrameLoop
    {
        /// <summary>
        /// Each frame moves game time on by exactly this step, however much real time passes; in
        /// Unity, deltaTime is the measured length of the frame.
        /// </summary>
        public const float FrameTime = 0.05f;

        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<Component> scripts = new List<Component>();
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly HashSet<Component> enabledCalled = new HashSet<Component>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly List<(Object obj, float due)> destroyQueue = new List<(Object, float)>();
        static readonly List<(float due, Action action)> timers = new List<(float, Action)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Func<bool>> everyFrame = new List<Func<bool>>();
        static readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
        static readonly MainThreadContext context = new MainThreadContext();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static List<Component> loadingScene;
        static int mainThreadId = -1;
        static int tracked;
        static bool activity;

        // The scene's root instances: a serialized field of their type is wired to them.
        public static readonly List<Object> Roots = new List<Object>();
        public static bool QuitRequested { get; private set; }
        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.ToList();
        internal static void Register(GameObject go) { gameObjects.Add(go); activity = true; }
        internal static void Unregister(GameObject go) { gameObjects.Remove(go); activity = true; }
        public static void Activity() => activity = true;

        // Creates the scene: `build` adds the root objects; every component is wired as it is added, and
        // Awake/OnEnable run for the whole scene only once it is all built, as when Unity loads a scene.
        public static void LoadScene(Action build)
        {
            EnterMainThread();
            loadingScene = new List<Component>();
            try { build(); }
            finally
            {
                var pending = loadingScene;
                loadingScene = null;
                foreach (var c in pending) if (c && c.gameObject.activeInHierarchy) WakeComponent(c);
            }
        }

        // Loads a scene of root objects, one per type: the roots first, then each one's wiring (so fields of
        // a root type get that root), then `arrange` (the scene's layout), then Awake for all.
        public static List<Component> LoadScene(IEnumerable<Type> rootTypes, Action<List<Component>> arrange = null)
        {
            var roots = new List<Component>();
            LoadScene(() =>
            {
                foreach (var t in rootTypes)
                {
                    var c = new GameObject(t.Name).AddComponentInternal(t, false);
                    roots.Add(c);
                    Roots.Add(c);
                }
                foreach (var c in roots) Wiring.Wire(c);
                arrange?.Invoke(roots);
            });
            return roots;
        }

        public static void Reset()
        {
            foreach (var go in gameObjects.ToList()) if (go.transform.parent == null) go.DestroyNow();
            gameObjects.Clear(); scripts.Clear(); awoken.Clear(); enabledCalled.Clear(); started.Clear();
            destroyQueue.Clear(); timers.Clear(); coroutines.Clear(); everyFrame.Clear(); Roots.Clear();
            while (posted.TryDequeue(out _)) { }
            Time.Reset();
            QuitRequested = Application.quitRequested = false;
        }

        static void EnterMainThread()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        // ---- work handed to the main thread ----

        public static void Post(Action action) => posted.Enqueue((_ => action(), null));

        // Calls `tick` once a frame (after Update) until it returns false.
        public static void EveryFrame(Func<bool> tick) => everyFrame.Add(tick);

        // Runs `action` on the main thread once game time has advanced by `seconds`.
        public static void After(float seconds, Action action) => timers.Add((Time.time + seconds, action));

        // A piece of real (not game-time) work in flight: the loop does not call the app idle until it ends.
        public static void Track(System.Threading.Tasks.Task task)
        {
            Interlocked.Increment(ref tracked);
            task.ContinueWith(_ => Interlocked.Decrement(ref tracked));
        }

        static void RunPosted()
        {
            int n = posted.Count;
            while (n-- > 0 && posted.TryDequeue(out var item))
            {
                activity = true;
                try { item.callback(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                posted.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        // ---- running frames ----

        public static void RunFrames(int count)
        {
            EnterMainThread();
            for (int i = 0; i < count && !QuitRequested; i++) Frame();
        }

        // In real time, each frame also lasts its time on the clock (so that two apps on one data folder meet).
        public static void RunFor(float seconds, bool realTime = false)
        {
            EnterMainThread();
            float end = Time.time + seconds;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            float start = Time.time;
            while (Time.time < end && !QuitRequested)
            {
                Frame();
                if (realTime) { var ahead = (Time.time - start) * 1000 - clock.ElapsedMilliseconds; if (ahead > 0) Thread.Sleep((int)ahead); }
                else if (tracked > 0) Thread.Sleep(1);
            }
        }

        // Runs frames until nothing has happened for a few frames, no real work is in flight and no timed
        // wait ends within `horizon` seconds of game time; at most `maxSeconds` of game time.
        public static void RunUntilIdle(float maxSeconds = 30f, float horizon = 3f)
        {
            EnterMainThread();
            float end = Time.time + maxSeconds;
            int quiet = 0;
            while (Time.time < end && !QuitRequested)
            {
                activity = false;
                Frame();
                if (activity || tracked > 0 || !posted.IsEmpty || Input.Playing) quiet = 0; else quiet++;
                if (tracked > 0) Thread.Sleep(1);
                if (quiet >= 3 && NextDue() - Time.time > horizon) break;
            }
        }

        static float NextDue()
        {
            float next = float.MaxValue;
            foreach (var t in timers) next = Math.Min(next, t.due);
            foreach (var (_, due) in destroyQueue) next = Math.Min(next, due);
            foreach (var co in coroutines)
                if (co.waitOver != null && co.Due >= 0) next = Math.Min(next, co.Due);
            return next;
        }

        public static void Quit()
        {
            EnterMainThread();
            foreach (var c in scripts.ToList()) Invoke(c, "OnApplicationQuit");
            QuitRequested = true;
        }

        static void Frame()
        {
            Time.Advance(FrameTime);
            RunPosted();
            foreach (var c in scripts.ToList())
                if (IsActiveAndEnabled(c) && started.Add(c)) { activity = true; Invoke(c, "Start"); }
            foreach (var c in scripts.ToList())
                if (started.Contains(c) && IsActiveAndEnabled(c)) Invoke(c, "Update");
            foreach (var (due, action) in timers.Where(t => t.due <= Time.time).ToList())
            {
                timers.Remove((due, action));
                activity = true;
                try { action(); } catch (Exception e) { Debug.LogException(e); }
            }
            foreach (var tick in everyFrame.ToList())
            {
                bool again;
                try { again = tick(); } catch (Exception e) { Debug.LogException(e); again = false; }
                if (!again) everyFrame.Remove(tick);
            }
            StepCoroutines(false);
            RunPosted();
            foreach (var c in scripts.ToList())
                if (started.Contains(c) && IsActiveAndEnabled(c)) Invoke(c, "LateUpdate");
            StepCoroutines(true);
            foreach (var item in destroyQueue.Where(d => d.due <= Time.time).ToList())
            {
                destroyQueue.Remove(item);
                if (item.obj) item.obj.DestroyNow();
            }
            if (Application.quitRequested && !QuitRequested) Quit();
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.Done || co.endOfFrame != endOfFrame || co.WaitFrame >= Time.frameCount) continue;
                if (co.waitOver == null) { co.Step(); continue; }
                bool over;
                try { over = co.waitOver(); } catch (Exception e) { Debug.LogException(e); co.Stop(); continue; }
                if (over) { activity = true; co.Step(); }
            }
        }

        static bool IsActiveAndEnabled(Component c) => c && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy;

        // ---- lifecycle ----

        internal static void ComponentAdded(Component c)
        {
            if (HasLifecycle(c.GetType())) scripts.Add(c);
            if (loadingScene != null) { loadingScene.Add(c); return; }
            if (c.gameObject.activeInHierarchy) WakeComponent(c);
        }

        internal static void Wake(GameObject root)
        {
            foreach (var g in root.Descendants(false).ToList())
                foreach (var c in g.components.ToList())
                {
                    if (HasLifecycle(c.GetType()) && !scripts.Contains(c)) scripts.Add(c);
                    if (loadingScene != null) loadingScene.Add(c); else WakeComponent(c);
                }
        }

        static void WakeComponent(Component c)
        {
            if (!c || !c.gameObject.activeInHierarchy) return;
            if (awoken.Add(c)) { activity = true; Invoke(c, "Awake"); }
            if (c && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy && enabledCalled.Add(c)) Invoke(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            activity = true;
            if (active)
            {
                foreach (var g in go.Descendants(false).ToList())
                    foreach (var c in g.components.ToList())
                        if (loadingScene == null) WakeComponent(c);
                return;
            }
            foreach (var g in go.Descendants(true).ToList())
                foreach (var c in g.components.ToList())
                {
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    if (enabledCalled.Remove(c)) Invoke(c, "OnDisable");
                }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (enabled) WakeComponent(b);
            else if (enabledCalled.Remove(b)) Invoke(b, "OnDisable");
        }

        internal static void ComponentDestroyed(Component c)
        {
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            if (enabledCalled.Remove(c)) Invoke(c, "OnDisable");
            if (awoken.Remove(c)) Invoke(c, "OnDestroy");
            scripts.Remove(c);
            started.Remove(c);
            Roots.Remove(c);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.time + delay));

        internal static void SendMessage(GameObject go, string method, object value)
        {
            foreach (var c in go.components.ToList())
            {
                var m = FindMethod(c.GetType(), method);
                // A component without the method is skipped silently; Unity logs an error when
                // nothing receives a message sent with RequireReceiver, the default option.
                if (m == null) continue;
                Call(c, m, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        /// <summary>
        /// Only these messages are called; FixedUpdate, OnApplicationPause, OnApplicationFocus and
        /// the physics and rendering messages never run here, unlike in Unity.
        /// </summary>
        static readonly string[] lifecycle = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit" };
        static readonly Dictionary<Type, bool> hasLifecycle = new Dictionary<Type, bool>();

        static bool HasLifecycle(Type t)
        {
            if (!hasLifecycle.TryGetValue(t, out var has))
                hasLifecycle[t] = has = lifecycle.Any(n => FindMethod(t, n) != null);
            return has;
        }

        public static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(Object); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return methods[(type, name)] = m;
        }

        // Calls a message method (Awake, Start, ...) by name; an IEnumerator Start runs as a coroutine.
        internal static void Invoke(object target, string name)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return;
            Call(target, m, null);
        }

        static void Call(object target, MethodInfo m, object[] args)
        {
            try
            {
                var result = m.Invoke(target, args);
                // Any message method that returns IEnumerator, Awake or Update included, starts as
                // a coroutine here; Unity does this only for some messages, such as Start, and not
                // for Awake or Update.
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class Time
    {
        static float now;
        static float step;
        static int frames;

        public static float time => now;
        public static double timeAsDouble => now;
        /// <summary>
        /// Equals game time here; in Unity it is wall-clock seconds since startup, unaffected by
        /// timeScale or pauses.
        /// </summary>
        public static float realtimeSinceStartup => now;
        public static float deltaTime => step * timeScale;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => frames;

        /// <summary>
        /// Game time grows by the unscaled step, so timeScale changes only deltaTime; in Unity,
        /// Time.time also advances by the scaled delta.
        /// </summary>
        internal static void Advance(float dt) { step = dt; now += dt; frames++; }
        internal static void Reset() { now = 0; step = 0; frames = 0; timeScale = 1f; }
    }
}
