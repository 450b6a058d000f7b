/*
 * Poses a zombie's arms held forward, raised further with a target, following the attack swing
 * with a slight idle sway.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace MineCompany.Mobs;

public class McZombie : McMob
{
    protected override void Pose()
    {
        base.Pose();
        ZombieArms(Target != null, AttackTime, AgeTicks);
    }

    /// <summary>Zombie arm pose.</summary>
    protected void ZombieArms(bool aggressive, float attackTime, float age)
    {
        float swing = Mathf.Sin(attackTime * Mathf.PI);
        float offPhase = Mathf.Sin((1f - (1f - attackTime) * (1f - attackTime)) * Mathf.PI);
        // Without a target the base angle is -π/2.25 (80°), and with one it is -π/1.5 (120°). The
        // attack swing is then added.
        float armX = -Mathf.PI / (aggressive ? 1.5f : 2.25f) + swing * 1.2f - offPhase * 0.4f;
        float idleZ = Mathf.Cos(age * 0.09f) * 0.05f + 0.05f;
        float idleX = Mathf.Sin(age * 0.067f) * 0.05f;
        SetRot("right_arm", armX + idleX, -(0.1f - swing * 0.6f), idleZ);
        SetRot("left_arm", armX - idleX, 0.1f - swing * 0.6f, -idleZ);
    }
}
