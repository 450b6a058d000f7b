/*
 * A passive mob that a player holding a bucket can milk. Hovering with a bucket shows a prompt,
 * and interacting sends a server RPC. The server re-checks the request and hands the player a new
 * milk bucket in place of the held one, then tells every client to play the milk sound.
 */
using System;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.World;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs;

public class McCow : McMob
{
    protected override bool Hostile => false;

    protected override void Pose()
    {
        SetRot("head", HeadPitch * Mathf.Deg2Rad, HeadYaw * Mathf.Deg2Rad, 0);
        // The gait swings diagonal leg pairs in opposite phase. The amplitude scales with
        // WalkSpeed, so at a WalkSpeed of 0 the legs stay still.
        var swing = Mathf.Cos(WalkPos * 0.6662f) * 1.4f * WalkSpeed;
        SetRot("right_hind_leg", swing, 0, 0);
        SetRot("left_hind_leg", -swing, 0, 0);
        SetRot("right_front_leg", -swing, 0, 0);
        SetRot("left_front_leg", swing, 0, 0);
    }

    protected override (string, bool) HoverTip(PlayerControllerB me, GrabbableObject held)
    {
        // Any held item other than a bucket gives an empty, inactive tip.
        if (held is not McItemBase item || item.mcId != "bucket") { return ("", false); }
        return ("Milk : [E]", true);
    }

    protected override void OnInteract(PlayerControllerB me)
    {
        var bucket = me.currentlyHeldObjectServer as McItemBase;
        if (bucket == null || bucket.mcId != "bucket") { return; }
        MilkServerRpc((int)me.playerClientId, bucket.NetworkObject);
    }

    [ServerRpc(RequireOwnership = false)]
    private void MilkServerRpc(int playerId, NetworkObjectReference bucketRef, ServerRpcParams rpc = default)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        // The player index comes from the client, so it is range-checked before indexing
        // allPlayerScripts.
        if (isEnemyDead || playerId < 0 || playerId >= players.Length || !bucketRef.TryGet(out var obj)) { return; }
        var p = players[playerId];
        // The sender must control that player, be alive and stand within 4 blocks of the cow.
        if (p.actualClientId != rpc.Receive.SenderClientId || p.isPlayerDead ||
            Vector3.Distance(p.transform.position, transform.position) > 4 * Block) { return; }
        var held = obj.GetComponent<McItemBase>();
        // The referenced bucket must still be what the server sees in that player's hand.
        if (held == null || held.mcId != "bucket" || p.currentlyHeldObjectServer != held) { return; }

        // The milk spawns just above the player, inside or outside the ship to match where the
        // player is.
        var milk = McSpawn.Item("milk_bucket", p.transform.position + Vector3.up, p.isInHangarShipRoom);
        McSpawn.Hand(p, held.NetworkObject, -1, new[] { milk });
        MilkedClientRpc();
    }

    [ClientRpc]
    private void MilkedClientRpc()
    {
        var sfx = McAssets.Sounds("entity/cow/milk");
        if (creatureSFX != null && sfx.Length > 0) { creatureSFX.PlayOneShot(sfx[UnityEngine.Random.Range(0, sfx.Length)]); }
    }
}
