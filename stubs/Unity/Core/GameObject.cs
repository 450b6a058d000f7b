// Stand-in for the Unity engine (UnityEngine): GameObject with its components and active state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _dontDestroyOnLoad;
        string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            _name = name;
            _transform = components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            EngineDriver.Track(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Used by Instantiate: a bare object that is not yet tracked and has the given transform type.
        internal GameObject(string name, Type transformType, bool _)
        {
            _name = name;
            _transform = (Transform)Activator.CreateInstance(transformType, true);
            _transform._gameObject = this;
            _components.Add(_transform);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is stored here, even one that names no defined tag, and null becomes
        /// "Untagged"; Unity throws for a tag that is not defined.
        /// </summary>
        public string tag { get => _tag; set => _tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => _tag == tag;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t is not null; t = t._parent)
                    if (!t._gameObject._activeSelf) return false;
                return !_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineDriver.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 is not null && GetComponent(req.m_Type0) is null) AddComponent(req.m_Type0);
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType == typeof(RectTransform) && _transform is not RectTransform ? ReplaceWithRectTransform() : _transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            EngineDriver.RefreshComponent(c);
            return c;
        }

        RectTransform ReplaceWithRectTransform()
        {
            var old = _transform;
            var rt = new RectTransform { _gameObject = this };
            rt._localPosition = old._localPosition;
            rt._localRotation = old._localRotation;
            rt._localScale = old._localScale;
            rt._parent = old._parent;
            rt._children.AddRange(old._children);
            foreach (var ch in old._children) ch._parent = rt;
            if (old._parent is not null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            old._destroyed = true;
            return rt;
        }

        internal IEnumerable<Component> Live => _components.Where(c => !c._destroyed);

        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);

        // Depth-first over this object and its children; inactive ones only when asked.
        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in _transform._children.ToList())
                foreach (var g in ch._gameObject.Descendants(includeInactive))
                    yield return g;
        }

        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = _transform; t is not null; t = t._parent)
                if (includeInactive || t._gameObject.activeInHierarchy) yield return t._gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.Live.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.Live.OfType<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.Live.OfType<T>()).FirstOrDefault();

        /// <summary>
        /// A tag that is not defined just gives an empty array in this stub, unlike Unity, which
        /// throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            EngineDriver.AllGameObjects.Where(g => g._tag == tag && g.activeInHierarchy).ToArray();

        public static GameObject Find(string name)
        {
            // A plain name matches any active object; a path "a/b" is resolved from a root.
            if (!name.Contains('/')) return EngineDriver.AllGameObjects.FirstOrDefault(g => g._name == name && g.activeInHierarchy);
            var parts = name.TrimStart('/').Split('/', 2);
            foreach (var root in EngineDriver.AllGameObjects.Where(g => g._transform._parent is null && g._name == parts[0] && g.activeInHierarchy))
            {
                var t = root._transform.Find(parts[1]);
                if (t is not null && t._gameObject.activeInHierarchy) return t._gameObject;
            }
            return null;
        }
    }
}
