/*
 * Turns presses and releases of the use button into bow and crossbow shots. ItemActivate routes
 * input to BowInput or CrossbowInput, which share _drawing and _drawStart with Update. Update
 * animates the draw, and for a crossbow it turns a full load into a loaded bolt by taking ammo
 * from the holder's item slots. Firing goes through Shoot: it converts directions into velocities,
 * spawns damage-dealing arrows locally and calls ShootServerRpc, whose ClientRpc gives other
 * clients display-only copies. LateUpdate blends the held model into a camera-relative aim pose
 * while a bow is drawing or a crossbow is loaded.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items
{
    /// <summary>
    /// Bow and crossbow. A bow draws while the button is held and fires when it is
    /// released; a crossbow loads while held, keeps the bolt loaded, and fires on the
    /// next press. The owner spawns the damage-dealing arrows locally and sends the
    /// shot to the server.
    /// A crossbow's loaded bolt is a <see cref="NetworkVariable{T}"/>, so a client
    /// that joins later reads it on arrival.
    /// </summary>
    public partial class McRangedWeapon : McItemBase
    {
        /// <summary>
        /// Applied last in LateUpdate, after the camera rotation and the per-weapon tilt, to orient
        /// the model in the aim pose.
        /// </summary>
        static readonly Quaternion BowAim = Quaternion.LookRotation(Vector3.left, Vector3.up)
                                            * Quaternion.Euler(0, 0, -135);
        static readonly Quaternion CrossbowAim = Quaternion.LookRotation(Vector3.down, Vector3.left)
                                                 * Quaternion.Euler(0, 0, -135);
        /// <summary>
        /// Model scale at full aim; LateUpdate lerps the scale from 1 toward this value.
        /// </summary>
        internal static float AimScale = 0.6f;
        internal static float CrossbowAimScale = 0.42f;
        /// <summary>
        /// Offsets are in camera-local space, turned into world positions with TransformPoint.
        /// </summary>
        internal static Vector3 BowAimOffset = new(0.26f, -0.12f, 0.6f);
        internal static Vector3 CrossbowAimOffset = new(0.26f, -0.18f, 0.6f);
        internal static Vector3 BowAimTilt = new(0, 14, 0);
        internal static Vector3 CrossbowAimTilt = new(-12, 6, 0);

        /// <summary>
        /// Only the owner writes this, in FireCrossbow and at full load in Update; every client
        /// reads it to show the loaded model and tip.
        /// </summary>
        readonly NetworkVariable<bool> _charged = new(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Owner);
        bool _drawing;
        float _drawStart;
        /// <summary>0 → not played, 1 → start played, 2 → middle played, 3 → end played. Crossbow only.</summary>
        int _loadSoundStage;
        /// <summary>
        /// Aim-pose blend from 0 to 1, moved at 1/0.15 per second, so a full blend takes 0.15 s.
        /// </summary>
        float _aim;
        bool IsBow => Def.Kind == McKind.Bow;
        McKind AmmoKind => IsBow ? McKind.Arrows : McKind.Bolts;
        /// <summary>
        /// Each QuickCharge level takes 0.25 s off: level 0 gives 1.25 s, level 2 gives 0.75 s, and
        /// level 4 or higher is held at 0.25 s.
        /// </summary>
        float LoadTime => Mathf.Max(0.25f, 1.25f - 0.25f * Enchants.Level(Ench.QuickCharge));

        bool HasAmmo => FindPack(out _) != null;

        /// <summary>
        /// Returns the first slot holding a pack of the matching kind with ammo above zero; slot
        /// stays -1 when there is none.
        /// </summary>
        McAmmo FindPack(out int slot)
        {
            slot = -1;
            if (playerHeldBy == null) return null;
            var slots = playerHeldBy.ItemSlots;
            for (var i = 0; i < slots.Length; i++)
                if (slots[i] is McAmmo p && p.Def.Kind == AmmoKind && p.Ammo > 0)
                {
                    slot = i;
                    return p;
                }
            return null;
        }

        /// <summary>
        /// Adds up all matching packs, including empty ones, for the tip line.
        /// </summary>
        int AmmoInInventory()
        {
            if (playerHeldBy == null) return 0;
            var sum = 0;
            foreach (var slot in playerHeldBy.ItemSlots)
                if (slot is McAmmo p && p.Def.Kind == AmmoKind)
                    sum += p.Ammo;
            return sum;
        }

        /// <summary>Takes one from the first pack; the pack destroys itself when empty.</summary>
        bool ConsumeAmmo()
        {
            var pack = FindPack(out var slot);
            // On a non-owner this returns false and leaves the packs untouched.
            if (pack == null || !IsOwner) return false;
            // With one round left, the slot's item is destroyed and synced instead of being
            // decremented to zero.
            if (pack.Ammo <= 1) playerHeldBy.DestroyItemInSlotAndSync(slot);
            else pack.TakeAmmo(1);
            // The ammo count in the control tips changed, so they are rebuilt.
            if (isHeld && !isPocketed) SetControlTipsForItem();
            return true;
        }

        // ---- input ----------------------------------------------------------

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (playerHeldBy == null) return;
            if (IsBow) BowInput(buttonDown);
            else CrossbowInput(buttonDown);
        }

        void BowInput(bool down)
        {
            if (down)
            {
                if (!HasAmmo) return;
                _drawing = true;
                _drawStart = Time.time;
                return;
            }
            if (!_drawing) return;
            _drawing = false;
            SetModel(Def.Texture);
            var seconds = Time.time - _drawStart;
            // Draw power is (s² + 2s) / 3, capped at 1, so it reaches 1 at exactly one second.
            // After 0.5 s it is (0.25 + 1) / 3 ≈ 0.42, and the 0.1 minimum needs about 0.14 s.
            var power = Mathf.Min(1f, (seconds * seconds + seconds * 2f) / 3f);
            // The model has already been reset, so a release that is too early or has no ammo
            // still drops the pulling frame.
            if (power < 0.1f || !IsOwner || !HasAmmo) return;
            var e = Enchants;
            var flags = new ShotFlags
            {
                Crit = power >= 1f,
                Power = e.Level(Ench.Power),
                Punch = e.Level(Ench.Punch),
                Flame = e.Level(Ench.Flame) > 0,
            };
            // Infinity skips consumption, but the HasAmmo check above still requires at least one
            // matching round.
            if (e.Level(Ench.Infinity) == 0) ConsumeAmmo();
            // Speed scales with draw power up to 3 blocks per tick, and only a full draw sets
            // Crit.
            Shoot(new[] { AimForward }, power * 3f, flags);
            UseDurability(1);
        }

        void CrossbowInput(bool down)
        {
            if (down)
            {
                // A press with a loaded bolt fires instead of starting a new load; non-owners
                // return without firing.
                if (_charged.Value)
                {
                    if (IsOwner) FireCrossbow();
                    return;
                }
                if (!HasAmmo) return;
                _drawing = true;
                _drawStart = Time.time;
                // Restarts the sequence of load sounds for this new load.
                _loadSoundStage = 0;
                return;
            }
            // Releasing before a full load cancels it, and no ammo is lost because ammo is taken
            // only at full load in Update.
            if (!_drawing || _charged.Value) return;   // a charged bolt waits for the next press
            _drawing = false;
            SetModel(Def.Texture);
        }

        void FireCrossbow()
        {
            var e = Enchants;
            var dirs = new List<Vector3> { AimForward };
            // Multishot adds two extra bolts rotated 10° either side about the camera's up axis,
            // and the shot then costs 3 durability instead of 1.
            if (e.Level(Ench.Multishot) > 0)
            {
                var up = playerHeldBy.gameplayCamera.transform.up;
                dirs.Add(Quaternion.AngleAxis(-10f, up) * AimForward);
                dirs.Add(Quaternion.AngleAxis(10f, up) * AimForward);
            }
            // Crossbow shots are always crits at a fixed 3.15 blocks per tick; they carry no
            // Power, Punch or Flame.
            Shoot(dirs.ToArray(), 3.15f, new ShotFlags { Crit = true, Pierce = e.Level(Ench.Piercing), Crossbow = true });
            _charged.Value = false;
            SetModel(Def.Texture);
            UseDurability(dirs.Count > 1 ? 3 : 1);
        }

        // ---- every frame: model, draw sound, hold-pose -----------------------

        public override void Update()
        {
            base.Update();
            // While loaded, the loaded model is set every frame and the draw logic is skipped.
            if (_charged.Value)
            {
                SetModel("item/crossbow_arrow");  // stays loaded while walking
                return;
            }
            if (!_drawing || !isHeld) return;
            var seconds = Time.time - _drawStart;
            if (IsBow)
            {
                // Bow frames follow raw seconds, not power: frame 1 from 0.65 s, frame 2 from 0.9
                // s, when power is still about 0.87.
                var p = Mathf.Min(1f, seconds);
                SetModel(p >= 0.9f ? "item/bow_pulling_2"
                    : p >= 0.65f ? "item/bow_pulling_1" : "item/bow_pulling_0");
                return;
            }
            // With a 1.25 s load time, the start sound plays at 0.25 s, the middle sound at 0.625
            // s and the end sound at 1.25 s.
            var loaded = seconds / LoadTime;
            SetModel(loaded >= 1f ? "item/crossbow_pulling_2"
                : loaded >= 0.58f ? "item/crossbow_pulling_1" : "item/crossbow_pulling_0");
            if (_loadSoundStage == 0 && loaded >= 0.2f)
            {
                _loadSoundStage = 1;
                McAssets.Play(audioSource, "item/crossbow/loading_start");
            }
            if (_loadSoundStage == 1 && loaded >= 0.5f)
            {
                _loadSoundStage = 2;
                McAssets.Play(audioSource, "item/crossbow/loading_middle");
            }
            // The stage check plays the end sound once. The bolt is loaded only if the owner can
            // still take ammo, so a pack lost mid-load gives the sound but no bolt.
            if (loaded >= 1f && _loadSoundStage < 3)
            {
                _loadSoundStage = 3;
                McAssets.Play(audioSource, "item/crossbow/loading_end");
                if (IsOwner && ConsumeAmmo()) _charged.Value = true;
                _drawing = false;    // full-charged: releasing does nothing; the next press fires
            }
        }

        public override void PocketItem()
        {
            // Pocketing cancels a draw, while a loaded crossbow keeps its loaded model.
            _drawing = false;
            if (!_charged.Value) SetModel(Def.Texture);
            base.PocketItem();
        }

        public override void DiscardItem()
        {
            _drawing = false;
            if (!_charged.Value) SetModel(Def.Texture);
            base.DiscardItem();
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            var model = Model;
            // The model is reset to its home pose each frame before any aim override, so poses
            // never accumulate.
            model.localPosition = ModelHomePosition;
            model.localRotation = ModelHomeRotation;
            model.localScale = Vector3.one;
            // Only the local player's own held weapon gets the aim pose.
            var mine = isHeld && !isPocketed && playerHeldBy != null
                       && playerHeldBy == GameNetworkManager.Instance.localPlayerController;
            var active = IsBow ? _drawing : _charged.Value;
            _aim = Mathf.MoveTowards(_aim, mine && active ? 1f : 0f, Time.deltaTime / 0.15f);
            // If the blend is zero or the weapon is not the local player's, the home pose set
            // above stays.
            if (_aim <= 0f || !mine) return;
            var cam = playerHeldBy.gameplayCamera.transform;
            var eye = cam.TransformPoint(IsBow ? BowAimOffset : CrossbowAimOffset);
            var rot = cam.rotation * Quaternion.Euler(IsBow ? BowAimTilt : CrossbowAimTilt)
                      * (IsBow ? BowAim : CrossbowAim);
            // SmoothStep eases the lerp from the home world pose toward the camera-relative pose.
            var t = Mathf.SmoothStep(0, 1, _aim);
            model.SetPositionAndRotation(Vector3.Lerp(model.position, eye, t), Quaternion.Slerp(model.rotation, rot, t));
            model.localScale = Vector3.one * Mathf.Lerp(1f, IsBow ? AimScale : CrossbowAimScale, t);
        }

        protected override IEnumerable<string> ExtraTipLines()
        {
            var infinity = IsBow && Enchants.Level(Ench.Infinity) > 0;
            // Example: "Arrows: 12 (Infinity)", or "Bolts: 5 (+1 loaded)" when the loaded bolt has
            // already left the inventory.
            yield return $"{(IsBow ? "Arrows" : "Bolts")}: {AmmoInInventory()}"
                         + (infinity ? " (Infinity)" : "") + (_charged.Value ? " (+1 loaded)" : "");
            foreach (var line in base.ExtraTipLines()) yield return line;
        }

        // ---- projectiles -----------------------------------------------------

        void Shoot(Vector3[] directions, float speedBlocksPerTick, ShotFlags flags)
        {
            // Arrows start 0.6 units ahead of the aim origin.
            var origin = AimOrigin + AimForward * 0.6f;
            var bs = McConfig.BlockSize.Value;
            var velocities = new Vector3[directions.Length];
            // Converts blocks per tick into units per second at 20 ticks per second: a full bow
            // shot with BlockSize 1 travels 3 × 1 × 20 = 60 units per second.
            for (var i = 0; i < directions.Length; i++) velocities[i] = directions[i] * (speedBlocksPerTick * bs * 20f);
            SpawnArrows(origin, velocities, flags, true);          // the local copy is the one that deals damage
            ShootServerRpc(origin, velocities, flags);
            RoundManager.Instance.PlayAudibleNoise(transform.position, 12f, 0.5f);
        }

        void SpawnArrows(Vector3 origin, Vector3[] velocities, ShotFlags flags, bool real)
        {
            // Each client that spawns arrows plays the shot sound once per shot, not once per
            // arrow.
            McAssets.Play(audioSource, flags.Crossbow ? "item/crossbow/shoot" : "random/bow");
            foreach (var v in velocities)
            {
                var arrow = McArrow.Spawn(origin, v, flags.Crossbow ? "entity/projectiles/tipped_arrow" : "entity/projectiles/arrow");
                arrow.Shooter = playerHeldBy;
                arrow.Weapon = this;
                // Only the owner's arrows have real set, so damage is dealt once.
                arrow.DealsDamage = real;
                arrow.Crit = flags.Crit;
                // Power 0 gives no bonus, level 1 gives 1.0 and level 3 gives 2.0.
                arrow.DamageBonus = flags.Power > 0 ? 0.5f * flags.Power + 0.5f : 0f;
                arrow.Punch = flags.Punch;
                // Flame makes the arrow set its target burning for 5 seconds.
                arrow.FireSeconds = flags.Flame ? 5f : 0f;
                arrow.PierceLeft = flags.Pierce;
            }
        }

        // The server relays the shot; the other screens get arrows that only show.
        [ServerRpc]
        void ShootServerRpc(Vector3 origin, Vector3[] velocities, ShotFlags flags) => ShootClientRpc(origin, velocities, flags);

        [ClientRpc]
        void ShootClientRpc(Vector3 origin, Vector3[] velocities, ShotFlags flags)
        {
            if (!IsOwner) SpawnArrows(origin, velocities, flags, false); // the shooter already has the real ones
        }

        /// <summary>
        /// The same NetworkSerialize handles both write and read, so the field order always
        /// matches. A field left out of it arrives at its default value.
        /// </summary>
        struct ShotFlags : INetworkSerializable
        {
            public bool Crit;
            public int Power;
            public int Punch;
            public bool Flame;
            public bool Crossbow;
            public int Pierce;
            public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
            {
                s.SerializeValue(ref Crit);
                s.SerializeValue(ref Flame);
                s.SerializeValue(ref Crossbow);
                s.SerializeValue(ref Power);
                s.SerializeValue(ref Punch);
                s.SerializeValue(ref Pierce);
            }
        }
    }
}
