using GameNetcodeStuff;
using UnityEngine;

namespace MineCompany.Items
{
    /// <summary>
    /// A thrown ender pearl: the ball flies with drag and gravity and stops at the
    /// first thing it strikes; where it lands, the thrower is teleported there and
    /// takes a fixed amount of fall damage.
    ///
    /// Nothing here is a network behaviour or an RPC: the ball exists only on the
    /// thrower's client, and the teleport and the hurt are theirs to do.
    /// </summary>
    public class McThrownPearl : MonoBehaviour
    {
        GameNetcodeStuff.PlayerControllerB _thrower;
        Vector3 _velocity;
        float _life;

        /// <summary>
        /// Throws one in the thrower's aim, from the camera, with a small triangular
        /// random spread on each axis.
        /// </summary>
        internal static void Throw(GameNetcodeStuff.PlayerControllerB thrower)
        {
            var cam = thrower.gameplayCamera.transform;
            var bs = McConfig.BlockSize.Value;
            var shot = new GameObject("mc_thrown_pearl");
            shot.transform.position = cam.position + cam.forward * 0.3f - Vector3.up * 0.1f * bs;
            shot.transform.localScale = Vector3.one * 0.5f;
            shot.AddComponent<MeshFilter>().sharedMesh = McModels.MeshFor("item/ender_pearl");
            var mr = shot.AddComponent<MeshRenderer>();
            mr.sharedMaterial = McModels.MaterialFor("item/ender_pearl");
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var pearl = shot.AddComponent<McThrownPearl>();
            pearl._thrower = thrower;
            // Each Tri() lies between -1 and 1 and peaks at 0, so each axis strays by at most
            // 0.0172275.
            var dir = (cam.forward + new Vector3(Tri(), Tri(), Tri()) * 0.0172275f).normalized;
            // At 20 ticks a second this is 30 units per second when the block size is 1.
            pearl._velocity = dir * (1.5f * bs * 20f);          // 1.5 blocks per tick
            // The pitch falls between about 0.33 and 0.5.
            Play(shot.transform.position, "random/bow", 0.5f, 0.4f / (Random.value * 0.4f + 0.8f));
        }

        static float Tri() => Random.value - Random.value;

        void Update()
        {
            _life += Time.deltaTime;
            // A ball that never hits anything is dropped after 10 seconds.
            if (_life > 10f || _thrower == null) { Destroy(gameObject); return; }
            var bs = McConfig.BlockSize.Value;
            var dt = Time.deltaTime;
            // Per-tick drag of 0.99 scaled to the frame time, about 0.82 over one second.
            _velocity *= Mathf.Pow(0.99f, dt * 20f);
            // 0.03 blocks per tick², times 20², gives 12 units/s² when the block size is 1.
            _velocity += Vector3.down * (0.03f * bs * 400f) * dt;
            var delta = _velocity * dt;
            var from = transform.position;
            const int mask = 1084754248;
            var hits = Physics.SphereCastAll(from, 0.1f, delta.normalized, delta.magnitude, mask,
                QueryTriggerInteraction.Collide);
            // SphereCastAll returns hits unordered. Sorting lets the nearest qualifying hit win.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in hits)
            {
                if (h.transform.IsChildOf(_thrower.transform)) continue;
                var layer = h.transform.gameObject.layer;
                // On the room and collider layers only solid colliders stop the ball;
                // anything else stops it only if it is a player or an enemy.
                var solidLayer = layer == 8 || layer == 11;
                if (solidLayer ? h.collider.isTrigger
                        : h.transform.GetComponent<EnemyAICollisionDetect>() == null
                          && h.transform.GetComponent<PlayerControllerB>() == null) continue;
                // A collider already overlapping at the cast start reports a zero point, so it
                // lands where it stands. Otherwise it backs off 0.3 along its path so the player
                // is not put inside the wall.
                Land(h.point == Vector3.zero ? from : h.point - delta.normalized * 0.3f);
                return;
            }
            transform.position = from + delta;
            var cam = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;
            // The ball always faces the local camera.
            if (cam != null) transform.rotation = Quaternion.LookRotation(cam.transform.forward);
        }

        void Land(Vector3 at)
        {
            Destroy(gameObject);
            enabled = false;
            // Only the thrower's own client moves them, and a dead thrower is not moved.
            if (_thrower == null || _thrower.isPlayerDead || _thrower != GameNetworkManager.Instance.localPlayerController) return;
            Play(_thrower.transform.position, "mob/endermen/portal");   // the portal cue at the origin as the player vanishes
            // Where it came to rest: the nearest ground beneath the hit, or the hit
            // itself where there is none close enough.
            var to = Physics.Raycast(at + Vector3.up * 0.2f, Vector3.down, out var down, 3f,
                         StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                ? down.point : at;
            _thrower.TeleportPlayer(to);
            _thrower.ResetFallGravity();
            Play(to, "mob/endermen/portal");
            // Five damage scaled by the config, e.g. 20 HP when it is 4.
            _thrower.DamagePlayer(Mathf.RoundToInt(5f * McConfig.PlayerHpPerMcDamage.Value), true, true, CauseOfDeath.Gravity);
        }

        /// <summary>A one-shot sound on its own object, so it outlives the ball.</summary>
        static void Play(Vector3 at, string sound, float volume = 1f, float pitch = 1f)
        {
            var clips = McAssets.Sounds(sound);
            // A sound with no clips is skipped.
            if (clips.Length == 0) return;
            var go = new GameObject("mc_pearl_sound");
            go.transform.position = at;
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.maxDistance = 30f;
            src.outputAudioMixerGroup = McContent.SfxMixer();
            src.pitch = pitch;
            src.PlayOneShot(clips[Random.Range(0, clips.Length)], volume);
            Destroy(go, 3f);
        }
    }
}
