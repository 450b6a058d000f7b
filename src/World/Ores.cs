/*
 * Defines the ore table and the arithmetic for mining it: how fast a tool breaks an ore and how
 * many items the break drops. OreType holds one ore's data, and Ores.All lists ten of them, nine
 * built by the Stone and Deep helpers and one written out in full. ProgressPerTick combines tool
 * tier, efficiency, grounding and ore hardness into a per-tick fraction of a break. DropCount then
 * rolls the yield with a Random the caller supplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.World;

/// <summary>Ore types and how they mine and drop.</summary>
internal sealed class OreType
{
    internal string Id = "", Name = "", Drop = "";
    internal int DropMin = 1, DropMax = 1;
    internal McBlocks.Faces Faces;
    internal float Hardness;
    /// <summary>
    /// Compared against ToolLevel of the tool's tier in ProgressPerTick; a tool below this level
    /// still digs, only slower.
    /// </summary>
    internal int Level;
    /// <summary>Whether fortune multiplies the drop.</summary>
    internal bool Fortune = true;
    internal string HitSound = "step/stone";
    internal string BreakSound = "dig/stone";
    internal string NeedsText => Level switch
    {
        0 => "Mine with any pickaxe",
        1 => "Needs a stone pickaxe or better",
        2 => "Needs an iron pickaxe or better",
        _ => "Needs a diamond pickaxe or better",
    };
}

internal static class Ores
{
    /// <summary>
    /// Order matters because IndexOf and Get address ores by position in this list.
    /// </summary>
    internal static readonly List<OreType> All = new()
    {
        Stone("coal_ore", "Coal Ore", 0, "coal", 1, 1),
        Stone("copper_ore", "Copper Ore", 1, "raw_copper", 2, 5),
        Stone("iron_ore", "Iron Ore", 1, "raw_iron", 1, 1),
        Stone("gold_ore", "Gold Ore", 2, "raw_gold", 1, 1),
        Deep("deepslate_coal_ore", "Deepslate Coal Ore", 0, "coal", 1, 1),
        Deep("deepslate_copper_ore", "Deepslate Copper Ore", 1, "raw_copper", 2, 5),
        Deep("deepslate_iron_ore", "Deepslate Iron Ore", 1, "raw_iron", 1, 1),
        Deep("deepslate_gold_ore", "Deepslate Gold Ore", 2, "raw_gold", 1, 1),
        Deep("deepslate_diamond_ore", "Deepslate Diamond Ore", 2, "diamond", 1, 1),
        new()
        {
            Id = "ancient_debris", Name = "Ancient Debris", Hardness = 30, Level = 3, Drop = "ancient_debris",
            Fortune = false,
            Faces = new("block/ancient_debris_side", "block/ancient_debris_side", "block/ancient_debris_top", "block/ancient_debris_top"),
            HitSound = "block/ancient_debris/break", BreakSound = "block/ancient_debris/break",
        },
    };

    /// <summary>
    /// Stone ores all have hardness 3 and keep the default stone sounds.
    /// </summary>
    private static OreType Stone(string id, string name, int level, string drop, int min, int max) => new()
    {
        Id = id, Name = name, Faces = new("block/" + id), Hardness = 3, Level = level, Drop = drop,
        DropMin = min, DropMax = max,
    };

    /// <summary>
    /// Deepslate ores are harder, at 4.5, and swap in deepslate hit and break sounds.
    /// </summary>
    private static OreType Deep(string id, string name, int level, string drop, int min, int max) => new()
    {
        Id = id, Name = name, Faces = new("block/" + id), Hardness = 4.5f, Level = level,
        Drop = drop, DropMin = min, DropMax = max,
        HitSound = "block/deepslate/step", BreakSound = "block/deepslate/break",
    };

    internal static int IndexOf(string id) => All.FindIndex(o => o.Id == id);
    /// <summary>
    /// Out-of-range indices are clamped rather than rejected: -1 yields coal_ore and anything past
    /// the end yields ancient_debris.
    /// </summary>
    internal static OreType Get(int index) => All[Mathf.Clamp(index, 0, All.Count - 1)];

    /// <summary>The mining level a tool tier reaches.</summary>
    internal static int ToolLevel(McTier t) => t switch
    {
        McTier.Stone or McTier.Copper => 1,
        McTier.Iron => 2,
        McTier.Diamond => 3,
        McTier.Netherite => 4,
        _ => 0,
    };

    /// <summary>
    /// Wood and Gold fall to level 0 in ToolLevel, so gold is the fastest tier here but mines only
    /// level-0 ores at full speed.
    /// </summary>
    private static float ToolSpeed(McTier t) => t switch
    {
        McTier.Wood => 2f,
        McTier.Stone => 4f,
        McTier.Copper => 5f,
        McTier.Iron => 6f,
        McTier.Diamond => 8f,
        McTier.Netherite => 9f,
        McTier.Gold => 12f,
        _ => 1f,
    };

    /// <summary>Vanilla's breaking progress per game tick: efficiency adds
    /// its square plus one, being off the ground slows it fivefold, and a
    /// tool below the ore's level digs far slower.</summary>
    internal static float ProgressPerTick(OreType ore, McTier tier, int efficiency, bool onGround)
    {
        var speed = ToolSpeed(tier);
        if (efficiency > 0) speed += efficiency * efficiency + 1;
        if (!onGround) speed /= 5f;
        // Example: an iron pickaxe on iron ore gives 6 / 3 / 30 ≈ 0.067 per tick, a break in 15
        // ticks; with efficiency 2 the speed becomes 6 + 4 + 1 = 11, and off the ground 2.2.
        return speed / ore.Hardness / (ToolLevel(tier) >= ore.Level ? 30f : 100f);
    }

    /// <summary>How many items a broken ore drops: silk touch gives the
    /// block once, fortune multiplies ores that allow it.</summary>
    internal static int DropCount(OreType ore, int fortune, bool silkTouch, System.Random rng)
    {
        if (silkTouch) return 1;
        // The upper bound of Next is exclusive, hence the +1: copper's 2..5 rolls Next(2, 6).
        var count = rng.Next(ore.DropMin, ore.DropMax + 1);
        // With fortune 3, Next(5) minus 1 gives -1..3, floored at 0, so the multiplier ranges from
        // 1 to 4.
        if (fortune > 0 && ore.Fortune)
            count *= 1 + Mathf.Max(0, rng.Next(fortune + 2) - 1);
        return count;
    }
}
