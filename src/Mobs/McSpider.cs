/*
 * Drives a spider mob that hunts only outside daylight and, besides the base chase, leaps at
 * targets 2 to 4 Block units away. The server decides a leap in Chase, stores its horizontal
 * velocity and sends the air time through LeapClientRpc. Every instance then advances _leapTicks
 * in Update, so the model offset and the ServerTick motion share one InAir window.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs
{
    public class McSpider : McMob
    {
        /// <summary>
        /// _leapTicks is -1 when no leap is active, and otherwise counts 20 ticks per second from
        /// the start of the leap.
        /// </summary>
        float _leapTicks = -1f, _leapAirTicks;
        Vector3 _leapVelocity;

        bool InAir => _leapTicks >= 0 && _leapTicks < _leapAirTicks;

        protected override bool CanAcquireTarget() => !InDaylight();

        protected override void Pose()
        {
            SetRot("head", HeadPitch * Mathf.Deg2Rad, HeadYaw * Mathf.Deg2Rad, 0);

            var animPos = WalkPos * 0.6662f;
            var speed = WalkSpeed;
            // Left legs take the negated values of their right partner, so each pair swings
            // opposite, and the four phases stagger the pairs.
            float Y(float phase) => -Mathf.Cos(animPos * 2 + phase) * 0.4f * speed;
            float Z(float phase) => Mathf.Abs(Mathf.Sin(animPos + phase) * 0.4f) * speed;

            AddRot("right_hind_leg", 0f, Y(0), Z(0));
            AddRot("left_hind_leg", 0f, -Y(0), -Z(0));
            AddRot("right_middle_hind_leg", 0f, Y(Mathf.PI), Z(Mathf.PI));
            AddRot("left_middle_hind_leg", 0f, -Y(Mathf.PI), -Z(Mathf.PI));
            AddRot("right_middle_front_leg", 0f, Y(Mathf.PI * .5f), Z(Mathf.PI * .5f));
            AddRot("left_middle_front_leg", 0f, -Y(Mathf.PI * .5f), -Z(Mathf.PI * .5f));
            AddRot("right_front_leg", 0f, Y(Mathf.PI * 1.5f), Z(Mathf.PI * 1.5f));
            AddRot("left_front_leg", 0f, -Y(Mathf.PI * 1.5f), -Z(Mathf.PI * 1.5f));
        }

        // y offset while in the air, following the jump arc
        protected override Vector3 ModelOffset()
        {
            if (!InAir) return Vector3.zero;
            float jumpMotion = 0.4f, offset = 0f;
            // Replays the AirTicks arc tick by tick and interpolates the partial tick, so at
            // _leapTicks 1.5 the offset is 0.4 + 0.3136 * 0.5 = 0.5568 Block.
            for (int i = 0; i < Mathf.FloorToInt(_leapTicks); i++)
            {
                offset += jumpMotion;
                jumpMotion = (jumpMotion - 0.08f) * 0.98f;
            }
            offset += jumpMotion * (_leapTicks - Mathf.Floor(_leapTicks));
            return new Vector3(0, Mathf.Max(0, offset) * Block, 0);
        }

        public override void Update()
        {
            base.Update();
            if (_leapTicks < 0) return;
            _leapTicks += Time.deltaTime * 20f;
            if (_leapTicks > _leapAirTicks + 10f) _leapTicks = -1f; // safety
        }

        protected override void ServerTick()
        {
            base.ServerTick();
            if (!InAir || isEnemyDead || !agent.enabled || !agent.isOnNavMesh) return;
            agent.Move(_leapVelocity * Block);
            // The horizontal push decays by 0.91 each server tick, so it fades over the leap.
            _leapVelocity *= 0.91f;
        }

        protected override void Chase(PlayerControllerB target)
        {
            if (InDaylight() && Random.Range(0, 100) == 0)
            {
                SetTarget(null);
                return;
            }
            if (InAir) return; // mid-leap: keep the committed path
            var dist = Distance(target) / Block;
            // 1 in 3 chance to leap per tick inside range; retries every tick until it happens
            if (dist >= 2 && dist <= 4 && _leapTicks < 0 && Random.Range(0, 3) == 0)
            {
                var d = target.transform.position - transform.position;
                d.y = 0;
                // Dividing agent.velocity by Block * 20 gives Block units per tick, and a fifth of
                // that is carried into the leap.
                var v = d.normalized * 0.4f + agent.velocity / (Block * 20f) * 0.2f;
                v.y = 0;
                _leapVelocity = v;
                // Path following stops so that only the Move in ServerTick carries the spider
                // during the leap.
                moveTowardsDestination = false;
                if (agent.hasPath) agent.ResetPath();
                LeapClientRpc(AirTicks());
                return;
            }
            base.Chase(target);
        }

        // ticks the airborne leg must span, for everyone
        static float AirTicks()
        {
            float offset = 0.4f, t = 0f;
            for (int i = 0; i < 40; i++)
            {
                t += offset;
                offset = (offset - 0.08f) * 0.98f;
                // Traced, the height peaks at about 1.153 after five steps and first drops below
                // zero on the eleventh, so a leap lasts 11 ticks.
                if (t <= 0f) return i + 1;
            }
            return 40;
        }

        [ClientRpc]
        void LeapClientRpc(float airTicks)
        {
            // Without a listening NetworkManager the leap clock is not started.
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            _leapAirTicks = airTicks;
            _leapTicks = 0f;
        }
    }
}
