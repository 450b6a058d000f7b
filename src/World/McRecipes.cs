using System;
using System.Collections.Generic;
using System.Linq;

namespace MineCompany.World;

/// A crafting recipe: the item it makes and the items it costs.
internal sealed class McRecipe
{
    internal string Result = "";
    internal (string Id, int Count)[] Cost = Array.Empty<(string, int)>();
    internal McItemDef ResultDef => McItemDefs.ById[Result];
    /// <summary>
    /// Throws if a cost id is missing from McItemDefs.ById, since Add checks only the result.
    /// </summary>
    internal string CostText => string.Join(" + ", Cost.Select(c => $"{c.Count} {McItemDefs.ById[c.Id].Name}"));
}

internal static class McRecipes
{
    internal static readonly List<McRecipe> All = new();

    /// <summary>
    /// Runs once, on first use of McRecipes; items added to McItemDefs.ById after that never get a
    /// recipe.
    /// </summary>
    static McRecipes()
    {
        // Every tool and armour piece of each tier costs that tier's material.
        var tiers = new[] { ("copper", "copper_ingot"), ("iron", "iron_ingot"), ("golden", "gold_ingot"), ("diamond", "diamond") };
        // Suffix and material count: "iron" + "chestplate" gives iron_chestplate costing 8
        // iron_ingot, so there are up to 28 tier recipes.
        var suffixes = new[] { ("sword", 2), ("pickaxe", 3), ("axe", 3), ("helmet", 5), ("chestplate", 8), ("leggings", 7), ("boots", 4) };
        foreach (var (prefix, mat) in tiers)
            foreach (var (name, cost) in suffixes) Add(prefix + "_" + name, (mat, cost));
        Add("netherite_ingot", ("netherite_scrap", 4), ("gold_ingot", 4));     // 4 scrap + 4 gold
        Add("bucket", ("iron_ingot", 3));
    }

    static void Add(string result, params (string, int)[] cost)
    {
        // Recipes whose result isn't a registered item are skipped.
        if (McItemDefs.ById.ContainsKey(result)) All.Add(new McRecipe { Result = result, Cost = cost });
    }

    /// The netherite counterpart of a diamond weapon, tool or armour piece, or null.
    internal static McItemDef NetheriteUpgrade(McItemDef d) => d.Tier == McTier.Diamond && (d.IsMelee || d.IsArmor) &&
        McItemDefs.ById.TryGetValue(d.Id.Replace("diamond_", "netherite_"), out var n) ? n : null;
}
