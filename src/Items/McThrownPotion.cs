/*
 * Flies a splash potion as a local object and applies its effects where it breaks. Spawn builds
 * the mesh and plays the throw sound, and each frame Update adds drag and gravity, then
 * sphere-casts along the step. On a hit, Break builds a Splash; only a real copy passes it on,
 * either to MobBreak or over McNet and then to OnSplash locally. OnSplash plays sound, particles
 * and noise, then gives the effects to the local player and to nearby enemies, scaled by Proximity
 * or at full strength on a direct hit.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using MineCompany.Effects;
using static MineCompany.Effects.McNet;

namespace MineCompany.Items
{
    /// A thrown splash potion. It flies on a gravity arc, sphere-casts ahead of itself
    /// and splashes on whatever it hits.
    public class McThrownPotion : MonoBehaviour
    {
        /// <summary>
        /// Ten times the block size, so a block size of 1 gives 10.
        /// </summary>
        internal static float MaxSpeed => 0.5f * McConfig.BlockSize.Value * 20f;

        private Throw _throw;
        private bool _real;
        private Vector3 _velocity;
        private float _life;
        private PlayerControllerB _thrower;
        internal Transform IgnoreAtStart;
        internal Action<Splash> MobBreak;

        internal static McThrownPotion Spawn(Throw t, bool real)
        {
            var type = McPotions.All[t.Potion];
            string model = "gen/splash_potion/" + ColorUtility.ToHtmlStringRGB(type.Color);
            var go = new GameObject("mc_thrown_potion");
            go.transform.position = t.Origin;
            go.transform.localScale = Vector3.one * 0.6f;
            go.AddComponent<MeshFilter>().sharedMesh = McModels.MeshFor(model);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = McModels.MaterialFor(model);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            var self = go.AddComponent<McThrownPotion>();
            self._throw = t;
            self._real = real;
            self._velocity = t.Velocity;
            var players = StartOfRound.Instance.allPlayerScripts;
            // An out-of-range thrower index gives null, which turns off the self-hit grace below.
            self._thrower = t.Thrower >= 0 && t.Thrower < players.Length ? players[t.Thrower] : null;

            var sound = new GameObject("mc_throw_sound"); // the potion breaks on impact; the throw sound stays where it was thrown
            sound.transform.position = t.Origin;
            Destroy(sound, 3f);
            var src = sound.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.maxDistance = 30f;
            src.outputAudioMixerGroup = McContent.SfxMixer();
            var clip = McAssets.Sound("random/bow");
            if (clip != null)
            {
                // A random value between 0 and 1 puts the divisor between 0.8 and 1.2, so the
                // pitch ranges from about 0.33 to 0.5.
                src.pitch = 0.4f / (UnityEngine.Random.value * 0.4f + 0.8f);
                src.PlayOneShot(clip, 0.5f);
            }
            return self;
        }

        private void Update()
        {
            _life += Time.deltaTime;
            // After 10 seconds the potion is removed without splashing.
            if (_life > 10f) { Destroy(gameObject); return; }

            float bs = McConfig.BlockSize.Value;
            float dt = Time.deltaTime;
            // Drag of 0.99 per twentieth of a second, frame-rate independent; after one second the
            // speed is about 0.818 of what it was.
            _velocity *= Mathf.Pow(0.99f, dt * 20f);
            // With a block size of 1, the acceleration is 0.05 × 400 = 20 units per second
            // squared.
            _velocity += Vector3.down * (0.05f * bs * 400f) * dt;   // gravity, as 0.05 blocks per tick
            var step = _velocity * dt;
            var pos = transform.position;

            var hits = Physics.SphereCastAll(pos, 0.12f, step.normalized, step.magnitude,
                1084754248, QueryTriggerInteraction.Collide);
            // SphereCastAll returns hits in no set order, so sorting by distance handles the
            // nearest first.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in hits)
            {
                // For the first half second the thrower's own colliders and IgnoreAtStart are
                // passed through, so a fresh throw is not stopped by whoever launched it.
                if (_thrower != null && h.transform.IsChildOf(_thrower.transform) && _life < 0.5f) continue;
                if (IgnoreAtStart != null && h.transform.IsChildOf(IgnoreAtStart) && _life < 0.5f) continue;
                int layer = h.transform.gameObject.layer;
                // Unity reports a zero point for colliders already overlapping at the start of the
                // sweep; the current position is used instead.
                var at = h.point == Vector3.zero ? pos : h.point;
                // On these layers a solid collider breaks the potion, pulled back 0.05 along the
                // flight path.
                if (layer == 8 || layer == 11)
                {
                    // Triggers cannot stop a throw.
                    if (!h.collider.isTrigger) { Break(at - step.normalized * 0.05f, -1, 0); return; }
                    continue;
                }
                var eai = h.transform.GetComponent<EnemyAICollisionDetect>();
                // An enemy hit sends its network object id and -1 as the player.
                if (eai != null && eai.mainScript != null && !eai.mainScript.isEnemyDead)
                { Break(at, -1, eai.mainScript.NetworkObjectId); return; }
                var player = h.transform.GetComponent<PlayerControllerB>();
                // A player hit sends that player's client id and 0 as the enemy.
                if (player != null && !player.isPlayerDead)
                { Break(at, (int)player.playerClientId, 0); return; }
            }

            // With no hit, the potion advances the full step.
            transform.position = pos + step;
            // Faces the local camera, spinning as it flies.
            var cam = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;
            if (cam != null)
                transform.rotation = Quaternion.LookRotation(cam.transform.forward)
                    * Quaternion.Euler(0, 0, _life * 540f);
        }

        private void Break(Vector3 at, int directHit, ulong directEnemy)
        {
            // Destroy only takes effect later in the frame, and disabling the component stops
            // further Update calls before then.
            Destroy(gameObject);
            enabled = false;
            // Copies that are not real just vanish, so each throw yields one splash.
            if (!_real) return;

            var s = new Splash { Thrower = _throw.Thrower, Potion = _throw.Potion,
                Variant = _throw.Variant, DirectHit = directHit, DirectEnemy = directEnemy, Position = at };
            // When MobBreak is set, it replaces both the network send and the local handling.
            if (MobBreak != null) MobBreak(s); else { McNet.SendSplash(s); OnSplash(s); }
        }

        internal static void OnSplash(Splash s)
        {
            var type = McPotions.All[s.Potion];
            var effects = type.Effects((PotionVariant)s.Variant);
            // One instant effect in the list is enough to mark the particle burst as instant.
            bool instant = effects.Any(e => McEffects.Info(e.Effect).Instant);

            var sound = new GameObject("mc_splash_sound");
            sound.transform.position = s.Position;
            var src = sound.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.maxDistance = 40f;
            src.outputAudioMixerGroup = McContent.SfxMixer();
            UnityEngine.Object.Destroy(sound, 3f);
            McAssets.Play(src, "random/glass");
            McParticles.Burst(s.Position, type.Color, instant);
            RoundManager.Instance.PlayAudibleNoise(s.Position, 15f, 0.6f);

            var local = GameNetworkManager.Instance?.localPlayerController;
            var players = StartOfRound.Instance.allPlayerScripts;
            var thrower = s.Thrower >= 0 && s.Thrower < players.Length ? players[s.Thrower] : null;
            if (local != null && !local.isPlayerDead)
            {
                // A direct hit on the local player gives full strength 1; otherwise the strength
                // comes from distance.
                float p = (int)local.playerClientId == s.DirectHit
                    ? 1f : Proximity(local.transform.position, s.Position);
                if (p > 0f) McEffects.GiveAll(effects, p);
            }
            // Iterating a copy keeps the loop intact if the enemy list changes during it.
            foreach (var e in RoundManager.Instance.SpawnedEnemies.ToArray())
            {
                if (e == null || e.isEnemyDead || e.agent == null) continue;
                // A DirectEnemy of 0 means no enemy was hit directly.
                float p = s.DirectEnemy != 0 && e.NetworkObjectId == s.DirectEnemy
                    ? 1f : Proximity(e.transform.position, s.Position);
                if (p <= 0f) continue;
                // A failure on one enemy is logged and the rest are still processed.
                try { McEnemyEffects.Splash(e, effects, p, thrower); }
                catch (Exception ex) { MineCompany.Logger.LogError($"Splash on {e.enemyType?.enemyName}: {ex}"); }
            }
        }

        private static float Proximity(Vector3 target, Vector3 impact)
        {
            float bs = McConfig.BlockSize.Value;
            var d = target - impact;
            // Anything more than 4 blocks away along x or z, or 2.5 blocks along y, is outside the
            // splash.
            if (Mathf.Abs(d.x) > 4f * bs || Mathf.Abs(d.z) > 4f * bs || Mathf.Abs(d.y) > 2.5f * bs) return 0f;
            // Strength falls linearly to zero at 4 blocks: with a block size of 1, a distance of 2
            // gives 0.5, and offset (3, 0, 3) passes the box test but its length of 4.24 gives 0.
            return Mathf.Max(0f, 1f - d.magnitude / bs / 4f);
        }
    }
}
