/*
 * Simulates one arrow per frame on whichever client spawned it. Spawn builds the object, mesh,
 * renderer and 3D audio source and sets the starting velocity. The caller fills in the remaining
 * fields afterwards. Update applies drag and gravity, then sweeps a sphere over the frame's move
 * and handles hits from nearest to farthest. Terrain ends flight through Stick. Enemies and
 * players are struck at most once each per arrow, through Combat for player-fired arrows or
 * through the mob for mob-fired ones. Damage scales with the current speed, so a slowing arrow
 * hits for less.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items;

/// <summary>
/// A bow arrow. Flies under its own momentum with air drag and constant gravity, sweeping a
/// sphere cast along each frame's move. Hitting terrain (collider layers 8/11) sticks it in
/// place; hitting an enemy or a player hurts them, with optional fire and knockback, until its
/// pierce count runs out. Despawns after 60 s stuck or 8 s in flight.
/// </summary>
public class McArrow : MonoBehaviour
{
    /// <summary>
    /// Player who fired the arrow. Their own colliders are skipped, and player-fired damage is
    /// applied only when this is set.
    /// </summary>
    internal PlayerControllerB Shooter;
    /// <summary>
    /// Gates damage for player-fired arrows only; the mob-fired branches never read it.
    /// </summary>
    internal bool DealsDamage;
    internal bool Crit;
    internal float DamageBonus;
    /// <summary>
    /// Knockback level; each level pushes 1.5 blocks along the flight direction.
    /// </summary>
    internal int Punch;
    /// <summary>
    /// Burn duration started on each enemy hit; zero or less starts no burn, and players are never
    /// set alight.
    /// </summary>
    internal float FireSeconds;
    /// <summary>
    /// Extra targets the arrow may pass through: with 0 it stops at the first target, with 2 at the
    /// third.
    /// </summary>
    internal int PierceLeft;
    internal AudioSource Audio;
    internal McItemBase Weapon;
    /// <summary>
    /// When set, this takes priority over Shooter in choosing how enemy and player hits are
    /// applied.
    /// </summary>
    internal McMob MobShooter;
    private const float TickRate = 20f;
    private const int StructureMask = 1084754248;
    private Vector3 _velocity;
    private bool _stuck;
    private float _life;
    /// <summary>
    /// Damage per block-per-tick of speed, before DamageBonus is added.
    /// </summary>
    internal float BaseDamage = 2f;
    /// <summary>
    /// Targets already struck, so a piercing arrow overlapping the same body over several frames
    /// hits it only once.
    /// </summary>
    private readonly HashSet<EnemyAI> _hitEnemies = new();
    private readonly HashSet<PlayerControllerB> _hitPlayers = new();

    internal static McArrow Spawn(Vector3 pos, Vector3 velocity, string textureKey)
    {
        // The model child sits 0.3 units behind the object origin, and the origin is the point
        // each sweep starts from.
        GameObject go = new("mc_arrow");
        go.transform.position = pos;
        GameObject model = new("model");
        model.transform.SetParent(go.transform, false);
        model.transform.localPosition = new Vector3(0f, 0f, -0.3f);
        model.AddComponent<MeshFilter>().sharedMesh = McModels.ArrowMeshFor(textureKey);
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = McModels.MaterialFor(textureKey);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        McArrow arrow = go.AddComponent<McArrow>();
        arrow._velocity = velocity;
        AudioSource audio = go.AddComponent<AudioSource>();
        // Fully 3D sound, audible up to 40 units away.
        audio.spatialBlend = 1f;
        audio.maxDistance = 40f;
        audio.outputAudioMixerGroup = McContent.SfxMixer();
        arrow.Audio = audio;
        go.transform.rotation = Quaternion.LookRotation(velocity);
        return arrow;
    }

    private void Update()
    {
        // Counts flight time until Stick resets it; after that it counts time stuck.
        _life += Time.deltaTime;
        if (_stuck)
        {
            // A stuck arrow stops simulating. After a pierce-out _stuck is also set, so the frames
            // before the delayed destroy do nothing.
            if (_life > 60f) Destroy(gameObject);
            return;
        }
        if (_life > 8f) { Destroy(gameObject); return; }
        float bs = McConfig.BlockSize.Value;
        float dt = Time.deltaTime;
        // 20-tick physics integrated framerate-safely (0.99/tick drag and 0.05/tick² gravity)
        _velocity *= Mathf.Pow(0.99f, dt * TickRate);
        // 0.05 blocks per tick² becomes 0.05·BlockSize·400 units/s². With a block of 1 unit, that
        // is 20 units/s² downward.
        _velocity += Vector3.down * (0.05f * bs * TickRate * TickRate) * dt;
        // Velocity is updated before the move, so this frame already flies with the new drag and
        // gravity.
        Vector3 move = _velocity * dt;
        Vector3 from = transform.position;
        RaycastHit[] hits = Physics.SphereCastAll(from, 0.08f, move.normalized, move.magnitude,
            StructureMask, QueryTriggerInteraction.Collide);
        // SphereCastAll returns hits unordered. Sorting makes the nearest hit decide, so a wall in
        // front shields an enemy behind it.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (Shooter != null && hit.transform.IsChildOf(Shooter.transform)) continue;
            if (MobShooter != null && hit.transform.IsChildOf(MobShooter.transform)) continue;
            int layer = hit.transform.gameObject.layer;
            if (layer == 8 || layer == 11)
            {
                // Colliders that overlap at the start of the sweep report a zero point, so the
                // start position is used instead. Trigger colliders on these layers are passed
                // through.
                if (!hit.collider.isTrigger) { Stick(hit.point == Vector3.zero ? from : hit.point); return; }
                continue;
            }
            EnemyAICollisionDetect detect = hit.transform.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != null && !detect.mainScript.isEnemyDead)
            {
                if (_hitEnemies.Contains(detect.mainScript)) continue;
                _hitEnemies.Add(detect.mainScript);
                if (MobShooter != null)
                {
                    // Mob arrows hurt only McMob enemies, and only on the server, so each hit is
                    // applied once.
                    if (MobShooter.IsServer && detect.mainScript is McMob targetMob)
                        targetMob.Hurt(Damage(), null, _velocity.normalized, projectile: true);
                }
                else if (DealsDamage && Shooter != null)
                {
                    // An arrow with DealsDamage false still plays the hit sound and still spends
                    // pierce below.
                    Combat.HitEnemy(detect, Damage(), _velocity.normalized, Shooter, projectile: true);
                    if (FireSeconds > 0f) Shooter.StartCoroutine(Combat.Burn(detect, FireSeconds, Shooter));
                    // Push strength is 1.5 blocks per Punch level, e.g. Punch 2 gives 3 blocks'
                    // worth. It is applied only when a Weapon is set.
                    if (Punch > 0 && Weapon != null) Weapon.KnockEnemy(detect.mainScript, _velocity.normalized * Combat.BlocksToUnits(1.5f * Punch));
                }
                McAssets.Play(Audio, "random/bowhit");
                // The post-decrement compares the count from before this hit, so PierceLeft 0 ends
                // the arrow here. _stuck makes the frames before the delayed destroy skip
                // simulation.
                if (PierceLeft-- <= 0) { Destroy(gameObject, 0.05f); _stuck = true; return; }
                continue;
            }
            PlayerControllerB player = hit.transform.GetComponent<PlayerControllerB>();
            // Each player is struck at most once per arrow, and the shooter is never struck.
            if (player != null && player != Shooter && !_hitPlayers.Contains(player))
            {
                _hitPlayers.Add(player);
                if (MobShooter != null)
                {
                    // For mob arrows, each client damages only its own local player, scaled
                    // through McMobs.ScaleDamage.
                    if (player == GameNetworkManager.Instance.localPlayerController)
                        MobShooter.DamageLocalPlayer(McMobs.ScaleDamage(Damage()), MobShooter.transform.position, CauseOfDeath.Gunshots);
                }
                else if (DealsDamage && Shooter != null)
                {
                    Combat.HitPlayer(player, Damage(), _velocity.normalized, Shooter);
                    if (Punch > 0 && Weapon != null) Weapon.KnockPlayer(player, _velocity.normalized * Combat.BlocksToUnits(1.5f * Punch));
                }
                McAssets.Play(Audio, "random/bowhit");
                if (PierceLeft-- <= 0) { Destroy(gameObject, 0.05f); _stuck = true; return; }
            }
        }
        // Reached only when no hit stopped the arrow, so it advances the full move.
        transform.position = from + move;
        // The threshold keeps LookRotation off a near-zero velocity.
        if (_velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(_velocity);
    }

    private float Damage()
    {
        // Converts speed to blocks per tick. A speed of 3·BlockSize·20 units/s gives 3. With
        // BaseDamage 2 and no bonus, that is ceil(3·2) = 6, and a crit adds a random 0 to 5.
        float blocks = _velocity.magnitude / (McConfig.BlockSize.Value * TickRate);
        float dmg = Mathf.Ceil(blocks * (BaseDamage + DamageBonus));
        if (Crit) dmg += UnityEngine.Random.Range(0f, dmg / 2f + 2f);
        return dmg;
    }

    private void Stick(Vector3 point)
    {
        _stuck = true;
        // Restarts the clock so the 60 s stuck lifetime counts from impact.
        _life = 0f;
        // Pulled back 0.02 units against the flight direction; only the velocity's direction
        // matters here.
        transform.position = point - _velocity.normalized * 0.02f;
        McAssets.Play(Audio, "random/bowhit", 0.7f);
    }
}
