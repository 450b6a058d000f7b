/*
 * Poses a wither skeleton at 1.2 scale holding a stone sword, and gives the Wither effect when it
 * hits a player. With a target both arms reach forward and follow the attack swing. Otherwise only
 * the right arm swings with walking, plus a small idle sway.
 */
using GameNetcodeStuff;
using MineCompany.Effects;
using UnityEngine;

namespace MineCompany.Mobs;

public class McWitherSkeleton : McMob
{
    protected override Vector3 ModelScale() => Vector3.one * 1.2f;

    protected override void Pose()
    {
        base.Pose();
        HoldRight("item/stone_sword", McMobModel.HandheldPose);
        if (Target != null)
        {
            float attackTime = AttackTime;
            float swing = Mathf.Sin(attackTime * Mathf.PI);
            float offPhase = Mathf.Sin((1f - (1f - attackTime) * (1f - attackTime)) * Mathf.PI);
            // At attackTime 0 the arms point straight out at -π/2. At 0.5, swing 1 and offPhase
            // about 0.71 give about -2.49 radians.
            float armX = -Mathf.PI / 2f - (swing * 1.2f - offPhase * 0.4f);
            float idleZ = Mathf.Cos(AgeTicks * 0.09f) * 0.05f + 0.05f;
            float idleX = Mathf.Sin(AgeTicks * 0.067f) * 0.05f;
            SetRot("right_arm", armX + idleX, -(0.1f - swing * 0.6f), idleZ);
            SetRot("left_arm", armX - idleX, 0.1f - swing * 0.6f, -idleZ);
        }
        else
        {
            // Arm swing scales with walking speed and follows the walk cycle.
            float swing = Mathf.Cos(WalkPos * 0.6662f) * 2f * WalkSpeed * 0.5f;
            SetRot("right_arm", -swing * 0.5f - Mathf.PI / 10f + Mathf.Sin(AgeTicks * 0.067f) * 0.05f, 0,
                Mathf.Cos(AgeTicks * 0.09f) * 0.05f + 0.05f);
        }
    }

    protected override void OnHitPlayer(PlayerControllerB me)
        => McEffects.Give(new McEffectStack(McEffect.Wither, 0, 200));
}
