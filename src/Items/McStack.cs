using System.Collections.Generic;
using GameNetcodeStuff;
using MineCompany.Effects;
using UnityEngine;

namespace MineCompany.Items
{
    /// <summary>
    /// Any food or throwable item that comes as a stack. Once it has been grabbed,
    /// its count is merged into other stacks of the same kind in the holder's
    /// inventory, and the hand switches to the stack that took it.
    /// </summary>
    public class McStack : McItemBase
    {
        internal const int Max = 64;
        internal int Count => Ammo;
        bool _mergePending;
        bool _eating;
        float _eatStart;
        float _nextSound;
        float _pearlReady; // throw cooldown on the ender pearl

        /// <summary>
        /// One point of food value heals this much.
        /// </summary>
        internal const float HpPerNutrition = 2.5f;

        /// <summary>
        /// After a grab, the stack tries to merge into the holder's other stacks.
        /// </summary>
        public override void GrabItem()
        {
            base.GrabItem();
            _mergePending = true;
        }

        // ---- eating and throwing ---------------------------------------------

        /// <summary>
        /// An ender pearl is thrown on press, at most once a second; food is eaten
        /// while the button is held. Either takes one from the stack when done.
        /// </summary>
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (playerHeldBy == null) return;
            if (mcId == "ender_pearl")
            {
                if (buttonDown && IsOwner && Time.time >= _pearlReady)
                {
                    _pearlReady = Time.time + 1f;
                    McThrownPearl.Throw(playerHeldBy);
                    Take(1);
                }
                return;
            }
            if (Def.Nutrition <= 0) return;
            _eating = buttonDown;
            if (!buttonDown) return;
            _eatStart = Time.time;
            _nextSound = Time.time + 0.35f;
        }

        public override void Update()
        {
            base.Update();
            UpdateEating();
            if (!_mergePending) return;
            var holder = playerHeldBy;
            if (holder == null || !isHeld)
            {
                _mergePending = false;               // dropped or pocketed before it could fold
                return;
            }
            if (!IsOwner || !wasOwnerLastFrame || holder.isGrabbingObjectAnimation
                || holder != GameNetworkManager.Instance.localPlayerController) return;
            _mergePending = false;
            MergeIntoInventory(holder);
        }

        void MergeIntoInventory(GameNetcodeStuff.PlayerControllerB p)
        {
            McStack home = null;
            foreach (var slot in p.ItemSlots)
            {
                if (Count <= 0) break;
                if (slot is not McStack other || other == this || other.mcId != mcId
                    || !other.IsOwner || other.Count >= Max) continue;
                var amount = Mathf.Min(Count, Max - other.Count);
                other.SetAmmo(other.Count + amount);
                SetAmmo(Count - amount);
                home ??= other;                      // the first stack that took any
            }
            if (Count > 0 || home == null) return;   // something is left, or there was nowhere to send it
            Remove(p);
            var slotIndex = SlotOf(p, home);
            if (slotIndex < 0) return;
            p.SwitchToItemSlot(slotIndex, null);
            p.SwitchToSlotServerRpc(slotIndex);
            p.timeSinceSwitchingSlots = 0;
        }

        void UpdateEating()
        {
            if (!_eating) return;
            if (!isHeld || isPocketed || playerHeldBy == null) { _eating = false; return; }
            if (Time.time >= _nextSound)
            {
                _nextSound += 0.2f;
                McAssets.Play(audioSource, "random/eat", 0.5f);
            }
            if (Time.time - _eatStart < 1.6f) return;
            _eating = false;
            if (!IsOwner) return;                    // the owner eats and is healed by it
            McEffects.Heal(Def.Nutrition * HpPerNutrition);
            if (mcId == "spider_eye") McEffects.Give(new McEffectStack(McEffect.Poison, 0, 100));
            McAssets.Play(audioSource, "random/burp", 0.5f);
            Take(1);
        }

        internal void Take(int amount)
        {
            if (!IsOwner || amount <= 0) return;
            SetAmmo(Count - Mathf.Min(amount, Count));
            if (Count <= 0 && playerHeldBy != null) Remove(playerHeldBy);
        }

        void Remove(GameNetcodeStuff.PlayerControllerB p)
        {
            var i = SlotOf(p, this);
            if (i >= 0) p.DestroyItemInSlotAndSync(i);
        }

        internal static string DevCount(int n)
        {
            var s = GameNetworkManager.Instance.localPlayerController.currentlyHeldObjectServer as McStack;
            if (s == null) return "no stack held";
            s.SetAmmo(Mathf.Clamp(n, 1, Max));
            return $"{s.Def.Name} x{s.Count}";
        }

        protected override IEnumerable<string> ExtraTipLines()
        {
            yield return $"{Def.Name}: {Count}";
            if (Def.Nutrition > 0)
                yield return $"Eat : hold [RMB] (+{Def.Nutrition * HpPerNutrition:0.#} HP)";
            if (mcId == "ender_pearl") yield return "Throw : [RMB] (teleports you)";
            if (Def.SmeltsTo.Length > 0) yield return "Smelt in the ship's furnace";
        }
    }
}
