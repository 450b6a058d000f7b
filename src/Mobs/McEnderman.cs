using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Mobs;

/// <summary>
/// The Enderman. Ignores players until one stares into its eyes, then chases
/// that player for a while. Teleports when stared at up close, when hurt, and
/// to close in on a far target. Daylight and rain under open sky drive it off.
/// </summary>
public class McEnderman : McMob
{
    // ---- targeting: looking, not range -------------------------------
    protected override bool CanAcquireTarget() => false;
    /// <summary>Chases without needing line of sight.</summary>
    protected override bool MustSeeTarget => false;

    protected override void Pose()
    {
        // Halves a swing angle and holds it within ±0.4 rad, e.g. 1.0 becomes 0.4.
        float Cap(float x) => Mathf.Clamp(x * 0.5f, -0.4f, 0.4f);

        // SetRot takes radians; the head angles are held in degrees.
        SetRot("head", HeadPitch * Mathf.Deg2Rad, HeadYaw * Mathf.Deg2Rad, 0f);

        var swing = Mathf.Cos(WalkPos * 0.6662f) * WalkSpeed;
        // Legs swing 1.4 times as far as the arms, before the cap.
        var step = Mathf.Cos(WalkPos * 0.6662f) * 1.4f * WalkSpeed;
        // Stays between 0 and 0.1.
        var sway = Mathf.Cos(AgeTicks * 0.09f) * 0.05f + 0.05f;
        var bob = Mathf.Sin(AgeTicks * 0.067f) * 0.05f;

        SetRot("right_arm", Cap(-swing + bob), 0f, sway);
        SetRot("left_arm", Cap(swing - bob), 0f, -sway);
        SetRot("right_leg", Cap(step), 0f, 0f);
        SetRot("left_leg", Cap(-step), 0f, 0f);

        // Creepy face: head lifted off the jaw.
        SetPivot("head", new Vector3(0f, _creepy ? -18f : -13f, 0f), true);
        // The hat rises 5 while creepy.
        SetPivot("hat", new Vector3(0f, _creepy ? 5f : 0f, 0f), false);
    }

    // ---- gaze checks -------------------------------------------------

    /// <summary>Countdown to the next local stare check.</summary>
    private float _lookCheck;

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;

        // Each client checks only its own player and tells the server.
        // Ten times a second keeps raycasts off the frame budget.
        if ((_lookCheck -= Time.deltaTime) > 0f) return;
        // Reset only once the countdown runs out, so the check runs about every 0.1 s whatever the
        // frame rate.
        _lookCheck = 0.1f;

        // With no local player yet, or a dead or uncontrolled one, nothing is sent.
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me != null && !me.isPlayerDead && me.isPlayerControlled && IsLookingAtMe(me))
            StaredServerRpc((int)me.playerClientId);
    }

    private bool IsLookingAtMe(PlayerControllerB p)
    {
        var cam = p.gameplayCamera.transform;
        var toMe = eye.position - cam.position;
        // How far away I am, in blocks.
        var blocks = toMe.magnitude / Block;
        // Beyond 64 blocks no stare counts. The lower bound keeps 0.025 / blocks finite and the
        // direction non-zero.
        if (blocks > 64f || blocks < 0.01f) return false;

        // The look direction must point at my eyes, more precisely the
        // farther away I am, and nothing may be in between.
        var cosA = 1f - 0.025f / blocks;
        if (Vector3.Dot(cam.forward, toMe.normalized) <= cosA) return false;

        // Triggers are ignored, so only solid colliders block the gaze.
        return !Physics.Linecast(cam.position, eye.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>When each player last stared at him, by client id.</summary>
    private readonly float[] _staredAt = new float[64];
    /// <summary>
    /// A stare stays fresh for 0.3 s, three check intervals. Client ids of 64 or more never count.
    /// </summary>
    private bool IsStaredAtBy(PlayerControllerB p)
        => (int)p.playerClientId < _staredAt.Length && Time.time - _staredAt[(int)p.playerClientId] < 0.3f;

    /// <summary>
    /// Any client may call this, so the id is range-checked below.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void StaredServerRpc(int playerId)
    {
        if (NetworkManager is not { IsListening: true }) return;
        var players = StartOfRound.Instance.allPlayerScripts;
        if (playerId < 0 || playerId >= players.Length || playerId >= _staredAt.Length) return;
        // Recorded even when no anger starts, so Chase can see stares from his current target.
        _staredAt[playerId] = Time.time;
        var p = players[playerId];

        // Only a new stare from someone targetable gets him going.
        if (Target != null || _pending != null || !PlayerIsTargetable(p, false, false, true)) return;
        _pending = p;
        // Counted down once per ServerTick.
        _aggroTime = 5;             // a short delay, then anger
        StareClientRpc();           // the stare sound, where he's standing
    }

    [ClientRpc]
    private void StareClientRpc()
    {
        if (NetworkManager is not { IsListening: true }) return;
        var s = McAssets.Sound("mob/endermen/stare");
        if (s != null && creatureVoice) creatureVoice.PlayOneShot(s);
    }

    // ---- the rules ---------------------------------------------------

    private int _teleportTime;     // ticks spent far away from the target
    private int _targetChangeTicks; // ticks since his last aggro
    private bool _creepy;          // jaw/stance, synced from the server

    /// <summary>Ticks after an aggro before daylight can make him give up.</summary>
    private const int NeverTargetTicks = 600;

    private GameNetcodeStuff.PlayerControllerB _pending;
    private int _aggroTime;

    /// <summary>
    /// Counted down by one per ServerTick; anger ends when it reaches zero.
    /// </summary>
    private float _angerTicks;

    protected override void ServerTick()
    {
        // Runs every tick, targeting or not, so it measures the time since the last Anger.
        _targetChangeTicks++;

        // Someone stared at him: anger after the delay.
        if (_pending != null && --_aggroTime <= 0)
        {
            Anger(_pending);
            _pending = null;
        }

        // Anger wears off after a while.
        if (Target != null && --_angerTicks <= 0) Calm();

        // Runs after the anger updates, so the base tick sees the current target.
        base.ServerTick();

        if (isEnemyDead || DevFrozen) return;

        // Only while chasing. For example, Def.Speed 0.3 gives 0.45² × 44.05 ≈ 8.92, times Block.
        if (Target != null) agent.speed = (Def.Speed + 0.15f) * (Def.Speed + 0.15f) * 44.05f * Block;

        // 1.2 in 30 is a 4% chance per tick. The sky raycast runs last, only when the rest pass.
        if (InDaylight() && _targetChangeTicks >= NeverTargetTicks && Random.value * 30 < 1.2f && SkyAbove())
        {
            Calm();
            Teleport();
        }

        // Rain or storm under open sky hurts him.
        var weather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
        // Parsed as (weather is Rainy or Stormy) && SkyAbove(). He takes 1 damage every tick in
        // the rain.
        if (isOutside && weather is LevelWeatherType.Rainy or LevelWeatherType.Stormy && SkyAbove())
            Hurt(1f, null, Vector3.zero, false, false, false);
    }

    /// <summary>Nothing above him up to 200 m: open sky.</summary>
    private bool SkyAbove() => !Physics.Raycast(transform.position + Vector3.up * Def.Height * Block,
            Vector3.up, 200f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

    private void Anger(PlayerControllerB p)
    {
        SetTarget(p);
        // Random.Range with ints excludes the max, giving 400 to 779 ticks.
        _angerTicks = Random.Range(400, 780);   // 20-39s of chasing at 20 ticks a second
        _targetChangeTicks = 0;        // angered, so daylight can't end it right away
        SetCreepy(true);
    }
    private void Calm()
    {
        SetTarget(null);
        _pending = null;
        SetCreepy(false);
    }

    /// <summary>
    /// The "creepy" face while angry (jaw dropped) and its scream sounds.
    /// Synced to clients over an RPC so everybody can see the face.
    /// </summary>
    private void SetCreepy(bool on)
    {
        // No RPC is sent when the state doesn't change.
        if (on == _creepy) return;
        _creepy = on;
        CreepyClientRpc(on);
    }

    [ClientRpc]
    private void CreepyClientRpc(bool on)
    {
        if (NetworkManager is not { IsListening: true }) return;
        // The server set it in SetCreepy; clients take it here.
        _creepy = on;
    }

    // Screams while angry
    protected override string AmbientSound() => _creepy ? "scream" : "idle";

    /// <summary>
    /// Stared at by the target and close: teleports away.
    /// Not stared at and far away for a while: teleports closer.
    /// </summary>
    protected override void Chase(PlayerControllerB target)
    {
        var away = Distance(target) / Block;         // the distance from him to the target, in blocks
        switch (IsStaredAtBy(target))
        {
            case true:
                // Close and stared at, he jumps away, and the far-away count starts over.
                if (away < 4f) Teleport();
                _teleportTime = 0;
                break;

            case false when away > 16f:
                // Counts chase ticks spent far away and unstared. After 30 he tries to close in,
                // and only a successful jump resets the count, so a failure retries on the next
                // call.
                if (_teleportTime++ >= 30 && TeleportTowards(target))
                    _teleportTime = 0;
                break;
        }

        // Runs after any jump, so the chase starts from where he landed.
        base.Chase(target);
    }

    /// <summary>
    /// Projectiles never hit him: he teleports away instead, up to 64 tries.
    /// </summary>
    protected override bool OnHurt(ref float amount, bool projectile, bool fire, bool magic)
    {
        if (projectile)
        {
            // Each Teleport samples up to 10 spots, so up to 640 in all.
            for (var i = 0; i < 64; i++)     // try 64 different spots
                if (Teleport()) break;
            // No damage is taken whether or not a spot was found.
            return false;   // the shot missed, it's over there now
        }
        return true;
    }

    protected override void AfterHurt(PlayerControllerB attacker)
    {
        // This also restarts the anger timer if he is already chasing the attacker.
        if (attacker != null && PlayerIsTargetable(attacker, false, false, true)) Anger(attacker);

        // Nine times in ten he teleports after being hurt.
        if (!isEnemyDead && Random.Range(0, 10) != 0) Teleport();
    }

    /// <summary>
    /// Random spot within 32 blocks, same side of the world as him, at least
    /// two blocks from where he is already.
    /// </summary>
    private bool Teleport()
    {
        for (var tries = 0; tries < 10; tries++)
        {
            var spot = RoundManager.Instance.GetRandomNavMeshPositionInRadius(transform.position, 32f * Block, RoundManager.Instance.navHit);
            // Reads as (spot.y > -80) == isOutside: a spot above -80 m counts as outside, so he
            // stays on his own side. The spot must also be more than two blocks away.
            if (spot.y > -80f == isOutside && Vector3.Distance(spot, transform.position) > 2f * Block)
                return TeleportTo(spot);
        }
        return false;
    }

    /// <summary>Jump 16 blocks toward the target, a bit to one side, landing on the nav mesh.</summary>
    private bool TeleportTowards(PlayerControllerB target)
    {
        var away = (transform.position - target.transform.position).normalized;
        // away points from the target to him, so subtracting it moves toward the target. The added
        // offset is up to ±4 blocks on each horizontal axis.
        var want = transform.position - away * 16f * Block   // 16 blocks closer
                 + new Vector3(Random.value - .5f, 0, Random.value - .5f) * 8f * Block;
        // Accepts a nav-mesh point within 4 blocks of the wanted spot.
        var where = RoundManager.Instance.GetNavMeshPosition(want, RoundManager.Instance.navHit, 4f * Block);
        // The position is used only if the lookup succeeded.
        return RoundManager.Instance.GotNavMeshPositionResult
            && where.y > -80f == isOutside && TeleportTo(where);
    }

    private bool TeleportTo(Vector3 p)
    {
        var from = transform.position;
        // The sound RPC is sent only when Warp succeeded.
        if (!agent.enabled || !agent.Warp(p)) return false;   // Make him move between the places.
        TeleportClientRpc(from, p);
        return true;
    }

    /// <summary>Portal sound at both ends of the jump, on every client.</summary>
    [ClientRpc]
    private void TeleportClientRpc(Vector3 from, Vector3 to)
    {
        if (NetworkManager is not { IsListening: true }) return;
        PlayAt(from);
        // The server already warped him; clients snap to the new spot.
        if (!IsServer) { serverPosition = to; transform.position = to; }
        PlayAt(to);
    }

    /// <summary>A one-off portal sound at a point.</summary>
    private static void PlayAt(Vector3 at)
    {
        var clips = McAssets.Sounds("mob/endermen/portal");
        // With no clips loaded, no sound plays.
        if (clips.Length == 0) return;
        var o = new GameObject("mc_teleport_sound");
        o.transform.position = at;
        var src = o.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        // Audible up to 16 blocks.
        src.maxDistance = 16f * McConfig.BlockSize.Value;
        src.outputAudioMixerGroup = McContent.SfxMixer();
        src.PlayOneShot(clips[Random.Range(0, clips.Length)]);
        // The holder is destroyed after 3 s, which cuts off any longer clip.
        Object.Destroy(o, 3f);
    }
}
