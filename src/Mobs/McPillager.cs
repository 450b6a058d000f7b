/*
 * Runs a crossbow mob that patrols in groups. On the server, Start turns each pillager not spawned
 * by a captain into a captain that spawns followers. ServerTick drives Patrol while there is no
 * target, and Chase runs the crossbow state machine against a target. Charge and shot events reach
 * every client through ClientRpcs that set _chargeTicks and _loaded. Update advances the charge
 * clock locally, and Pose reads both values to pick arm angles and the crossbow model.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace MineCompany.Mobs;

public class McPillager : McMob
{
    /// <summary>
    /// Written only by the server in StartPatrol and readable by every client, so all clients see
    /// the banner in Pose; RollDrops also reads it.
    /// </summary>
    private readonly NetworkVariable<bool> _captain = new(false, NetworkVariableReadPermission.Everyone);
    /// <summary>
    /// -1 means not charging; otherwise it counts ticks since the charge began, at 20 per second in
    /// Update.
    /// </summary>
    private float _chargeTicks = -1f;

    /// <summary>
    /// Chase cycles through these states in order: Uncharged, Charging, Charged, Ready, then back
    /// to Uncharged after a shot.
    /// </summary>
    private enum Crossbow : byte
    {
        Uncharged, Charging, Charged, Ready
    }

    /// <summary>
    /// The factors act on mesh vertices from right to left, so the rightmost scale is applied
    /// first; the negative scales flip axes.
    /// </summary>
    private static readonly Matrix4x4 BannerPose =
        Matrix4x4.Translate(new Vector3(0f, -0.25f, 0f)) *
        Matrix4x4.Rotate(Quaternion.AngleAxis(180f, Vector3.up)) *
        Matrix4x4.Scale(new Vector3(0.625f, -0.625f, -0.625f)) *
        Matrix4x4.Translate(new Vector3(0f, 16f, 7f) / 16f) *
        Matrix4x4.Rotate(Quaternion.AngleAxis(180f, Vector3.up)) *
        Matrix4x4.Scale(Vector3.one * 1.5f) * Matrix4x4.Translate(new Vector3(-0.5f, -0.5f, -0.5f)) *
        Matrix4x4.Translate(new Vector3(0.5f, 0f, 0.5f)) *
        Matrix4x4.Scale(new Vector3(0.6666667f, -0.6666667f, -0.6666667f));

    /// <summary>
    /// Unity runs Awake inside the spawn call, while StartPatrol still has SpawningAlone set, but
    /// Start runs later, after the flag is reset; this copy carries the value across.
    /// </summary>
    private bool _spawnedAlone;
    /// <summary>
    /// Set only on the server, and only for followers; captains keep null.
    /// </summary>
    private McPillager _leader;
    /// <summary>
    /// Offset in the leader's local frame, e.g. x in [-3,3] blocks and z in [-4,-1.5] blocks, which
    /// puts the follower behind the leader.
    /// </summary>
    private Vector3 _formation;
    private Vector3? _patrolTarget;
    private Crossbow _crossbow;
    /// <summary>
    /// A signed streak: positive counts consecutive ticks with the target seen, negative counts
    /// ticks unseen.
    /// </summary>
    private int _seeTime;
    private int _attackDelay;
    private int _repath;
    /// <summary>
    /// Measured in ticks, so a full charge takes 25/20 = 1.25 seconds.
    /// </summary>
    private const int ChargeDuration = 25;

    // The crossbow's hold in the right hand.
    private static readonly McMobModel.HeldPose CrossbowPose = new McMobModel.HeldPose(
        new Vector3(-90f, 0f, -60f), new Vector3(2f, 0.1f, -3f), 0.9f);

    // Set while a captain spawns its followers, so they don't spawn followers of their own.
    internal static bool SpawningAlone;

    public override void Awake()
    {
        base.Awake();
        _spawnedAlone = SpawningAlone;
    }

    public override void Start()
    {
        base.Start();
        if (IsServer && !_spawnedAlone)
        {
            StartPatrol();
        }
    }

    // This pillager becomes a captain and spawns a difficulty-scaled number of followers around
    // itself, each holding its own formation offset.
    private void StartPatrol()
    {
        _captain.Value = true;
        var difficulty = McConfig.MobDifficulty.Value.Trim().ToLowerInvariant();
        // The integer Random.Range excludes its upper bound, so hard gives 3–6 followers, easy
        // gives 1–2, and any other setting gives 2–4.
        int count = difficulty == "hard" ? Random.Range(3, 7) : difficulty == "easy" ? Random.Range(1, 3) : Random.Range(2, 5);
        // If no pillager type is registered, the mob stays a captain but spawns no followers.
        if (!McMobs.Types.TryGetValue("pillager", out var pillager)) return;
        SpawningAlone = true;
        try
        {
            for (var i = 0; i < count; i++)
            {
                var at = RoundManager.Instance.GetNavMeshPosition(
                    transform.position + Random.insideUnitSphere * 3f * Block,
                    RoundManager.Instance.navHit, 3f * Block);
                // A failed nav mesh lookup skips that follower, so fewer than count may spawn.
                if (!RoundManager.Instance.GotNavMeshPositionResult) continue;
                var child = RoundManager.Instance.SpawnEnemyGameObject(at, transform.eulerAngles.y, -1, pillager);
                // _leader and _formation are plain fields, so only the server instance of each
                // follower holds them.
                if (child.TryGet(out var netObject) && netObject.GetComponent<McPillager>() is { } follower &&
                    follower != null)
                {
                    follower._leader = this;
                    follower._formation = new Vector3(
                        Random.Range(-3f, 3f), 0f, Random.Range(-4f, -1.5f)) * Block;
                }
            }
        }
        finally
        {
            // The finally block clears the flag even if a spawn throws, so later pillagers still
            // become captains.
            SpawningAlone = false;
        }
    }

    // Without a target: followers keep formation with their leader, the captain roams between
    // far-away AI nodes.
    protected override void ServerTick()
    {
        base.ServerTick();
        if (isEnemyDead || DevFrozen || Target != null)
        {
            return;
        }

        // A charge cut short by losing the target is reset, and clients drop the pull animation.
        if (_chargeTicks >= 0f)
        {
            _crossbow = Crossbow.Uncharged;
            SetCharging(false); // a charge dropped by a lost target reads as uncharged again
        }

        Patrol();
    }

    private void Patrol()
    {
        if (_leader != null && !_leader.isEnemyDead)
        {
            if (_leader.Target != null && PlayerIsTargetable(_leader.Target)) SetTarget(_leader.Target);
            agent.speed = SpeedFor(0.7f);
            var hold = _leader.transform.position + _leader.transform.rotation * _formation;
            // Paths are only set again when the follower drifts more than 1.5 blocks, which avoids
            // a new destination every tick.
            if (Vector3.Distance(transform.position, hold) > 1.5f * Block) SetDestinationToPosition(hold);
            return;
        }

        // A follower whose leader has died is not a captain, so it stands idle here.
        if (!_captain.Value) return;
        agent.speed = SpeedFor(0.595f);
        if (_patrolTarget == null ||
            Vector3.Distance(transform.position, _patrolTarget.Value) < 3f * Block)
        {
            // A new destination is picked only when there is none yet or the mob is within 3
            // blocks of it; if no node is over 30 blocks away, the mob does not move.
            var far = allAINodes?
                .Where(n => n != null && Vector3.Distance(n.transform.position, transform.position) > 30f * Block)
                .ToList();
            if (far == null || far.Count == 0) return;
            _patrolTarget = far[Random.Range(0, far.Count)].transform.position;
        }

        SetDestinationToPosition(_patrolTarget.Value);
    }

    protected override void Chase(PlayerControllerB target)
    {
        var sees = CanSee(target);
        // When visibility flips, the streak restarts; e.g. _seeTime 7 with sees false becomes 0,
        // then -1.
        if (sees != _seeTime > 0) _seeTime = 0;
        _seeTime += sees ? 1 : -1;
        // Example: with the target 5 blocks away and seen for 10 ticks, far is false, so the
        // pillager stops and can start charging.
        var far = Distance(target) / Block > 8f || _seeTime < 5;
        var shoot = far && _attackDelay == 0;
        if (shoot)
        {
            if (--_repath <= 0)
            {
                // Paths are refreshed every 20–40 ticks, at full speed while unloaded and half
                // speed otherwise.
                agent.speed = SpeedFor(_crossbow == Crossbow.Uncharged ? 1f : 0.5f);
                SetDestinationToPosition(target.transform.position);
                _repath = Random.Range(20, 41);
            }
        }
        else
        {
            _repath = 0;
            moveTowardsDestination = false;
            if (agent.hasPath) agent.ResetPath();
        }

        FaceTowards(target.transform.position);
        switch (_crossbow)
        {
            case Crossbow.Uncharged:
                if (!shoot) { _crossbow = Crossbow.Charging; SetCharging(true); }
                break;
            case Crossbow.Charging:
                // While _attackDelay is nonzero, shoot stays false, so the pillager stands still
                // for the 20–39 tick hold.
                if (_chargeTicks >= ChargeDuration) { _crossbow = Crossbow.Charged; _attackDelay = 20 + Random.Range(0, 20); SetCharging(false, true); }
                break;
            case Crossbow.Charged:
                // Once Ready, _attackDelay is 0, so the pillager may approach again while waiting
                // for sight.
                if (--_attackDelay <= 0) { _attackDelay = 0; _crossbow = Crossbow.Ready; }
                break;
            case Crossbow.Ready:
                // It only fires when it can see the target; otherwise it waits in Ready.
                if (sees) { Shoot(target); _crossbow = Crossbow.Uncharged; }
                break;
        }
    }

    // A hit pillager alerts every other free pillager within 32 blocks to its attacker.
    protected override void AfterHurt(PlayerControllerB attacker)
    {
        if (attacker == null) return;
        foreach (var other in RoundManager.Instance.SpawnedEnemies.OfType<McPillager>())
        {
            // Skips itself, dead pillagers and any that already have a target.
            if (other == this || other.isEnemyDead || other.Target != null) continue;
            if (Vector3.Distance(other.transform.position, transform.position) >= 32f * Block) continue;
            if (other.PlayerIsTargetable(attacker)) other.SetTarget(attacker);
        }
    }

    private void SetCharging(bool charging, bool loaded = false) => ChargeClientRpc(charging, loaded);

    [ClientRpc]
    private void ChargeClientRpc(bool charging, bool loaded)
    {
        // _loaded is true only after a finished charge, and ShootClientRpc clears it.
        _chargeTicks = charging ? 0f : -1f;
        _loaded = loaded;
        if (charging) PlayItem("item/crossbow/loading_start");
        else if (loaded) PlayItem("item/crossbow/loading_end");
    }

    private bool _loaded;

    // One crossbow shot from the eye at the target: aimed up by a fifth of the horizontal
    // distance, with a spread that shrinks with difficulty.
    private void Shoot(PlayerControllerB target)
    {
        var from = eye.position + Vector3.down * 0.1f * Block;
        var to = target.transform.position + Vector3.up * 0.6f * Block;
        var delta = to - from;
        // Before normalising, the aim is raised by a fifth of the horizontal distance; e.g. 10
        // blocks away lifts it by 2 blocks.
        Vector3 aim = new Vector3(delta.x, delta.y + new Vector2(delta.x, delta.z).magnitude * 0.2f, delta.z).normalized;
        int stage = (McConfig.MobDifficulty.Value.Trim().ToLowerInvariant()) switch { "easy" => 1, "hard" => 3, "peaceful" => 0, _ => 2 };
        // The stage runs peaceful 0, easy 1, normal 2, hard 3, so spread is 0.0172275×10 on easy
        // and ×2 on hard; each Random.value difference lies in [-1,1].
        float spread = 0.0172275f * (14 - 4 * stage);
        aim += new Vector3(Random.value - Random.value, Random.value - Random.value, Random.value - Random.value) * spread;
        // Speed is 1.6 blocks per tick at 20 ticks per second; damage is 2 plus or minus up to
        // 0.57425.
        ShootClientRpc(from, aim * (1.6f * Block * 20f), 2f + (Random.value - Random.value) * 0.57425f);
    }

    [ClientRpc]
    private void ShootClientRpc(Vector3 from, Vector3 velocity, float baseDamage)
    {
        _loaded = false;
        PlayItem("item/crossbow/shoot");
        var arrow = McArrow.Spawn(from, velocity, "entity/projectiles/arrow");
        arrow.MobShooter = this;
        arrow.BaseDamage = baseDamage;
    }

    private void PlayItem(string sound)
    {
        var clips = McAssets.Sounds(sound);
        if (creatureSFX == null || clips.Length == 0) return;
        // The pitch falls between about 0.87 and 1.2.
        creatureSFX.pitch = 1f / (Random.value * 0.5f + 1f) + 0.2f;
        creatureSFX.PlayOneShot(clips[Random.Range(0, clips.Length)]);
    }

    public override void Update()
    {
        base.Update();
        if (_chargeTicks >= 0f)
        {
            var before = _chargeTicks;
            _chargeTicks += Time.deltaTime * 20f;
            // The middle sound plays once, on the frame the clock crosses 12.5 ticks.
            if (before < ChargeDuration * 0.5f && _chargeTicks >= ChargeDuration * 0.5f)
                PlayItem("item/crossbow/loading_middle");
        }
    }

    // The captain drops an ominous bottle; a pillager killed by a player may drop a crossbow.
    protected override IEnumerable<(string item, int count)> RollDrops(bool byPlayer)
    {
        foreach (var drop in base.RollDrops(byPlayer)) yield return drop;
        if (_captain.Value) yield return ("ominous_bottle", 1);
        // A kill by a player drops a crossbow with an 8.5% chance.
        if (byPlayer && Random.value < 0.085f) yield return ("crossbow", 1);
    }

    protected override void Pose()
    {
        const float Deg = Mathf.Deg2Rad;
        float yaw = HeadYaw * Deg, pitch = HeadPitch * Deg; // HeadYaw/HeadPitch are in degrees
        SetRot("head", pitch, yaw, 0f);
        float leg = Mathf.Cos(WalkPos * 0.6662f) * 1.4f * WalkSpeed * 0.5f;
        SetRot("right_leg", leg, 0f, 0f);
        SetRot("left_leg", -leg, 0f, 0f);

        if (_chargeTicks >= 0f)
        {
            // Charging: right arm cocked, left arm rising as the charge progresses.
            float pull = Mathf.Clamp01(_chargeTicks / ChargeDuration);
            SetRot("right_arm", -0.97079635f, -0.8f, 0f);
            SetRot("left_arm", Mathf.Lerp(-0.97079635f, -Mathf.PI / 2, pull), Mathf.Lerp(0.4f, 0.85f, pull), 0f);
        }
        else
        {
            // Arms straight out, following the head's look.
            SetRot("right_arm", -Mathf.PI / 2 + pitch + 0.1f, -0.3f + yaw, 0f);
            SetRot("left_arm", -1.5f + pitch, 0.6f + yaw, 0f);
        }

        // The crossbow model follows the charge state: loaded, at rest, or one of three pull stages.
        float draw = _chargeTicks < 0 ? -1f : _chargeTicks / ChargeDuration;
        string stance = _loaded ? "item/crossbow_arrow"
            : draw < 0 ? "item/crossbow_standby"
            : draw < 0.58f ? "item/crossbow_pulling_0"
            : draw < 1 ? "item/crossbow_pulling_1"
            : "item/crossbow_pulling_2";
        HoldRight(stance, CrossbowPose);
        // The captain wears the ominous banner on its head.
        var captain = _captain.Value;
        HoldOn("head", captain ? "gen/ominous_banner" : null, captain ? McMobModel.BakedModelMesh(McMobModels.OminousBannerModel, BannerPose, "captain") : null);
    }
}
