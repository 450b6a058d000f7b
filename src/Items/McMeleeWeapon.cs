using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.World;
using MineCompany.Effects;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items
{
    public class McMeleeWeapon : McItemBase
    {
        const float Reach  = 1.5f;
        const float Radius = 0.8f;
        const int   ArmLayer = 2;

        // Animator state names and Animator.StringToHash(<the same name>).
        static readonly int StabState     = Animator.StringToHash("KnifeStab");
        static readonly int WindUpState   = Animator.StringToHash("KnifeReelUp");
        static readonly int HoldState     = Animator.StringToHash("HoldOneHandedItem");
        internal static float StabFadeIn  = 0.05f;
        internal static float StabFadeOut = 0.15f;
        internal static float StabEnd     = 0.7f;

        bool  _swinging;
        float _lastAttack = -10f;
        Coroutine _stab;
        McMining  _mining;
        bool      _remoteMining;
        bool      _sentMining;
        float     _nextMiningSwing;

        bool IsSword    => Def.Kind == McKind.Sword;
        bool IsPickaxe  => Def.Kind == McKind.Pickaxe;
        McMining Mining => _mining ??= new McMining(this);

        // One swing per press of the key.
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (playerHeldBy == null) return;
            // Pickaxe: hold to dig; no swing while aimed at something to dig.
            if (IsPickaxe && IsOwner)
            {
                Mining.Held = buttonDown;
                if (!buttonDown) { StopMining(); return; }
                // The mining logic does the digging, so no swing or hit is done here.
                if (McMining.Aimed(playerHeldBy) != null) return;
            }
            if (!buttonDown || _swinging) return;
            StartCoroutine(Swing(playerHeldBy));
        }

        public override void Update()
        {
            base.Update();

            // Pickaxe: keep digging while the key is held. The owner sends each
            // change of its mining state so the other players show the swings too.
            if (!IsPickaxe || playerHeldBy == null || !isHeld || isPocketed) return;
            bool mining = _remoteMining;
            // Only the owner runs the mining logic; the others follow _remoteMining.
            if (IsOwner && _mining != null && _mining.Held)
            {
                _mining.Tick(playerHeldBy);
                mining = _mining.Active;
                if (mining != _sentMining)
                {
                    _sentMining = mining;
                    MiningServerRpc(mining);
                }
            }
            if (mining && _stab == null && Time.time >= _nextMiningSwing)
            {
                // Swings repeat every 0.3 s, and only when no stab is playing.
                _nextMiningSwing = Time.time + 0.3f;
                _stab = StartCoroutine(Stab(playerHeldBy));
            }
        }

        // Stops digging and tells the other players the swings have ended.
        void StopMining()
        {
            _mining?.Stop();
            if (_mining != null) _mining.Held = false;
            if (_sentMining && IsOwner)
            {
                _sentMining = false;
                MiningServerRpc(false);
            }
        }

        [ServerRpc]
        void MiningServerRpc(bool mining)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            MiningClientRpc(mining);
        }

        [ClientRpc]
        void MiningClientRpc(bool mining)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // The owner ignores the echo, since its own Tick drives its state.
            if (!IsOwner) _remoteMining = mining;
        }

        IEnumerator Swing(PlayerControllerB player)
        {
            _swinging = true;

            // A new press restarts the stab from its start.
            if (_stab != null) StopCoroutine(_stab);
            _stab = StartCoroutine(Stab(player));

            // Only the owner resolves the hit. Anywhere else the swing only plays the stab.
            if (IsOwner && player == playerHeldBy) DoHit(player);

            // New presses are ignored for 0.15 s.
            yield return new WaitForSeconds(0.15f);
            _swinging = false;
        }

        IEnumerator Stab(PlayerControllerB player)
        {
            Animator anim = player.playerBodyAnimator;
            if (!anim.HasState(ArmLayer, StabState)) yield break;

            anim.CrossFadeInFixedTime(StabState, StabFadeIn, ArmLayer);
            // Caps the wait at 2 s in case the stab state is never reached.
            float timeout = Time.time + 2f;

            // Waits one frame so the cross-fade has begun before the state is read.
            yield return null;
            while (Time.time < timeout && player == playerHeldBy && isHeld && !isPocketed)
            {
                AnimatorStateInfo st = anim.GetCurrentAnimatorStateInfo(ArmLayer);
                if ((st.shortNameHash == StabState && st.normalizedTime >= StabEnd) ||
                    st.shortNameHash == WindUpState)
                    break;
                yield return null;
            }

            // Cleared first so EndStab does not stop this coroutine while it is still running.
            _stab = null;
            EndStab(player);
        }

        // Fades the arm layer back to the holding pose while the stab still plays.
        void EndStab(PlayerControllerB player)
        {
            if (_stab != null) { StopCoroutine(_stab); _stab = null; }
            // Leaves the arms alone once the player holds another item, so that item's pose is not
            // overwritten.
            if (player == null || player.currentlyHeldObjectServer != this) return;
            Animator anim = player.playerBodyAnimator;
            AnimatorStateInfo st  = anim.GetCurrentAnimatorStateInfo(ArmLayer);
            AnimatorStateInfo nxt = anim.GetNextAnimatorStateInfo(ArmLayer);
            // The next state is checked as well, because the stab may still be fading in.
            if (st.shortNameHash == StabState || st.shortNameHash == WindUpState ||
                nxt.shortNameHash == StabState || nxt.shortNameHash == WindUpState)
                anim.CrossFadeInFixedTime(HoldState, StabFadeOut, ArmLayer);
        }

        public override void DiscardItem()
        {
            _swinging = false;
            _remoteMining = false;
            // StopMining sends an RPC, so only the owner calls it. Others just clear
            // _remoteMining.
            if (IsOwner) StopMining();
            EndStab(playerHeldBy);
            base.DiscardItem();
        }

        public override void PocketItem()
        {
            _swinging = false;
            _remoteMining = false;
            if (IsOwner) StopMining();
            EndStab(playerHeldBy);
            base.PocketItem();
        }

        void DoHit(PlayerControllerB player)
        {
            Transform cam = player.gameplayCamera.transform;
            // The charge builds back up over one attack-speed cooldown.
            float cooldown = 1f / Mathf.Max(0.1f, Def.AttackSpeed);
            // Example: AttackSpeed 1.6 gives a 0.625 s cooldown, so a swing 0.3 s after the last
            // has charge 0.48. Since _lastAttack starts at -10 and the cooldown is at most 10 s,
            // the first swing is always fully charged.
            float charge   = Mathf.Clamp01((Time.time - _lastAttack) / cooldown);
            _lastAttack    = Time.time;

            // Everything the reach actually touches: enemies, other players,
            // and walls in its way. SphereCastAll can report one object once
            // per collider, and wide enemies have several.
            var hits = Physics
                .SphereCastAll(
                    cam.position + cam.right * -0.35f, // shifted a little to the camera's left
                    Radius, cam.forward, Reach,
                    1084754248,
                    QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).ToList();

            var struck = new System.Collections.Generic.List<EnemyAICollisionDetect>();
            var others = new System.Collections.Generic.List<PlayerControllerB>();
            bool wall = false;

            foreach (var hit in hits)
            {
                int layer = hit.transform.gameObject.layer;
                if (layer == 8 || layer == 11) // Room or Terrain
                {
                    if (hit.collider.isTrigger) continue;
                    wall = true;
                    // Hits are sorted by distance, so stopping at the first solid wall drops
                    // everything farther away.
                    break; // nothing behind a wall is struck
                }

                // Skip anything with a wall between the camera and the hit point.
                if (hit.point != Vector3.zero &&
                    Physics.Linecast(cam.position, hit.point, out _,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore))
                    continue;

                var enemy = hit.transform.GetComponent<EnemyAICollisionDetect>();
                if (enemy != null && enemy.mainScript != null &&
                    !enemy.mainScript.isEnemyDead &&
                    struck.All(e => e.mainScript != enemy.mainScript))
                {
                    // With the ship doors shut, only enemies on the player's side of them count.
                    if (!StartOfRound.Instance.hangarDoorsClosed ||
                        enemy.mainScript.isInsidePlayerShip == player.isInHangarShipRoom)
                        struck.Add(enemy);
                    // A live enemy collider is never taken as a player, even when the door rule
                    // leaves it out.
                    continue;
                }

                var p = hit.transform.GetComponent<PlayerControllerB>();
                if (p != null && p != player && !others.Contains(p)) others.Add(p);
            }

            var   ench      = Enchants;
            // A fully charged swing.
            bool  perfect   = charge > 0.9f;
            bool  crit      = perfect && Combat.IsCritical(player);
            bool  sprintHit = perfect && player.isSprinting;
            // Sweep: a sword, fully charged, on the ground, and neither a crit
            // nor a sprint hit.
            bool sweep      = IsSword && perfect && !crit && !sprintHit && player.thisController.isGrounded;

            HitFx fx = HitFx.None;
            Vector3 push     = cam.forward;
            int   kb         = ench.Level(Ench.Knockback) + (sprintHit ? 1 : 0);
            // Example: no Knockback on a sprint hit gives kb 1, or 2 blocks; Knockback II alone
            // gives 3.5 blocks.
            float knockDist  = 0.5f + 1.5f * kb;        // blocks
            float burnTime   = 4f * ench.Level(Ench.FireAspect);
            bool  landed     = false;
            if (struck.Count > 0)
            {
                // Only the nearest enemy takes the full hit.
                var target           = struck[0];
                Combat.HitEnemy(target, Damage(target.mainScript), push, player);
                KnockEnemy(target.mainScript, push * Combat.BlocksToUnits(knockDist));
                if (burnTime > 0f) player.StartCoroutine(Combat.Burn(target, burnTime, player));
                landed = true;
                // Sweep also hits the rest, with a share set by Sweeping Edge.
                if (sweep)
                {
                    int lvl = ench.Level(Ench.SweepingEdge);
                    // Level 1 gives 0.5, level 3 gives 0.75, and no enchantment gives 0. The other
                    // enemies then take only the flat 1.
                    float share = lvl > 0 ? (lvl / (lvl + 1f)) : 0f; // Damage of the edge
                    foreach (var e in struck.Skip(1))
                    {
                        Combat.HitEnemy(e, 1f + Def.McDamage * share, push, player);
                        KnockEnemy(e.mainScript, push * Combat.BlocksToUnits(0.4f));
                    }
                }
            }
            else if (others.Count > 0)
            {
                var victim = others[0];
                Combat.HitPlayer(victim, Damage(null), push, player);
                KnockPlayer(victim, push * Combat.BlocksToUnits(knockDist));
                landed = true;
            }

            if (landed)
            {
                // Crit outranks sprint, then sweep (only with a second enemy struck), then charge.
                fx = crit ? HitFx.Crit
                   : sprintHit ? HitFx.Knockback
                   : (sweep && struck.Count > 1) ? HitFx.Sweep
                   : perfect ? HitFx.Strong : HitFx.Weak;
                // A sword wears by 1 per landed hit; any other weapon wears by 2.
                UseDurability(IsSword ? 1 : 2);
            }
            else if (wall) fx = HitFx.Wall;

            if (fx != HitFx.None)
            {
                PlayHitFx(fx);
                HitFxServerRpc((byte)fx);
                RoundManager.Instance.PlayAudibleNoise(
                    transform.position, 17f, 0.8f, 0, false, 0);
            }

            // Attack damage scaled by charge, plus the enchantment bonus;
            // a crit does 1.5 times that.
            float Damage(EnemyAI enemy)
            {
                float attack = Mathf.Max(0f, Def.McDamage + McEffects.AttackBonus);
                // The base part runs from 20% to 100% of attack along the square of charge. At
                // charge 0.5 it is 0.2 + 0.25 * 0.8 = 40%. The enchantment bonus scales linearly
                // with charge.
                float full = attack * (0.2f + charge * charge * 0.8f)
                           + Combat.EnchantBonus(ench, enemy) * charge;
                return crit ? full * 1.5f : full;
            }
        }

        // Plays the sound for the swing's outcome; a wall plays the quieter dig sound.
        void PlayHitFx(HitFx fx)
        {
            string clip = fx switch
            {
                HitFx.Weak      => "entity/player/attack/weak",
                HitFx.Strong    => "entity/player/attack/strong",
                HitFx.Sweep     => "entity/player/attack/sweep",
                HitFx.Crit      => "entity/player/attack/crit",
                HitFx.Knockback => "entity/player/attack/knockback",
                HitFx.Wall      => "dig/stone",
                _               => "",
            };
            if (clip.Length > 0)
                McAssets.Play(audioSource, clip, fx == HitFx.Wall ? 0.6f : 1f);
        }

        // The owner plays its sound at once; the server relays it to the others.
        [ServerRpc]
        void HitFxServerRpc(byte fx)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            HitFxClientRpc(fx);
        }

        [ClientRpc]
        void HitFxClientRpc(byte fx)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // The owner already played the sound in DoHit.
            if (!IsOwner) PlayHitFx((HitFx)fx);
        }

        enum HitFx : byte
        {
            None = 0,
            Weak = 1,
            Strong = 2,
            Sweep = 3,
            Crit = 4,
            Knockback = 5,
            Wall = 6,
        }
    }
}
