// Stand-in for the Unity engine (UnityEngine): Object, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int _nextId;
        internal int _id = NewId();
        internal static int NewId() => System.Threading.Interlocked.Increment(ref _nextId);
        internal string _name = "";
        // True once the engine has really destroyed the object (Unity's "fake null").
        internal bool _destroyed;
        // Destroy() was called; the object goes away at the end of the frame, as in Unity.
        internal bool _destroyPending;

        public string name
        {
            get => this is Component c && c._gameObject is not null ? c._gameObject._name : _name;
            set { if (this is Component c && c._gameObject is not null) c._gameObject._name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        static bool IsNull(Object o) => o is null || o._destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineDriver.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => EngineDriver.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object marks its root here, while Unity only honours root objects or their
            // components and just warns for others.
            if (go is not null) go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, true, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineDriver.FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        // Engine-side life cycle state (not copied by Instantiate).
        internal bool _awoken, _onEnabled, _started;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        // Components without an "enabled" switch count as always enabled.
        internal virtual bool IsEnabledForLoop => true;
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject is not null) EngineDriver.RefreshComponent(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject is not null && _gameObject.activeInHierarchy;
        internal override bool IsEnabledForLoop => _enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> _coroutines = new();
        internal readonly List<(string method, float at)> _invokes = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            if (_gameObject is null || !_gameObject.activeInHierarchy)
            {
                Debug.LogWarning($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            EngineDriver.AdvanceCoroutine(co); // Unity runs up to the first yield at once
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is null) return;
            routine._done = true;
            _coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in _coroutines) co._done = true;
            _coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => _invokes.Add((methodName, Time.time + time));
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so._name = "";
            EngineDriver.Track(so);
            EngineDriver.CallHook(so, "Awake");
            EngineDriver.CallHook(so, "OnEnable");
            return so;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new();
        internal object _wait;
        internal double _resumeAt;
        internal int _lastFrame = -1;
        internal bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            _owner = owner;
            _stack.Push(root);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
