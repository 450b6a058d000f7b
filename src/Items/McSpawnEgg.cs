using MineCompany.Mobs;
using MineCompany.World;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items
{
    /// <summary>
    /// A spawn egg: used while aiming at a surface in reach, it asks the server to
    /// spawn the egg's mob there, turned towards the player. The server checks the
    /// request, spawns the mob, and hands the egg back to the player.
    /// </summary>
    public class McSpawnEgg : McItemBase
    {
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            // Acts only on the press, and only on the holder's own client, which then asks the
            // server.
            if (!buttonDown || !IsOwner || playerHeldBy == null) return;
            var cam = playerHeldBy.gameplayCamera.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out var wall, 4.5f * McConfig.BlockSize.Value,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
            // Nudged 0.05 off the surface along its normal so the spawn point is not inside the
            // block.
            HatchServerRpc(wall.point + wall.normal * 0.05f, cam.forward);
        }

        [ServerRpc(RequireOwnership = true)]
        void HatchServerRpc(Vector3 at, Vector3 facing)
        {
            var player = playerHeldBy;
            // The client aims within 4.5 blocks but the server accepts up to 8 blocks from the
            // holder, so a request sent while moving still passes.
            if (player == null || !Combat.IsFinite(at)
                || Vector3.Distance(at, player.transform.position) > 8f * McConfig.BlockSize.Value) return;
            // Only the yaw matters. Turning away from the aim faces the mob towards the player. A
            // straight up or down aim leaves no direction, so it uses yaw 0.
            facing.y = 0f;
            if (!McMobs.SpawnAt(Def.MobId, at, facing.sqrMagnitude > 0.001f
                                               ? Quaternion.LookRotation(-facing).eulerAngles.y : 0f)) return;
            // The egg is handed back only after the spawn succeeded.
            McSpawn.Hand(player, NetworkObject, -1);
        }
    }
}
