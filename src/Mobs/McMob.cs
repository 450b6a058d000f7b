using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using MineCompany.Armor;
using MineCompany.Effects;
using MineCompany.World;
using MineCompany.Items;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Mobs
{
    // Networked representation of one MC mob. Logic runs on the server; the face, the
    // walk cycle and the attack swing run on every client.
    public class McMob : EnemyAI
    {
        public string mobId = "";
        internal McMobDef Def;

        public InteractTrigger trigger;                  // the world hover prompt
        private static Sprite _hoverIcon;                // the game's hand icon, borrowed from a stock trigger

        internal float Pixel => McMobModel.Pixel;

        internal float Block => McConfig.BlockSize.Value;
        internal float Health;

        protected readonly Dictionary<string, Transform> Parts = new Dictionary<string, Transform>();
        private readonly Dictionary<string, Vector3> _restRot = new Dictionary<string, Vector3>();
        private readonly List<Renderer> _renderers = new List<Renderer>();

        protected Transform ModelRoot;
        private MaterialPropertyBlock _mpb;

        // held items, one attachment per limb: object + the mesh it shows
        private readonly Dictionary<string, (GameObject go, string mesh)> _held
            = new Dictionary<string, (GameObject, string)>();

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int Emissive = Shader.PropertyToID("_EmissiveColor");

        protected GameNetcodeStuff.PlayerControllerB Target;

        // animation — ticks at 20/s like the game, advanced by every client from the
        // agent's own movement
        protected float AgeTicks; // idle loop timer
        protected float WalkPos; // gait phase
        protected float WalkSpeed; // eased 0..1-ish, drives the swing amplitude
        protected float SwingTicks = -1f; // -1 idle, else 0..6 attack swing
        protected float HeadYaw;
        protected float HeadPitch;
        private float _hurtTicks;
        private float _deathTicks = -1f;
        private float _ambientTicks = -80f;
        private float _despawnAt = -1f;

        private Vector3 _lastPos;
        private float _moveDist;
        private bool _poofed; // one-shot: the corpse vanishes into a puff after the tip-over

        // server
        private float _tickClock;
        private float _invulnerableTicks;
        private float _lastHurt;
        private float _attackCooldown;
        private float _unseenTicks;
        private float _lastPlayerHit = -100f;

        // burning: the flag is synced to clients for the flames, the timers run on the server
        internal bool Burning;
        private float _fireTicks;
        private float _fireDamageTicks;
        private float _sunCheckTicks;

        private Vector3? _stroll;
        protected Vector3 StrafeVelocity = Vector3.zero;    // displacement, applied per frame by the owner

        // Developer freeze: no AI, no movement
        internal static bool DevFrozen;
        internal float PulledUntil; // Time.time until which the mob is held in place

        private string _modelTexture;
        private bool _whiteWas;             // last white-overlay tint was non-zero

        private McMobFire _fire;

        // Passive mobs flee for a while after being hit
        private float _panicTicks;
        private Vector3? _panicSpot;

        public override void Awake()
        {
            base.Awake();
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.hideFlags = HideFlags.None; // see McModels.Prepared

            Def = McMobs.ById[mobId];

            // The model and held items share layer 19, the same layer passed to the model builder.
            var modelGo = new GameObject("Model") { layer = 19 };
            modelGo.transform.SetParent(transform, false);
            ModelRoot = modelGo.transform;

            foreach (var kv in McMobModel.Build(Def.Model, ModelRoot, 19, _renderers)) Parts[kv.Key] = kv.Value;

            McMobModel.BaseRotations(Def.Model, _restRot);
        }

        public override void Start()
        {
            base.Start();
            Health = Def.Health;
            SyncEnemyHp();
            // Positions above y = -80 count as outside.
            bool outside = transform.position.y > -80f;
            if (outside != isOutside) SetEnemyOutside(outside);
            _lastPos = transform.position;
        }

        public override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            float ticks = dt * 20f;

            AgeTicks += ticks;
            // The attack swing lasts 6 ticks, then returns to idle (-1).
            if (SwingTicks >= 0f) SwingTicks += ticks;
            if (SwingTicks > 6f) SwingTicks = -1f;
            if (_hurtTicks > 0f) _hurtTicks -= ticks;

            Animate(dt, ticks);

            if (isEnemyDead)
            {
                DeathUpdate(ticks);
                return;
            }

            // Only the server runs AI and movement, and only once the vent entrance has finished.
            // Clients stop here after the visuals.
            if (!IsServer || !ventAnimationFinished) return;

            // Strafe displacement is applied every frame on the server, on top of the agent's own
            // path, and only while the agent is on the navmesh.
            if (StrafeVelocity != Vector3.zero && agent.enabled && agent.isOnNavMesh)
                agent.Move(StrafeVelocity * dt);

            // AI steps once per game tick (20/s), but we run the pose interpolation per frame above
            _tickClock += ticks;
            // A long frame can owe several ticks, so the loop catches up. It stops as soon as the
            // mob dies, so a dead mob never runs further AI.
            while (_tickClock >= 1f)
            {
                _tickClock -= 1f;
                ServerTick();
                if (isEnemyDead) break;
            }
        }

        // ---- animation ----

        private void Animate(float dt, float ticks)
        {
            // Movement is measured from the transform, so clients animate from the synced position
            // without any server data.
            var delta = transform.position - _lastPos;
            _lastPos = transform.position;
            delta.y = 0f;
            float dist = delta.magnitude / Block;

            if (ticks > 0f && !isEnemyDead)
            {
                // Horizontal blocks per tick times 4, capped at 1: a pace of 0.25 blocks per tick
                // (5 blocks/s) or more gives the full gait swing.
                float target = Mathf.Min(dist / ticks * 4f, 1f);
                // Frame-rate independent easing. One tick closes 40% of the gap, and two ticks in
                // one frame close 64%.
                WalkSpeed += (target - WalkSpeed) * (1f - Mathf.Pow(0.6f, ticks));
                WalkPos += WalkSpeed * ticks;

                // A step sound plays every 1/0.6 ≈ 1.67 blocks of horizontal travel.
                _moveDist += dist * 0.6f;
                if (_moveDist > 1f)
                {
                    _moveDist -= 1f;
                    if (Def.StepVolume > 0f) Play("step", Def.StepVolume, StepAudio);
                }
            }

            UpdateHead(dt);
            Pose();

            ModelRoot.localScale = ModelScale();
            ModelRoot.localPosition = ModelOffset();
            Tint();
            UpdateFlames();
        }

        private void UpdateHead(float dt)
        {
            // The head follows the live target. Without one, it follows the nearest controlled,
            // living player within 8 blocks.
            PlayerControllerB p = (Target != null && !Target.isPlayerDead) ? Target : NearestPlayer(8f);
            float wantYaw = 0f, wantPitch = 0f;
            if (p != null && eye != null && !isEnemyDead)
            {
                Vector3 dir = transform.InverseTransformDirection(p.gameplayCamera.transform.position - eye.position);
                wantYaw = Mathf.Clamp(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, -75f, 75f);
                wantPitch = Mathf.Clamp(-Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg, -40f, 40f);
            }
            // Head turn limit is 10 degrees per tick, i.e. 200 degrees per second.
            float max = 10f * dt * 20f;
            HeadYaw = Mathf.MoveTowards(HeadYaw, wantYaw, max);
            HeadPitch = Mathf.MoveTowards(HeadPitch, wantPitch, max);
        }

        private PlayerControllerB NearestPlayer(float blocks)
        {
            PlayerControllerB best = null;
            float bestDist = blocks * Block;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        // Generic gait: the legs swing against each other, the arms opposite them,
        // with a slow idle sway on top. The head follows the looked-at player.
        protected virtual void Pose()
        {
            SetRot("head", HeadPitch * Mathf.Deg2Rad, HeadYaw * Mathf.Deg2Rad, 0f);
            float swing = Mathf.Cos(WalkPos * 0.6662f) * 1.4f * WalkSpeed;
            SetRot("right_leg", swing, 0f, 0f);
            SetRot("left_leg", -swing, 0f, 0f);

            float swingArm = Mathf.Cos(WalkPos * 0.6662f) * 2f * WalkSpeed * 0.5f;

            float sway = Mathf.Cos(AgeTicks * 0.09f) * 0.05f + 0.05f;
            float look = Mathf.Sin(AgeTicks * 0.0670f) * 0.05f;
            SetRot("right_arm", -swingArm + look, 0f, sway);
            SetRot("left_arm", swingArm - look, 0f, -sway);
        }

        // an item in the right hand, its art turned into a mesh in the given pose; null clears it
        private protected void HoldRight(string texture, McMobModel.HeldPose pose)
        {
            HoldOn("right_arm", texture, texture != null ? McMobModel.HeldItemMesh(texture, pose) : null);
        }

        // a held model for a limb. Mesh and material travel together, so a cleared mesh
        // never leaves the last art behind.
        private protected void HoldOn(string part, string texture, Mesh mesh)
        {
            if (!Parts.TryGetValue(part, out var p)) return;
            // A new attachment starts with the "-" key, so even a first call with a null mesh goes
            // through and sets up the renderer.
            if (!_held.TryGetValue(part, out var h)) h = (MakeHeld(p), "-");
            string key = mesh != null ? mesh.name : null;
            // Attachments are compared by mesh name, so a different mesh with the same name is not
            // applied.
            if (h.mesh == key) return;
            _held[part] = (h.go, key);
            h.go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = h.go.GetComponent<MeshRenderer>();
            r.sharedMaterial = texture != null ? McModels.MaterialFor(texture) : null;
            // The renderer shows only when both a mesh and a material are present.
            r.enabled = mesh != null && r.sharedMaterial != null;
        }

        private GameObject MakeHeld(Transform part)
        {
            var go = new GameObject("held") { layer = 19 };
            go.transform.SetParent(part, false);
            go.AddComponent<MeshFilter>();
            var r = go.AddComponent<MeshRenderer>();
            _renderers.Add(r); // flame-tinted with the rest
            return go;
        }

        protected void SetRot(string part, float x, float y, float z)
        {
            if (Parts.TryGetValue(part, out var t)) t.localRotation = McMobModel.Rotation(new Vector3(x, y, z));
        }

        protected void AddRot(string part, float x, float y, float z)
        {
            _restRot.TryGetValue(part, out var rest);
            // A part with no recorded rest rotation is offset from zero.
            SetRot(part, rest.x + x, rest.y + y, rest.z + z);
        }

        protected void SetPivot(string part, Vector3 mcPivot, bool root = false)
        {
            if (!Parts.TryGetValue(part, out var t)) return;
            // The model's pivot is mirrored on x and z and scaled by Pixel. A root part is
            // measured from 24 pixels up; for example, pivot y 24 on a root gives local y 0.
            t.localPosition = new Vector3(-mcPivot.x, (root ? 24f : 0f) - mcPivot.y, -mcPivot.z) * Pixel;
        }

        protected void SetGlowVisible(bool on)
        {
            // destroyed renderers are skipped
            foreach (var r in _renderers)
                if (r != null && r.name == "glow") r.enabled = on;
        }

        protected void SetModelTexture(string texture)
        {
            if (_modelTexture == texture) return;
            _modelTexture = texture;
            Material mat = McModels.MaterialFor(texture);
            if (mat == null) return;
            foreach (var r in _renderers) if (r != null && r.name == "view") r.sharedMaterial = mat;
        }

        // subclass hooks for the model's scale and offset
        protected virtual Vector3 ModelScale() => Vector3.one;
        protected virtual Vector3 ModelOffset() => Vector3.zero;
        // 0..1 white overlay under the model (creeper fuse flash, witch draw, blink)
        protected virtual float WhiteOverlay() => 0f;

        // pose helpers
        protected bool InDaylight() => isOutside && TimeOfDay.Instance != null
            && TimeOfDay.Instance.currentLevel.planetHasTime && TimeOfDay.Instance.dayMode < DayMode.Sundown;
        /// <summary>
        /// Maps the 6-tick swing to 0..1, and to 0 while idle.
        /// </summary>
        protected float AttackTime => SwingTicks < 0f ? 0f : Mathf.Clamp01(SwingTicks / 6f);

        private void Tint()
        {
            bool hurt = _hurtTicks > 0f || _deathTicks >= 0f;
            _mpb ??= new MaterialPropertyBlock();
            _mpb.SetColor(BaseColor, hurt ? new Color(1f, 0.45f, 0.45f, 1f) : Color.white);
            float white = WhiteOverlay();
            // Emissive is written only while the overlay is lit, plus once more when it drops to
            // zero, so the white clears without being rewritten every frame.
            if (white > 0f || _whiteWas)
            {
                _mpb.SetColor(Emissive, Color.white * (white * 3f));
                _whiteWas = white > 0f;
            }
            foreach (var r in _renderers)
                if (r != null && !r.name.StartsWith("glow")) r.SetPropertyBlock(_mpb);
        }

        private void UpdateFlames()
        {
            bool show = Burning && !isEnemyDead;
            // The flame object is created on first burn and afterwards only toggled.
            if (show && _fire == null) _fire = McMobFire.Create(transform, Def.Width, Def.Height);
            if (_fire != null && _fire.gameObject.activeSelf != show) _fire.gameObject.SetActive(show);
        }

        private void DeathUpdate(float ticks)
        {
            if (_deathTicks < 0f) _deathTicks = 0f;
            _deathTicks += ticks;

            // tip over, then vanish into a puff — the corpse must not lie around for
            // the rest of the hunt. 20 ticks from the hit to the poof.
            float t = Mathf.Min(1f, Mathf.Sqrt(Mathf.Max(0f, (_deathTicks - 1f) / 20f * 1.6f)));
            ModelRoot.localRotation = Quaternion.AngleAxis(-90f * t, Vector3.forward);

            // The poof runs once per client, and the model is then hidden until the server
            // despawns the object.
            if (_deathTicks >= 20f && !_poofed)
            {
                _poofed = true;
                Poof();
                ModelRoot.gameObject.SetActive(false);
            }

            // Only the server despawns, once, and only while the object is still spawned.
            if (IsServer && _despawnAt > 0f && Time.time >= _despawnAt && NetworkObject.IsSpawned)
            {
                _despawnAt = -1f;
                NetworkObject.Despawn(true);
            }
        }

        private void Poof()
        {
            // a short puff of particles where the body was
            for (int i = 0; i < 20; i++)
            {
                // Puff spread covers twice the mob width across and its height upward, in blocks.
                var pos = transform.position + new Vector3(
                    (Random.value - 0.5f) * Def.Width * 2f,
                    Random.value * Def.Height,
                    (Random.value - 0.5f) * Def.Width * 2f) * Block;
                var vel = new Vector3(Gauss() * 0.02f, Gauss() * 0.02f, Gauss() * 0.02f) * Block;
                McParticles.Poof(pos, vel);
            }
        }

        /// <summary>
        /// Box–Muller normal sample. The 1e-6 floor keeps the logarithm off zero.
        /// </summary>
        private static float Gauss()
            => Mathf.Sqrt(-2f * Mathf.Log(Mathf.Max(1e-6f, Random.value))) * Mathf.Cos(Mathf.PI * 2f * Random.value);

        // ---- sounds ----
        // Anything that sounds externally off the model (step, hurt, ambient) has to go through
        // the WalkieTalkie relay too, or the in-mine radio never hears it.

        internal void Play(string sound, float volume = 1f, AudioSource src = null)
        {
            src = src ?? creatureSFX;
            if (src == null) return;
            var clips = McAssets.Sounds(Def.Sounds + "/" + sound);
            if (clips.Length == 0) return;
            // Pitch falls in 0.8..1.2, most often near 1.
            src.pitch = (Random.value - Random.value) * 0.2f + 1f;
            var clip = clips[Random.Range(0, clips.Length)];
            src.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(src, clip, volume);
        }

        [ClientRpc]
        private void SoundClientRpc(string sound, float volume)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            Play(sound, volume, creatureVoice);
        }

        // ---- AI (server) ----

        protected virtual void ServerTick()
        {
            if (_invulnerableTicks > 0f) _invulnerableTicks -= 1f;
            if (_attackCooldown > 0f) _attackCooldown -= 1f;
            // The counter starts at -80 and rises each tick, so no ambient sound plays for the
            // first 80 ticks. After that, the chance grows by 0.1% per tick until a sound plays
            // and the counter resets. The comparison uses the value before the increment.
            if (Random.Range(0, 1000) < _ambientTicks++)
            {
                _ambientTicks = -80f;
                var amb = AmbientSound();
                if (amb.Length > 0) SoundClientRpc(amb, 1f);
            }
            TickFire();

            // Stun, dev freeze or a pull zero the speed and skip the AI, but immunity, cooldown,
            // ambient sounds and fire keep ticking above.
            if (stunNormalizedTimer > 0f || DevFrozen || Time.time < PulledUntil)
            {
                agent.speed = 0f;
                return;
            }
            // The speed is reset every tick, so anything a subclass sets elsewhere is overwritten
            // here.
            agent.speed = Def.BlocksPerSecond * Block;

            // Own brains (the wither, the warden): the whole AI is the subclass's
            if (CustomAI) { AiTick(); return; }

            if (!Hostile)
            {
                if (_panicTicks > 0) Panic();
                else Stroll();
                return;
            }

            UpdateTarget();
            if (Target != null) Chase(Target);
            else Stroll();
        }

        // A subclass with its own AI (the wither, the warden): base agent off.
        protected virtual bool CustomAI => false;
        protected virtual void AiTick() { }

        // Agent speed scaled by the square of a modifier
        protected float SpeedFor(float modifier) => Def.BlocksPerSecond * modifier * modifier * Block;
        // Where the steps sound from: a quadruped's own AudioSource, when it has one
        protected virtual AudioSource StepAudio => creatureSFX;

        // Ambient sound, played to everyone
        protected virtual string AmbientSound() => Def.AmbientSound;

        // Combat AI params. Passive flee-on-hit: see Hurt / Panic.
        protected virtual bool MustSeeTarget => true;
        // false: the mob only wanders, and flees when hit
        protected virtual bool Hostile => true;
        // the witch waits out a sip: no watching/retargeting while it is busy drinking
        protected virtual bool CanAcquireTarget() => true;

        // Run off to a different spot; hits reset the timer
        private void Panic()
        {
            _panicTicks--;
            agent.speed = Def.BlocksPerSecond * 4f * Block;
            // The mob keeps its current flight spot while it still has a path and is more than 0.8
            // blocks away. Otherwise it picks a new point within 5 blocks, at four times the base
            // speed.
            if (_panicSpot != null && Vector3.Distance(transform.position, _panicSpot.Value) > 0.8f * Block
                && agent.hasPath) return;
            var spot = RoundManager.Instance.GetRandomNavMeshPositionInRadius(transform.position, 5f * Block, RoundManager.Instance.navHit);
            // A spot the agent cannot reach is dropped, so the next tick tries again.
            _panicSpot = SetDestinationToPosition(spot, true) ? spot : null;
        }

        private void UpdateTarget()
        {
            if (Target != null)
            {
                if (!PlayerIsTargetable(Target, false, false, true) || Distance(Target) > TargetRange(Target) * Block)
                {
                    SetTarget(null);
                    return;
                }
                // 60 ticks (3 s) out of sight drops the target. Mobs that need no sight never lose
                // it this way.
                _unseenTicks = (!MustSeeTarget || CanSee(Target)) ? 0f : _unseenTicks + 1f;
                if (_unseenTicks > 60f) SetTarget(null);
                return;
            }

            // Look for a new one now and then, unless the mob is busy elsewhere (the witch drinking)
            if (Random.Range(0, 10) != 0 || !CanAcquireTarget()) return;
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !PlayerIsTargetable(p, false, false, true)) continue;
                float d = Distance(p);
                // The nearest visible player within their own range wins.
                if (d > TargetRange(p) * Block || d >= bestDist) continue;
                if (!CanSee(p)) continue;
                best = p;
                bestDist = d;
            }
            if (best != null) SetTarget(best);
        }

        // Crouching shortens the range; an invisible player is only noticed by the armour worn.
        protected float TargetRange(PlayerControllerB p)
        {
            float range = Def.FollowRange;
            if (p.isCrouching) range *= 0.8f;
            if (McEffects.IsInvisible(p))
            {
                int n = McArmor.Of((int)p.playerClientId).Count(a => !a.IsEmpty);
                // Example: an invisible player with 2 armour pieces against a FollowRange of 16
                // gives 16 × 0.7 × 0.5 = 5.6 blocks. With no armour, the floor 0.1 leaves 7% of
                // the range.
                range *= 0.7f * Mathf.Max(0.1f, n / 4f);
            }
            return range;
        }

        protected float Distance(PlayerControllerB p) => Vector3.Distance(transform.position, p.transform.position);

        protected bool CanSee(PlayerControllerB p)
        {
            var from = eye != null ? eye.position : transform.position + Vector3.up;
            return !Physics.Linecast(from, p.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        protected void SetTarget(PlayerControllerB p)
        {
            if (p == Target) return;
            Target = p; targetPlayer = p; _unseenTicks = 0f;
            _stroll = null;
            TargetClientRpc(p != null ? (int)p.playerClientId : -1);
        }

        // Clients mirror the target for the per-mob visuals (head tracking).
        [ClientRpc]
        private void TargetClientRpc(int playerId)
        {
            // The server already set its own target, and clients only mirror it.
            if (NetworkManager == null || !NetworkManager.IsListening || IsServer) return;
            // The id indexes allPlayerScripts directly and must be a valid slot.
            Target = playerId >= 0 ? StartOfRound.Instance.allPlayerScripts[playerId] : null;
        }

        protected virtual void Chase(PlayerControllerB target)
        {
            SetDestinationToPosition(target.transform.position);
            if (_attackCooldown > 0f || !InReach(target) || !CanSee(target)) return;

            // 20 ticks, i.e. one attack per second at most.
            _attackCooldown = 20f;
            FaceTowards(target.transform.position);
            AttackClientRpc((int)target.playerClientId, ScaledDamage());
        }

        // Attack damage after the difficulty scaling
        protected virtual float ScaledDamage() => McMobs.ScaleDamage(Def.AttackDamage);

        protected bool InReach(PlayerControllerB p)
        {
            var delta = p.transform.position - transform.position;
            // Example: a width of 0.6 reaches 0.3 + 0.828 + 0.3 = 1.428 blocks horizontally.
            float reach = (Def.Width * 0.5f + 0.828f + 0.3f) * Block; // biped half-width + player radius
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            // Vertically, the player's feet must lie between 1.8 blocks below and the mob's height
            // above.
            return horizontal <= reach && delta.y < Def.Height * Block && delta.y > -1.8f * Block;
        }

        protected void FaceTowards(Vector3 pos)
        {
            var dir = pos - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(dir);
        }

        // Everyone plays the swing; the victim applies the hit to its own controller.
        [ClientRpc]
        private void AttackClientRpc(int playerId, float mcDamage)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            SwingTicks = 0f;

            var local = GameNetworkManager.Instance.localPlayerController;
            if (local == null || (int)local.playerClientId != playerId || local.isPlayerDead) return;
            DamageLocalPlayer(mcDamage, transform.position, CauseOfDeath.Mauling);
            OnHitPlayer(local);
        }

        // A Minecraft hit on the local player: MC damage converted to the game's health,
        // then a knockback away from the source.
        internal void DamageLocalPlayer(float mcDamage, Vector3 from, CauseOfDeath cause)
        {
            var local = GameNetworkManager.Instance.localPlayerController;
            if (local == null || local.isPlayerDead) return;

            // Damage that rounds to zero hurts nothing, but the knockback below still applies.
            int n = Mathf.RoundToInt(mcDamage * McConfig.PlayerHpPerMcDamage.Value);
            if (n > 0) local.DamagePlayer(n, true, true, cause);

            var away = local.transform.position - from;
            away.y = 0f;
            // Knockback of 4 blocks, horizontal only. A source exactly overhead gives none.
            if (away.sqrMagnitude > 0.0001f) local.externalForceAutoFade += away.normalized * (4f * Block);
        }

        protected virtual void OnHitPlayer(PlayerControllerB me) { }

        private void Stroll()
        {
            if (_stroll != null && Vector3.Distance(transform.position, _stroll.Value) > 0.6f * Block) return;
            _stroll = null;
            // A new stroll is picked on about one tick in 120 (about every 6 s), within 10 blocks.
            if (Random.Range(0, 120) != 0) return;
            var pos = RoundManager.Instance.GetRandomNavMeshPositionInRadius(transform.position, 10f * Block, RoundManager.Instance.navHit);
            _stroll = SetDestinationToPosition(pos, true) ? pos : null;
        }

        // ---- burning in daylight (server) ----

        private void TickFire()
        {
            // The counter reaches 1 on every call, so sunlight is checked each tick. Each sunlit
            // tick ignites with a 4% chance, for 160 ticks (8 s).
            if (Def.BurnsInDaylight && (_sunCheckTicks += 1f) >= 1f)
            {
                _sunCheckTicks = 0f;
                if (!Def.FireImmune && InSunlight() && Random.value * 30f < 1.2f)
                    _fireTicks = Mathf.Max(_fireTicks, 8 * 20f); // ignite, retaken every check
            }
            bool on = _fireTicks > 0f;
            if (on)
            {
                _fireTicks -= 1f;
                // Burning deals one point of fire damage every 20 ticks.
                if ((_fireDamageTicks += 1f) >= 20f)
                {
                    _fireDamageTicks = 0f;
                    Hurt(1f, null, Vector3.zero, fire: true); // one point of fire damage a second
                }
            }
            // The RPC is sent only when the burning state changes.
            if (on != Burning) FireClientRpc(on);
        }

        internal void SetOnFire(float seconds)
        {
            // Only the server times fire. A shorter burn never cuts a longer one.
            if (IsServer) _fireTicks = Mathf.Max(_fireTicks, seconds * 20f);
        }

        private bool InSunlight()
        {
            if (!isOutside || TimeOfDay.Instance == null || !TimeOfDay.Instance.currentLevel.planetHasTime) return false;
            if (TimeOfDay.Instance.dayMode >= DayMode.Sundown) return false;
            var weather = TimeOfDay.Instance.currentLevelWeather;
            // rain, storms and floods keep the flames off; anything overhead shades the mob
            if (weather == LevelWeatherType.Rainy || weather == LevelWeatherType.Stormy
                || weather == LevelWeatherType.Flooded) return false;
            // The ray starts at the top of the mob, so the mob's own body does not count as shade.
            var from = transform.position + Vector3.up * Def.Height * Block;
            return !Physics.Raycast(from, Vector3.up, 200f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        [ClientRpc]
        private void FireClientRpc(bool on) => Burning = on;

        // The mod's own explosion effect, played on every client.
        [ClientRpc]
        internal void ExplosionClientRpc(Vector3 center, float power)
            => McExplosion.Local(center, power);

        // ---- MC-damage hits reaching the server ----

        // Hits that are already in raw MC damage, forwarded to the server.
        internal void HitMc(float mcDamage, Vector3 dir, PlayerControllerB attacker, bool projectile = false, bool magic = false)
        {
            if (isEnemyDead || mcDamage <= 0f) return;
            HitMcServerRpc(mcDamage, dir, attacker != null ? (int)attacker.playerClientId : -1, projectile, magic);
        }

        [ServerRpc(RequireOwnership = false)]
        private void HitMcServerRpc(float mcDamage, Vector3 dir, int playerId, bool projectile, bool magic)
        {
            // A client-sent id outside the player array counts as no attacker.
            var player = playerId >= 0 && playerId < StartOfRound.Instance.allPlayerScripts.Length
                ? StartOfRound.Instance.allPlayerScripts[playerId] : null;
            // A single forwarded hit is capped at 1000.
            Hurt(Mathf.Min(mcDamage, 1000f), player, dir, projectile: projectile, magic: magic);
        }

        // A subclass's hook to modify the incoming raw MC damage before anything else —
        // false, or a non-positive amount, drops the hit.
        protected virtual bool OnHurt(ref float amount, bool projectile, bool fire, bool magic) => true;

        // A subclass's hook after a hit that did not kill — server side.
        protected virtual void AfterHurt(PlayerControllerB attacker) { }

        // ---- LC damage (shovels, guns...) → MC damage, server only ----

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The base hit is called with its sound off.
            base.HitEnemy(force, playerWhoHit, false, hitID);

            if (!IsServer || isEnemyDead) return;
            var dir = playerWhoHit != null ? transform.position - playerWhoHit.transform.position : Vector3.zero;
            // Example: a force of 2 with McDamagePerEnemyHp of 3 is 6 MC damage.
            Hurt(force * McConfig.McDamagePerEnemyHp.Value, playerWhoHit, dir);
        }

        internal void Hurt(float amount, PlayerControllerB attacker, Vector3 dir,
            bool fire = false, bool projectile = false, bool magic = false)
        {
            if (!IsServer || isEnemyDead || amount <= 0f) return;
            if (fire && Def.FireImmune) return;
            if (!OnHurt(ref amount, projectile, fire, magic)) return;
            if (amount <= 0f) return;

            float net;
            bool fresh = true;
            // Immunity window: a fresh hit sets 20 ticks, and while more than 10 remain (the first
            // half second), a new hit counts only by how much it exceeds the last one. For
            // example, a 4 then a 6 inside the window deal 4 and then 2. After 10 ticks, the next
            // hit is fresh and restarts the window.
            if (_invulnerableTicks > 10f)
            {
                if (amount <= _lastHurt) return;         // only the part above the last hit counts
                net = amount - _lastHurt;
                fresh = false;                           // stacked hit: no second flash/moan
            }
            else
            {
                net = amount;
                _invulnerableTicks = 20f;                // the game's 0.5 s immunity between hits
            }
            // The raw amount is stored, not the armour-reduced net, so the next comparison in the
            // window is raw against raw.
            _lastHurt = amount;
            // Armour follows Minecraft's defence curve: max(armor / 5, armor - damage / 2),
            // capped at 20, each point cutting 4%. Fire ignores armour.
            if (!fire && Def.Armor > 0f)
            {
                // Example: Armor 10 and net 4 give max(2, 8) = 8, so 8/25 = 0.32 and net becomes
                // 2.72. Armor 2 and net 6 give max(0.4, -1) = 0.4, a 1.6% cut. The clamp keeps the
                // cut between 0 and 80%.
                float toughness = Mathf.Clamp(Mathf.Max(Def.Armor / 5f, Def.Armor - net / 2f), 0f, 20f) / 25f;
                net *= 1f - toughness;
            }
            Health -= net;
            SyncEnemyHp();

            if (attacker != null) _lastPlayerHit = Time.time;

            // Passive mobs flee for 100 ticks (5 s), and each new hit restarts the timer.
            if (!Hostile) _panicTicks = 100f;
            else if (attacker != null && PlayerIsTargetable(attacker, false, false, true))
            {
                SetTarget(attacker);
                AlertOthers(attacker);
            }

            bool dead = Health <= 0f;
            HurtClientRpc(Health, fresh, dead);
            if (dead)
            {
                // 1.3 s covers the 1 s tip-over and puff before the despawn.
                _despawnAt = Time.time + 1.3f; // after the tip-over and puff
                // Player-only drops need a player hit within the last 5 s.
                DropLoot(Time.time - _lastPlayerHit < 5f);
                KillEnemyOnOwnerClient();
            }
            else AfterHurt(attacker);
        }

        // Loot rolls: an id like "a|b" picks one of the options at random; a burning mob
        // drops the burnt variant instead.
        protected virtual IEnumerable<(string item, int count)> RollDrops(bool byPlayer)
        {
            foreach (var drop in Def.Drops)
            {
                if (drop.PlayerKill && !byPlayer) continue;
                if (Random.value >= drop.Chance) continue;
                // The integer Range excludes its maximum, hence the +1.
                int n = Random.Range(drop.Min, drop.Max + 1);
                if (n <= 0) continue;

                string[] options = drop.Id.Split('|');
                string item = options[Random.Range(0, options.Length)];
                // The burnt variant replaces whichever option was picked.
                if (Burning && drop.Burnt.Length > 0) item = drop.Burnt;
                yield return (item, n);
            }
        }

        private void DropLoot(bool byPlayer)
        {
            foreach (var (item, n) in RollDrops(byPlayer))
            {
                if (!McItemDefs.ById.TryGetValue(item, out var d)) continue;
                var pos = transform.position + new Vector3(Random.Range(-0.2f, 0.2f), 0.5f, Random.Range(-0.2f, 0.2f)) * Block;
                if (d.IsMaterial || d.IsAmmo)
                {
                    // a stack of a resource or an ammo, not many separate items
                    McSpawn.Item(item, pos, isInsidePlayerShip, (n, 0, 0));
                    continue;
                }

                for (int i = 0; i < n; i++) McSpawn.Item(item, pos, isInsidePlayerShip);
            }
        }

        private void AlertOthers(PlayerControllerB attacker)
        {
            foreach (EnemyAI other in RoundManager.Instance.SpawnedEnemies)
            {
                if (other is not McMob m || m == this || m.mobId != mobId || m.isEnemyDead) continue;
                // Only same-id mobs within this mob's follow range that have no target of their
                // own join in.
                if (m.Target == null && Vector3.Distance(m.transform.position, transform.position) <= Def.FollowRange * Block
                    && m.PlayerIsTargetable(attacker, false, false, true))
                    m.SetTarget(attacker);
            }
        }

        // Mirror MC health into the game's own enemy HP
        private void SyncEnemyHp() => enemyHP = Mathf.Max(0,
            Mathf.CeilToInt(Health / Mathf.Max(0.01f, McConfig.McDamagePerEnemyHp.Value)));

        [ClientRpc]
        private void HurtClientRpc(float health, bool fresh, bool dead)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            Health = health;
            SyncEnemyHp();
            // Stacked hits only update health, and a killing hit shows the flash with no hurt
            // sound.
            if (!fresh) return;
            _hurtTicks = 10f;
            if (!dead) Play(Def.HurtSound, 1f, creatureVoice);
        }

        // Drop the target locally; the server schedules the despawn after the death animation.
        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            Target = null;

            // A despawn already set by Hurt is kept.
            if (IsServer && _despawnAt < 0f) _despawnAt = Time.time + 1.3f;
        }

        // ---- interaction prompt ----

        private void LateUpdate()
        {
            // refresh the hover prompt for the local player every frame
            if (trigger == null) return;

            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null) return;
            // borrow the game's hand icon from any trigger that has one
            if (_hoverIcon == null)
                _hoverIcon = FindObjectsOfType<InteractTrigger>()
                    .Select(t => t.hoverIcon).FirstOrDefault(i => i != null);
            trigger.hoverIcon = _hoverIcon;

            string tip; bool ok;
            if (!isEnemyDead)
                (tip, ok) = HoverTip(local, local.currentlyHeldObjectServer);
            else { tip = ""; ok = false; }
            trigger.interactable = ok;
            trigger.hoverTip = tip;
            trigger.disabledHoverTip = tip;
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (trigger != null)
                trigger.onInteract.AddListener(p =>
                {
                    // Only the local player's own use runs OnInteract.
                    if (p == GameNetworkManager.Instance.localPlayerController) OnInteract(p);
                });
        }

        protected virtual (string text, bool interactable) HoverTip(PlayerControllerB me, GrabbableObject held) => ("", false);
        protected virtual void OnInteract(PlayerControllerB me) { }

        internal string DevState()
            => $"{mobId}#{NetworkObjectId} hp={Health:F1} target={Target?.playerUsername ?? "-"} outside={isOutside} "
                 + $"pos={transform.position} speed={agent?.speed:F2} burning={Burning} dead={isEnemyDead}{DevExtra()}";
        protected virtual string DevExtra() => "";
    }
}
