// Stand-in for Lethal Company (the game's own classes): the facility's hazards (turret, landmine, spike trap).
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Turret : NetworkBehaviour
{
    // How far the turret sees along its barrel.
    public const float SightRange = 30f;

    public Transform aimPoint;       // the barrel; looks along its forward
    public Transform centerPoint;    // the base; the barrel swings rotationRange degrees either side of its forward
    public float rotationRange = 45f;

    // The living player in the barrel's line, unless a wall stands between them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false)
    {
        Transform aim = aimPoint != null ? aimPoint : transform;
        Transform center = centerPoint != null ? centerPoint : transform;
        int walls = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var hits = Physics.SphereCastAll(aim.position, radius, aim.forward, SightRange,
            1 << LayerMask.NameToLayer("Player"), QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
        {
            var player = hit.collider.GetComponentInParent<PlayerControllerB>();
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            Vector3 body = hit.collider.bounds.center;
            if (Physics.Linecast(aim.position, body, walls, QueryTriggerInteraction.Ignore)) continue;
            if (angleRangeCheck && Vector3.Angle(center.forward, body - center.position) > rotationRange) continue;
            return player;
        }
        return null;
    }
}

// The plug-in only tells hazards apart from the level's static walls.
public class Landmine : NetworkBehaviour
{
}

/// <summary>
/// The body is empty here. In the game, the spike trap slams down on players beneath it, which this
/// stub never does.
/// </summary>
public class SpikeRoofTrap : NetworkBehaviour
{
}
