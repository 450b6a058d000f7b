using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Armor;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.World
{
    // A shared crafting table on the ship. Held stacks are stored in it, and the stored materials pay for
    // recipes. What is crafted appears on top and goes to the crafter's hands.
    public class McCraftingTable : McStation
    {
        internal static readonly McBlocks.Faces Look = new McBlocks.Faces(
            "block/crafting_table_front", "block/crafting_table_side", "block/crafting_table_top", "block/oak_planks");

        internal static Vector3 Position = new Vector3(3.98f, 0.7f, -4.02f);
        internal static float Yaw = 180f;

        private static readonly string[] Sounds = { "random/pop", "random/wood_click", "block/smithing_table/smithing_table" };

        private enum Sound { Store, Craft, Smith }

        /// <summary>
        /// One slot per entry of McItemDefs.Materials, in the same order, so a material's position
        /// in that list is its index here.
        /// </summary>
        private int[] _counts = new int[McItemDefs.Materials.Count];

        internal int Count(string materialId)
        {
            // An id that is not a material reads as 0 instead of failing.
            int i = McItemDefs.MaterialIndex(materialId);
            return i < 0 ? 0 : _counts[i];
        }

        internal IReadOnlyList<int> Counts => _counts;

        // The stored materials as "id=count" pairs, for debugging.
        internal static string DevState()
        {
            McCraftingTable t = McStations.Table;
            if (t == null) return "no table";
            return string.Join(" ", McItemDefs.Materials
                .Select((m, i) => (m, i))
                .Where(x => t._counts[x.i] > 0)
                .Select(x => x.m.Id + "=" + t._counts[x.i]));
        }

        protected override Vector3 ShipPosition => Position;
        protected override float ShipYaw => Yaw;
        protected override string SaveKey => "MC_CraftingTable";

        internal bool CanCraft(McRecipe r)
        {
            // A recipe with no cost can always be crafted.
            return r.Cost.All(c => Count(c.Id) >= c.Count);
        }

        public override void OnNetworkSpawn()
        {
            McStations.Table = this;
            base.OnNetworkSpawn();
            view.sharedMaterial = McBlocks.Material(Look);
        }

        protected override (string, bool) HoverTip(PlayerControllerB me, GrabbableObject held)
        {
            switch (held)
            {
                case null:
                    return ("Craft : [E]", true);
                case McStack stack:
                    return ($"Store {stack.Def.Name} x{stack.Count} : [E]", true);
                case McItemBase tool when McRecipes.NetheriteUpgrade(tool.Def) != null:
                    return Count("netherite_ingot") > 0
                        ? ($"Upgrade to {McRecipes.NetheriteUpgrade(tool.Def).Name} (1 Netherite Ingot) : [E]", true)
                        : ("Upgrading to netherite needs a Netherite Ingot in the table", false);
                default:
                    return ("Crafting table: empty your hands to craft", false);
            }
        }

        // Empty hands open the menu. A held stack goes into the stored counts. A tool that has a netherite
        // upgrade is traded, together with one stored netherite ingot, for the upgraded tool.
        protected override void OnInteract(PlayerControllerB player)
        {
            // Only the local player's own press acts. The server checks the player again when the
            // RPC arrives.
            if (player != Me) return;
            int playerId = (int)player.playerClientId;
            switch (player.currentlyHeldObjectServer)
            {
                case null:
                    McCraftMenu.Open(this);
                    break;
                case McStack stack:
                    StoreServerRpc(playerId, stack.NetworkObject);
                    break;
                case McItemBase tool when McRecipes.NetheriteUpgrade(tool.Def) != null:
                    UpgradeServerRpc(playerId, tool.NetworkObject);
                    break;
            }
        }

        // Puts the held stack into the table and takes it out of the player's hands.
        [ServerRpc(RequireOwnership = false)]
        private void StoreServerRpc(int playerId, NetworkObjectReference stackRef, ServerRpcParams rpc = default)
        {
            PlayerControllerB player = Player(playerId, rpc);
            if (player == null || !InReach(player) || !stackRef.TryGet(out NetworkObject netObj)) return;

            McStack stack = netObj.GetComponent<McStack>();
            // The stack must still be what the server sees in the player's hands, and must be
            // non-empty.
            if (stack == null || player.currentlyHeldObjectServer != stack || stack.Count <= 0) return;

            // Stacks of anything that is not a material are refused.
            int i = McItemDefs.Materials.IndexOf(stack.Def);
            if (i < 0) return;

            // Stored counts have no upper limit.
            _counts[i] += stack.Count;     // the whole stack, on top of whatever was stored before
            Sync();
            McSpawn.Hand(player, stack.NetworkObject, stack.Count);
            PlaySoundClientRpc((int)Sound.Store);
        }

        // Crafts one recipe's worth. The stored counts can change between the menu opening and the click, so
        // the ingredients are checked again here.
        [ServerRpc(RequireOwnership = false)]
        internal void CraftServerRpc(int playerId, int recipe, ServerRpcParams rpc = default)
        {
            PlayerControllerB player = Player(playerId, rpc);
            // The recipe index comes from a client, so it is range-checked before use.
            if (player == null || !InReach(player) || recipe < 0 || recipe >= McRecipes.All.Count) return;

            McRecipe r = McRecipes.All[recipe];
            if (!CanCraft(r)) return;

            // CanCraft has just passed, so no stored count goes below zero here.
            foreach ((string id, int amount) in r.Cost) _counts[McItemDefs.MaterialIndex(id)] -= amount;

            // A material result comes out as a stack of one.
            var item = McSpawn.Item(r.Result, TopPoint, true, r.ResultDef.IsMaterial ? (1, 0, 0) : null);
            Sync();
            McSpawn.Hand(player, null, 0, item);
            PlaySoundClientRpc((int)Sound.Craft);
        }

        // Takes out one stack of a stored material, at most 64, and hands it to the player.
        [ServerRpc(RequireOwnership = false)]
        internal void TakeOutServerRpc(int playerId, int material, ServerRpcParams rpc = default)
        {
            PlayerControllerB player = Player(playerId, rpc);
            // The material index comes from a client, so it is checked against the slot array.
            if (player == null || !InReach(player) || material < 0 || material >= _counts.Length || _counts[material] <= 0) return;

            // With McStack.Max at 64, 150 stored hands out 64 and leaves 86.
            int amount = Mathf.Min(_counts[material], McStack.Max);
            _counts[material] -= amount;
            var stack = McSpawn.Item(McItemDefs.Materials[material].Id, TopPoint, true, (amount, 0, 0));
            Sync();
            McSpawn.Hand(player, null, 0, stack);
        }

        // Takes the player's armor off and hands the pieces back to them.
        [ServerRpc(RequireOwnership = false)]
        internal void TakeOffArmorServerRpc(int playerId, ServerRpcParams rpc = default)
        {
            PlayerControllerB player = Player(playerId, rpc);
            if (player == null || !InReach(player)) return;

            // An empty list means the player wore no armor, so nothing is handed over.
            var pieces = McArmor.ServerDrop(playerId, TopPoint, true);
            if (pieces.Count > 0) McSpawn.Hand(player, null, 0, pieces.ToArray());
        }

        // Upgrades only the tool that the player holds on the server. The enchants and the damage carry over.
        [ServerRpc(RequireOwnership = false)]
        private void UpgradeServerRpc(int playerId, NetworkObjectReference itemRef, ServerRpcParams rpc = default)
        {
            PlayerControllerB player = Player(playerId, rpc);
            if (player == null || !InReach(player) || !itemRef.TryGet(out NetworkObject netObj)) return;

            McItemBase tool = netObj.GetComponent<McItemBase>();
            if (tool == null || player.currentlyHeldObjectServer != tool) return;

            McItemDef up = McRecipes.NetheriteUpgrade(tool.Def);
            int netherite = McItemDefs.MaterialIndex("netherite_ingot");
            // The upgrade and the stored ingot are checked again here because the hover tip ran on
            // the client.
            if (up == null || _counts[netherite] <= 0) return;

            _counts[netherite]--;

            // The enchants and damage are copied from the held tool into the new item.
            var made = McSpawn.Item(up.Id, TopPoint, true, (0, tool.EnchPacked, tool.DamageTaken));
            Sync();
            McSpawn.Hand(player, tool.NetworkObject, -1, made);
            PlaySoundClientRpc((int)Sound.Smith);
        }

        [ClientRpc]
        private void PlaySoundClientRpc(int sound)
        {
            // An out-of-range index plays the last sound rather than throwing.
            PlaySound(Sounds[Mathf.Clamp(sound, 0, Sounds.Length - 1)]);
        }

        // Just above the top face, where items come out.
        private Vector3 TopPoint => transform.position + Vector3.up * (Size * 0.5f + 0.3f);

        /// <summary>
        /// A copy, so the saved array does not change along with the live counts.
        /// </summary>
        protected override int[] SaveState() => (int[])_counts.Clone();

        protected override void LoadState(int[] d)
        {
            _counts = new int[McItemDefs.Materials.Count]; // materials added since the save was written read as 0
            // Entries in the save beyond the current materials list are dropped, and negative
            // counts read as 0.
            for (int i = 0; i < d.Length && i < _counts.Length; i++) _counts[i] = Mathf.Max(0, d[i]);
        }

        protected override void ApplySync(int[] d)
        {
            if (!IsServer) LoadState(d); // the server already holds the counts
            // Runs on the host as well, so its open menu shows the new counts.
            McCraftMenu.Refresh();
        }
    }
}
