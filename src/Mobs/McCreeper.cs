/*
 * A hostile mob that walks toward its target, stops within 3 blocks and swells until it explodes.
 * It deflates if the target is farther than 7 blocks, out of sight or lost. The server chooses the
 * swell direction and sends it with the current swell value to clients. Every instance then
 * advances _swell itself each frame. Only the server explodes, and it despawns the mob shortly
 * after. Swelling drives the model's stretch and its white flashing.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs;

public class McCreeper : McMob
{
    private const int MaxSwell = 30;
    private const float Power = 3;

    private float _swell;
    private int _swellDir = -1;
    private bool _exploded;

    protected override void Pose()
    {
        SetRot("head", HeadPitch * Mathf.Deg2Rad, HeadYaw * Mathf.Deg2Rad, 0);
        var swing = Mathf.Cos(WalkPos * 0.6662f) * 1.4f * WalkSpeed;
        SetRot("right_hind_leg", swing, 0, 0);
        SetRot("left_hind_leg", -swing, 0, 0);
        SetRot("right_front_leg", -swing, 0, 0);
        SetRot("left_front_leg", swing, 0, 0);
    }

    /// <summary>
    /// This is normalised over 28 rather than 30, so it reaches 1 slightly before the explosion.
    /// </summary>
    private float Swelling => Mathf.Clamp01(_swell / (MaxSwell - 2));
    protected override Vector3 ModelScale()
    {
        var s = Swelling;
        // At full swelling (s=1) the width is about 1.4x and the height about 1.1x. The sine term
        // adds a jitter of at most 1%.
        float f = 1 + Mathf.Sin(s * 100) * s * 0.01f;
        s *= s; s *= s;
        float x = (1 + s * 0.4f) * f;
        float y = (1 + s * 0.1f) / f;
        return new(x, y, x);
    }

    protected override float WhiteOverlay()
    {
        var s = Swelling;
        // The model flashes on odd tenths. For example, s=0.15 gives 1, so the overlay is 0.5,
        // while s=0.25 gives 2, so there is no flash.
        if (((int)(s * 10)) % 2 != 0) { return Mathf.Clamp(s, 0.5f, 1); }
        return 0;
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead || _exploded) { return; }
        // The swell changes by 20 units per second, so going from 0 to 30 takes 1.5 s. Because
        // _swellDir starts at -1, the swell stays at 0 until the server says otherwise.
        _swell = Mathf.Clamp(_swell + _swellDir * Time.deltaTime * 20, 0, MaxSwell);
        // Clients only simulate the swell; the server alone triggers the blast.
        if (IsServer && _swell >= MaxSwell) { Explode(); }
    }

    protected override void ServerTick()
    {
        base.ServerTick();
        if (Target == null && _swellDir > 0) { SetSwell(-1); } // lost sight → deflate
    }

    protected override void Chase(PlayerControllerB target)
    {
        var dist = Distance(target) / Block;
        // Once swelling has started, the creeper keeps standing still even after the target steps
        // back past 3 blocks.
        if (_swellDir > 0 || dist < 3)
        {
            moveTowardsDestination = false;
            if (agent.hasPath) { agent.ResetPath(); }
            FaceTowards(target.transform.position);
            SetSwell(dist > 7 || !CanSee(target) ? -1 : 1);
            // When deflating with the target out of range, the chase resumes.
            if (_swellDir < 0 && dist >= 3) { SetDestinationToPosition(target.transform.position, checkForPath: false); }
        }
        else { SetDestinationToPosition(target.transform.position, checkForPath: false); }
    }

    private void SetSwell(int dir)
    {
        // Skipping unchanged directions stops an RPC from being sent on every tick.
        if (dir == _swellDir) { return; }
        _swellDir = dir;
        SwellClientRpc(dir, _swell);
    }

    [ClientRpc]
    private void SwellClientRpc(int dir, float swell)
    {
        // The hiss plays only when swelling starts from empty, so a mid-swell restart does not
        // replay it.
        if (dir > 0 && swell <= 0.01f && creatureSFX != null) // the hiss starts!
        {
            var hiss = McAssets.Sound("random/fuse");
            creatureSFX.pitch = 0.5f;
            if (hiss != null) { creatureSFX.PlayOneShot(hiss, 1); }
        }
        _swellDir = dir; _swell = swell;
    }

    private void Explode()
    {
        // Update can reach this again before the client state changes, so a second blast is
        // blocked.
        if (_exploded) { return; }
        _exploded = true;
        McExplosion.Explode(transform.position, Power, this);
        ExplodedClientRpc();
        // Marking the mob dead stops Update from advancing the swell further.
        isEnemyDead = true;
        SubtractFromPowerLevel();
        Invoke(nameof(DespawnNow), 0.3f); // so the hiss and the boom can play out
    }

    private void DespawnNow()
    {
        if (NetworkObject != null && NetworkObject.IsSpawned) { NetworkObject.Despawn(true); }
    }

    [ClientRpc]
    private void ExplodedClientRpc()
    {
        _exploded = true; isEnemyDead = true;
        ModelRoot.gameObject.SetActive(false);
    }
}
