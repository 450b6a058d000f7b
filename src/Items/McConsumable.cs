/*
 * Implements potions, splash potions, golden apples and buckets on top of McItemBase. Pressing use
 * on a consumable starts a 1.6 s timer in ItemActivate, which Update advances with repeating
 * sounds. When the timer runs out, only the owner applies the result in Finish. A splash potion
 * skips the timer and is thrown at once by its owner. The potion variant and the milk flag are
 * owner-written network variables, and the milk flag drives SetBucket, which swaps the definition,
 * model, scan text, carry weight and HUD icon. LateUpdate lifts the model toward the camera while
 * in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using MineCompany.Effects;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Items;

/// <summary>
/// A potion, splash potion, golden apple or bucket. Potions carry a networked variant, rolled
/// when spawned as loot. Buckets carry a networked milk flag; every client swaps the model
/// from it. While drinking or eating, the held item is raised toward the mouth of the own
/// player's camera.
/// </summary>
public class McConsumable : McItemBase
{
    /// <summary>
    /// How long the use button must stay held before Finish runs.
    /// </summary>
    private const float UseSeconds = 1.6f;
    /// <summary>
    /// Held as an int and cast to PotionVariant; only the owner writes it.
    /// </summary>
    private readonly NetworkVariable<int> _variant = new(writePerm: NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _milk = new(writePerm: NetworkVariableWritePermission.Owner);
    /// <summary>
    /// True while use is held on a consumable. It is cleared on release, pocketing, discarding or
    /// completion.
    /// </summary>
    private bool _using;
    private float _useStart;
    /// <summary>
    /// Time of the next eat or drink sound: first at 0.35 s, then every 0.2 s.
    /// </summary>
    private float _nextSound;
    /// <summary>
    /// A 0..1 blend between the home pose and the mouth pose, eased in LateUpdate.
    /// </summary>
    private float _pose;
    /// <summary>
    /// Camera-space position of the model while in use: slightly right of, below and ahead of the
    /// camera.
    /// </summary>
    internal static Vector3 MouthOffset = new Vector3(0.03f, -0.12f, 0.42f);
    /// <summary>
    /// Euler tilt in degrees, applied on top of the camera rotation.
    /// </summary>
    internal static Vector3 MouthTilt = new Vector3(20f, 0f, 0f);

    internal PotionVariant Variant => (PotionVariant)_variant.Value;
    private bool IsBucket => Def.Kind is McKind.Bucket or McKind.MilkBucket;
    /// <summary>
    /// An empty bucket and a splash potion cannot be consumed by holding use.
    /// </summary>
    private bool CanConsume => Def.Kind is McKind.Potion or McKind.Food or McKind.MilkBucket;
    protected override bool HasGlint => mcId == "enchanted_golden_apple";

    /// <summary>
    /// Milk's own stack is granted after Finish clears every effect. Empty buckets and any other
    /// kind give nothing.
    /// </summary>
    internal McEffectStack[] Effects => Def.Kind switch
    {
        McKind.Potion or McKind.SplashPotion => Def.Potion.Effects(Variant),
        McKind.Food => mcId == "enchanted_golden_apple" ? McPotions.EnchantedGoldenApple : McPotions.GoldenApple,
        McKind.MilkBucket => new[] { new McEffectStack(McEffect.Invulnerable, 0, 200) },
        _ => Array.Empty<McEffectStack>(),
    };

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Subscribed on every instance, so each client restyles the bucket when the owner flips
        // the flag.
        _milk.OnValueChanged += (_, now) => SetBucket(now);
        if (IsServer)
        {
            // The server seeds the flag from the spawned id, so milk and empty buckets share this
            // class.
            if (IsBucket) _milk.Value = mcId == "milk_bucket";
            // A variant is rolled only for loot spawns; otherwise it keeps its default or the
            // loaded save value.
            if (Def.Potion is { } potion && SpawningLoot)
            {
                // base strength is weighted double
                List<PotionVariant> options = new() { PotionVariant.Base, PotionVariant.Base };
                if (potion.Long != null) options.Add(PotionVariant.Long);
                if (potion.Strong != null) options.Add(PotionVariant.Strong);
                // With both Long and Strong present the list is Base, Base, Long, Strong, so Base
                // comes up half the time and each other variant a quarter.
                _variant.Value = (int)options[UnityEngine.Random.Range(0, options.Count)];
            }
        }
        // Applies the flag's value at spawn as well as on later changes.
        if (IsBucket) SetBucket(_milk.Value);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null) return;
        if (Def.Kind == McKind.SplashPotion)
        {
            // Acts on press only, and only for the owner, who spawns and broadcasts the throw.
            if (buttonDown && IsOwner) Throw();
            return;
        }
        if (!CanConsume) return;
        if (buttonDown)
        {
            // Releasing before UseSeconds cancels the use; a new press restarts the timer.
            _using = true;
            _useStart = Time.time;
            _nextSound = Time.time + 0.35f;
        }
        else _using = false;
    }

    public override void Update()
    {
        base.Update();
        if (!_using) return;
        // Pocketing, dropping or losing the holder cancels the use.
        if (!isHeld || isPocketed || playerHeldBy == null) { _using = false; return; }
        if (Time.time >= _nextSound)
        {
            // Stepping from the previous due time keeps a steady 0.2 s rhythm: sounds fall at
            // 0.35, 0.55, 0.75 s and so on.
            _nextSound += 0.2f;
            McAssets.Play(audioSource, Def.Kind == McKind.Food ? "random/eat" : "random/drink", 0.5f);
        }
        if (Time.time - _useStart < UseSeconds) return;
        _using = false;
        // Every client runs the timer and sounds, but only the owner applies effects and edits the
        // inventory.
        if (IsOwner) Finish();
    }

    private void Finish()
    {
        switch (Def.Kind)
        {
            case McKind.Potion:
                McEffects.GiveAll(Effects);
                RemoveFromInventory();
                break;
            case McKind.Food:
                McEffects.GiveAll(Effects);
                // Played from a separate object because RemoveFromInventory destroys this item
                // right after.
                PlayDetached("random/burp", 0.5f);
                RemoveFromInventory();
                break;
            case McKind.MilkBucket:
                // Clearing first lets milk wipe all active effects before granting its own stack.
                // The bucket stays in the slot and turns empty.
                McEffects.ClearAll();
                McEffects.GiveAll(Effects);
                _milk.Value = false;
                // Also applied directly. SetBucket returns early when the item is already in that
                // state, so a repeated call changes nothing.
                SetBucket(false);
                break;
            // splash potions are thrown, never consumed
        }
    }

    private void Throw()
    {
        PlayerControllerB player = playerHeldBy;
        Transform head = player.gameplayCamera.transform;
        // Rotating by −20° around the camera's right axis aims 20° above the look direction.
        Vector3 dir = Quaternion.AngleAxis(-20f, head.right) * head.forward;
        // A tiny random jitter, then normalised, so the launch speed is exactly MaxSpeed.
        dir = (dir + UnityEngine.Random.insideUnitSphere * 0.0075f).normalized;
        McNet.Throw t = new()
        {
            Thrower = (int)player.playerClientId,
            Potion = McPotions.All.IndexOf(Def.Potion),
            Variant = _variant.Value,
            Origin = head.position + head.forward * 0.4f - Vector3.up * 0.1f,
            Velocity = dir * McThrownPotion.MaxSpeed,
        };
        // Spawns the potion locally, then sends the same Throw to the other clients.
        McThrownPotion.Spawn(t, true);
        McNet.SendThrow(t);
        // Makes a noise at the item with range 8 and loudness 0.4.
        RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.4f);
        RemoveFromInventory();
    }

    private void RemoveFromInventory()
    {
        PlayerControllerB player = playerHeldBy;
        if (player == null) return;
        // A negative slot means the item was not found, and nothing is destroyed.
        int slot = SlotOf(player, this);
        if (slot >= 0) player.DestroyItemInSlotAndSync(slot);
    }

    private void PlayDetached(string sound, float volume)
    {
        GameObject go = new("mc_sound");
        go.transform.position = transform.position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.outputAudioMixerGroup = McContent.SfxMixer();
        McAssets.Play(source, sound, volume);
        // The temporary sound object removes itself after 3 s.
        Destroy(go, 3f);
    }

    /// <summary>Restyle the bucket in place: separate item with its own name, icon and model.</summary>
    private void SetBucket(bool milk)
    {
        if (!IsBucket) return;
        string newId = milk ? "milk_bucket" : "bucket";
        if (newId == mcId && itemProperties == McContent.Items[newId]) return;
        Item oldProps = itemProperties;
        mcId = newId;
        itemProperties = McContent.Items[newId];
        // Swaps the old item's share of carryWeight for the new one, counting each item as weight
        // − 1 clamped to 0..10, and never going below 1. E.g. carry 1.3, old weight 1.1, new 1.05
        // gives 1.3 − 0.1 + 0.05 = 1.25.
        if (playerHeldBy != null && oldProps != null)
            playerHeldBy.carryWeight = Mathf.Max(
                1f,
                playerHeldBy.carryWeight - Mathf.Clamp(oldProps.weight - 1f, 0f, 10f)
                                     + Mathf.Clamp(itemProperties.weight - 1f, 0f, 10f));
        SetModel(Def.Texture);
        // the scan node keeps its own copy of the name
        ScanNodeProperties scanNode = GetComponentInChildren<ScanNodeProperties>();
        if (scanNode != null) scanNode.headerText = Def.Name;
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        if (playerHeldBy != null && playerHeldBy == local)
        {
            // Only the local holder's HUD shows this item's slot, so only that client updates the
            // icon, after a bounds check on the HUD array.
            int slot = Array.IndexOf(local.ItemSlots, this);
            if (slot >= 0 && slot < HUDManager.Instance.itemSlotIcons.Length)
                HUDManager.Instance.itemSlotIcons[slot].sprite = itemProperties.itemIcon;
            if (isHeld && !isPocketed) SetControlTipsForItem();
        }
    }

    /// <summary>
    /// Cancels the use so a pocketed or dropped item cannot finish drinking later.
    /// </summary>
    public override void PocketItem() { _using = false; base.PocketItem(); }

    public override void DiscardItem() { _using = false; base.DiscardItem(); }

    public override void LateUpdate()
    {
        base.LateUpdate();
        // the base pose is rebuilt from the stock home every frame; lift it toward the
        // mouth while using (own player only — other clients see the stock pose)
        Transform root = Model;
        // Resetting to home first makes the blend below start from the stock pose every frame
        // instead of compounding.
        root.localPosition = ModelHomePosition;
        root.localRotation = ModelHomeRotation;
        bool heldLocally = isHeld && !isPocketed && playerHeldBy != null
                           && playerHeldBy == GameNetworkManager.Instance.localPlayerController;
        // Changes _pose by deltaTime/0.15 per frame, so a full raise or lower takes 0.15 s.
        _pose = Mathf.MoveTowards(_pose, _using && heldLocally ? 1f : 0f, Time.deltaTime / 0.15f);
        if (_pose <= 0f || !heldLocally) return;
        Transform cam = playerHeldBy.gameplayCamera.transform;
        float t = Time.time - _useStart;
        Vector3 offset = MouthOffset;
        if (_using && t > 0.35f) // gulping bob
            offset.y += Mathf.Abs(Mathf.Cos(t * 20f / 4f * Mathf.PI)) * 0.025f;
        Vector3 pos = cam.TransformPoint(offset);
        Quaternion raised = cam.rotation * Quaternion.Euler(MouthTilt);
        // SmoothStep eases the weight at both ends; at _pose 0.5 the weight is 0.5.
        float w = Mathf.SmoothStep(0f, 1f, _pose);
        root.SetPositionAndRotation(Vector3.Lerp(root.position, pos, w),
                                    Quaternion.Slerp(root.rotation, raised, w));
    }

    protected override IEnumerable<string> ExtraTipLines()
    {
        switch (Def.Kind)
        {
            case McKind.Bucket:
                // yield break leaves out the effect list, which is empty for this kind anyway.
                yield return "Empty: milk a cow to fill it";
                yield break;
            case McKind.MilkBucket:
                // Falls through to the loop, which adds milk's own effect line.
                yield return "Clears all effects";
                break;
        }
        foreach (McEffectStack s in Effects) yield return Describe(s);
    }

    /// <summary>"Effect IV (0:30)".</summary>
    internal static string Describe(McEffectStack s)
    {
        McEffectInfo info = McEffects.Info(s.Effect);
        string head = info.Name + McPotions.Roman(s.Amplifier);
        if (info.Instant) return head;
        // Non-instant effects show minutes and padded seconds, e.g. 90 s as "(1:30)".
        int seconds = Mathf.RoundToInt(McEffects.Seconds(s));
        return $"{head} ({seconds / 60}:{seconds % 60:00})";
    }

    /// <summary>Sets the variant (owner only), clamped to 0..2.</summary>
    internal int DevVariant(int v)
    {
        // Non-owners change nothing but still refresh tips. The unclamped argument is returned.
        if (IsOwner) _variant.Value = Mathf.Clamp(v, 0, 2);
        if (isHeld && !isPocketed) SetControlTipsForItem();
        return v;
    }

    /// <summary>
    /// Every consumable saves its variant, but only potions restore it on load.
    /// </summary>
    public override int GetItemDataToSave() => _variant.Value;

    public override void LoadItemSaveData(int saveData)
    {
        if (IsOwner && Def.Potion != null) _variant.Value = Mathf.Clamp(saveData, 0, 2);
    }
}
