/*
 * Simulates the fishing rod's bobber as a plain scene object tied to an McFishingRod. Each frame,
 * Update either pins the hook to its caught target at a fixed offset, leaves it stuck in the
 * ground, or calls Fly. Fly steps drag and gravity at 20 ticks per second and sweeps a sphere
 * along the move. Only a hook spawned as real reports hits to the rod through HookCaught; other
 * copies stick to terrain by themselves. LateUpdate turns the sprite toward the local camera and
 * lays out the line to the rod.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items;

/// <summary>
/// Bobber half of the fishing rod, shared by owner and remote clients. Flies with drag and
/// gravity, sweeping a sphere cast along each move; sticks in the ground, or (on the real
/// hook) catches an enemy, player or item and then follows it. The line is drawn as a
/// sagging curve back to the rod tip.
/// </summary>
internal class McFishingHook : MonoBehaviour
{
    internal const float MaxRangeBlocks = 32f;
    private const int StructureMask = 1084754248;
    private static readonly Vector3 RodTip = new Vector3(6.5f, 6.5f, 0f) * 0.04f;
    private McFishingRod _rod;
    /// <summary>
    /// Only the real hook detects enemies, players and items and hands catches to the rod.
    /// </summary>
    private bool _real;
    /// <summary>
    /// In blocks per tick: Fly multiplies it by Block and by 20 ticks per second to get units.
    /// </summary>
    private Vector3 _velocity;
    /// <summary>
    /// Fractional tick time carried between frames.
    /// </summary>
    private float _tickClock;
    private LineRenderer _line;
    private Transform _sprite;
    /// <summary>
    /// Offset from the target's origin to the catch point, so the hook stays on the same spot as
    /// the target moves.
    /// </summary>
    private Vector3 _offset;
    internal HookKind Kind { get; private set; }
    internal PlayerControllerB HookedPlayer { get; private set; }
    internal EnemyAI HookedEnemy { get; private set; }
    internal GrabbableObject HookedItem { get; private set; }
    private static float Block => McConfig.BlockSize.Value;

    internal static McFishingHook Spawn(McFishingRod rod, Vector3 from, Vector3 velocity, bool real)
    {
        GameObject go = new("mc_fishing_hook");
        go.transform.position = from;
        McFishingHook hook = go.AddComponent<McFishingHook>();
        hook._rod = rod;
        hook._real = real;
        hook._velocity = velocity;
        GameObject sprite = new("sprite");
        sprite.transform.SetParent(go.transform, false);
        MeshFilter filter = sprite.AddComponent<MeshFilter>();
        filter.sharedMesh = McModels.MeshFor("entity/fishing_hook");
        MeshRenderer renderer = sprite.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = McModels.MaterialFor("entity/fishing_hook");
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Scales with the block size: at a block of 0.32 units the sprite scale is 0.5.
        sprite.transform.localScale = Vector3.one * (0.5f * Block / 0.32f);
        hook._sprite = sprite.transform;
        LineRenderer line = go.AddComponent<LineRenderer>();
        // Seventeen points, filled by LateUpdate for i = 0..16.
        line.positionCount = 17;
        line.useWorldSpace = true;
        line.widthMultiplier = 0.012f;
        line.numCapVertices = 0;
        line.generateLightingData = true;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.sharedMaterial = McModels.SolidMaterial(Color.black);
        hook._line = line;
        return hook;
    }

    /// <summary>
    /// Zeroing velocity and recording the offset makes Update pin the hook to the target. Ground
    /// has no target, so Update leaves the hook where it is.
    /// </summary>
    internal void Catch(HookKind kind, PlayerControllerB player, EnemyAI enemy, GrabbableObject item, Vector3 at)
    {
        Kind = kind;
        HookedPlayer = player;
        HookedEnemy = enemy;
        HookedItem = item;
        _velocity = Vector3.zero;
        transform.position = at;
        Transform target = Target;
        _offset = target != null ? at - target.position : Vector3.zero;
    }

    /// <summary>
    /// Null for Ground and None, and when the hooked object is gone.
    /// </summary>
    private Transform Target => Kind switch
    {
        HookKind.Player => HookedPlayer != null ? HookedPlayer.transform : null,
        HookKind.Enemy => HookedEnemy != null ? HookedEnemy.transform : null,
        HookKind.Item => HookedItem != null ? HookedItem.transform : null,
        _ => null,
    };

    /// <summary>
    /// Ground and None count as held. The hook is released by a dead or uncontrolled player, a dead
    /// enemy, or an item that gets picked up or pocketed.
    /// </summary>
    private bool StillHooked()
    {
        return Kind switch
        {
            HookKind.Player => HookedPlayer != null && !HookedPlayer.isPlayerDead && HookedPlayer.isPlayerControlled,
            HookKind.Enemy => HookedEnemy != null && !HookedEnemy.isEnemyDead,
            HookKind.Item => HookedItem != null && !HookedItem.isHeld && !HookedItem.isHeldByEnemy && !HookedItem.isPocketed,
            _ => true,
        };
    }

    private void Update()
    {
        // The hook never outlives its rod.
        if (_rod == null) { Destroy(gameObject); return; }
        // On release the hook returns to flight from its current spot, falling from rest because
        // Catch zeroed its velocity.
        if (!StillHooked()) { Kind = HookKind.None; HookedPlayer = null; HookedEnemy = null; HookedItem = null; }
        Transform target = Target;
        if (target != null)
        {
            transform.position = target.position + _offset;
            return;
        }
        if (Kind == HookKind.Ground) return; // stuck in the ground: stay put
        Fly();
    }

    private void Fly()
    {
        // At 60 fps each frame adds a third of a tick, so drag and gravity land on every third
        // frame. The move below uses the velocity from before those ticks.
        _tickClock += Time.deltaTime * 20f;
        Vector3 move = _velocity * Block * (Time.deltaTime * 20f);
        while (_tickClock >= 1f)
        {
            _tickClock -= 1f;
            // Per tick, e.g. (1, 0, 0) becomes (0.92, −0.03, 0).
            _velocity *= 0.92f;
            _velocity.y -= 0.03f;
        }
        // Skips the sweep when the hook has essentially stopped.
        if (move.sqrMagnitude < 1e-8f) return;
        Vector3 from = transform.position;
        RaycastHit[] hits = Physics.SphereCastAll(from, 0.125f * Block, move.normalized,
            move.magnitude, StructureMask, QueryTriggerInteraction.Collide);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        PlayerControllerB mine = _rod.playerHeldBy;
        foreach (RaycastHit hit in hits)
        {
            if (mine != null && hit.transform.IsChildOf(mine.transform)) continue;
            // Colliders overlapping at the sweep start report a zero point, so the start position
            // is used.
            Vector3 point = hit.point == Vector3.zero ? from : hit.point;
            int layer = hit.transform.gameObject.layer;
            if (layer == 8 || layer == 11)
            {
                if (!hit.collider.isTrigger)
                {
                    // cling just inside the surface
                    Vector3 at = point - move.normalized * 0.05f;
                    // The real hook hands the catch to the rod; any other copy sticks itself.
                    if (_real) _rod.HookCaught(HookKind.Ground, null, null, null, at);
                    else Catch(HookKind.Ground, null, null, null, at);
                    return;
                }
                continue;
            }
            // Copies that are not real ignore everything except terrain.
            if (!_real) continue;
            EnemyAICollisionDetect detect = hit.transform.GetComponent<EnemyAICollisionDetect>();
            // On a collider, an enemy is checked before a player and an item, and the first
            // accepted catch ends the sweep.
            if (detect != null && McFishingRod.CanHook(detect.mainScript))
            {
                _rod.HookCaught(HookKind.Enemy, null, detect.mainScript, null, point);
                return;
            }
            // Looking upward in the hierarchy finds the player or item from any child collider.
            PlayerControllerB player = hit.transform.GetComponentInParent<PlayerControllerB>();
            if (player != null && player != mine && !player.isPlayerDead && player.isPlayerControlled)
            {
                _rod.HookCaught(HookKind.Player, player, null, null, point);
                return;
            }
            GrabbableObject item = hit.transform.GetComponentInParent<GrabbableObject>();
            if (item != null && McFishingRod.CanHook(item, _rod))
            {
                _rod.HookCaught(HookKind.Item, null, null, item, point);
                return;
            }
        }
        // Reached only when nothing stopped the hook.
        transform.position = from + move;
    }

    private void LateUpdate()
    {
        if (_rod == null) return;
        // face the local camera after it has moved this frame
        Camera camera = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;
        if (camera != null) _sprite.rotation = Quaternion.LookRotation(_sprite.position - camera.transform.position);
        // The line starts 0.25 blocks above the bobber.
        Vector3 p0 = transform.position + Vector3.up * (0.25f * Block);
        Vector3 p2 = _rod.LineStart(RodTip);
        Vector3 delta = p2 - p0;
        for (int i = 0; i <= 16; i++)
        {
            float t = i / 16f;
            // x and z follow t linearly, while y follows (t² + t)/2, which runs from 0 to 1 but
            // lags behind t. At the midpoint, y covers 0.375 of the height difference instead of
            // 0.5, so the line sags below the straight path when the rod is higher.
            _line.SetPosition(i, p0 + new Vector3(delta.x * t, delta.y * (t * t + t) * 0.5f, delta.z * t));
        }
    }
}
