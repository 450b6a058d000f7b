// Stand-in for the Unity engine (UnityEngine): colliders, Rigidbody, CharacterController and Physics queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        // As Unity: the rigidbody's transform when there is one, else the collider's.
        public Transform transform
        {
            get
            {
                var body = rigidbody;
                if (body != null) return body.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        bool _enabled = true;

        public Collider() => All.Add(this);

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => _gameObject?.GetComponentInParent<Rigidbody>(true);

        internal bool Live => !_destroyed && _enabled && _gameObject is not null && _gameObject.activeInHierarchy;

        /// <summary>
        /// Subclasses that keep these defaults act as a single point at their transform with
        /// zero-size bounds, unlike Unity, where every collider has a real volume.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        // The point of the collider nearest to p (p itself when inside), in world space.
        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        internal virtual Vector3 NormalAt(Vector3 surfacePoint) => (surfacePoint - bounds.center).normalized;

        // First hit of a ray (radius 0) or a swept sphere; startInside when it overlaps at the origin.
        internal virtual bool Sweep(Vector3 o, Vector3 d, float maxDist, float r, out float t, out Vector3 point, out Vector3 normal, out bool startInside) =>
            PhysicsShapes.GenericSweep(this, o, d, maxDist, r, out t, out point, out normal, out startInside);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 WorldCenter => transform.TransformPoint(center);
        Vector3 Half
        {
            get
            {
                var s = Vector3.Scale(transform.lossyScale, size) * 0.5f;
                return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }

        public override Bounds bounds
        {
            get
            {
                var rot = transform.rotation;
                var h = Half;
                Vector3 ax = rot * Vector3.right, ay = rot * Vector3.up, az = rot * Vector3.forward;
                var ext = new Vector3(
                    Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                    Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                    Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
                return new Bounds(WorldCenter, ext * 2f);
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            var rot = transform.rotation;
            var c = WorldCenter;
            var h = Half;
            var l = Quaternion.Inverse(rot) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + rot * l;
        }

        internal override Vector3 NormalAt(Vector3 surfacePoint)
        {
            var rot = transform.rotation;
            var h = Half;
            var l = Quaternion.Inverse(rot) * (surfacePoint - WorldCenter);
            float fx = h.x > 0 ? Math.Abs(l.x) / h.x : 0, fy = h.y > 0 ? Math.Abs(l.y) / h.y : 0, fz = h.z > 0 ? Math.Abs(l.z) / h.z : 0;
            var n = fx >= fy && fx >= fz ? new Vector3(Math.Sign(l.x), 0, 0) : fy >= fz ? new Vector3(0, Math.Sign(l.y), 0) : new Vector3(0, 0, Math.Sign(l.z));
            return rot * n;
        }

        internal override bool Sweep(Vector3 o, Vector3 d, float maxDist, float r, out float t, out Vector3 point, out Vector3 normal, out bool startInside)
        {
            if (r > 0f) return base.Sweep(o, d, maxDist, r, out t, out point, out normal, out startInside);
            // Ray against the oriented box: slabs in the box's own frame.
            var rot = transform.rotation;
            var inv = Quaternion.Inverse(rot);
            var h = Half;
            var lo = inv * (o - WorldCenter);
            var ld = inv * d;
            point = normal = default;
            startInside = false;
            if (!PhysicsShapes.RayAabb(lo, ld, -h, h, out t, out int axis)) return false;
            if (t < 0f) { startInside = true; t = 0f; point = o; normal = -d; return true; }
            if (t > maxDist) return false;
            point = o + d * t;
            var n = Vector3.zero;
            n[axis] = ld[axis] > 0 ? -1f : 1f;
            normal = rot * n;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal virtual void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            var axis = direction switch { 0 => Vector3.right, 2 => Vector3.forward, _ => Vector3.up };
            float axisScale = Math.Abs(s[direction]);
            float radScale = direction switch
            {
                0 => Math.Max(Math.Abs(s.y), Math.Abs(s.z)),
                2 => Math.Max(Math.Abs(s.x), Math.Abs(s.y)),
                _ => Math.Max(Math.Abs(s.x), Math.Abs(s.z))
            };
            r = radius * radScale;
            float half = Math.Max(height * axisScale * 0.5f - r, 0f);
            var c = transform.TransformPoint(center);
            var dir = transform.rotation * axis;
            a = c - dir * half;
            b = c + dir * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out var r);
                var bb = new Bounds(a, Vector3.zero);
                bb.Encapsulate(b);
                bb.Expand(r * 2f);
                return bb;
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out var a, out var b, out var r);
            var s = PhysicsShapes.ClosestOnSegment(a, b, p);
            var v = p - s;
            return v.sqrMagnitude <= r * r ? p : s + v.normalized * r;
        }

        internal override Vector3 NormalAt(Vector3 surfacePoint)
        {
            Segment(out var a, out var b, out _);
            return (surfacePoint - PhysicsShapes.ClosestOnSegment(a, b, surfacePoint)).normalized;
        }
    }

    // Flat ground: a horizontal half-space whose top is at the transform's height.
    public class TerrainCollider : Collider
    {
        float Top => transform.position.y;

        /// <summary>
        /// The bounds are a fixed 4000 by 4000 slab at the transform and no heightmap is read,
        /// unlike Unity's terrain collider, which follows the terrain's size and heights.
        /// </summary>
        public override Bounds bounds => new(transform.position, new Vector3(4000f, 0f, 4000f));

        internal override Vector3 Closest(Vector3 p) => p.y <= Top ? p : new Vector3(p.x, Top, p.z);
        internal override Vector3 NormalAt(Vector3 surfacePoint) => Vector3.up;

        internal override bool Sweep(Vector3 o, Vector3 d, float maxDist, float r, out float t, out Vector3 point, out Vector3 normal, out bool startInside)
        {
            float top = Top;
            point = default;
            normal = Vector3.up;
            startInside = false;
            t = 0f;
            if (r <= 0f)
            {
                // A ray from inside the ground does not hit it.
                if (o.y <= top || d.y >= 0f) return false;
                t = (o.y - top) / -d.y;
            }
            else
            {
                if (o.y - r <= top) { startInside = true; point = Vector3.zero; normal = -d; return true; }
                if (d.y >= 0f) return false;
                t = (o.y - r - top) / -d.y;
            }
            if (t > maxDist) return false;
            var at = o + d * t;
            point = new Vector3(at.x, top, at.z);
            return true;
        }
    }

    // An upright capsule (center/radius/height) that Move slides along the world.
    public class CharacterController : CapsuleCollider
    {
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; private set; }

        int _movedFrame = -1;
        bool _groundedAfterMove;

        public CharacterController() => height = 2f;

        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(height * Math.Abs(s.y) * 0.5f - r, 0f);
            var c = transform.TransformPoint(center);
            a = c - Vector3.up * half;
            b = c + Vector3.up * half;
        }

        public bool isGrounded
        {
            get
            {
                // Unlike Unity, where isGrounded only reports what the last Move found, a
                // controller not moved this frame probes the ground under it afresh.
                if (_movedFrame == Time.frameCount) return _groundedAfterMove;
                return Probe(skinWidth + 0.05f, out _);
            }
        }

        bool Probe(float distance, out float hitDistance)
        {
            Segment(out var a, out _, out var r);
            hitDistance = 0f;
            // A start overlap (feet sunk in the floor) counts as standing on it.
            foreach (var hit in Physics.SphereCastAll(a + Vector3.up * 0.01f, r * 0.95f, Vector3.down, distance + 0.01f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform.IsChildOf(transform)) continue;
                hitDistance = Math.Max(0f, hit.distance - 0.01f);
                return true;
            }
            return false;
        }

        public CollisionFlags Move(Vector3 motion)
        {
            // Unlike Unity, horizontal motion stops at the first thing it meets instead of sliding
            // along it. stepOffset only lifts the sweep, so nothing is ever stepped up onto, and
            // no slope limit applies. Upward motion is added without a ceiling check, and the
            // Above flag is never set.
            var start = transform.position;
            var flags = CollisionFlags.None;
            var horizontal = new Vector3(motion.x, 0f, motion.z);
            if (horizontal.sqrMagnitude > 1e-10f && detectCollisions)
            {
                Segment(out var a, out var b, out var r);
                var mid = (a + b) * 0.5f + Vector3.up * stepOffset * 0.5f;
                float dist = horizontal.magnitude;
                foreach (var hit in Physics.SphereCastAll(mid, r, horizontal / dist, dist + skinWidth, Physics.AllLayers, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (hit.collider.transform.IsChildOf(transform) || hit.distance <= 0f) continue;
                    horizontal = horizontal / dist * Math.Max(0f, hit.distance - skinWidth);
                    flags |= CollisionFlags.Sides;
                    break;
                }
            }
            transform.position += horizontal;
            bool grounded = false;
            if (motion.y <= 0f)
            {
                float down = -motion.y;
                if (Probe(down + skinWidth, out float hd) && detectCollisions)
                {
                    down = Math.Min(down, Math.Max(0f, hd));
                    grounded = true;
                    flags |= CollisionFlags.Below;
                }
                transform.position += Vector3.down * down;
            }
            else transform.position += Vector3.up * motion.y;
            _movedFrame = Time.frameCount;
            _groundedAfterMove = grounded;
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float drag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;

        // Simple integration each fixed step: gravity, drag, and stopping on what it runs into.
        internal void Integrate(float dt)
        {
            // Only position and velocity are simulated, with no mass, forces, rotation or angular
            // velocity. Contacts come from a single ray cast from the bottom centre of the first
            // solid collider's bounds, not from the body's whole shape as in Unity.
            if (isKinematic || _destroyed || _gameObject is null || !_gameObject.activeInHierarchy) return;
            var v = velocity;
            if (useGravity) v += Physics.gravity * dt;
            if (drag > 0f) v *= Math.Max(0f, 1f - drag * dt);
            var move = v * dt;
            float len = move.magnitude;
            if (len > 1e-7f && detectCollisions)
            {
                var own = _gameObject.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToList();
                // Cast from a little behind so a body resting on a surface still meets it.
                const float back = 0.05f;
                var dir = move / len;
                foreach (var hit in Physics.RaycastAll(PivotForCast(own) - dir * back, dir, len + back, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    if (own.Contains(hit.collider)) continue;
                    move = dir * Math.Max(0f, hit.distance - back);
                    v -= hit.normal * Vector3.Dot(v, hit.normal);
                    break;
                }
            }
            transform.position += move;
            velocity = v;
        }

        Vector3 PivotForCast(List<Collider> own) => own.Count > 0 ? own[0].bounds.center - Vector3.up * own[0].bounds.extents.y : transform.position;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool autoSimulation { get; set; } = true;

        static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Live || ((1 << c._gameObject.layer) & layerMask) == 0) return false;
            if (!c.isTrigger) return true;
            return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            Collider.All.RemoveAll(c => c._destroyed);
            return Collider.All.Where(c => Accepts(c, layerMask, q)).ToList();
        }

        // Every hit of a ray or a swept sphere, nearest first. Rays skip colliders they start inside;
        // swept spheres report them at distance 0 (point zero, normal against the sweep) unless skipped.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, bool keepStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-8f) return hits;
            var d = direction / len;
            if (float.IsPositiveInfinity(maxDistance) || maxDistance > 1e6f) maxDistance = 1e6f;
            foreach (var c in Candidates(layerMask, q))
            {
                if (!c.Sweep(origin, d, maxDistance, radius, out var t, out var p, out var n, out var inside)) continue;
                if (inside)
                {
                    if (!keepStartOverlaps) continue;
                    hits.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -d, distance = 0f });
                    continue;
                }
                hits.Add(new RaycastHit { m_Collider = c, point = p, normal = n, distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = end - start;
            return Raycast(start, dir, out hitInfo, dir.magnitude, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // Run by the frame loop each fixed step.
        public static void Simulate(float step)
        {
            // Unity's step also resolves contacts between shapes and runs collision callbacks;
            // this one only moves each live rigidbody through Integrate.
            foreach (var body in EngineDriver.AllGameObjects.SelectMany(g => g.Live).OfType<Rigidbody>().ToList()) body.Integrate(step);
        }
    }

    internal static class PhysicsShapes
    {
        // Slab test; t is the entry distance (negative when the origin is inside), axis the entry face's axis.
        public static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out int axis) =>
            RayAabb(o, d, min, max, out tEnter, out _, out axis);

        public static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out float tExit, out int axis)
        {
            tEnter = float.NegativeInfinity;
            tExit = float.PositiveInfinity;
            axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tEnter) { tEnter = t1; axis = i; }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            return tExit >= 0f;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        // Any convex collider: the distance from the sweep's centre to the shape is convex along the sweep,
        // so find its minimum, then the first place it drops to the radius.
        public static bool GenericSweep(Collider c, Vector3 o, Vector3 d, float maxDist, float r, out float t, out Vector3 point, out Vector3 normal, out bool startInside)
        {
            t = 0f;
            point = normal = default;
            startInside = false;
            const float eps = 1e-5f;
            var b = c.bounds;
            b.Expand(2f * r + 2e-3f);
            if (!RayAabb(o, d, b.min, b.max, out float t0, out float t1, out _)) return false;
            t0 = Math.Max(t0, 0f);
            t1 = Math.Min(t1, maxDist);
            if (t0 > t1) return false;
            float Dist(float s)
            {
                var at = o + d * s;
                return (c.Closest(at) - at).magnitude;
            }
            if (Dist(0f) <= r + eps)
            {
                startInside = true;
                point = r > 0f ? Vector3.zero : o;
                normal = -d;
                return true;
            }
            float lo = t0, hi = t1;
            for (int i = 0; i < 80 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Dist(m1) <= Dist(m2)) hi = m2;
                else lo = m1;
            }
            float tMin = (lo + hi) * 0.5f;
            if (Dist(tMin) > r + eps) return false;
            lo = t0;
            hi = tMin;
            if (Dist(lo) <= r + eps) hi = lo;
            for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float m = (lo + hi) * 0.5f;
                if (Dist(m) <= r + eps) hi = m;
                else lo = m;
            }
            t = hi;
            var centre = o + d * t;
            point = c.Closest(centre);
            var away = centre - point;
            normal = r > 0f && away.sqrMagnitude > 1e-10f ? away.normalized : c.NormalAt(point);
            return true;
        }
    }
}
