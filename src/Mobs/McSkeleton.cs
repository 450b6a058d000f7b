using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Vector3 = UnityEngine.Vector3;

namespace MineCompany.Mobs;

public class McSkeleton : McMob
{
    private const float AttackRadius = 15f; // in blocks
    private int _strafingTime = -1, _attackTime = -1;
    // The bow's draw clock: -1 at rest, else ticks since drawing began.
    private float _drawTicks = -1f;
    private int _seeTime;
    private bool _clockwise, _backwards;

    protected override void Pose()
    {
        base.Pose();
        // While tracking a target, both arms hold the bow out front, following the head's look.
        if (Target != null)
        {
            float yaw = HeadYaw * Mathf.Deg2Rad, pitch = HeadPitch * Mathf.Deg2Rad;
            SetRot("right_arm", -Mathf.PI / 2 + pitch, -0.1f + yaw, 0f);
            SetRot("left_arm", -Mathf.PI / 2 + pitch, 0.1f + yaw + 0.4f, 0f);
        }

        // The bow model follows the draw progress, or the plain bow while nothing is drawn.
        float t = _drawTicks < 0 ? -1f : _drawTicks / 20f;
        var stance = t < 0 ? "item/bow"
            : t < 0.65f ? "item/bow_pulling_0"
            : t < 0.9f ? "item/bow_pulling_1"
            : "item/bow_pulling_2";
        HoldRight(stance, McMobModel.BowPose);
    }

    public override void Update()
    {
        base.Update();
        if (_drawTicks >= 0f) _drawTicks += Time.deltaTime * 20f;
    }
    protected override void ServerTick()
    {
        base.ServerTick();
        if (Target != null)
        {
            return; // Chase runs instead: it owns the bow, including standing it down on a lost sight
        }

        StopStrafing();
        if (_drawTicks >= 0f)
        {
            DrawClientRpc(false); // target lost while drawing: put the bow down
        }
    }

    // Host only: close in until in range and in sight, then strafe around the target and shoot
    // once the bow is fully drawn.
    protected override void Chase(PlayerControllerB target)
    {
        var dist = Distance(target) / Block;
        var sees = CanSee(target);
        if (sees != _seeTime > 0) _seeTime = 0;
        _seeTime += sees ? 1 : -1;

        if (dist <= AttackRadius && _seeTime >= 20)
        {
            moveTowardsDestination = false;
            if (agent.hasPath) agent.ResetPath();
            _strafingTime++;
        }
        else
        {
            SetDestinationToPosition(target.transform.position);
            _strafingTime = -1;
        }

        if (_strafingTime >= 20)
        {
            if (Random.value < 0.3f) _clockwise = !_clockwise;
            if (Random.value < 0.3f) _backwards = !_backwards;
            _strafingTime = 0;
        }
        if (_strafingTime > -1)
        {
            if (dist > 11.25f) _backwards = false; // near the edge of range: close in
            else if (dist < 3.75f) _backwards = true; // on top of them: give ground
            Strafe(target, _backwards ? -0.5f : 0.5f, _clockwise ? 0.5f : -0.5f);
        }
        else
        {
            StopStrafing();
        }

        if (_drawTicks >= 0f)
        {
            // Drawing: stand down after losing sight for long, or shoot once fully drawn.
            if (!sees && _seeTime < -60) DrawClientRpc(false);
            else if (sees && _drawTicks >= 20f)
            {
                DrawClientRpc(false);
                Shoot(target, 1f);
                _attackTime = McConfig.MobDifficulty.Value.Trim().ToLowerInvariant() == "hard" ? 20 : 40;
            }
        }
        else if (--_attackTime <= 0 && _seeTime >= -60)
        {
            DrawClientRpc(true);
        }
    }

    // Faces the target and steps sideways/forwards by the given mix, only where the nav mesh
    // holds a spot at about the same height.
    private void Strafe(PlayerControllerB target, float forward, float right)
    {
        agent.updateRotation = false;
        FaceTowards(target.transform.position);
        var speed = Def.BlocksPerSecond * Block;
        var step = (transform.forward * forward + transform.right * right) * speed;
        var intended = transform.position + step * 0.5f;
        StrafeVelocity = NavMesh.SamplePosition(intended, out var hit, 0.6f, agent.areaMask) &&
                         Mathf.Abs(hit.position.y - intended.y) < 0.8f
            ? step : Vector3.zero;
    }

    private void StopStrafing()
    {
        StrafeVelocity = Vector3.zero;
        agent.updateRotation = true;
    }

    // Starts or stops the draw clock on every client; the clock then ticks locally.
    [ClientRpc]
    private void DrawClientRpc(bool drawing)
    {
        _drawTicks = drawing ? 0f : -1f;
    }

    // One shot from the eye at the target: aimed up by a fifth of the horizontal distance, with a
    // spread that shrinks with difficulty; speed and damage scale with power.
    protected void Shoot(PlayerControllerB target, float power)
    {
        var from = eye.position + Vector3.down * 0.1f * Block;
        var to = target.transform.position + Vector3.up * 0.6f * Block;
        var delta = to - from;
        Vector3 aim = new Vector3(delta.x, delta.y + new Vector2(delta.x, delta.z).magnitude * 0.2f, delta.z).normalized;
        float spread = 0.0172275f * (14 - 4 * DifficultyId());
        aim += new Vector3(Triangle(spread), Triangle(spread), Triangle(spread));
        var velocity = aim * (1.6f * power * Block * 20f);
        var baseDamage = power * 2f + Triangle(0.57425f);
        ShootClientRpc(from, velocity, baseDamage);
    }

    private static float Triangle(float spread) => (Random.value - Random.value) * spread;

    private static int DifficultyId()
    {
        switch (McConfig.MobDifficulty.Value.Trim().ToLowerInvariant())
        {
            case "peaceful":
                return 0;
            case "easy":
                return 1;
            case "hard":
                return 3;
            default:
                return 2;
        }
    }

    [ClientRpc]
    private void ShootClientRpc(Vector3 from, Vector3 velocity, float baseDamage)
    {
        var arrow = McArrow.Spawn(from, velocity, "entity/projectiles/arrow");
        arrow.MobShooter = this;
        arrow.BaseDamage = baseDamage;
        if (creatureSFX != null)
        {
            var sound = McAssets.Sound("random/bow");
            creatureSFX.pitch = 1 / (Random.value * 0.4f + 0.8f);
            if (sound != null)
            {
                creatureSFX.PlayOneShot(sound);
            }
        }
    }
}
