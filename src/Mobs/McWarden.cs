namespace MineCompany.Mobs;

using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Effects;
using Unity.Netcode;
using UnityEngine;

// The Warden: rises out of the floor, hunts by vibration and scent, builds anger per player,
// strikes and fires a sonic boom, spreads darkness nearby, and digs back down when left calm.
public class McWarden : McMob
{
    private enum State : byte { Emerging, Idle, Sniffing, Roaring, Fighting, SonicBoom, Digging }

    private const int EmergeTicks = 134;   // model `emerge` anim
    private const int DigTicks = 100;      // model `dig` anim
    private const int RoarTicks = 84;      // model `roar` anim
    private const int SniffTicks = 83;     // model `sniff` anim
    private const int BoomTicks = 60;      // model `sonic_attack` anim
    private const int BoomHitTick = 34;    // the beam snaps out
    private const int Angry = 80;
    private const int Agitated = 40;
    private const int MaxAnger = 150;

    private State _state = State.Emerging;
    private float _stateTicks;
    private float _tendril;            // listening-clicks fade, ticks (10 -> 0)
    private int _anger;                // max across players 0..150 — synced to clients
    private float _heartbeat;          // ticks until the next heartbeat thump
    private AudioSource _loud;         // the Warden's 'Loud' child source
    private int _vibrationCooldown;    // ticks until the next tendril ping is accepted
    private int _meleeCooldown;
    private int _boomCooldown;
    private int _decay;                // ticks since the last anger leak
    private int _calmTicks;            // ticks spent calm and aimless
    private int _darkTicks;            // ticks since the last darkness-aura pulse
    private bool _boomFired;
    private Vector3? _disturbance;     // recent vibration site to investigate
    private float _noiseSentAt;        // own noise echo throttle (local only, not networked)
    // One anger value per player id.
    private readonly Dictionary<int, int> _angerAt = new();
    private int _sniffCooldown = 100;  // ticks until the next scent sniff

    protected override bool CustomAI => true;
    protected override AudioSource StepAudio => _loud;

    public override void Start()
    {
        base.Start();
        // The 'Loud' child: a 3D source for roar, boom and clicks.
        if (creatureSFX != null)
        {
            var loudGo = new GameObject("Loud");
            loudGo.transform.SetParent(transform, false);
            loudGo.transform.localPosition = Vector3.up * 2f;
            _loud = loudGo.AddComponent<AudioSource>();
            _loud.playOnAwake = false;
            _loud.spatialBlend = 1f;
            _loud.rolloffMode = AudioRolloffMode.Linear;
            _loud.minDistance = 3f;
            // Linear rolloff reaches silence at 48 blocks. Doppler is off so pitch stays steady
            // while it moves.
            _loud.maxDistance = 48f * Block;
            _loud.dopplerLevel = 0f;
            _loud.outputAudioMixerGroup = creatureSFX.outputAudioMixerGroup;
        }
        Play("emerge", 1f, _loud);
    }

    // Emerging: the model rises out of the ground.
    // Digging: it sinks back down into it, then despawns.
    protected override Vector3 ModelOffset() => _state switch
    {
        State.Emerging => new Vector3(0, -(Def.Height * Block) * (1f - Mathf.Clamp01(_stateTicks / EmergeTicks)), 0),
        State.Digging => new Vector3(0, -(Def.Height * Block) * Mathf.Clamp01(_stateTicks / DigTicks), 0),
        _ => Vector3.zero,
    };

    // Walk cycle plus roar, sniff and sonic boom poses; the tendrils twitch after a vibration.
    protected override void Pose()
    {
        float gait = Mathf.Min(0.5f, 3.0f * WalkSpeed);
        float phase = WalkPos * 0.8662f;
        float leg = Mathf.Cos(phase), legAmp = Mathf.Sin(phase);
        float gaitAmp = Mathf.Min(0.35f, gait);
        float t = AgeTicks * 0.1f;
        float head = HeadPitch * Mathf.Deg2Rad + 1.2f * Mathf.Cos(phase + Mathf.PI / 2f) * gaitAmp + 0.06f * Mathf.Sin(t);
        float headYaw = 0.30f * legAmp * gait + 0.06f * Mathf.Cos(t);       // sniffing side to side
        float body = leg * gaitAmp + 0.025f * Mathf.Cos(t);
        float bodyYaw = 0.10f * legAmp * gait + 0.025f * Mathf.Sin(t);
        float leftArm = -(0.8f * leg * gait), rightArm = -(0.8f * legAmp * gait);   // same stride as the legs
        float armYaw = 0f, ribSpread = 0f;
        float s = _stateTicks;
        switch (_state)
        {
            case State.Roaring:
                // Envelope goes 0 to 1 to 0 across the roar, peaking at tick 42.
                float roar = Mathf.Sin(Mathf.Clamp01(s / RoarTicks) * Mathf.PI);
                head -= 0.8f * roar;
                armYaw = 0.7f * roar;
                body -= 0.2f * roar;
                break;
            case State.Sniffing:
                float sniff = Mathf.Sin(Mathf.Clamp01(s / SniffTicks) * Mathf.PI);
                head -= 0.35f * sniff + 0.10f * Mathf.Sin(s * 0.9f) * sniff;   // sniffs work the snout
                break;
            case State.SonicBoom:
                float charge = Mathf.Clamp01(s / BoomHitTick);
                float boomPhase = Mathf.Clamp01((s - BoomHitTick) / (BoomTicks - BoomHitTick)); // snap-and-settle
                // Leans back and spreads the ribs up to 0.9 over 34 ticks, then eases both back to
                // 0 by tick 60.
                body += s < BoomHitTick ? -0.3f * charge : 0.3f * (1f - boomPhase);
                ribSpread = s < BoomHitTick ? 0.9f * charge : 0.9f * (1f - boomPhase);
                break;
        }
        float swing = Mathf.Sin(AttackTime * Mathf.PI);
        leftArm -= 1.6f * swing;
        rightArm -= 1.6f * swing;
        SetRot("head", head, HeadYaw * Mathf.Deg2Rad, headYaw);
        SetRot("body", body, 0f, bodyYaw);
        SetRot("left_leg", leg * gait, 0f, 0f);
        SetRot("right_leg", Mathf.Cos(phase + Mathf.PI) * gait, 0f, 0f);
        // The rib bars open out during the sonic boom.
        SetRot("left_arm", leftArm, 0f, -armYaw);
        SetRot("right_arm", rightArm, 0f, armYaw);
        SetRot("left_ribcage", 0f, -ribSpread, 0f);
        SetRot("right_ribcage", 0f, ribSpread, 0f);
        // Amplitude follows _tendril, fading from full to nothing over 10 ticks (0.5 s).
        float flick = (_tendril / 10f) * Mathf.Cos(AgeTicks * 2.25f) * Mathf.PI * 0.1f;
        SetRot("left_tendril", flick, 0f, 0f);
        SetRot("right_tendril", -flick, 0f, 0f);
    }

    public override void Update()
    {
        base.Update();
        // Converts seconds to 20-per-second ticks. Every peer advances its own state clock, and
        // AiTick reads the server's.
        float ticks = Time.deltaTime * 20f;
        _stateTicks += ticks;
        if (_tendril > 0f) _tendril = Mathf.Max(0f, _tendril - ticks);
        // No heartbeat while dead, emerging or digging.
        if (isEnemyDead || _state is State.Emerging or State.Digging) return;
        // Anger-band heartbeat: the angrier it is, the faster the thumps.
        _heartbeat -= ticks;
        if (_heartbeat <= 0f)
        {
            // Interval in ticks shrinks with anger: 0 anger gives 40 (2 s), 40 gives 25, and 80 or
            // more gives the floor of 10.
            _heartbeat = 40f - Mathf.Floor(Mathf.Clamp01(_anger / (float)Angry) * 30f);
            Play("heartbeat", 1f, _loud);
        }
    }

    protected override string DevExtra() => $" state={_state} anger={_anger} calm={_calmTicks} disturbance={_disturbance}";

    // Ambient loop by anger band; silent while emerging or digging.
    protected override string AmbientSound() => _state is State.Emerging or State.Digging ? ""
        : _anger < Angry ? (_anger < Agitated ? "ambient" : "agitated") : "angry";

    // Hearing (DetectNoise is a local callback): nearby noises ping the tendrils, which RPCs the server.
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (isEnemyDead || _state is State.Emerging or State.Digging) return;
        if (Vector3.Distance(noisePosition, transform.position) > 16f * Block) return;
        // Local throttle of 0.5 s between reports, on top of the server's tick cooldown.
        if (Time.time - _noiseSentAt < 0.5f) return;    // one walking player can chain callbacks
        _noiseSentAt = Time.time;
        // The noise names its source: the closest live player standing right at it, if any.
        var source = StartOfRound.Instance.allPlayerScripts
            .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, noisePosition) < 2.5f * Block)
            .OrderBy(p => Vector3.Distance(p.transform.position, noisePosition))
            .FirstOrDefault();
        // -1 means no player stood at the noise; only the spot is reported.
        VibrationServerRpc(noisePosition, source != null ? (int)source.playerClientId : -1);
    }

    /// <summary>
    /// RequireOwnership is off so any client's local hearing can report a ping.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void VibrationServerRpc(Vector3 at, int playerId)
    {
        // At most one accepted ping per 40 AI ticks, whoever sends it.
        if (isEnemyDead || _vibrationCooldown > 0 || _state is State.Emerging or State.Digging) return;
        _vibrationCooldown = 40;
        _calmTicks = 0;
        var players = StartOfRound.Instance.allPlayerScripts;
        var source = playerId >= 0 && playerId < players.Length ? players[playerId] : null;
        // The ping's source gains anger.
        if (source != null && PlayerIsTargetable(source, false, false, true)) AddAnger(source, 35);
        // Disturbance is set only while every player is below Angry, so the ping is investigated
        // as a spot rather than chased as a target.
        if (MaxAngerValue() < Angry) _disturbance = at;       // a live target is a target, not a spot
        // _anger is current here because AddAnger has already run SyncAnger.
        TendrilClientRpc(_anger >= Angry);
    }

    [ClientRpc]
    private void TendrilClientRpc(bool angry)
    {
        _tendril = 10f;
        Play("tendril_clicks", 1f, _loud);
        Play(angry ? "listening_angry" : "listening", 1f, _loud);
    }

    // Anger per player, up to the ceiling.
    private void AddAnger(PlayerControllerB p, int amount)
    {
        int id = (int)p.playerClientId;
        _angerAt.TryGetValue(id, out int current);
        // Capped at MaxAnger: 140 + 35 gives 150. Three pings at +35 from zero reach 105, past
        // Angry. Two give 70.
        _angerAt[id] = Mathf.Min(MaxAnger, current + amount);
        SyncAnger();
    }

    private int MaxAngerValue() => _angerAt.Count > 0 ? _angerAt.Values.Max() : 0;

    private void SyncAnger()
    {
        int now = MaxAngerValue();
        // The RPC goes out only when the maximum across players changes.
        if (now == _anger) return;
        _anger = now;
        AngerClientRpc(now);
    }

    [ClientRpc]
    private void AngerClientRpc(int anger)
    {
        _anger = anger;
    }

    protected override void AfterHurt(PlayerControllerB attacker)
    {
        // A hit adds 100, so a striker at zero is past Angry at once.
        if (attacker != null && PlayerIsTargetable(attacker, false, false, true)) AddAnger(attacker, 100);
        _calmTicks = 0;
    }

    // It can't be hurt while emerging or digging.
    protected override bool OnHurt(ref float amount, bool projectile, bool fire, bool magic)
        => !(_state is State.Emerging or State.Digging);

    private void SetState(State s)
    {
        // Re-entering the same state is ignored so _stateTicks keeps counting and no RPC is sent.
        if (s == _state) return;
        _state = s;
        _stateTicks = 0f;
        StateClientRpc((byte)s);
    }

    [ClientRpc]
    private void StateClientRpc(byte s)
    {
        // The server already set the state and reset the clock in SetState, so only clients copy
        // it. Every peer, host included, plays the sound.
        if (!IsServer)
        {
            _state = (State)s;
            _stateTicks = 0f;
        }
        switch ((State)s)
        {
            case State.Roaring:
                Play("roar", 1f, _loud);
                break;
            case State.Sniffing:
                Play("sniff", 1f, _loud);
                break;
            case State.SonicBoom:
                Play("sonic_charge", 1f, _loud);
                break;
            case State.Digging:
                Play("dig", 1f, _loud);
                break;
        }
    }

    // ---- anger-gated targeting

    private void Halt()
    {
        moveTowardsDestination = false;
        if (agent.hasPath) agent.ResetPath();
        agent.speed = 0f;
    }

    protected override void AiTick()
    {
        if (_vibrationCooldown > 0) _vibrationCooldown--;
        if (_sniffCooldown > 0) _sniffCooldown--;
        if (_meleeCooldown > 0) _meleeCooldown--;
        if (_boomCooldown > 0) _boomCooldown--;
        float s = _stateTicks;

        // ---- the emerge/dig cycle
        switch (_state)
        {
            case State.Emerging:    // model rising out of the floor
                Halt();
                if (s >= EmergeTicks) SetState(State.Idle);
                return;
            case State.Digging:     // sinking back down — then it's gone
                Halt();
                // IsSpawned stops a second Despawn on later ticks. isEnemyDead is set first so
                // Update, noise and hurt paths all stop.
                if (s >= DigTicks && NetworkObject.IsSpawned)
                {
                    isEnemyDead = true;
                    SubtractFromPowerLevel();
                    NetworkObject.Despawn();
                }
                return;
        }

        // Every 20 AI ticks each player's anger drops by 1 and the entry goes at 0. A fresh hit of
        // 100 falls below Angry after 21 leaks (420 ticks).
        if (++_decay >= 20)                 // anger bleeds off when nothing new is feeding it
        {
            _decay = 0;
            // Keys are copied first because the loop removes entries, and a Dictionary throws if
            // it changes during enumeration.
            foreach (int id in _angerAt.Keys.ToList())
                if (--_angerAt[id] <= 0) _angerAt.Remove(id);
            SyncAnger();
        }
        // The aura: a darkness pulse every 120 ticks.
        if (++_darkTicks % 120 == 0) DarknessClientRpc();
        var angriest = AngriestTarget();
        // A hit has already made the striker its Target (McMob.Hurt): it still roars before it fights.
        if (angriest != null && (angriest != Target || _state != State.Fighting) && _state is not (State.Roaring or State.SonicBoom))
        {
            SetTarget(angriest);
            SetState(State.Roaring);
        }

        switch (_state)
        {
            case State.Roaring:
                Halt();
                if (Target != null) FaceTowards(Target.transform.position);
                if (s >= RoarTicks) SetState(Target != null ? State.Fighting : State.Idle);
                break;

            case State.SonicBoom:
                Halt();
                if (Target != null) FaceTowards(Target.transform.position);
                // _boomFired limits each boom to one beam. Range is checked only at the hit tick,
                // so leaving range before then avoids it.
                if (!_boomFired && s >= BoomHitTick)
                {
                    _boomFired = true;
                    if (Target != null && WithinBoom(Target)) BoomClientRpc((int)Target.playerClientId, ScaledBoomDamage());
                }
                if (s >= BoomTicks)
                {
                    _boomCooldown = 40;
                    SetState(Target != null ? State.Fighting : State.Idle);
                }
                break;

            case State.Fighting:
                Fight();
                break;

            case State.Sniffing:    // resolves when the sniff ends
                Halt();
                if (s >= SniffTicks) FinishSniff();
                break;

            default:                // Idle, or a target that no longer qualifies
                Roam();
                break;
        }
    }

    // The angriest targetable player at or above the Angry threshold.
    private PlayerControllerB AngriestTarget()
    {
        PlayerControllerB angriest = null;
        // Starting at Angry - 1 means only anger of 80 or more qualifies. The strict > keeps the
        // earlier entry on a tie.
        int highest = Angry - 1;
        var players = StartOfRound.Instance.allPlayerScripts;
        foreach (var (id, anger) in _angerAt)
            if (anger > highest && id >= 0 && id < players.Length
                && players[id] is PlayerControllerB p && p != null && PlayerIsTargetable(p, false, false, true))
            { angriest = p; highest = anger; }
        return angriest;
    }

    private void Fight()
    {
        var target = Target;
        // The target is dropped once it is untargetable, has no anger entry, or has cooled below
        // Angry. The Warden then idles.
        if (target == null || !PlayerIsTargetable(target, false, false, true) || !_angerAt.TryGetValue((int)target.playerClientId, out int anger) || anger < Angry)
        {
            SetTarget(null);
            SetState(State.Idle);
            return;
        }
        _calmTicks = 0;
        agent.speed = SpeedFor(1.2f);
        SetDestinationToPosition(target.transform.position, false);
        if (_meleeCooldown <= 0 && InReach(target))
        {
            _meleeCooldown = 18;
            // Each melee hit also pushes the boom back 40 ticks, so a boom needs 40 ticks without
            // a hit. The return keeps both from happening on one tick.
            _boomCooldown = 40;
            FaceTowards(target.transform.position);
            WardenHitClientRpc((int)target.playerClientId, McMobs.ScaleDamage(Def.AttackDamage));
            return;
        }
        if (_boomCooldown <= 0 && WithinBoom(target))
        {
            _boomFired = false;
            SetState(State.SonicBoom);
        }
    }

    private bool WithinBoom(PlayerControllerB p)
    {
        var d = p.transform.position - transform.position;
        // A vertical cylinder: 15 blocks of radius and 20 blocks up or down.
        return new Vector2(d.x, d.z).magnitude <= 15f * Block && Mathf.Abs(d.y) <= 20f * Block;
    }

    private float ScaledBoomDamage() => McMobs.ScaleDamage(10f);

    // ---- wandering

    private void Roam()
    {
        // _calmTicks is reset by pings, hits, a sniff that finds someone, and fighting. 1200
        // uninterrupted calm ticks sends it underground.
        if (++_calmTicks >= 1200)    // calm for too long: digs back down
        {
            SetState(State.Digging);
            return;
        }
        if (_disturbance.HasValue)                 // last noise wins the next investigation
        {
            agent.speed = SpeedFor(0.7f);
            SetDestinationToPosition(_disturbance.Value, false);
            // The spot is cleared within 1.5 blocks, so a later ping can set a new one.
            if (Vector3.Distance(transform.position, _disturbance.Value) < 1.5f * Block) _disturbance = null;
            return;
        }
        agent.speed = SpeedFor(0.5f);
        bool smellsSomeone = StartOfRound.Instance.allPlayerScripts.Any(p =>
            p != null && PlayerIsTargetable(p, false, false, true) && Distance(p) <= 24f * Block);
        if (_sniffCooldown <= 0 && smellsSomeone)
        {
            _sniffCooldown = 100;
            SetState(State.Sniffing);
            return;
        }
        if (!moveTowardsDestination || Vector3.Distance(transform.position, destination) < 0.8f * Block)
        {
            // When idle or arrived, a new wander spot has a 1-in-120 chance each tick.
            if (Random.Range(0, 120) != 0) return;
            var spot = RoundManager.Instance.GetRandomNavMeshPositionInRadius(transform.position, 10f * Block,
                RoundManager.Instance.navHit);
            SetDestinationToPosition(spot, true);
        }
    }

    // A sniff finds the closest targetable player: close by it gains anger, within scent range
    // their position becomes the spot to investigate.
    private void FinishSniff()
    {
        var players = StartOfRound.Instance.allPlayerScripts
            .Where(p => p != null && PlayerIsTargetable(p, false, false, true))
            .OrderBy(Distance)
            .ToList();
        if (players.FirstOrDefault() is { } target)
        {
            var d = target.transform.position - transform.position;
            // Anger rises only within 6 blocks horizontally. Anyone within 24 blocks becomes the
            // spot to walk to.
            bool inView = new Vector2(d.x, d.z).magnitude <= 6f * Block && Mathf.Abs(d.y) <= 20f * Block;
            if (inView) AddAnger(target, 35);
            if (Distance(target) <= 24f * Block) _disturbance = target.transform.position;
            _calmTicks = 0;
        }
        SetState(State.Idle);
    }

    [ClientRpc]
    private void WardenHitClientRpc(int playerId, float mcDamage)
    {
        SwingTicks = 0f;
        Play("attack_impact", 1f, _loud);
        var me = GameNetworkManager.Instance.localPlayerController;
        if (me == null || (int)me.playerClientId != playerId || me.isPlayerDead) return;
        // Every client receives the hit, but only the victim's own client applies the damage and
        // the push.
        DamageLocalPlayer(mcDamage, transform.position, CauseOfDeath.Mauling);
        var dir = me.transform.position - transform.position;
        // Knockback is horizontal only.
        dir.y = 0;
        me.externalForceAutoFade += dir.normalized * (7.5f * Block);
    }

    // Sonic boom: a magic hit on the target plus a big knockback; the beam and rings are McParticles.
    [ClientRpc]
    private void BoomClientRpc(int playerId, float mcDamage)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (playerId < 0 || playerId >= players.Length) return;
        var target = players[playerId];
        var mouth = transform.position + Vector3.up * 1.6f * Block;
        McParticles.SonicBoom(mouth, target.transform.position + Vector3.up * 0.9f * Block);
        Play("sonic_boom", 1f, _loud);
        var me = GameNetworkManager.Instance.localPlayerController;
        if (me != target || me.isPlayerDead) return;
        // The Magic flag marks this damage for McEffects and is cleared in finally even if
        // DamagePlayer throws.
        McEffects.Magic = true;
        try { me.DamagePlayer(Mathf.RoundToInt(mcDamage * McConfig.PlayerHpPerMcDamage.Value), causeOfDeath: CauseOfDeath.Blast); }
        finally { McEffects.Magic = false; }
        var dir = me.transform.position - transform.position;
        dir.y = 0;
        // 25 blocks of horizontal push plus 5 upward. Straight below the Warden, the normalized
        // part is zero and only the lift remains.
        me.externalForceAutoFade += dir.normalized * (25f * Block) + Vector3.up * (5f * Block);
    }

    // The aura itself: darkness for the local player while the warden is near.
    [ClientRpc]
    private void DarknessClientRpc()
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        // Range is judged by each client against its own player, 20 blocks.
        if (p == null || p.isPlayerDead || Vector3.Distance(p.transform.position, transform.position) > 20f * Block) return;
        McEffects.Give(new McEffectStack(McEffect.Darkness, 0, 260), 1f);
    }
}
