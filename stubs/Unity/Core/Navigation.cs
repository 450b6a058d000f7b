// Stand-in for the Unity engine (UnityEngine.AI): NavMeshAgent walking straight to its destination, NavMesh sampling the floor.
using System.Linq;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // What counts as walkable floor: level geometry layers (Default, Room, Colliders, NavigationSurface, MiscLevelGeometry, Terrain).
        internal const int FloorMask = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 15) | (1 << 24) | (1 << 25);

        // The floor point nearest the source within maxDistance: casts down through the sphere around it.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // There is no baked mesh: the floor is found with physics rays against FloorMask, and
            // areaMask is ignored, whereas Unity samples its navigation mesh filtered by area.
            hit = new NavMeshHit { position = sourcePosition };
            var top = sourcePosition + Vector3.up * maxDistance;
            var best = Physics.RaycastAll(top, Vector3.down, maxDistance * 2f, FloorMask, QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > 0.5f)
                .OrderBy(h => (h.point - sourcePosition).sqrMagnitude)
                .FirstOrDefault();
            if (best.collider == null)
            {
                // Nothing right under it: the nearest floor straight below, if that is still within reach.
                if (!Physics.Raycast(sourcePosition, Vector3.down, out best, Mathf.Infinity, FloorMask, QueryTriggerInteraction.Ignore)) return false;
            }
            float d = Vector3.Distance(best.point, sourcePosition);
            if (d > maxDistance) return false;
            hit = new NavMeshHit { position = best.point };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 _destination, _nextPosition;
        bool _hasPath, _positionSynced;
        float _currentSpeed;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        /// <summary>
        /// Obstacle avoidance and radius have no effect on movement in this stub.
        /// </summary>
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        bool _updatePosition = true;

        // Off: the agent moves on its own and the transform stays; back on: the transform jumps to the agent.
        public bool updatePosition
        {
            get => _updatePosition;
            set
            {
                if (value == _updatePosition) return;
                if (!value) { _nextPosition = transform.position; _positionSynced = true; }
                else if (_positionSynced) transform.position = _nextPosition;
                _updatePosition = value;
            }
        }

        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public bool hasPath => _hasPath;
        /// <summary>
        /// Any active and enabled agent counts as on the mesh whatever lies under it; Unity
        /// requires the agent to stand on a navigation mesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        // Where the agent is on the mesh; follows the transform unless updatePosition is off.
        Vector3 Position => updatePosition || !_positionSynced ? transform.position : _nextPosition;

        public bool SetDestination(Vector3 target)
        {
            // No path is planned: hasPath turns true at once and Update walks a straight line,
            // where Unity computes a route around obstacles, possibly over several frames.
            if (!isOnNavMesh) return false;
            _destination = NavMesh.SamplePosition(target, out var hit, Mathf.Max(height, 1f), areaMask) ? hit.position : target;
            _hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            _hasPath = false;
            _currentSpeed = 0f;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            var p = NavMesh.SamplePosition(newPosition, out var hit, Mathf.Max(height, 1f), areaMask) ? hit.position : newPosition;
            ResetPath();
            _nextPosition = p;
            _positionSynced = true;
            transform.position = p;
            return true;
        }

        public void Move(Vector3 offset)
        {
            // The offset is applied as given, unlike Unity, which keeps the moved agent on the
            // mesh.
            if (!isOnNavMesh) return;
            _nextPosition = Position + offset;
            _positionSynced = true;
            if (updatePosition) transform.position = _nextPosition;
        }

        void OnDisable() => ResetPath();

        // Each frame: speed up toward speed (braking on arrival), walk straight at the destination, turn toward the motion.
        void Update()
        {
            var pos = Position;
            if (!_hasPath || isStopped)
            {
                _currentSpeed = 0f;
                velocity = Vector3.zero;
                return;
            }
            float dt = Time.deltaTime;
            var to = _destination - pos;
            float remaining = to.magnitude;
            if (remaining <= Mathf.Max(stoppingDistance, 1e-3f))
            {
                _currentSpeed = 0f;
                velocity = Vector3.zero;
                return;
            }
            float target = speed;
            if (autoBraking) target = Mathf.Min(target, Mathf.Sqrt(2f * Mathf.Max(acceleration, 0.01f) * (remaining - stoppingDistance)));
            _currentSpeed = Mathf.MoveTowards(_currentSpeed, target, acceleration * dt);
            if (_currentSpeed <= 0f && target > 0f) _currentSpeed = Mathf.Min(target, acceleration * dt);
            var dir = to / remaining;
            float step = Mathf.Min(_currentSpeed * dt, remaining - stoppingDistance);
            var newPos = pos + dir * Mathf.Max(0f, step);
            velocity = dt > 0f ? (newPos - pos) / dt : Vector3.zero;
            _nextPosition = newPos;
            _positionSynced = true;
            if (updatePosition) transform.position = newPos;
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
