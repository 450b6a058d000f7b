/*
 * A ranged witch mob. The server picks drinks in ServerTick, and Chase and Throw decide its
 * spacing and its throws. Each visible action is sent to clients through a ClientRpc.
 * DrinkClientRpc starts the drink or clears it with -1, and ThrowClientRpc spawns a flask on every
 * instance. On the server the flask's break callback sends SplashClientRpc so clients apply the
 * splash. The drink state is shared through _drinkTicks: Update advances it at 20 per second, and
 * once it reaches 32 ServerTick calls FinishDrink, which applies the potion and broadcasts -1.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Effects;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs
{
    // Throws a potion picked from the target's state, and sometimes drinks one first
    // (fire resistance, healing or swiftness). The drink is a visible gesture, and the thrown
    // flask shares McThrownPotion with the player's. Magic damage is cut to 0.15x.
    public class McWitch : McMob
    {
        /// <summary>
        /// _seeTime counts consecutive Chase calls in which the target was visible. _attackTime
        /// counts down to the next throw, and any negative value re-arms it to 60.
        /// </summary>
        private int _seeTime, _attackTime = -1;
        /// <summary>
        /// _drinkTicks is -1 when not drinking; otherwise it holds the ticks since the drink began.
        /// The other two timers lose one per ServerTick.
        /// </summary>
        private float _drinkTicks = -1, _swiftTicks, _fireResTicks;
        /// <summary>
        /// Index into McPotions.All of the bottle being drunk, or -1.
        /// </summary>
        private int _drinkPotion = -1;

        // The bottle held while drinking, drawn model-space like the carried block.
        private static readonly Matrix4x4 PotionPose =
            Matrix4x4.Translate(new Vector3(1f / 16, 4f / 16, 0))
            * Matrix4x4.Rotate(Quaternion.AngleAxis(180, Vector3.forward))
            * Matrix4x4.Rotate(Quaternion.AngleAxis(140, Vector3.right))
            * Matrix4x4.Rotate(Quaternion.AngleAxis(10, Vector3.forward))
            * Matrix4x4.Translate(new Vector3(0, -0.4f, 0.4f))
            * Matrix4x4.Translate(new Vector3(0, 0.4f, -0.4f))
            * Matrix4x4.Rotate(Quaternion.AngleAxis(180, Vector3.right))
            * McMobModel.Display(new McMobModel.HeldPose(Vector3.zero, new Vector3(0, 2, 0), 0.5f));

        protected override IEnumerable<(string item, int count)> RollDrops(bool byPlayer)
        {
            // "stick" appears twice, so each pick lands on it with a 2-in-7 chance.
            var pool = new[] { "glowstone_dust", "sugar", "spider_eye", "glass_bottle", "gunpowder", "stick", "stick" };
            // Random.Range with ints excludes the maximum, so this gives 1 to 3 rolls.
            int rolls = Random.Range(1, 4);
            for (int i = 0; i < rolls; i++)
            {
                // A roll of 0 yields nothing, so each roll has a one-in-three chance of dropping
                // no item.
                int c = Random.Range(0, 3);
                if (c > 0) yield return (pool[Random.Range(0, pool.Length)], c);
            }
            // Redstone drops 4 to 8 every time, whether or not a player made the kill.
            yield return ("redstone", Random.Range(4, 8 + 1));
        }

        /// <summary>
        /// Returns -1 for an unknown id, and every caller checks for a non-negative index.
        /// </summary>
        private static int PotionIndex(string id) => McPotions.All.FindIndex(p => p.Id == id);

        protected override void Pose()
        {
            SetRot("head", HeadPitch * Mathf.Deg2Rad, HeadYaw * Mathf.Deg2Rad, 0);
            float swing = Mathf.Cos(WalkPos * 0.6662f) * 1.4f * WalkSpeed * 0.5f;
            SetRot("right_leg", swing, 0, 0);
            SetRot("left_leg", -swing, 0, 0);
            // While drinking the nose tilts up and holds the bottle; otherwise it wavers.
            if (_drinkTicks >= 0)
            {
                SetPivot("nose", new Vector3(0, 16f / 16, -24f / 16), false);
                SetRot("nose", -0.9f, 0, 0);
                // An out-of-range index falls back to a white bottle, so this never throws.
                Color col = _drinkPotion >= 0 && _drinkPotion < McPotions.All.Count ? McPotions.All[_drinkPotion].Color : Color.white;
                // The texture key is the hex RGB of the colour, so potions with equal colours
                // share a texture.
                string tex = "gen/potion/" + ColorUtility.ToHtmlStringRGB(col);
                HoldOn("nose", tex, McMobModel.ItemMesh(tex, PotionPose, "witch_potion"));
            }
            else
            {
                // k runs from 0 to 0.09 by object id, so witches wobble at different rates. An id
                // ending in 0 gives k = 0, which holds a fixed 2.5° roll.
                float k = 0.01f * (NetworkObjectId % 10);
                SetPivot("nose", new Vector3(0, -2f, 0), false);
                SetRot("nose", Mathf.Sin(AgeTicks * k) * 4.5f * Mathf.Deg2Rad, 0, Mathf.Cos(AgeTicks * k) * 2.5f * Mathf.Deg2Rad);
                // Passing null clears whatever the nose was holding.
                HoldOn("nose", null, null);
            }
        }

        /// <summary>
        /// Converts frame time to 20-per-second ticks, so the 32-tick drink lasts 1.6 seconds.
        /// </summary>
        public override void Update() { base.Update(); if (_drinkTicks >= 0) _drinkTicks += Time.deltaTime * 20; }

        protected override void ServerTick()
        {
            // Both timers count down before the dead or frozen check, so they still expire while
            // the witch is inactive.
            if (_swiftTicks > 0) _swiftTicks--;
            if (_fireResTicks > 0) _fireResTicks--;
            base.ServerTick();
            if (isEnemyDead || DevFrozen) return;
            // Returning here means no new drink can be rolled, and the witch stays rooted until
            // the drink ends.
            if (_drinkTicks >= 0) { agent.speed = 0; if (_drinkTicks >= 32) FinishDrink(); return; }
            // Scales the speed left by base.ServerTick by 1.44.
            if (_swiftTicks > 0) agent.speed *= 1.2f * 1.2f;
            int potion = -1;
            // Each branch draws its own Random.value, and the else-chain sets the priority: fire
            // resistance when burning, then healing when hurt, then swiftness for a target more
            // than 11 blocks away. These are per-tick chances.
            if (Random.value < 0.15f && Burning && _fireResTicks <= 0) potion = PotionIndex("fire_resistance");
            else if (Random.value < 0.05f && Health < Def.Health) potion = PotionIndex("healing");
            else if (Random.value < 0.5f && Target != null && _swiftTicks <= 0 && Distance(Target) / Block > 11) potion = PotionIndex("swiftness");
            // Starts the drink through the RPC, so every client and a host see the same gesture.
            if (potion >= 0) DrinkClientRpc(potion);
        }

        // One RPC, -1 to finish.
        [ClientRpc]
        private void DrinkClientRpc(int potion)
        {
            if (this.NetworkManager == null || !this.NetworkManager.IsListening) return;
            // On the server, outside the handler, this serialises the argument and sends it to
            // clients.
            if (__rpc_exec_stage != __RpcExecStage.Execute && (this.NetworkManager.IsServer || this.NetworkManager.IsHost))
            {
                var wr = this.__beginSendClientRpc(2711116225u, default(ClientRpcParams), RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(wr, potion);
                this.__endSendClientRpc(ref wr, 2711116225u, default(ClientRpcParams), RpcDelivery.Reliable);
            }
            // The body below runs only when this method is called from the receiving handler on a
            // client or host.
            if (__rpc_exec_stage != __RpcExecStage.Execute || (!this.NetworkManager.IsClient && !this.NetworkManager.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            // A potion of -1 resets _drinkTicks to -1, ending the drink; any other potion restarts
            // the count at 0.
            _drinkPotion = potion; _drinkTicks = potion >= 0 ? 0 : -1;
            if (potion >= 0) PlayWitch("drink");
        }

        private void FinishDrink()
        {
            // An empty id matches no branch, so an invalid index ends the drink with no effect.
            string id = _drinkPotion >= 0 && _drinkPotion < McPotions.All.Count ? McPotions.All[_drinkPotion].Id : "";
            // Heals 4, capped at the definition's maximum; for example, 24 of 26 becomes 26.
            if (id == "healing") Health = Mathf.Min(Def.Health, Health + 4);
            else if (id == "swiftness") _swiftTicks = 3600 * McConfig.EffectDurationMultiplier.Value;
            else if (id == "fire_resistance") _fireResTicks = 3600 * McConfig.EffectDurationMultiplier.Value;
            // Broadcasts -1 so every instance leaves the drink state and restores the nose pose.
            DrinkClientRpc(-1);
        }

        protected override bool OnHurt(ref float amount, bool projectile, bool fire, bool magic)
        {
            // Returning false rejects the hit outright while fire resistance lasts.
            if (fire && _fireResTicks > 0) return false;
            // Magic damage is scaled after the fire check, so a 10-point magic hit becomes 1.5.
            if (magic) amount *= 0.15f;
            return true;
        }

        protected override void Chase(PlayerControllerB target)
        {
            float dist = Distance(target) / Block;
            bool see = CanSee(target);
            _seeTime = see ? _seeTime + 1 : 0;
            // The witch holds position only within 10 blocks and after 5 consecutive sighted
            // calls; otherwise it keeps walking toward the target.
            if (dist <= 10 && _seeTime >= 5)
            {
                // hold and face instead of approaching
                moveTowardsDestination = false;
                if (agent.hasPath) agent.ResetPath();
                FaceTowards(target.transform.position);
            }
            else SetDestinationToPosition(target.transform.position);
            // The initial -1 decrements to -2 and re-arms to 60, so the first throw comes on the
            // 60th following call.
            if (--_attackTime == 0)
            {
                // Losing sight at zero leaves the counter at 0; the next call takes it to -1,
                // re-arming it, so the throw waits a full cycle.
                if (!see) return;
                // A drink in progress skips the throw but still re-arms the 60-call wait.
                if (_drinkTicks < 0) Throw(target);
                _attackTime = 60;
            }
            else if (_attackTime < 0) _attackTime = 60;
        }

        // The aim leads the target a little, is jittered per axis, and lifts 0.2 per unit of
        // horizontal distance.
        private void Throw(PlayerControllerB target)
        {
            // Velocity divided by 20 leads the aim by one 20-Hz tick of target movement.
            Vector3 lead = target.thisController != null ? target.thisController.velocity / 20 : Vector3.zero;
            Vector3 dir = (target.transform.position + lead) - transform.position;
            float x = dir.x / Block, z = dir.z / Block;
            // Aims at the target's camera height, lowered by 1.1 blocks.
            float dy = (target.gameplayCamera.transform.position.y - transform.position.y) / Block - 1.1f;
            float horiz = Mathf.Sqrt(x * x + z * z);
            // first match of four
            string id;
            if (horiz >= 8 && !McEffects.HasEffect(target, McEffect.Slowness)) id = "slowness";
            else if (target.health / McConfig.PlayerHpPerMcDamage.Value >= 8 && !McEffects.HasEffect(target, McEffect.Poison)) id = "poison";
            else if (horiz <= 3 && !McEffects.HasEffect(target, McEffect.Weakness) && Random.value < 0.25f) id = "weakness";
            else id = "harming";
            // The lift is added before normalising. At 10 blocks out with dy 0, the direction is
            // (x, 2, z) normalised.
            Vector3 aim = new Vector3(x, dy + horiz * 0.2f, z).normalized;
            // Each Tri is the difference of two uniforms, a triangular value in -1..1, added after
            // normalising so speed varies slightly too.
            aim += new Vector3(Tri(), Tri(), Tri()) * 0.13782f;
            // 0.75 blocks per tick, converted to units per second.
            Vector3 vel = aim * (0.75f * Block * 20);
            Vector3 from = eye.position + Vector3.down * 0.1f * Block;
            // A missing potion id sends -1, and receivers drop it.
            ThrowClientRpc(PotionIndex(id), from, vel);
        }

        private static float Tri() => Random.value - Random.value;

        [ClientRpc]
        private void ThrowClientRpc(int potion, Vector3 from, Vector3 velocity)
        {
            if (this.NetworkManager == null || !this.NetworkManager.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Execute && (this.NetworkManager.IsServer || this.NetworkManager.IsHost))
            {
                var wr = this.__beginSendClientRpc(142694305u, default(ClientRpcParams), RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(wr, potion);
                wr.WriteValueSafe(in from);
                wr.WriteValueSafe(in velocity);
                this.__endSendClientRpc(ref wr, 142694305u, default(ClientRpcParams), RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Execute || (!this.NetworkManager.IsClient && !this.NetworkManager.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            if (potion < 0) return;
            PlayWitch("throw");
            var thrown = new McNet.Throw { Thrower = -1, Potion = potion, Variant = 0, Origin = from, Velocity = velocity };
            // Every instance spawns its own flask, and IsServer marks which copy belongs to the
            // server.
            var flask = McThrownPotion.Spawn(thrown, IsServer);
            flask.IgnoreAtStart = transform;
            if (IsServer)
                // the server reports where the flask breaks to every client
                flask.MobBreak = s => SplashClientRpc(s.Potion, s.DirectHit, s.DirectEnemy, s.Position);
        }

        [ClientRpc]
        private void SplashClientRpc(int potion, int directHit, ulong directEnemy, Vector3 at)
        {
            if (this.NetworkManager == null || !this.NetworkManager.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Execute && (this.NetworkManager.IsServer || this.NetworkManager.IsHost))
            {
                var wr = this.__beginSendClientRpc(3215976749u, default(ClientRpcParams), RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(wr, potion);
                BytePacker.WriteValueBitPacked(wr, directHit);
                BytePacker.WriteValueBitPacked(wr, directEnemy);
                wr.WriteValueSafe(in at);
                this.__endSendClientRpc(ref wr, 3215976749u, default(ClientRpcParams), RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Execute || (!this.NetworkManager.IsClient && !this.NetworkManager.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            // Passes on the fixed thrower and variant used by the throw, so the splash is handled
            // like the thrown flask.
            McThrownPotion.OnSplash(new McNet.Splash { Thrower = -1, Potion = potion, Variant = 0, DirectHit = directHit, DirectEnemy = directEnemy, Position = at });
        }

        private void PlayWitch(string sound)
        {
            var clips = McAssets.Sounds("entity/witch/" + sound);
            // With no audio source or no matching clips the witch stays silent.
            if (creatureSFX == null || clips.Length == 0) return;
            // Pitch varies randomly between 0.8 and 1.2.
            creatureSFX.pitch = 0.8f + Random.value * 0.4f;
            creatureSFX.PlayOneShot(clips[Random.Range(0, clips.Length)]);
        }

        protected override void __initializeVariables()
        {
            base.__initializeVariables();
        }

        protected override void __initializeRpcs()
        {
            // Each id must match the one used in the corresponding send path, or incoming calls
            // find no handler.
            __registerRpc(2711116225u, __rpc_handler_2711116225, "DrinkClientRpc");
            __registerRpc(142694305u, __rpc_handler_142694305, "ThrowClientRpc");
            __registerRpc(3215976749u, __rpc_handler_3215976749, "SplashClientRpc");
            base.__initializeRpcs();
        }

        private static void __rpc_handler_2711116225(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening) return;
            // Reads the argument in the order it was written, then runs the body in the Execute
            // stage and restores Send.
            ByteUnpacker.ReadValueBitPacked(reader, out int potion);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((McWitch)target).DrinkClientRpc(potion);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        private static void __rpc_handler_142694305(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening) return;
            ByteUnpacker.ReadValueBitPacked(reader, out int potion);
            reader.ReadValueSafe(out Vector3 from);
            reader.ReadValueSafe(out Vector3 velocity);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((McWitch)target).ThrowClientRpc(potion, from, velocity);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        private static void __rpc_handler_3215976749(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            NetworkManager networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening) return;
            ByteUnpacker.ReadValueBitPacked(reader, out int potion);
            ByteUnpacker.ReadValueBitPacked(reader, out int directHit);
            // directEnemy is read as a bit-packed ulong to match the sending side.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong directEnemy);
            reader.ReadValueSafe(out Vector3 at);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((McWitch)target).SplashClientRpc(potion, directHit, directEnemy, at);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        protected internal override string __getTypeName() => nameof(McWitch);
    }
}
