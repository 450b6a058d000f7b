/*
 * Runs a fishing rod whose bobber is cast and reeled back to pull a hooked player, enemy or item
 * toward the holder. The holder's screen acts at once: it spawns its own bobber, reports catches
 * and reels, and the server checks each report before it sends it on to the other screens, which
 * mirror it. The one bobber lives in _hook; whether it is null decides if a use casts or reels,
 * which model is shown and whether Update checks the line. A reel ends in a coroutine that flies
 * the hooked thing along an arc on the machine that moves it.
 */
using System.Collections;
using GameNetcodeStuff;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Items;

/// Owner-predicted: the owner throws and reels the bobber at once, the server checks the cast
/// and passes it on to the other screens.
public partial class McFishingRod : McItemBase
{
    /// <summary>
    /// Null whenever no bobber is out. Every path that drops the bobber goes through RemoveHook, so
    /// this is cleared together with the destroyed object.
    /// </summary>
    private McFishingHook? _hook;

    /// <summary>
    /// Read from the config on each access, so a changed block size affects range, arcs and landing
    /// spots right away.
    /// </summary>
    private static float Block => McConfig.BlockSize.Value;

    /// <summary>
    /// Hookable enemies are alive, have an enemy type, are not of Medium size and are not
    /// DressGirlAI.
    /// </summary>
    internal static bool CanHook(EnemyAI enemy) => enemy is not null && !enemy.isEnemyDead && enemy.enemyType is not null
        && enemy.enemyType.EnemySize != EnemySize.Medium && enemy is not DressGirlAI;

    /// <summary>
    /// An item qualifies only while it lies free: not this rod, grabbable, not held, pocketed or
    /// held by an enemy, spawned on the network, not a ragdoll, and not a docked lung.
    /// </summary>
    internal static bool CanHook(GrabbableObject item, McFishingRod rod) =>
        item is not null && item != rod && item.grabbable && !item.isHeld && !item.isHeldByEnemy && !item.isPocketed
        && item.NetworkObject is not null && item.NetworkObject.IsSpawned
        && item is not RagdollGrabbableObject
        && (item is not LungProp lung || !lung.isLungDocked);

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        // Only the holder's screen reacts, and only on the press, so each click either casts or
        // reels once.
        if (!IsOwner || playerHeldBy is null || !buttonDown) return;
        // A bobber already out means this click reels it in.
        if (_hook is not null) Retrieve(); else Cast();
    }

    // ------------- cast -------------

    private void Cast()
    {
        Transform look = playerHeldBy.gameplayCamera.transform;
        Vector3 horizontal = look.forward;
        horizontal.y = 0;
        // Looking straight up or down leaves almost no flat direction, so the body's facing is
        // used instead.
        if (horizontal.sqrMagnitude < 1e-6f) horizontal = playerHeldBy.transform.forward; // facing straight up/down
        horizontal.Normalize();

        // Look direction in launch units: left/right from the throw vector, up/down from pitch slope.
        float pitch = Mathf.Asin(Mathf.Clamp(look.forward.y, -1, 1));
        // Tan of the pitch is rise per unit of flat distance, clamped to ±5 so a vertical look
        // stays finite. Level gives y 0, 45° up gives y 1.
        Vector3 dir = new(horizontal.x, Mathf.Clamp(Mathf.Tan(pitch), -5, 5), horizontal.z);
        float m = dir.magnitude;
        // Scaling by Spread(m) gives a speed of 0.6 + 0.5·m plus jitter. Level (m 1) gives about
        // 1.1; 45° (m ≈ 1.41) gives about 1.31; straight up (m = √26 ≈ 5.10) gives about 3.15.
        Vector3 velocity = new(dir.x * Spread(m), dir.y * Spread(m), dir.z * Spread(m));

        // A step forward from the eyes, so the line doesn't start inside your head.
        Vector3 from = look.position + horizontal * (0.3f * Block);
        // The holder's bobber is the real one that reports catches; the server RPC only lets the
        // other screens draw a copy.
        SpawnHook(from, velocity, real: true);
        CastServerRpc(from, velocity);
        UseNoise();
    }

    /// <summary>
    /// The difference of two Random.value draws lies in -1..1, so the jitter is small and centred
    /// on zero.
    /// </summary>
    private static float Spread(float m) => 0.6f / m + 0.5f + 0.0103365f * (Random.value - Random.value);

    /// The same formula on every screen so the hook's path matches; the owner's copy calls back for the catch.
    private void SpawnHook(Vector3 from, Vector3 velocity, bool real)
    {
        // Removes any earlier bobber first, so at most one exists per rod on each screen.
        RemoveHook();
        _hook = McFishingHook.Spawn(this, from, velocity, real);
        // The pitch divides 0.4 by a value in 0.8..1.2, so it falls between about 0.33 and 0.5.
        PlaySound(McAssets.Sound("entity/bobber/castfast"), 0.5f, 0.4f / (Random.value * 0.4f + 0.8f));
    }

    [ServerRpc]
    private void CastServerRpc(Vector3 from, Vector3 velocity)
    {
        // Non-finite vectors are rejected before any distance maths uses them.
        if (playerHeldBy == null || !Combat.IsFinite(from) || !Combat.IsFinite(velocity)) return;
        if (Vector3.Distance(from, playerHeldBy.gameplayCamera.transform.position) > 3f) return; // thrown from near the head
        // The speed is clamped at 3.21: the fastest true cast, straight up, is about 3.15 plus at
        // most about 0.05 of jitter.
        CastClientRpc(from, Vector3.ClampMagnitude(velocity, 3.21f)); // no cast is faster than one straight up or down (about 3.2)
    }

    [ClientRpc]
    private void CastClientRpc(Vector3 from, Vector3 velocity)
    {
        // Non-holders spawn with real false, so their copy only shows the path.
        if (!IsOwner) SpawnHook(from, velocity, real: false); // the throwing screen already threw this one
    }

    // ------------- catch & reel -------------

    internal void HookCaught(HookKind kind, PlayerControllerB? player, EnemyAI? enemy, GrabbableObject? item, Vector3 at)
    {
        // A late callback after the bobber is gone is ignored.
        if (_hook is null) return;
        _hook.Catch(kind, player, enemy, item, at);
        // -1 stands for no player. The network reference takes the enemy first, then the item, and
        // is default when neither is hooked.
        CatchServerRpc(kind, player is not null ? (int)player.playerClientId : -1,
            RefOf(enemy is not null ? enemy.NetworkObject : item is not null ? item.NetworkObject : null), at);
    }

    [ServerRpc]
    private void CatchServerRpc(HookKind kind, int playerId, NetworkObjectReference target, Vector3 at)
    {
        // The server only forwards a catch point that lies within the line's range of the rod's
        // current holder.
        if (!InReach(at)) return;
        CatchClientRpc(kind, playerId, target, at);
    }

    [ClientRpc]
    private void CatchClientRpc(HookKind kind, int playerId, NetworkObjectReference target, Vector3 at)
    {
        // The bobber can already be gone here if a snap or reel got there first.
        if (IsOwner || _hook is null) return; // the owner's screen predicted the catch
        Resolve(kind, playerId, target, out PlayerControllerB? player, out EnemyAI? enemy, out GrabbableObject? item);
        _hook.Catch(kind, player, enemy, item, at);
    }

    [ServerRpc]
    private void ReelServerRpc(HookKind kind, int playerId, NetworkObjectReference target, Vector3 standAt)
    {
        // The server looks up the targets itself instead of trusting the sent positions.
        Resolve(kind, playerId, target, out PlayerControllerB? player, out EnemyAI? enemy, out GrabbableObject? item);
        Component? hooked = player != null ? player : enemy != null ? enemy : item;
        // With nothing hooked, standAt is zero, so the rod's own position is checked instead. With
        // a target, both the landing spot and the target's present position must be in reach.
        if (!InReach(kind == HookKind.None ? transform.position : standAt) || hooked != null && !InReach(hooked.transform.position)) return;
        ReelClientRpc(kind, playerId, target, standAt);
    }

    /// Each hookee is pulled where it is driven: a player on its own screen, an enemy where its AI runs, an item on the server.
    [ClientRpc]
    private void ReelClientRpc(HookKind kind, int playerId, NetworkObjectReference target, Vector3 standAt)
    {
        // The holder already removed its bobber in Reeled.
        if (!IsOwner) RemoveHook();
        Resolve(kind, playerId, target, out PlayerControllerB? player, out EnemyAI? enemy, out GrabbableObject? item);
        // Each condition holds on at most one machine, so every hooked thing gets exactly one pull
        // coroutine, run on the object pulled.
        if (player != null && player == GameNetworkManager.Instance.localPlayerController) player.StartCoroutine(PullPlayer(player, standAt));
        if (enemy != null && enemy.IsOwner) enemy.StartCoroutine(PullEnemy(enemy, standAt));
        if (item != null && IsServer && playerHeldBy != null) item.StartCoroutine(PullItem(item, standAt, playerHeldBy));
    }

    /// Sent by the one holding this rod, with a point the line can reach.
    private bool InReach(Vector3 at) => playerHeldBy != null && playerHeldBy.currentlyHeldObjectServer == this
        && Combat.IsFinite(at) && Vector3.Distance(at, playerHeldBy.transform.position) <= McFishingHook.MaxRangeBlocks * Block;

    /// <summary>
    /// A default reference fails TryGet in Resolve, which leaves enemy and item null.
    /// </summary>
    private static NetworkObjectReference RefOf(NetworkObject? obj) => obj is not null ? new NetworkObjectReference(obj) : default;

    private static void Resolve(HookKind kind, int playerId, NetworkObjectReference target, out PlayerControllerB? player, out EnemyAI? enemy, out GrabbableObject? item)
    {
        // Every output starts null, so a bad id, wrong kind or stale reference yields nothing
        // instead of failing.
        player = null; enemy = null; item = null;
        PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
        // The bounds check keeps a -1 or a bad id from indexing outside the player array.
        if (kind == HookKind.Player && playerId >= 0 && playerId < all.Length) player = all[playerId];
        if ((kind == HookKind.Enemy || kind == HookKind.Item) && target.TryGet(out NetworkObject obj))
        {
            // GetComponent gives null when the object lacks the expected script, and the callers
            // handle that null.
            if (kind == HookKind.Enemy) enemy = obj.GetComponent<EnemyAI>();
            else item = obj.GetComponent<GrabbableObject>();
        }
    }

    private void Retrieve()
    {
        // Reached only from ItemActivate when _hook is set.
        McFishingHook hook = _hook!;
        HookKind kind = hook.Kind;
        // This value is the durability spent on a reel: 2 for the ground, 5 for a creature, 3 for
        // an item, nothing otherwise.
        int dropTable = kind switch { HookKind.Ground => 2, HookKind.Player or HookKind.Enemy => 5, HookKind.Item => 3, _ => 0 };
        // Predicted by where the hookee is right now.
        Vector3? target = kind switch
        {
            HookKind.Player => hook.HookedPlayer != null ? hook.HookedPlayer.transform.position : null,
            HookKind.Enemy => hook.HookedEnemy != null ? hook.HookedEnemy.transform.position : null,
            HookKind.Item => hook.HookedItem != null ? hook.HookedItem.transform.position : null,
            _ => null,
        };
        // A hookee that has despawned since the catch turns the reel into a plain retrieve.
        HookKind pulledKind = target != null ? kind : HookKind.None;
        Vector3 standAt = target != null ? Landing(target.Value) : Vector3.zero;

        NetworkObject? obj = kind == HookKind.Enemy && hook.HookedEnemy != null ? hook.HookedEnemy.NetworkObject
                           : kind == HookKind.Item && hook.HookedItem != null ? hook.HookedItem.NetworkObject
                           : null;
        // All bobber data is read before Reeled destroys it. The player id goes along every time,
        // but Resolve only uses it for Player.
        ReelServerRpc(pulledKind, hook.HookedPlayer != null ? (int)hook.HookedPlayer.playerClientId : -1, RefOf(obj), standAt);

        Reeled();
        UseNoise();
        if (dropTable > 0) UseDurability(dropTable);
    }

    /// What you reel lands a little in front of you, on the side it came from.
    private Vector3 Landing(Vector3 from)
    {
        // Measured from the holder's feet.
        Vector3 at = playerHeldBy.transform.position;
        Vector3 away = from - at;
        away.y = 0; // a thing above or below you still lands on your level
        // Closer than 0.1 m on the flat counts as right underfoot, so the thing lands in front of
        // the holder.
        if (away.sqrMagnitude < 0.01f) away = playerHeldBy.transform.forward; // hooked right where you stand
        // For a hookee 10 m north and 3 m up, this returns a point 1.2 blocks north on the
        // holder's level.
        return at + away.normalized * (1.2f * Block);
    }

    private void Reeled()
    {
        RemoveHook();
        // Random.Range with ints excludes the top, so this picks sound 1 or 2.
        PlaySound(McAssets.Sound("entity/bobber/retrieve" + Random.Range(1, 3).ToString()), 1f, 0.96000004f / (Random.value * 0.4f + 0.8f));
    }

    private void Snap()
    {
        // A second snap with no bobber out sends nothing.
        if (_hook is null) return;
        RemoveHook();
        // Only the holder broadcasts; other screens that snap just clear their own copy.
        if (IsOwner) SnapServerRpc();
    }

    [ServerRpc]
    private void SnapServerRpc()
    {
        SnapClientRpc();
    }

    [ClientRpc]
    private void SnapClientRpc()
    {
        if (!IsOwner) RemoveHook();
    }

    private void RemoveHook()
    {
        if (_hook is not null) Destroy(_hook.gameObject);
        _hook = null;
    }

    // ------------- pull -------------

    private static float FlightTime(float metres) => Mathf.Clamp(0.3f + metres / 25f, 0.35f, 1f);
    // The hump grows with the distance but peaks at most 3 blocks.
    private static float ArcHeight(float metres) => Mathf.Min(0.5f * Block + 0.15f * metres, 3 * Block);

    /// <summary>
    /// Straight line plus a parabola that is zero at both ends and reaches height at s = 0.5.
    /// </summary>
    private static Vector3 Arc(Vector3 a, Vector3 b, float s, float height) =>
        Vector3.Lerp(a, b, s) + Vector3.up * (4 * height * s * (1 - s));

    /// <summary>
    /// Cast half a metre up so the floor under both points does not count as a hit.
    /// </summary>
    private static bool Blocked(Vector3 from, Vector3 to) =>
        Physics.Linecast(from + Vector3.up * 0.5f, to + Vector3.up * 0.5f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

    private static IEnumerator PullPlayer(PlayerControllerB p, Vector3 landing)
    {
        // Players locked in an animation, on a ladder or held by an enemy are not moved.
        if (p.inSpecialInteractAnimation || p.isClimbingLadder || p.inAnimationWithEnemy != null) yield break;
        Vector3 start = p.transform.position;
        float metres = Vector3.Distance(start, landing);
        float time = FlightTime(metres), height = ArcHeight(metres);
        for (float t = 0; t < time && p != null && !p.isPlayerDead;)
        {
            t += Time.deltaTime;
            // Moving by the difference to the arc point lets the CharacterController still collide
            // on the way.
            p.thisController.Move(Arc(start, landing, Mathf.Min(1, t / time), height) - p.transform.position);
            p.ResetFallGravity(); // don't stack gravity on top of the carry
            yield return null;
        }
    }

    /// The agent stops driving the position while the enemy flies, then is warped back onto the navmesh.
    private static IEnumerator PullEnemy(EnemyAI enemy, Vector3 landing)
    {
        // An enemy in a special animation stays put.
        if (enemy.inSpecialAnimation) yield break;
        NavMeshAgent agent = enemy.agent;
        bool onNav = agent != null && agent.enabled && agent.isOnNavMesh;
        Vector3 start = enemy.transform.position;
        float metres = Vector3.Distance(start, landing);
        float time = FlightTime(metres), height = ArcHeight(metres);

        // With updatePosition off, the agent no longer writes the transform, so the arc can set it
        // each frame.
        if (onNav) agent.updatePosition = false;
        // The mob's flag outlasts the flight by 0.3 s.
        if (enemy is McMob mob) mob.PulledUntil = Time.time + time + 0.3f;
        try
        {
            for (float t = 0; t < time && enemy != null && !enemy.isEnemyDead;)
            {
                t += Time.deltaTime;
                Vector3 next = Arc(start, landing, Mathf.Min(1, t / time), height);
                if (Blocked(enemy.transform.position, next)) break; // wall or tree: stop under it
                enemy.transform.position = next;
                yield return null;
            }
        }
        finally
        {
            // Runs after a normal end or a wall stop. It only restores an agent that was on the
            // navmesh when the pull began.
            if (onNav && enemy != null && agent != null)
            {
                Vector3 nav = RoundManager.Instance.GetNavMeshPosition(enemy.transform.position, RoundManager.Instance.navHit, 3 * Block);
                // Snaps to the navmesh within 3 blocks of where it stopped, or else back to the
                // start, so the agent is never left off the mesh.
                agent.Warp(RoundManager.Instance.GotNavMeshPositionResult ? nav : start);
                agent.updatePosition = true;
            }
        }
    }

    private static IEnumerator PullItem(GrabbableObject item, Vector3 landing, PlayerControllerB puller)
    {
        // The new parent is chosen by where the puller stands.
        Transform parent = puller.isInElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer;
        item.transform.SetParent(parent, true); // loot follows the elevator; world space carries with it
        Vector3 start = item.transform.position;
        float metres = Vector3.Distance(start, landing);
        float time = FlightTime(metres), height = ArcHeight(metres);
        // The flight stops as soon as someone picks the item up.
        for (float t = 0; t < time && item != null && !item.isHeld && !item.isHeldByEnemy;)
        {
            t += Time.deltaTime;
            // Aims 0.3 above the landing so the item then drops onto the floor.
            Vector3 next = Arc(start, landing + Vector3.up * 0.3f, Mathf.Min(1, t / time), height);
            if (Blocked(item.transform.position, next)) break;
            item.fallTime = 1f; // keep it counted as landed while it flies
            item.reachedFloorTarget = true;
            // The floor target is in the parent's local space, matching the SetParent above.
            item.targetFloorPosition = parent.InverseTransformPoint(next);
            item.transform.position = next;
            yield return null;
        }
        // A grabbed item is left to its holder.
        if (item == null || item.isHeld || item.isHeldByEnemy) yield break;
        // The fall starts from where the flight ended, which can be short of the landing after a
        // wall stop.
        item.startFallingPosition = parent.InverseTransformPoint(item.transform.position);
        item.hasHitGround = false; // make it fall to the ground from here
        item.FallToGround(false, false, default);
        item.isInFactory = puller.isInsideFactory;
        // What PlaceGrabbableObject does for a thrown item landing in the ship.
        puller.SetItemInElevator(puller.isInHangarShipRoom, puller.isInElevator, item);
    }

    // ------------- predicted line -------------

    public override void Update()
    {
        base.Update();
        // The cast model is shown whenever a bobber is out, on every screen.
        SetModel(_hook is not null ? "item/fishing_rod_cast" : Def.Texture);
        if (!IsOwner || _hook is null || playerHeldBy is null) return;
        // Only the holder checks, and its Snap tells the others: a dead holder or a bobber past
        // the line's range breaks the line.
        if (playerHeldBy.isPlayerDead || Vector3.Distance(_hook.transform.position, playerHeldBy.transform.position) > McFishingHook.MaxRangeBlocks * Block) Snap();
    }

    /// Where the line leaves the rod, from a point on its sprite.
    internal Vector3 LineStart(Vector3 spritePoint) => Model.TransformPoint(spritePoint);

    /// <summary>
    /// Pocketing or dropping the rod breaks the line before the base handling runs.
    /// </summary>
    public override void PocketItem() { Snap(); base.PocketItem(); }
    public override void DiscardItem() { Snap(); base.DiscardItem(); }
    /// <summary>
    /// Only the local bobber is removed here, with nothing sent over the network.
    /// </summary>
    public override void OnDestroy() { RemoveHook(); base.OnDestroy(); }

    // ------------- dev -------------

    internal static string DevHook()
    {
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        // A debug report of the local player's bobber, or why there is none.
        if (me.currentlyHeldObjectServer is not McFishingRod rod) return "no rod held";
        McFishingHook? hook = rod._hook;
        if (hook is null) return $"no bobber, durability {rod.DurabilityLeft}";
        string hookee = hook.HookedEnemy != null ? hook.HookedEnemy.enemyType.enemyName
                      : hook.HookedItem != null ? hook.HookedItem.itemProperties.itemName
                      : hook.HookedPlayer != null ? hook.HookedPlayer.playerUsername : "-";
        // The distance is turned into blocks with one decimal.
        return $"bobber {hook.Kind} {hookee} at {hook.transform.position} {Vector3.Distance(hook.transform.position, me.transform.position) / Block:F1} blocks, durability {rod.DurabilityLeft}";
    }

    internal static string DevPullMe(float metres)
    {
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        Vector3 flat = me.transform.forward;
        flat.y = 0;
        Vector3 there = me.transform.position + flat.normalized * metres;
        // Debug helper that drives the same player pull toward a point the given metres ahead on
        // the flat.
        me.StartCoroutine(PullPlayer(me, there));
        return $"pulling from {me.transform.position} to {there}";
    }

    // ------------- noise -------------

    private void UseNoise() => RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.4f);

    private void PlaySound(AudioClip? clip, float volume, float pitch)
    {
        // A missing clip or audio source silently skips the sound.
        if (clip == null || audioSource == null) return;
        // The pitch is set on the shared source, so it also applies to whatever that source plays
        // next.
        audioSource.pitch = pitch;
        audioSource.PlayOneShot(clip, volume);
    }
}
