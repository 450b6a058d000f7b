/*
 * Equips a held armor item on the server. The owner's press asks the server, which clones the
 * player's armor array and writes this item's definition index, enchantments and damage into its
 * slot. It spawns any replaced piece near the player with its old enchantments and damage, then
 * stores the new array and passes this item and the drop to McSpawn.Hand.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using MineCompany.Armor;
using MineCompany.World;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items;

/// <summary>
/// Armor piece item. Using it while held swaps it onto its slot and drops whatever was there.
/// </summary>
public class McArmorItem : McItemBase
{
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        // Only a press, not a release, by the holding owner counts, at most once per half second.
        if (!buttonDown || !IsOwner || playerHeldBy == null || Time.time - _lastEquip < 0.5f) return;
        _lastEquip = Time.time;
        EquipServerRpc();
    }

    [ServerRpc]
    private void EquipServerRpc()
    {
        var player = playerHeldBy;
        // Checked again on the server, because holding state may have changed since the request.
        if (player == null || player.currentlyHeldObjectServer != this || player.isPlayerDead || !Def.IsArmor) return;
        int playerId = (int)player.playerClientId;
        // The clone is edited, so the array returned by McArmor.Of stays untouched until
        // ServerSet.
        var pieces = (ArmorPiece[])McArmor.Of(playerId).Clone();
        int slot = Def.ArmorSlot;
        var old = pieces[slot];
        pieces[slot] = new ArmorPiece
        {
            Def = (short)McItemDefs.All.IndexOf(Def), Ench = EnchPacked, Damage = DamageTaken
        };
        GrabbableObject? dropped = null;
        if (!old.IsEmpty)
            dropped = McSpawn.Item(old.Item.Id, player.transform.position + Vector3.up * 0.4f, player.isInHangarShipRoom,
                (0, old.Ench, old.Damage));
        McArmor.ServerSet(playerId, pieces);
        McSpawn.Hand(player, NetworkObject, -1, new GrabbableObject?[] { dropped });
    }

    protected override IEnumerable<string> ExtraTipLines()
    {
        // Toughness is shown only when positive, for example "Armor: +3, Toughness: +2", before
        // the base lines.
        yield return $"Armor: +{Def.Armor}" + (Def.Toughness > 0 ? $", Toughness: +{Def.Toughness:0}" : "");
        foreach (string line in base.ExtraTipLines()) yield return line;
    }

    /// <summary>
    /// Starts far in the past, so the first use is never throttled.
    /// </summary>
    private float _lastEquip = -10f;
}
