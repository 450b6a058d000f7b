using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Effects;
using MineCompany.World;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Armor;

/// <summary>One worn piece.</summary>
internal struct ArmorPiece
{
    public short Def;           // -1 = empty
    public int Ench;            // packed enchantments
    public int Damage;          // accumulated durability wear

    /// <summary>
    /// Def values outside the item table also count as empty, so a bad index reads as no piece
    /// instead of throwing on lookup.
    /// </summary>
    internal bool IsEmpty => Def < 0 || Def >= McItemDefs.All.Count;
    internal McItemDef Item => IsEmpty ? null : McItemDefs.All[Def];
    internal EnchSet Enchants => IsEmpty ? default : new EnchSet(Item.Kind, Ench);

    internal static readonly ArmorPiece Empty = new ArmorPiece { Def = -1 };
}

/// <summary>
/// Minecraft worn armour: four slots per player (helmet-boots). Armor and toughness come
/// from the pieces' defence values; enchantments (protection family) modify the
/// incoming damage afterwards. The set lives in a dictionary synced from the host.
/// </summary>
internal static class McArmor
{
    internal const int Slots = 4;

    /// <summary>Armor set by player id (set by OnArmor).</summary>
    internal static readonly Dictionary<int, ArmorPiece[]> Worn = [];

    /// <summary>
    /// A player with no recorded set gets a fresh all-empty array that is not stored, so writing to
    /// it changes nothing.
    /// </summary>
    internal static ArmorPiece[] Of(int playerId) =>
        Worn.TryGetValue(playerId, out var set) ? set : NewSet();

    /// <summary>
    /// Each call builds a new array, so a caller can fill or change it without touching a stored
    /// set.
    /// </summary>
    internal static ArmorPiece[] NewSet() => Enumerable.Repeat(ArmorPiece.Empty, Slots).ToArray();

    /// <summary>Any armour worn?</summary>
    internal static bool Any(int playerId) => Of(playerId).Any(p => !p.IsEmpty);

    /// <summary>Equipped armour points (sum of the equipped pieces' armour).</summary>
    internal static int Points(int playerId) => Of(playerId).Where(p => !p.IsEmpty).Sum(p => p.Item.Armor);

    private static float Toughness(int playerId) => Of(playerId).Where(p => !p.IsEmpty).Sum(p => p.Item.Toughness);
    internal static float KnockbackResistance(int playerId) =>
        Mathf.Clamp01(Of(playerId).Where(p => !p.IsEmpty).Sum(p => p.Item.KnockbackResistance));

    /// <summary>Dev: per-player slots (item and wear, or "-") and armour points.</summary>
    internal static string DevState() => string.Join(" | ", Worn.Select(kv =>
        $"p{kv.Key}: {string.Join(",", kv.Value.Select(p => p.IsEmpty ? "-" : $"{p.Item.Id}({p.Damage}/{p.Item.Durability})"))} armor={Points(kv.Key)}"));

    /// <summary>Dev: equip the full suit of this material (or none).</summary>
    internal static string DevEquip(int playerId, string material)
    {
        // A material with no matching piece ids, or "none", leaves slots empty. A def missing from
        // All gets index -1 and also stays empty.
        var set = NewSet();
        if (material != "none")
            foreach (string piece in new string[] { "helmet", "chestplate", "leggings", "boots" })
                if (McItemDefs.ById.TryGetValue($"{material}_{piece}", out var d))
                    set[d.ArmorSlot] = new ArmorPiece { Def = (short)McItemDefs.All.IndexOf(d) };
        ServerSet(playerId, set);
        return DevState();
    }

    /// <summary>Dev: stand a few blocks from a player, looking at them - re-armour/screenshot one.</summary>
    internal static string DevLookAt(int playerId, float distance)
    {
        var me = GameNetworkManager.Instance.localPlayerController;
        var other = StartOfRound.Instance.allPlayerScripts[playerId];
        Vector3 pos = other.transform.position + other.transform.forward * distance;
        me.TeleportPlayer(pos, false, 0f, false, true);
        me.transform.rotation = Quaternion.LookRotation(-other.transform.forward);
        // also level the pitch: TeleportPlayer does not reset the look angle
        me.gameplayCamera.transform.localEulerAngles = new Vector3(10f, 0f, 0f);
        // cameraUp is set by reflection to the same 10 as the camera pitch above.
        Traverse.Create(me).Field("cameraUp").SetValue(10f);
        return $"looking at {other.playerUsername}";
    }

    internal static void Reset()
    {
        // The model refresh comes after clearing, so nobody keeps showing armour from the cleared
        // sets.
        Worn.Clear();
        McArmorModel.RefreshAll();
    }

    /// <summary>Host: set a player's worn set (broadcast; the local host applies directly).</summary>
    internal static void ServerSet(int playerId, ArmorPiece[] pieces)
    {
        // The host gets no message of its own, so it applies the set here as well.
        McNet.SendArmor(playerId, pieces);
        OnArmor(playerId, pieces);
    }

    /// <summary>Host: drop a player's worn pieces around the death spot.</summary>
    internal static List<GrabbableObject> ServerDrop(int playerId, Vector3 at, bool inShip)
    {
        var dropped = new List<GrabbableObject>();
        var worn = Of(playerId);
        for (int i = 0; i < Slots; i++)
            if (!worn[i].IsEmpty)
            {
                // The dropped item keeps the piece's enchantments and wear, and lands within 0.3
                // units of the death spot.
                var g = McSpawn.Item(worn[i].Item.Id, at + Random.insideUnitSphere * 0.3f, inShip,
                    (ammo: 0, ench: worn[i].Ench, damage: worn[i].Damage));
                if (g != null) dropped.Add(g);
            }
        // An empty set is broadcast only if something was dropped or is still worn. If every spawn
        // failed, the pieces are still cleared.
        if (dropped.Count > 0 || Any(playerId))
            ServerSet(playerId, NewSet());
        return dropped;
    }

    /// <summary>Host: apply per-slot wear; pieces worn out are removed.</summary>
    internal static void ServerWear(int playerId, int[] wear)
    {
        // Work on a copy: the stored array has to stay unchanged until OnArmor compares old with
        // new. Changing it in place would hide every change and the break sound.
        var set = (ArmorPiece[])Of(playerId).Clone();
        bool any = false;
        // wear must hold at least Slots entries, one per slot.
        for (int i = 0; i < Slots; i++)
            if (!set[i].IsEmpty && wear[i] > 0)
            {
                set[i].Damage += wear[i];
                // Wear reaching the durability removes the piece. OnArmor then plays the break
                // sound for it.
                if (set[i].Damage >= set[i].Item.Durability)
                    set[i] = ArmorPiece.Empty;
                any = true;
            }
        if (any) ServerSet(playerId, set);
    }

    /// <summary>New set from the host: play the swap sound where pieces changed.</summary>
    internal static void OnArmor(int playerId, ArmorPiece[] pieces)
    {
        // Read the old set before replacing it, for the comparisons below.
        var old = Of(playerId);
        Worn[playerId] = pieces;
        var players = StartOfRound.Instance?.allPlayerScripts;
        // playerId arrives from the host, so check it against the player array before indexing.
        var p = players != null && playerId >= 0 && playerId < players.Length ? players[playerId] : null;
        if (p != null)
        {
            // MaxWearPerHit example: durability 240 gives 12, durability 15 gives 0, raised to 1.
            for (int i = 0; i < Slots; i++)
            {
                // The equip sound plays only when def or enchantments change. A set that differs
                // only in wear plays nothing.
                if (!pieces[i].IsEmpty && (old[i].Def != pieces[i].Def || old[i].Ench != pieces[i].Ench)
                    && p.isPlayerControlled)
                    McAssets.Play(p.itemAudio, EquipSound(pieces[i].Item), 1f);
                // a piece removed while within one hit's wear of its durability broke
                if (pieces[i].IsEmpty && !old[i].IsEmpty
                    && old[i].Damage + MaxWearPerHit(old[i]) >= old[i].Item.Durability)
                    McAssets.Play(p.itemAudio, "random/break", 1f);
            }
        }
        McArmorModel.Refresh(playerId);
        McCraftMenu.Refresh(); // its armour row reads the worn set
    }

    // -- armour sounds -------------------------------------------------------------------

    /// <summary>The wear one hit is taken to deal at most: 1/20 of the durability, at least 1.</summary>
    private static int MaxWearPerHit(ArmorPiece p) => Mathf.Max(1, p.Item.Durability / 20);

    /// <summary>Equip sound for a piece's tier.</summary>
    internal static string EquipSound(McItemDef d) => d.Tier switch
    {
        McTier.Chainmail => "item/armor/equip_chain",
        McTier.Copper => "item/armor/equip_copper",
        McTier.Iron => "item/armor/equip_iron",
        McTier.Gold => "item/armor/equip_gold",
        McTier.Diamond => "item/armor/equip_diamond",
        McTier.Netherite => "item/armor/equip_netherite",
        _ => "item/armor/equip_generic",
    };

    // -- damage in progress ------------------------------------------------------------

    private static bool BypassesArmor(CauseOfDeath cause, bool fall) =>
        fall || cause is CauseOfDeath.Gravity or CauseOfDeath.Suffocation
            or CauseOfDeath.Drowning or CauseOfDeath.Abandoned;

    /// <summary>The Minecraft armour damage reduction.</summary>
    internal static float AfterArmor(PlayerControllerB me, float mcDamage, CauseOfDeath cause, bool fall)
    {
        int id = (int)me.playerClientId;
        // Armour is not worn down by damage it does not reduce, so these cases return before Wear.
        if (mcDamage <= 0f || BypassesArmor(cause, fall) || !Any(id)) return mcDamage;
        // Wear uses the damage before any reduction.
        Wear(id, mcDamage);
        float armor = Points(id), tough = Toughness(id);
        // Example: armor 20, toughness 8, damage 10 gives 20 - 10/4 = 17.5, so the damage becomes
        // 10 * (1 - 0.7) = 3. Armor 10, toughness 0, damage 20 gives 0, clamped to 2, so 18.4. The
        // reduction never passes 80%.
        float def = Mathf.Clamp(armor - mcDamage / (2f + tough / 4f), armor * 0.2f, 20f);
        return mcDamage * (1f - def / 25f);
    }

    /// <summary>Protection reduction from the worn pieces' enchantments.</summary>
    internal static float AfterEnchantments(PlayerControllerB me, float mcDamage, CauseOfDeath cause, bool fall)
    {
        int id = (int)me.playerClientId;
        // BypassesArmor is not checked here, so falls still reach Feather Falling.
        if (mcDamage <= 0f || !Any(id)) return mcDamage;
        int epf = 0;
        foreach (var p in Of(id))
        {
            if (p.IsEmpty) continue;
            var e = p.Enchants;
            epf += e.Level(Ench.Protection);
            if (cause == CauseOfDeath.Burning) epf += 2 * e.Level(Ench.FireProtection);
            if (cause == CauseOfDeath.Blast) epf += 2 * e.Level(Ench.BlastProtection);
            if (cause == CauseOfDeath.Gunshots) epf += 2 * e.Level(Ench.ProjectileProtection);
            if (fall || cause == CauseOfDeath.Gravity) epf += 3 * e.Level(Ench.FeatherFalling);
        }
        // EPF is capped at 20, so at most 80% reduction. Example: EPF 8 gives damage * 0.68.
        return mcDamage * (1f - Mathf.Clamp(epf, 0, 20) / 25f);
    }

    /// <summary>Host: the hit wears every equipped piece (damage/4, at least 1;
    /// Unbreaking rolls each wear). Broadcasts the wear counts.</summary>
    private static void Wear(int playerId, float mcDamage)
    {
        // Damage 3 wears 1 point, damage 9 wears 2.
        int amount = Mathf.Max(1, Mathf.FloorToInt(mcDamage / 4f));
        var wear = new int[Slots];
        bool any = false;
        var worn = Of(playerId);
        for (int i = 0; i < Slots; i++)
        {
            if (worn[i].IsEmpty) continue;
            int unbreaking = worn[i].Enchants.Level(Ench.Unbreaking);
            for (int n = 0; n < amount; n++)
                if (unbreaking == 0 || Random.value < 0.6f + 0.4f / (unbreaking + 1))
                    wear[i]++;
            any |= wear[i] > 0;
        }
        // Nothing is sent if every roll avoided wear.
        if (any) McNet.SendArmorWear(playerId, wear);
    }
}
