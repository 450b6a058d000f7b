/*
 * Runs a flying three-headed boss. After spawning it charges: it grows, refuses damage and flashes
 * its invulnerable texture until the host sets off a radius-7 blast. After that, the AI tick
 * retargets the nearest player, moves by its own velocity with the nav agent off, and fires skulls
 * from three heads on separate cooldowns. Each skull shot is sent to every client, and only the
 * server's skull reports hits through SkullHit. SkullHit asks the struck player's client to apply
 * damage and the Wither effect.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Effects;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Mobs;

/// <summary>Wither from the wither boss fight.</summary>
public class McWither : McMob
{
    /// <summary>
    /// Charge length in ticks. Update counts it down at 20 per second, so it lasts about eleven
    /// seconds.
    /// </summary>
    private const int ChargeTicks = 220;

    private float _charge = ChargeTicks;
    /// <summary>
    /// For example, with 300 maximum health it is powered at 150 or less, which stops the
    /// five-block hover and rejects projectiles.
    /// </summary>
    private bool Powered => Health <= Def.Health / 2f;
    protected override bool CustomAI => true;

    private Vector3 _velocity;
    /// <summary>
    /// The first shots are staggered: the center head after 20 AI ticks, the side heads after 30
    /// and 40.
    /// </summary>
    private int _mainCooldown = 20;
    private int _rightCooldown = 30;
    private int _leftCooldown = 40;
    private int _targetCheck;

    public override void Start()
    {
        base.Start();
        agent.enabled = false; // fly
        if (creatureSFX != null)
        {
            // A child source 3 units up carries the shoot sound, with linear falloff out to 64
            // blocks.
            var loud = new GameObject("Loud");
            loud.transform.SetParent(transform, false);
            loud.transform.localPosition = Vector3.up * 3;
            _loud = loud.AddComponent<AudioSource>();
            _loud.playOnAwake = false;
            _loud.spatialBlend = 1f;
            _loud.rolloffMode = AudioRolloffMode.Linear;
            _loud.minDistance = 4f;
            _loud.maxDistance = 64f * Block;
            _loud.dopplerLevel = 0f;
            _loud.outputAudioMixerGroup = creatureSFX.outputAudioMixerGroup;
        }
        // The spawn sound plays without position on a throwaway object, which is removed half a
        // second after the clip ends.
        var spawn = McAssets.Sound("mob/wither/spawn");
        if (spawn != null)
        {
            var go = new GameObject("mc_wither_spawn");
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.volume = 0.7f;
            src.outputAudioMixerGroup = McContent.SfxMixer();
            src.PlayOneShot(spawn);
            Destroy(go, spawn.length + 0.5f);
        }
    }

    private AudioSource? _loud;

    /// <summary>
    /// Scale grows as the charge runs out: 1.5 at 220, 1.75 at 110, and 2 from zero on.
    /// </summary>
    protected override Vector3 ModelScale() => Vector3.one * (2f - Mathf.Max(0f, _charge) / ChargeTicks * 0.5f);

    protected override void Pose()
    {
        var breath = Mathf.Cos(AgeTicks * 0.1f);
        float ribcageX = (0.065f + 0.05f * breath) * Mathf.PI;
        SetRot("ribcage", ribcageX, 0, 0);
        // The tail pivot follows a 10-unit circle at the ribcage angle, so it moves with the
        // breathing ribcage.
        SetPivot("tail", new Vector3(-2f, 6.9f + Mathf.Cos(ribcageX) * 10f, -0.5f + Mathf.Sin(ribcageX) * 10f), true);
        SetRot("tail", (0.265f + 0.1f * breath) * Mathf.PI, 0, 0);
        float headY = HeadYaw * Mathf.Deg2Rad, headP = HeadPitch * Mathf.Deg2Rad;
        SetRot("center_head", headP, headY, 0);
        SetRot("right_head", headP + 0.15f * Mathf.Sin(AgeTicks * 0.05f), headY + 0.3f * Mathf.Sin(AgeTicks * 0.031f), 0);
        SetRot("left_head", headP + 0.15f * Mathf.Cos(AgeTicks * 0.047f), headY + 0.3f * Mathf.Cos(AgeTicks * 0.027f), 0);
        // The model stays invulnerable while the charge is above 80, then flashes in 5-tick bands:
        // 77 gives band 15 (normal) and 72 gives band 14 (invulnerable).
        bool invul = _charge > 0f && (_charge > 80f || (int)(_charge / 5f) % 2 != 1);
        SetModelTexture(invul ? "entity/wither/wither_invulnerable" : "entity/wither/wither");
        SetGlowVisible(Powered && _charge <= 0f);
    }

    public override void Update()
    {
        base.Update();
        if (_charge > 0f) _charge = Mathf.Max(_charge - Time.deltaTime * 20f, IsServer ? 1f : 0f); // the host's AiTick ends the charge with its blast
    }

    protected override bool OnHurt(ref float amount, bool projectile, bool fire, bool magic)
    {
        if (_charge > 0f) return false; // charging
        return !projectile || !Powered; // full wither resists arrows
    }

    protected override void AiTick()
    {
        if (_charge > 0f)
        {
            // The host's Update holds the charge at 1, so the blast fires once, from eye height,
            // when the countdown ends.
            if (_charge <= 1f)
            {
                _charge = 0f;
                McExplosion.Explode(transform.position + Vector3.up * Def.EyeHeight * Block, 7f, this);
            }
            return;
        }
        // The nearest-player search runs every tenth AI tick.
        if (++_targetCheck >= 10)
        {
            _targetCheck = 0;
            // Picks the closest targetable player within its target range, or null if none
            // qualify, which clears the target.
            var nearest = StartOfRound.Instance.allPlayerScripts
                .Where(p => p != null && PlayerIsTargetable(p, false, false, true) && Distance(p) <= TargetRange(p) * Block)
                .OrderBy(Distance).FirstOrDefault();
            if (nearest != Target) SetTarget(nearest);
        }
        Fly();
        Shoot();
    }

    private void Fly()
    {
        // Velocity is in blocks per tick, and vertical speed is damped before steering.
        Vector3 v = new Vector3(_velocity.x, _velocity.y * 0.6f, _velocity.z);
        var target = Target;
        if (target != null)
        {
            float h = transform.position.y / Block, th = target.transform.position.y / Block;
            // It climbs while below the target, or, unless powered, until it is five blocks above
            // it. From rest one step adds 0.3.
            if (h < th || (!Powered && h < th + 5))
            {
                v.y = Mathf.Max(0f, v.y);
                v.y += 0.3f - v.y * 0.6f;
            }
            Vector3 dir = (target.transform.position - transform.position) / Block;
            dir.y = 0f;
            // Steers only when more than 3 blocks away horizontally (a squared distance over 9).
            if (dir.sqrMagnitude > 9f)
            {
                Vector3 d = dir.normalized;
                v.x += d.x * 0.3f - v.x * 0.6f;
                v.z += d.z * 0.3f - v.z * 0.6f;
            }
            FaceTowards(target.transform.position);
        }
        _velocity = v;
        var next = transform.position + _velocity * Block;
        // Probes down 2.2 blocks from 2 blocks above the next position. Finding ground lifts it
        // onto the surface and stops any fall.
        if (Physics.Raycast(next + Vector3.up * 2f * Block, Vector3.down, out var hit, 2.2f * Block,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            next.y = Mathf.Max(next.y, hit.point.y);
            if (_velocity.y < 0) _velocity.y = 0;
        }
        transform.position = next;
        _velocity.y -= 0.08f; // a mob's fall each tick, which the lift above outweighs while it climbs
        _velocity.x *= 0.91f; _velocity.z *= 0.91f; _velocity.y *= 0.98f;
    }

    private void Shoot()
    {
        var target = Target;
        if (target == null) return;
        float dist = Distance(target) / Block;
        // Each cooldown counts down every call. A head fires only within range and with a clear
        // line of sight.
        if (--_mainCooldown <= 0 && dist <= 20 && SeesFrom(0, target))
        {
            _mainCooldown = 40;
            // One center shot in a thousand is the dangerous kind.
            FireAt(0, target, UnityEngine.Random.value < 0.001f);
        }
        if (--_rightCooldown <= 0 && dist <= 30 && SeesFrom(1, target))
        {
            // Side heads reload in 40 to 59 ticks, because the integer Range excludes 20.
            _rightCooldown = 40 + UnityEngine.Random.Range(0, 20);
            FireAt(1, target, false);
        }
        if (--_leftCooldown <= 0 && dist <= 30 && SeesFrom(2, target))
        {
            _leftCooldown = 40 + UnityEngine.Random.Range(0, 20);
            FireAt(2, target, false);
        }
    }

    /// <summary>head: 0 = center, 1 = right, 2 = left.</summary>
    private Vector3 HeadPos(int head)
    {
        // The center head is 3 blocks up. Heads 1 and 2 sit 1.3 blocks along -right and +right,
        // 2.2 blocks up.
        if (head == 0) return transform.position + Vector3.up * 3f * Block;
        float side = head == 1 ? -1f : 1f;
        return transform.position + transform.right * (side * 1.3f * Block) + Vector3.up * 2.2f * Block;
    }

    /// <summary>
    /// Clear when nothing blocks the line from that head to the player's camera.
    /// </summary>
    private bool SeesFrom(int head, PlayerControllerB p) => !Physics.Linecast(HeadPos(head),
        p.gameplayCamera.transform.position,
        StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

    private void FireAt(int head, PlayerControllerB target, bool dangerous)
    {
        Vector3 from = HeadPos(head);
        // Aims 0.81 blocks above the player's feet rather than at the camera used for the sight
        // check.
        Vector3 to = target.transform.position + Vector3.up * 0.81f * Block;
        SkullClientRpc(from, (to - from).normalized, dangerous);
    }

    [ClientRpc]
    private void SkullClientRpc(Vector3 from, Vector3 dir, bool dangerous)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }

        Play("shoot", 1f, _loud);
        // Every client flies its own skull for display. IsServer marks the one copy that reports
        // hits.
        McWitherSkull.Spawn(this, from, dir, dangerous, IsServer);
    }

    /// <summary>Called by the skull on the server when it lands something.</summary>
    internal void SkullHit(Vector3 at, PlayerControllerB? player, McMob? mob)
    {
        if (player != null)
        {
            SkullDirectClientRpc((int)player.playerClientId);
        }
        // Other mobs take 8 damage, pushed away from the impact, and the wither never hurts
        // itself. Every hit then explodes with radius 1.
        if (mob != null && mob != this) mob.Hurt(8f, null, (mob.transform.position - at).normalized);
        McExplosion.Explode(at, 1f, this);
    }

    [ClientRpc]
    private void SkullDirectClientRpc(int playerId)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }

        var local = GameNetworkManager.Instance.localPlayerController;
        // Applies only on the client controlling the hit player, and only while that player is
        // alive.
        if (local == null || (int)local.playerClientId != playerId || local.isPlayerDead) return;
        DamageLocalPlayer(McMobs.ScaleDamage(8), transform.position, CauseOfDeath.Blast);
        var diff = McConfig.MobDifficulty.Value.Trim().ToLowerInvariant();
        // The setting is trimmed and lowercased first. Hard gives 40 seconds, easy and peaceful
        // give none, and any other value gives 10.
        int seconds = diff == "hard" ? 40 : diff == "easy" || diff == "peaceful" ? 0 : 10;
        // 10 seconds becomes 200 ticks of Wither at amplifier 1.
        if (seconds > 0) McEffects.Give(new McEffectStack(McEffect.Wither, 1, seconds * 20));
    }
}
