// Stand-in for the Unity engine (UnityEngine): Object.Instantiate's deep copy of a GameObject tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> _fieldCache = new();

        // Engine base classes whose state is the engine's own, not copied field by field.
        static readonly HashSet<Type> EngineBases = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        sealed class Ctx
        {
            public readonly Dictionary<object, object> Map = new(ReferenceEqualityComparer.Instance);
            public readonly Dictionary<object, object> Plain = new(ReferenceEqualityComparer.Instance);
        }

        public static Object Clone(Object original, Transform parent, bool placed, Vector3 pos, Quaternion rot, bool worldSpace = false)
        {
            if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcRoot = original as GameObject ?? (original as Component)?._gameObject;
            if (srcRoot is null) return CloneAsset(original);

            var ctx = new Ctx();
            var pairs = new List<(GameObject src, GameObject dst)>();
            var root = CloneGameObject(srcRoot, null, ctx, pairs);
            root._name = srcRoot._name + "(Clone)";

            foreach (var (src, dst) in pairs)
                for (int i = 0; i < src._components.Count; i++)
                {
                    var s = src._components[i];
                    if (s._destroyed) continue;
                    CopyFields(s, ctx.Map[s], EngineBases, ctx);
                }

            var st = srcRoot._transform;
            var t = root._transform;
            t._localScale = st._localScale;
            if (parent is not null)
            {
                t._parent = parent;
                parent._children.Add(t);
            }
            if (placed)
            {
                t.position = pos;
                t.rotation = rot;
            }
            else if (parent is null || worldSpace)
            {
                t.position = st.position;
                t.rotation = st.rotation;
            }

            foreach (var (_, dst) in pairs) EngineDriver.Track(dst);
            EngineDriver.RefreshTree(root);
            return (Object)ctx.Map[original];
        }

        static GameObject CloneGameObject(GameObject src, GameObject parent, Ctx ctx, List<(GameObject, GameObject)> pairs)
        {
            var dst = new GameObject(src._name, src._transform.GetType(), true)
            {
                layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, isStatic = src.isStatic
            };
            dst._activeSelf = src._activeSelf;
            var st = src._transform;
            var dt = dst._transform;
            dt._localPosition = st._localPosition;
            dt._localRotation = st._localRotation;
            dt._localScale = st._localScale;
            if (parent is not null)
            {
                dt._parent = parent._transform;
                parent._transform._children.Add(dt);
            }
            ctx.Map[src] = dst;
            ctx.Map[st] = dt;
            pairs.Add((src, dst));
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._gameObject = dst;
                if (c is Behaviour b) ((Behaviour)cc)._enabled = b._enabled;
                cc.hideFlags = c.hideFlags;
                dst._components.Add(cc);
                ctx.Map[c] = cc;
            }
            foreach (var ch in st._children)
                if (!ch._gameObject._destroyed) CloneGameObject(ch._gameObject, dst, ctx, pairs);
            return dst;
        }

        // ScriptableObjects, materials, meshes...: a field-by-field copy of the whole object.
        static Object CloneAsset(Object original)
        {
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            var ctx = new Ctx();
            ctx.Map[original] = copy;
            CopyFields(original, copy, new HashSet<Type> { typeof(Object) }, ctx);
            copy._id = Object.NewId();
            copy._name = original._name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) EngineDriver.Track(so);
            return copy;
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            if (!_fieldCache.TryGetValue(t, out var f))
                _fieldCache[t] = f = t.GetFields(Fields).Where(x => !x.IsLiteral).ToArray();
            return f;
        }

        /// <summary>
        /// This copies every instance field of each class above the stop types, including private
        /// and [NonSerialized] ones. Unity's Instantiate copies only serialized fields, so other
        /// fields start fresh in a Unity copy.
        /// </summary>
        static void CopyFields(object src, object dst, HashSet<Type> stopAt, Ctx ctx)
        {
            for (var t = src.GetType(); t is not null && !stopAt.Contains(t); t = t.BaseType)
                foreach (var f in FieldsOf(t))
                    f.SetValue(dst, Copy(f.GetValue(src), ctx, true));
        }

        static bool IsSystem(Type t) => t.Namespace is { } ns && (ns == "System" || ns.StartsWith("System."));

        // Values: UnityEngine.Object references are remapped into the copy; arrays and collections are new
        // containers; other class instances are cloned one level deep (their Object refs remapped).
        static object Copy(object v, Ctx ctx, bool topLevel)
        {
            if (v is null) return null;
            if (v is Object o) return ctx.Map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsValueType || v is string || v is Delegate || v is MemberInfo || v is YieldInstruction || v is IEnumerator) return v;
            if (ctx.Plain.TryGetValue(v, out var done)) return done;
            object result;
            if (v is Array arr)
            {
                var a = (Array)arr.Clone();
                if (!type.GetElementType().IsValueType)
                    for (int i = 0; i < a.Length; i++)
                        if (a.GetValue(i) is Object e) a.SetValue(Copy(e, ctx, false), i);
                result = a;
            }
            else if (IsSystem(type))
            {
                result = type.IsGenericType ? CopyCollection(v, type, ctx) ?? v : v;
            }
            else if (topLevel)
            {
                result = MemberwiseCloneMethod.Invoke(v, null);
                ctx.Plain[v] = result;
                for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
                    foreach (var f in FieldsOf(t))
                    {
                        var fv = f.GetValue(result);
                        if (fv is Object || (fv is not null && !fv.GetType().IsValueType && IsSystem(fv.GetType()) && fv is IEnumerable and not string))
                            f.SetValue(result, Copy(fv, ctx, false));
                    }
            }
            else result = v;
            ctx.Plain[v] = result;
            return result;
        }

        static object Remap(object e, Ctx ctx) => e is Object o && ctx.Map.TryGetValue(o, out var m) ? m : e;

        static object CopyCollection(object v, Type type, Ctx ctx)
        {
            var def = type.GetGenericTypeDefinition();
            if (v is IDictionary dict)
            {
                var comparer = type.GetProperty("Comparer")?.GetValue(v);
                var ctor = comparer is null ? null : type.GetConstructor(new[] { typeof(IEqualityComparer<>).MakeGenericType(type.GetGenericArguments()[0]) });
                var nd = (IDictionary)(ctor is not null ? ctor.Invoke(new[] { comparer }) : Activator.CreateInstance(type));
                foreach (DictionaryEntry de in dict) nd[Remap(de.Key, ctx)] = Remap(de.Value, ctx);
                return nd;
            }
            if (def == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) nl.Add(Remap(e, ctx));
                return nl;
            }
            if (v is IEnumerable seq && type.GetGenericArguments().Length == 1)
            {
                var elem = type.GetGenericArguments()[0];
                var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                foreach (var e in seq) items.Add(Remap(e, ctx));
                if (def == typeof(Stack<>))
                {
                    var rev = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                    for (int i = items.Count - 1; i >= 0; i--) rev.Add(items[i]);
                    items = rev;
                }
                var comparer = type.GetProperty("Comparer")?.GetValue(v);
                var enumType = typeof(IEnumerable<>).MakeGenericType(elem);
                if (comparer is not null && type.GetConstructor(new[] { enumType, typeof(IEqualityComparer<>).MakeGenericType(elem) }) is { } c2)
                    return c2.Invoke(new[] { items, comparer });
                if (type.GetConstructor(new[] { enumType }) is { } c1) return c1.Invoke(new object[] { items });
            }
            return null;
        }
    }
}
