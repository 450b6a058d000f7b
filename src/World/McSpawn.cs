using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using MineCompany.Effects;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;
using UnityObject = UnityEngine.Object;

namespace MineCompany.World;

/// <summary>
/// How a Minecraft item gets into the world and into someone's hand. The host spawns it and tells everyone where it goes; taking the paid item and picking up the new ones is done on the receiving player's own machine.
/// </summary>
internal static class McSpawn
{
    /// <summary>
    /// The host's spawn path: the item in its place, networked, and announced to everyone.
    /// </summary>
    internal static GrabbableObject Item(string id, Vector3 position, bool inShip, (int ammo, int ench, int damage)? state = null)
    {
        // An id missing from McContent spawns nothing and returns null; Hand skips null items, so
        // nothing is handed either.
        if (!McContent.Items.TryGetValue(id, out var item)) return null;
        // Ship items go under the elevator so they move with the ship. Everything else goes into
        // the round's scrap container.
        var parent = inShip ? StartOfRound.Instance.elevatorTransform : RoundManager.Instance.spawnedScrapContainer;
        var go = UnityObject.Instantiate(item.spawnPrefab, position, Quaternion.identity, parent);
        var grabbable = go.GetComponent<GrabbableObject>();
        if (grabbable is McItemBase mc) mc.SpawnState = state;
        // startFallingPosition is taken in the parent's local space, so the world point is
        // converted. Without a parent, the world point is used as is.
        grabbable.startFallingPosition = parent != null ? parent.InverseTransformPoint(position) : position;
        // Anything lower than 80 m below the origin counts as inside the facility. For example, y
        // = -200 gives true and y = 0 gives false.
        grabbable.isInFactory = !inShip && position.y < -80f;
        if (inShip)
        {
            grabbable.isInElevator = true;
            grabbable.isInShipRoom = true;
            // Items spawned in the ship are kept when the round ends, like other ship loot.
            grabbable.scrapPersistedThroughRounds = true;
        }
        // Spawn comes before SendPlaced because the packet carries the NetworkObjectId, which only
        // exists once the object is spawned.
        grabbable.NetworkObject.Spawn();
        McNet.SendPlaced(grabbable.NetworkObject.NetworkObjectId, inShip, position);
        return grabbable;
    }

    internal static string DevGive(int playerId, string id, int count)
    {
        var player = StartOfRound.Instance.allPlayerScripts[playerId];
        var obj = Item(id, player.transform.position + Vector3.up, player.isInHangarShipRoom,
            McItemDefs.ById[id].IsMaterial ? (count, 0, 0) : null);
        // Nothing is taken from the player (no object, count 0), and the new item goes straight
        // into their hand.
        Hand(player, null, 0, obj);
        return $"gave {id} x{count} to {player.playerUsername}";
    }

    /// <summary>
    /// The spawn packet, so someone who did not spawn it can put it where it belongs and let it fall onto the floor.
    /// </summary>
    internal static void OnPlaced(ulong id, bool inShip, Vector3 position) => McRunner.Run(Place(id, inShip, position));

    static IEnumerator Place(ulong id, bool inShip, Vector3 position)
    {
        NetworkObject obj = null;
        // The packet can arrive before the object spawns here, so this waits up to about 5 s of
        // frames. If the object never shows up, nothing is placed.
        for (float t = 0f; t < 5f && !TryGet(id, out obj); t += Time.deltaTime) yield return null;
        if (obj == null) yield break;
        yield return null; // give the synced transform a frame
        var grabbable = obj.GetComponent<GrabbableObject>();
        // An item someone has already picked up is left where its holder has it.
        if (grabbable == null || grabbable.isHeld) yield break;
        if (inShip)
        {
            // worldPositionStays keeps the synced world position while the item joins the ship.
            grabbable.transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
            grabbable.isInElevator = true;
            grabbable.isInShipRoom = true;
        }
        grabbable.isInFactory = !inShip && position.y < -80f;
        // This uses the same parent-local conversion as the host, so both sides fall from the same
        // point.
        grabbable.startFallingPosition = grabbable.transform.parent != null
            ? grabbable.transform.parent.InverseTransformPoint(position) : position;
        grabbable.FallToGround();
    }

    internal static bool TryGet(ulong id, out NetworkObject obj)
    {
        obj = null;
        var manager = NetworkManager.Singleton?.SpawnManager;
        // The obj != null check also catches an entry whose Unity object has already been
        // destroyed.
        return manager != null && manager.SpawnedObjects.TryGetValue(id, out obj) && obj != null;
    }

    /// <summary>
    /// Has the player's own machine give up what was paid with and pick up the new items: on the host directly, elsewhere by packet.
    /// </summary>
    internal static void Hand(PlayerControllerB player, NetworkObject take, int takeCount, params GrabbableObject[] give)
    {
        var ids = new List<ulong>();
        // Null entries, such as failed spawns, are dropped, so give may end up with fewer ids than
        // items passed in.
        foreach (var o in give) if (o != null) ids.Add(o.NetworkObject.NetworkObjectId);
        // A take id of 0 means nothing is taken; DoHand checks for it.
        var takeId = take != null ? take.NetworkObjectId : 0;
        // Grabbing is done on the receiving player's own machine. The host's own player runs it
        // directly, and every other player gets a packet.
        if (player == GameNetworkManager.Instance.localPlayerController) OnHand(takeId, takeCount, ids.ToArray());
        else McNet.SendHand(player.actualClientId, takeId, takeCount, ids.ToArray());
    }

    internal static void OnHand(ulong take, int takeCount, ulong[] give) => McRunner.Run(DoHand(take, takeCount, give));

    static IEnumerator DoHand(ulong take, int takeCount, ulong[] give)
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null) yield break;
        if (take != 0 && TryGet(take, out var obj))
        {
            var grabbable = obj.GetComponent<GrabbableObject>();
            // A stack gives up takeCount units. A negative count, or any other item, falls through
            // to destroying the whole item in its slot.
            if (grabbable is McStack stack && takeCount >= 0) stack.Take(takeCount);
            else if (grabbable != null)
            {
                // destroyed here and synced to the others
                int slot = McItemBase.SlotOf(me, grabbable);
                // The item is only destroyed if it is in one of my slots; otherwise nothing is
                // taken.
                if (slot >= 0) me.DestroyItemInSlotAndSync(slot);
            }
            yield return null; // the slot is empty before the next grab looks for one
        }
        foreach (ulong id in give)
        {
            NetworkObject g = null;
            // Each new item gets up to 5 s to arrive here. An item that never arrives is skipped,
            // and the rest are still handed.
            for (float t = 0f; t < 5f && !TryGet(id, out g); t += Time.deltaTime) yield return null;
            if (g == null) continue;
            var grabbable = g.GetComponent<GrabbableObject>();
            yield return new WaitForSeconds(0.1f);
            for (float t = 0f; t < 3f && Busy(me); t += Time.deltaTime) yield return null; // the take is already out, so this is only about the animation
            // Everything is checked again after the waits, because the player may have died,
            // grabbed the item or started another animation meanwhile.
            if (grabbable == null || grabbable.isHeld || me.isPlayerDead || Busy(me)) continue;
            if (!Grab(me, grabbable)) continue;
            // This waits up to 2 s for the grab to land, so the next item sees the filled slot
            // when it looks for a free one.
            for (float t = 0f; t < 2f && !grabbable.isHeld; t += Time.deltaTime) yield return null;
        }
    }

    static bool Busy(PlayerControllerB p) => p.isGrabbingObjectAnimation || p.inSpecialInteractAnimation || p.activatingItem;

    /// <summary>
    /// Starts a local grab by hand and returns whether it started. If the player holds a two-handed
    /// item, the object is not spawned, or no slot is free, it returns false and changes nothing.
    /// </summary>
    static bool Grab(PlayerControllerB p, GrabbableObject obj)
    {
        if (p.twoHanded || obj.NetworkObject == null || !obj.NetworkObject.IsSpawned || p.FirstEmptyItemSlot(obj) == -1) return false;
        p.currentlyGrabbingObject = obj;
        p.grabInvalidated = false;
        // InteractItem can change whether the item is grabbable, so both checks are repeated after
        // it.
        obj.InteractItem();
        if (!obj.grabbable || p.FirstEmptyItemSlot(obj) == -1) return false;
        var anim = p.playerBodyAnimator;
        anim.SetBool("GrabInvalidated", false);
        anim.SetBool("GrabValidated", false);
        anim.SetBool("cancelHolding", false);
        anim.ResetTrigger("Throw");
        p.SetSpecialGrabAnimationBool(true);
        p.isGrabbingObjectAnimation = true;
        p.cursorIcon.enabled = false;
        p.cursorTip.text = "";
        p.twoHanded = obj.itemProperties.twoHanded;
        // Only weight above 1 adds load, and the total stays between 1 and 10. For example, 1.0 +
        // (1.08 - 1) = 1.08.
        p.carryWeight = Mathf.Clamp(p.carryWeight + (obj.itemProperties.weight - 1f), 1f, 10f);
        StartOfRound.Instance.SendChangedWeightEvent();
        // Items with no grab time set use 0.4 s.
        p.grabObjectAnimationTime = obj.itemProperties.grabAnimationTime > 0f ? obj.itemProperties.grabAnimationTime : 0.4f;
        p.GrabObjectServerRpc(obj.NetworkObject);
        // Any running grab coroutine is stopped first, so two never drive the same player.
        if (p.grabObjectCoroutine != null) p.StopCoroutine(p.grabObjectCoroutine);
        p.grabObjectCoroutine = p.StartCoroutine(p.GrabObject());
        return true;
    }
}
