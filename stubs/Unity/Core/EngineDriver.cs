// Stand-in for the Unity engine (UnityEngine): the frame loop (EngineDriver) and Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double _time;
        public static float time => (float)_time;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    // Runs the world a frame at a time the way the engine's player loop does.
    public static class EngineDriver
    {
        sealed class Hooks
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
            public int Order;
        }

        static readonly Dictionary<Type, Hooks> _hooks = new();
        static readonly List<GameObject> _all = new();
        static readonly List<ScriptableObject> _assets = new();
        static readonly List<Object> _pending = new();
        static readonly List<(Object obj, double at)> _timed = new();
        static readonly Dictionary<Type, PropertyInfo> _isDone = new();
        static double _fixedAccumulator;

        // Exceptions thrown by the game's callbacks: logged and kept going, as Unity does; kept here for inspection.
        public static readonly List<Exception> Exceptions = new();

        internal static IEnumerable<GameObject> AllGameObjects => _all.Where(g => !g._destroyed).ToList();

        internal static void Track(GameObject go) => _all.Add(go);
        internal static void Track(ScriptableObject so) => _assets.Add(so);

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject))
                return AllGameObjects.Where(g => includeInactive || g.activeInHierarchy);
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                return AllGameObjects.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Live).Where(type.IsInstanceOfType);
            return _assets.Where(a => !a._destroyed && type.IsInstanceOfType(a)).ToList();
        }

        static Hooks HooksOf(Type type)
        {
            if (_hooks.TryGetValue(type, out var h)) return h;
            h = new Hooks
            {
                Awake = FindHook(type, "Awake"), OnEnable = FindHook(type, "OnEnable"), Start = FindHook(type, "Start"),
                Update = FindHook(type, "Update"), LateUpdate = FindHook(type, "LateUpdate"), FixedUpdate = FindHook(type, "FixedUpdate"),
                OnDisable = FindHook(type, "OnDisable"), OnDestroy = FindHook(type, "OnDestroy"),
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
            };
            return _hooks[type] = h;
        }

        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Most derived parameterless instance method of that name, private ones of base classes included.
        static MethodInfo FindHook(Type type, string name)
        {
            for (var t = type; t is not null && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethods(Declared).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
                if (m is not null) return m;
            }
            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            for (var t = type; t is not null; t = t.BaseType)
            {
                var ms = t.GetMethods(Declared).Where(x => x.Name == name && !x.IsGenericMethodDefinition).ToList();
                if (ms.Count > 0) return ms.FirstOrDefault(x => x.GetParameters().Length == 0) ?? ms[0];
            }
            return null;
        }

        internal static object Call(object target, MethodInfo m)
        {
            if (m is null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
                return null;
            }
        }

        internal static void CallHook(object target, string name) => Call(target, FindHook(target.GetType(), name));

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        // Brings one component in line with its object's active state: Awake, OnEnable, OnDisable.
        internal static void RefreshComponent(Component c)
        {
            var go = c._gameObject;
            if (c._destroyed || go is null || c is Transform) return;
            var h = HooksOf(c.GetType());
            bool active = go.activeInHierarchy;
            if (active && !c._awoken)
            {
                c._awoken = true;
                Call(c, h.Awake);
                active = go.activeInHierarchy;
            }
            bool enable = active && c.IsEnabledForLoop && !c._destroyed;
            if (enable && !c._onEnabled)
            {
                c._onEnabled = true;
                Call(c, h.OnEnable);
            }
            else if (!enable && c._onEnabled)
            {
                c._onEnabled = false;
                Call(c, h.OnDisable);
            }
            // Deactivating the object stops its coroutines (disabling the behaviour does not).
            if (!go.activeInHierarchy && c is MonoBehaviour mb && mb._coroutines.Count > 0) mb.StopAllCoroutines();
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go is null || go._destroyed) return;
            foreach (var c in go._components.ToList()) RefreshComponent(c);
            foreach (var ch in go._transform._children.ToList()) RefreshTree(ch._gameObject);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t > 0f) { _timed.Add((obj, Time._time + t)); return; }
            if (obj._destroyPending) return;
            obj._destroyPending = true;
            _pending.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var tree = new List<GameObject>();
                    Collect(go, tree);
                    foreach (var g in tree)
                        foreach (var c in g._components.ToList())
                            if (c._onEnabled) { c._onEnabled = false; Call(c, HooksOf(c.GetType()).OnDisable); }
                    foreach (var g in tree)
                    {
                        foreach (var c in g._components.ToList()) Kill(c);
                        g._destroyed = true;
                    }
                    go._transform._parent?._children.Remove(go._transform);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    if (c._onEnabled) { c._onEnabled = false; Call(c, HooksOf(c.GetType()).OnDisable); }
                    Kill(c);
                    c._gameObject?._components.Remove(c);
                    break;
                default:
                    obj._destroyed = true;
                    CallHook(obj, "OnDestroy");
                    break;
            }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var ch in go._transform._children.ToList()) Collect(ch._gameObject, into);
        }

        static void Kill(Component c)
        {
            if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); mb._invokes.Clear(); }
            if (c._awoken && !(c is Transform)) Call(c, HooksOf(c.GetType()).OnDestroy);
            c._destroyed = true;
        }

        public static void FlushDestroys()
        {
            for (int i = _timed.Count - 1; i >= 0; i--)
                if (_timed[i].at <= Time._time + 1e-6)
                {
                    var o = _timed[i].obj;
                    _timed.RemoveAt(i);
                    ScheduleDestroy(o, 0f);
                }
            while (_pending.Count > 0)
            {
                var batch = _pending.ToList();
                _pending.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            _all.RemoveAll(g => g._destroyed);
        }

        // Coroutines: run until the next yield; nested IEnumerators run as sub-coroutines.
        internal static void AdvanceCoroutine(Coroutine co)
        {
            co._lastFrame = Time.frameCount;
            co._wait = null;
            while (!co._done)
            {
                if (co._stack.Count == 0) { Finish(co); return; }
                var top = co._stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    Finish(co);
                    return;
                }
                if (co._done) return;
                if (!moved) { co._stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co._stack.Push(nested); continue; }
                co._wait = y;
                if (y is WaitForSeconds w) co._resumeAt = Time._time + w._seconds;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co._done = true;
            co._owner._coroutines.Remove(co);
        }

        static bool Ready(Coroutine co)
        {
            switch (co._wait)
            {
                case null: return true;
                case WaitForSeconds: return Time._time + 1e-6 >= co._resumeAt;
                case Coroutine other: return other._done;
                case WaitForEndOfFrame: return false;
                default:
                    var t = co._wait.GetType();
                    if (!_isDone.TryGetValue(t, out var p))
                        _isDone[t] = p = t.GetProperty("isDone", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    return p is null || (bool)p.GetValue(co._wait);
            }
        }

        static void RunCoroutines(List<MonoBehaviour> owners, bool endOfFrame)
        {
            foreach (var mb in owners)
                foreach (var co in mb._coroutines.ToList())
                {
                    if (co._done || mb._destroyed) continue;
                    if (endOfFrame ? co._wait is WaitForEndOfFrame : co._lastFrame != Time.frameCount && Ready(co))
                        AdvanceCoroutine(co);
                }
        }

        static void RunInvokes(List<MonoBehaviour> owners)
        {
            foreach (var mb in owners)
            {
                for (int i = 0; i < mb._invokes.Count; i++)
                {
                    var (method, at) = mb._invokes[i];
                    if (at > Time.time + 1e-5f) continue;
                    mb._invokes.RemoveAt(i--);
                    var m = FindMethod(mb.GetType(), method);
                    if (m is null) Debug.LogError($"Trying to Invoke method: {mb.GetType().Name}.{method} couldn't be called.");
                    else Call(mb, m);
                    if (mb._destroyed) break;
                }
            }
        }

        static bool Runs(Component c) =>
            !c._destroyed && !c._destroyPending && c._gameObject is { _destroyed: false, _destroyPending: false } && c.IsEnabledForLoop && c._gameObject.activeInHierarchy;

        public static void Step(float dt)
        {
            // deltaTime here is the step length times timeScale, with no upper cap. Unity clamps
            // it to Time.maximumDeltaTime.
            Time.deltaTime = dt * Time.timeScale;
            Time._time += Time.deltaTime;
            Time.frameCount++;

            var comps = AllGameObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.Live).Where(c => c is not Transform)
                .OrderBy(c => HooksOf(c.GetType()).Order).ToList();

            _fixedAccumulator += Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && _fixedAccumulator >= Time.fixedDeltaTime - 1e-6)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                // Only components that have already started get FixedUpdate, and Start runs after
                // these fixed steps. A component therefore misses the fixed steps of its first
                // frame here, while in Unity, Start runs before the first FixedUpdate.
                foreach (var c in comps)
                    if (c._started && Runs(c) && HooksOf(c.GetType()).FixedUpdate is { } fu) Call(c, fu);
                if (Physics.autoSimulation) Physics.Simulate(Time.fixedDeltaTime);
            }

            foreach (var c in comps)
            {
                if (c._started || !c._awoken || !Runs(c)) continue;
                c._started = true;
                if (Call(c, HooksOf(c.GetType()).Start) is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            foreach (var c in comps)
                if (c._started && Runs(c) && HooksOf(c.GetType()).Update is { } u) Call(c, u);

            var owners = AllGameObjects.SelectMany(g => g.Live).OfType<MonoBehaviour>()
                .Where(m => m._invokes.Count > 0 || m._coroutines.Count > 0).ToList();
            RunInvokes(owners);
            RunCoroutines(owners, false);

            foreach (var c in comps)
                if (c._started && Runs(c) && HooksOf(c.GetType()).LateUpdate is { } lu) Call(c, lu);

            RunCoroutines(owners, true);
            FlushDestroys();
        }

        public static void Run(float seconds, float dt = 0.02f)
        {
            int frames = Mathf.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < frames; i++) Step(dt);
        }

        // Ends a session: everything not kept by DontDestroyOnLoad goes; time starts again at 0.
        public static void Reset()
        {
            foreach (var go in AllGameObjects.Where(g => g._transform._parent is null && !g._dontDestroyOnLoad))
                DestroyNow(go);
            FlushDestroys();
            _pending.Clear();
            _timed.Clear();
            double shift = Time._time;
            foreach (var mb in AllGameObjects.SelectMany(g => g.Live).OfType<MonoBehaviour>())
            {
                foreach (var co in mb._coroutines) { co._resumeAt -= shift; co._lastFrame = -1; }
                for (int i = 0; i < mb._invokes.Count; i++)
                    mb._invokes[i] = (mb._invokes[i].method, mb._invokes[i].at - (float)shift);
            }
            // Here time goes back to zero when a session ends. In Unity, Time.time and frameCount
            // keep counting for the whole run, scene loads included.
            Time._time = 0;
            Time.deltaTime = 0;
            Time.fixedTime = 0;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            _fixedAccumulator = 0;
            Exceptions.Clear();
        }
    }
}
