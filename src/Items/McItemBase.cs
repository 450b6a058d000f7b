/*
 * Base class for networked pickup items. It keeps three owner-written network variables (packed
 * enchantments, damage taken, ammo count) and drives the model material, HUD tips, wear, save data
 * and knockback from them. On spawn the server seeds them from a spawn override, from save data,
 * or from random loot rolls. Change callbacks then refresh the glint and, for material items, the
 * scrap value. Knockback goes from client to server to client: the server checks and clamps the
 * push before the target's owner applies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MineCompany.Armor;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items
{
    // Shared behaviour for every MineCompany item: networked enchantments /
    // damage / ammo, enchantment glint, durability, knockback.
    public abstract class McItemBase : GrabbableObject
    {
        public string mcId = "";
        public MeshFilter modelFilter;
        public MeshRenderer modelRenderer;
        public AudioSource audioSource;

        /// <summary>
        /// Def is looked up by mcId on every access, so mcId must name a registered definition
        /// before any member that reads Def runs.
        /// </summary>
        internal McItemDef Def => McItemDefs.ById[mcId];

        // Replicated to everyone; written by the owner.
        private readonly NetworkVariable<int> _ench = new(writePerm: NetworkVariableWritePermission.Owner);
        private readonly NetworkVariable<int> _damage = new(writePerm: NetworkVariableWritePermission.Owner);
        private readonly NetworkVariable<int> _ammo = new(writePerm: NetworkVariableWritePermission.Owner);

        internal EnchSet Enchants => new(Def.Kind, _ench.Value);
        internal int DamageTaken => _damage.Value;
        internal int Ammo => _ammo.Value;
        internal int EnchPacked => _ench.Value;

        // Set while vanilla scrap is being spawned.
        internal static bool SpawningLoot;

        // Ammo, enchantments and damage to apply on spawn instead of rolling them.
        internal (int ammo, int ench, int damage)? SpawnState;

        /// <summary>
        /// Set by LoadItemSaveData so that InitState skips the random rolls that would overwrite
        /// restored values.
        /// </summary>
        private bool _loadedFromSave;
        protected Transform Model => modelFilter.transform;
        private Material _glintMaterial;
        /// <summary>
        /// Holds the key SetModel last applied. It starts empty, so the first call with a real key
        /// always goes through.
        /// </summary>
        private string _currentTexture = "";

        protected virtual void Awake()
        {
            foreach (var hidden in GetComponentsInChildren<Transform>(true))
                hidden.gameObject.hideFlags = HideFlags.None;
            // Records the model's rest pose before anything moves it.
            ModelHomePosition = Model.localPosition;
            ModelHomeRotation = Model.localRotation;
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Enchantment changes rebuild the material for glint. Ammo changes recompute the scrap
            // value.
            _ench.OnValueChanged += (_, _) => RefreshLook();
            _ammo.OnValueChanged += (_, _) => OnCountChanged();
            // Only the server seeds state, and clients receive it by replication. OnCountChanged
            // is then called directly so the value is right even if no change arrives.
            if (IsServer)
                InitState();
            OnCountChanged();
        }

        // Spawn overrides first; then save data; then random loot rolls.
        private void InitState()
        {
            // A SpawnState tuple wins outright and skips every roll.
            if (SpawnState is var (ammo, ench, damage))
            {
                _ammo.Value = ammo;
                _ench.Value = ench;
                _damage.Value = damage;
                return;
            }
            if (_loadedFromSave)
                return;

            // Material items default to a stack of one, and the AmmoCount branch below may
            // overwrite it.
            if (Def.IsMaterial)
                _ammo.Value = 1;
            var rng = new System.Random(unchecked((int)NetworkObjectId * 7919 + Environment.TickCount));
            if (Def.AmmoCount > 0)
                _ammo.Value = SpawningLoot ? Mathf.Max(1, Mathf.RoundToInt(Def.AmmoCount * (float)(0.3 + 0.7 * rng.NextDouble()))) : Def.AmmoCount;
            if (SpawningLoot && Enchantments.Slots(Def.Kind).Length != 0 && rng.NextDouble() < McConfig.EnchantedLootChance.Value)
                _ench.Value = Enchantments.Roll(Def.Kind, Def.Tier, rng).Packed;
            if (SpawningLoot && Def.Durability > 0)
                _damage.Value = (int)(Def.Durability * 0.4 * rng.NextDouble());
        }

        protected virtual void OnCountChanged()
        {
            if (!Def.IsMaterial)
                return;
            // Scrap value is count × UnitValue × multiplier, with a negative multiplier treated as
            // 0. For example, 5 × 4 × 1.5 = 30.
            SetScrapValue(Mathf.RoundToInt(_ammo.Value * Def.UnitValue * Mathf.Max(0, McConfig.MaterialValueMultiplier.Value)));
        }

        public override void Start()
        {
            SetModel(Def.Texture);
            // The shared SFX mixer is used only when the prefab assigned none.
            if (audioSource != null && audioSource.outputAudioMixerGroup == null)
                audioSource.outputAudioMixerGroup = McContent.SfxMixer();
            base.Start();
            RefreshLook();
        }

        // Enchanted gear also gets the shader's glint as emission.
        internal void SetModel(string textureKey)
        {
            // A call with the same key does nothing. RefreshLook clears the cache to force a
            // rebuild, which also re-evaluates HasGlint.
            if (_currentTexture == textureKey)
                return;
            _currentTexture = textureKey;
            var mesh = McModels.MeshFor(textureKey);
            // A missing mesh keeps the current one. A missing material leaves the renderer
            // unchanged, but the key is still recorded.
            if (mesh != null)
                modelFilter.sharedMesh = mesh;
            var baseMat = McModels.MaterialFor(textureKey);
            if (baseMat == null)
                return;
            if (HasGlint)
            {
                // Glint items get their own copy of the base material, so Update can animate its
                // emission without touching the shared asset.
                _glintMaterial = new Material(baseMat);
                modelRenderer.sharedMaterial = _glintMaterial;
            }
            else
                modelRenderer.sharedMaterial = baseMat;
        }

        private void RefreshLook()
        {
            string texture = _currentTexture;
            _currentTexture = "";
            SetModel(texture.Length > 0 ? texture : Def.Texture);
            // Tips list enchantments, so they are rebuilt here, but only for the local holder.
            if (isHeld && playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController)
                SetControlTipsForItem();
        }

        public override void Update()
        {
            base.Update();
            if (_glintMaterial != null)
            {
                // The pulse swings between 0 and 1 with a phase offset from NetworkObjectId. The
                // purple emission scales between 0.04 and 0.16.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.6f + NetworkObjectId);
                _glintMaterial.SetColor("_EmissiveColor", new Color(0.5f, 0.2f, 1f) * (0.04f + 0.12f * pulse));
            }
        }

        protected Vector3 ModelHomePosition { get; private set; }
        protected Quaternion ModelHomeRotation { get; private set; }

        public override void SetControlTipsForItem()
        {
            // Item tooltips plus the extra lines must fit into one fewer than the HUD's tip rows.
            var tips = new List<string>(itemProperties.toolTips ?? Array.Empty<string>());
            tips.AddRange(ExtraTipLines());
            int limit = HUDManager.Instance.controlTipLines.Length - 1;
            // Overflow folds into the last usable row. For example, with limit 3 and 5 tips, tips
            // 0–1 stay and tips 2–4 are joined with commas as the third line.
            if (tips.Count > limit && limit > 0)
            {
                string rest = string.Join(", ", tips.Skip(limit - 1));
                tips.RemoveRange(limit - 1, tips.Count - limit + 1);
                tips.Add(rest);
            }
            // Pads the list to exactly limit entries.
            while (tips.Count < limit)
                tips.Add("");
            foreach (var line in HUDManager.Instance.controlTipLines)
                line.enableWordWrapping = false;   // never split mid-word across rows
            HUDManager.Instance.ChangeControlTipMultiple(tips.ToArray(), true, itemProperties);
        }

        protected virtual IEnumerable<string> ExtraTipLines()
        {
            // One line per enchantment, then remaining durability for wearing items, such as
            // "Durability: 180/250".
            foreach (var (e, level) in Enchants.All())
                yield return Enchantments.Display(e, level);
            if (Def.Durability > 0)
                yield return $"Durability: {DurabilityLeft}/{Def.Durability}";
        }

        public override void EquipItem()
        {
            base.EquipItem();
            if (IsOwner)
                SetControlTipsForItem();
        }

        internal int DurabilityLeft => Def.Durability - _damage.Value;
        protected virtual bool HasGlint => Enchants.Any;

        internal void SetAmmo(int value)
        {
            if (!IsOwner)
                return;
            // Negative values are clamped to 0. Tips refresh only while the item is held and not
            // pocketed.
            _ammo.Value = Mathf.Max(0, value);
            if (isHeld && !isPocketed)
                SetControlTipsForItem();
        }

        // Unbreaking-aware.
        internal void UseDurability(int amount)
        {
            // Each point of wear is paid with probability 1/(level+1). At Unbreaking 2, nine
            // points cost about three on average. _breaking blocks a second Break.
            if (!IsOwner || Def.Durability <= 0 || _breaking)
                return;
            int unbreaking = Enchants.Level(Ench.Unbreaking);
            int cost = 0;
            for (int i = 0; i < amount; i++)
                if (unbreaking == 0 || UnityEngine.Random.value < 1f / (unbreaking + 1))
                    cost++;
            if (cost == 0)
                return;
            // Damage is capped at Durability. Reaching the cap breaks the item instead of
            // refreshing tips.
            _damage.Value = Mathf.Min(Def.Durability, _damage.Value + cost);
            if (_damage.Value >= Def.Durability)
                Break();
            else if (isHeld)
                SetControlTipsForItem();
        }

        private bool _breaking;

        private void Break()
        {
            _breaking = true;
            McAssets.Play(audioSource, "random/break");
            // The owner already played the sound locally, so the RPC only replays it on the other
            // clients.
            BreakServerRpc();
            var player = playerHeldBy;
            if (player == null)
                return;
            int slot = SlotOf(player, this);
            // SlotOf returns -1 when the item is in no slot, and then nothing is destroyed.
            if (slot >= 0)
                player.DestroyItemInSlotAndSync(slot);
        }

        internal static int SlotOf(GameNetcodeStuff.PlayerControllerB p, GrabbableObject item) =>
            p.ItemOnlySlot == item ? 50 : Array.IndexOf(p.ItemSlots, item);

        [ServerRpc]
        private void BreakServerRpc()
        {
            BreakClientRpc();
        }

        [ClientRpc]
        private void BreakClientRpc()
        {
            // Non-owners play the sound from a temporary 3D source at the item's position, which
            // is destroyed after two seconds.
            if (IsOwner)
                return;
            var go = new GameObject("mc_break_sound");
            go.transform.position = transform.position;
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.outputAudioMixerGroup = McContent.SfxMixer();
            McAssets.Play(src, "random/break");
            UnityEngine.Object.Destroy(go, 2f);
        }

        private static int DamageBitsOf(McItemDef d) =>
            d.Durability > 0 ? Mathf.CeilToInt(Mathf.Log(d.Durability + 1, 2f)) : 0;

        private int DamageBits => DamageBitsOf(Def);
        private int EnchBits => Enchantments.TotalBits(Def.Kind);

        // [ammo][enchants][damage] across the vanilla int.
        internal static int PackSave(McItemDef d, int damage, int ench, int ammo)
        {
            int db = DamageBitsOf(d);
            int eb = Enchantments.TotalBits(d.Kind);
            // From the low bits upward: damage in db bits, enchantments in eb bits, then ammo
            // capped at 127 (7 bits). For example, db 8, eb 4, damage 50, ench 3, ammo 10 gives 50
            // + 768 + 40960 = 41778.
            int packed = damage & ((1 << db) - 1);
            packed |= ench << db;
            packed |= Mathf.Min(ammo, 127) << (db + eb);
            return packed;
        }

        public override int GetItemDataToSave() => PackSave(Def, _damage.Value, _ench.Value, _ammo.Value);

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            // Only the owner may write the variables. Unpacking mirrors PackSave's layout, so the
            // two must change together.
            if (!IsOwner)
                return;
            _loadedFromSave = true;
            int db = DamageBits;
            _damage.Value = saveData & ((1 << db) - 1);
            _ench.Value = (saveData >> db) & ((1 << EnchBits) - 1);
            _ammo.Value = (saveData >> (db + EnchBits)) & 127;
        }

        internal static string RandomOf(params string[] keys) => keys[UnityEngine.Random.Range(0, keys.Length)];

        /// <summary>
        /// Aim comes from the holder's camera, falling back to the item's own transform when it is
        /// not held.
        /// </summary>
        internal Vector3 AimOrigin => playerHeldBy != null ? playerHeldBy.gameplayCamera.transform.position : transform.position;
        internal Vector3 AimForward => playerHeldBy != null ? playerHeldBy.gameplayCamera.transform.forward : transform.forward;

        // ----- Splash knockback -----

        internal void KnockEnemy(EnemyAI enemy, Vector3 push)
        {
            // An enemy without a NetworkObject cannot be referenced in an RPC, so it is skipped.
            if (enemy == null || enemy.NetworkObject == null)
                return;
            KnockEnemyServerRpc(enemy.NetworkObject, push);
        }

        // A splash shove, not a cannon.
        private static Vector3 ClampPush(Vector3 push) => Vector3.ClampMagnitude(push, Combat.BlocksToUnits(5f));

        [ServerRpc]
        private void KnockEnemyServerRpc(NetworkObjectReference enemyRef, Vector3 push)
        {
            if (!Combat.IsFinite(push))
                return;   // a non-finite velocity poisons rigidbodies/navmesh agents
            // The server rejects the push if the item is not held, the enemy cannot be resolved,
            // or the enemy is over 120 units from the holder. It then clamps the push before
            // broadcasting.
            if (playerHeldBy == null || !enemyRef.TryGet(out var netObj))
                return;
            if (Vector3.Distance(netObj.transform.position, playerHeldBy.transform.position) > 120f)
                return;
            KnockEnemyClientRpc(enemyRef, ClampPush(push));
        }

        [ClientRpc]
        private void KnockEnemyClientRpc(NetworkObjectReference enemyRef, Vector3 push)
        {
            if (!enemyRef.TryGet(out var netObj))
                return;
            var enemy = netObj.GetComponent<EnemyAI>();
            // Only the enemy's owning client runs the push coroutine.
            if (enemy != null && enemy.IsOwner)
                enemy.StartCoroutine(Combat.PushEnemy(enemy, push));
        }

        internal void KnockPlayer(GameNetcodeStuff.PlayerControllerB victim, Vector3 push)
        {
            // The client id travels as an int index into allPlayerScripts, and the server
            // bounds-checks it.
            KnockPlayerServerRpc((int)victim.playerClientId, push);
        }

        [ServerRpc]
        private void KnockPlayerServerRpc(int playerId, Vector3 push)
        {
            var players = StartOfRound.Instance.allPlayerScripts;
            // Player knockback also requires friendly fire to be enabled in the config.
            if (!McConfig.FriendlyFire.Value || !Combat.IsFinite(push) || playerId < 0 || playerId >= players.Length)
                return;
            if (playerHeldBy == null || Vector3.Distance(players[playerId].transform.position, playerHeldBy.transform.position) > 120f)
                return;
            KnockPlayerClientRpc(playerId, ClampPush(push));
        }

        [ClientRpc]
        private void KnockPlayerClientRpc(int playerId, Vector3 push)
        {
            var local = GameNetworkManager.Instance.localPlayerController;
            // Every client receives this RPC, but only the targeted local player applies the
            // force.
            if (local == null || (int)local.playerClientId != playerId)
                return;
            // Armor resists knockback.
            push *= 1f - McArmor.KnockbackResistance(playerId);
            // The vertical part is raised to at least 20% of the push length, and the whole vector
            // is doubled. For example, (3,0,4) with no armor adds (6,2,8).
            local.externalForceAutoFade += new Vector3(push.x, Mathf.Max(push.y, 0.2f * push.magnitude), push.z) * 2f;
        }

        /// <summary>
        /// The prefix raises SpawningLoot for the duration of SpawnScrapInLevel. Harmony runs the
        /// finalizer even if the method throws, so the flag is cleared either way.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        private static class LootSpawnPatch
        {
            private static void Prefix() => SpawningLoot = true;
            private static void Finalizer() => SpawningLoot = false;
        }
    }
}
