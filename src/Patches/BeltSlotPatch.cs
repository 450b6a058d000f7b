/*
 * Harmony prefix on PlayerControllerB.DestroyItemInSlot that takes over slot 50 and skips the
 * game's own method for it, while every other slot runs the original. For the belt slot it takes
 * the item's weight off the player, releases it from the hand if it is the current slot, and
 * clears the slot. It also despawns the object when run on the server.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Patches;

/// <summary>
/// Slot 50 is the belt slot. Destroying it clears the slot, takes the item out of the hand if it is held there, and despawns it on the host.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DestroyItemInSlot))]
static class BeltSlotPatch
{
    static bool Prefix(PlayerControllerB __instance, int itemSlot)
    {
        // Returning true lets the original method run unchanged for all other slots.
        if (itemSlot != 50) return true;
        var player = __instance;
        // Returning false here skips the original entirely, so nothing is cleared while the local
        // player is missing or netcode is shutting down.
        if (GameNetworkManager.Instance.localPlayerController == null || NetworkManager.Singleton == null || NetworkManager.Singleton.ShutdownInProgress) return false;
        var obj = player.ItemOnlySlot;
        // Example: carryWeight 1.5 with an item of weight 1.3 gives 1.5 - 0.3 = 1.2, kept between
        // 1 and 10.
        if (obj != null) player.carryWeight = Mathf.Clamp(player.carryWeight - (obj.itemProperties.weight - 1f), 1f, 10f); // held or stowed, its weight comes off
        if (player.isHoldingObject)
        {
            // Hand and two-handed state are only dropped when slot 50 is the selected slot.
            if (player.currentItemSlot == itemSlot && player.currentlyHeldObjectServer != null)
            {
                player.isHoldingObject = false;
                player.twoHanded = false;
                if (player.IsOwner)
                {
                    player.playerBodyAnimator.SetBool("cancelHolding", true);
                    player.playerBodyAnimator.SetTrigger("Throw");
                    HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                    HUDManager.Instance.ClearControlTips();
                    player.activatingItem = false;
                }
            }
            if (player.IsOwner && HUDManager.Instance.itemOnlySlotIcon != null)
            {
                HUDManager.Instance.itemOnlySlotIcon.enabled = false;
            }
            // The held reference is cleared only when it is the belt item itself, so another held
            // item stays in hand.
            if (player.currentlyHeldObjectServer != null && player.currentlyHeldObjectServer == obj)
            {
                if (player.IsOwner)
                {
                    player.SetSpecialGrabAnimationBool(false, player.currentlyHeldObjectServer);
                    player.currentlyHeldObjectServer.DiscardItemOnClient();
                }
                player.currentlyHeldObjectServer = null;
            }
        }
        player.ItemOnlySlot = null;
        // Only the server despawns, and only an object that is still spawned.
        if (player.IsServer && obj != null && obj.NetworkObject != null && obj.NetworkObject.IsSpawned)
        {
            obj.NetworkObject.Despawn();
        }
        return false;
    }
}
