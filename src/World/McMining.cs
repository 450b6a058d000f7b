using GameNetcodeStuff;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.World;

/// <summary>
/// One tick of mining while the pickaxe is out and a block is aimed at.
/// Breaking is a hold: the block cracks progressively and breaks when it
/// gives.
/// </summary>
internal sealed class McMining
{
    private readonly McMeleeWeapon _pick;
    internal bool Held;
    private McOreBlock _target;
    private float _progress;
    private float _nextHitSound;
    private float _nextNoise;
    private float _pauseUntil;
    private int _stage = -1;
    internal static float LastBreakSeconds;
    internal static McOreBlock DevTarget;
    private float _startedAt;
    internal static float DevLastBreak() => LastBreakSeconds;
    internal static string DevLastCracks() => DevCracks;
    // Four and a half blocks, scaled by the configured block size.
    internal static float Reach => 4.5f * McConfig.BlockSize.Value;
    internal bool Active => Held && _target != null;
    internal static string DevCracks = "";

    internal McMining(McMeleeWeapon pick) => _pick = pick;

    /// <summary>The aimed ore block within reach, or null.</summary>
    internal static McOreBlock Aimed(PlayerControllerB p)
    {
        var cam = p.gameplayCamera.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, Reach,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return null;
        var block = hit.collider.GetComponentInParent<McOreBlock>();
        return block != null && block.IsSpawned ? block : null;
    }

    internal void Tick(PlayerControllerB p)
    {
        // For 0.25 s after a break, aim is ignored so the next block does not start at once.
        var target = Time.time < _pauseUntil ? null : Aimed(p);
        // A new target starts from zero, and Stop clears the cracks shown on the old one.
        if (target != _target)
        {
            Stop();
            _target = target;
            _nextHitSound = Time.time;
            _startedAt = Time.time;
            if (target != null) DevCracks = "";
        }
        DevTarget = target;
        if (target == null) return;

        // Vanilla cadence: progress is given per game tick, twenty a second.
        _progress += Ores.ProgressPerTick(target.Type, _pick.Def.Tier, _pick.Enchants.Level(Ench.Efficiency), p.thisController.isGrounded) * Time.deltaTime * 20;
        if (Time.time >= _nextHitSound)
        {
            // The hit sound repeats at most every 0.2 s, however fast frames run.
            _nextHitSound = Time.time + 0.2f;
            var clips = McAssets.Sounds(target.Type.HitSound);
            if (clips.Length > 0 && _pick.audioSource != null)
            {
                _pick.audioSource.pitch = 0.5f;
                _pick.audioSource.PlayOneShot(clips[Random.Range(0, clips.Length)], 0.25f);
            }
        }
        // Mining is loud: it draws enemies
        if (Time.time >= _nextNoise)
        {
            // Enemies are alerted at most every 0.4 s while mining continues.
            _nextNoise = Time.time + 0.4f;
            RoundManager.Instance.PlayAudibleNoise(target.transform.position, 12f, 0.5f);
        }
        // Progress 0 to 1 maps to crack stages 0 to 9. For example, 0.37 gives stage 3.
        var stage = Mathf.Clamp((int)(_progress * 10), 0, 9);
        // Cracks locally first: the host runs this same tick, and a ServerRpc
        // only arrives a round trip later, so a client swing would otherwise
        // land the break before its own view showed a single crack
        target.SetCrack(stage);
        // The RPC is sent only when the stage changes, not every frame.
        if (stage != _stage)
        {
            _stage = stage;
            DevCracks += stage;
            target.CrackServerRpc(stage);
        }
        // The block breaks once progress reaches 1.
        if (_progress < 1) return;
        LastBreakSeconds = Time.time - _startedAt;
        target.BreakServerRpc((int)p.playerClientId);
        _pick.UseDurability(1);
        target.SetCrack(-1);
        _target = null;
        _progress = 0;
        _stage = -1;
        _pauseUntil = Time.time + 0.25f;
    }

    internal void Stop()
    {
        // Cracks are cleared only if one was shown and the block still exists.
        if (_target != null && _stage >= 0 && _target.IsSpawned)
        {
            _target.SetCrack(-1);
            _target.CrackServerRpc(-1);
        }
        _target = null;
        _progress = 0;
        _stage = -1;
    }
}
