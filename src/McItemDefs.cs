using System.Collections.Generic;
using MineCompany.Effects;
using UnityEngine;
using ToolTier = (MineCompany.McTier tier, string prefix, int uses, int bonus, float axe, float axeSpeed,
    int price, int rarity, int min, int max);

namespace MineCompany;

/// What an item is. Helmet..Boots stay together in slot order (ArmorSlot counts from Helmet);
/// McContent shrinks every kind from Potion on except FishingRod.
internal enum McKind
{
    Sword, Axe, Pickaxe, Bow, Crossbow, Arrows, Bolts, Potion, SplashPotion, Food, MilkBucket, Bucket, Material,
    Helmet, Chestplate, Leggings, Boots, SpawnEgg, FishingRod,
}

/// Tool and armour material; None for items that have none.
internal enum McTier { None, Wood, Stone, Copper, Iron, Gold, Diamond, Netherite, Chainmail }

/// The enchantments of the slot tables in Enchantments (the tables, not these numbers, decide the packing).
internal enum Ench
{
    Sharpness, Smite, BaneOfArthropods, Knockback, FireAspect, SweepingEdge, Unbreaking,
    Efficiency, Fortune, SilkTouch,
    Power, Punch, Flame, Infinity,
    QuickCharge, Multishot, Piercing,
    Protection, FireProtection, BlastProtection, ProjectileProtection, FeatherFalling,
}

/// <summary>
/// The item table: Minecraft's own figures (damage, attack speed, durability, armour, nutrition),
/// the mod's prices in credits, loot weights and scrap values. Append only: indexes into All (worn
/// armour) and Materials (furnace and crafting-table saves) are saved.
/// Loot weights are 0 (never) or at least 2: LootWeightMultiplier's default halves them, and 0.5 rounds to 0.
/// </summary>
internal static class McItemDefs
{
    /// <summary>
    /// Filled in registration order by the static constructor, so an item's saved index is its
    /// place in that sequence. Add new items after the last existing call, never between.
    /// </summary>
    internal static readonly List<McItemDef> All = new();
    /// <summary>
    /// Dictionary.Add throws on a repeated id, which fails the whole static constructor. Every id
    /// must be unique across tools, armour, items and materials.
    /// </summary>
    internal static readonly Dictionary<string, McItemDef> ById = new();
    internal static readonly List<McItemDef> Materials = new();

    /// <summary>
    /// Gives -1 both for an unknown id and for a known id that isn't a material.
    /// </summary>
    internal static int MaterialIndex(string id) => ById.TryGetValue(id, out var d) ? Materials.IndexOf(d) : -1;

    // Per tool tier: id prefix, durability, Minecraft's damage bonus (sword = 4 + bonus, pickaxe = 2 + bonus),
    // axe damage and speed; then the sword's price, loot weight and scrap values (axe and pickaxe scale from it).
    private static readonly ToolTier[] ToolTiers =
    [
        (McTier.Wood, "wooden", 59, 0, 7, 0.8f, 40, 12, 8, 20),
        (McTier.Stone, "stone", 131, 1, 9, 0.8f, 60, 12, 12, 26),
        (McTier.Copper, "copper", 190, 1, 9, 0.8f, 80, 10, 16, 32),
        (McTier.Iron, "iron", 250, 2, 9, 0.9f, 150, 8, 24, 48),
        (McTier.Gold, "golden", 32, 0, 7, 1f, 100, 6, 30, 60),
        (McTier.Diamond, "diamond", 1561, 3, 9, 1f, 300, 3, 55, 100),
        (McTier.Netherite, "netherite", 2031, 4, 10, 1f, 500, 2, 90, 160),
    ];

    // Per armour tier: id prefix, worn texture (entity/equipment/humanoid/<name>), durability factor,
    // helmet/chestplate/leggings/boots points, toughness and knockback resistance; then the helmet's
    // price, loot weight and scrap values (the other pieces scale from it).
    private static readonly (McTier tier, string prefix, string equipment, int factor, int[] points, float tough,
        float kb, int price, int rarity, int min, int max)[] ArmorTiers =
    [
        (McTier.Chainmail, "chainmail", "chainmail", 15, [2, 5, 4, 1], 0, 0, 90, 6, 20, 40),
        (McTier.Copper, "copper", "copper", 11, [2, 4, 3, 1], 0, 0, 70, 8, 15, 32),
        (McTier.Iron, "iron", "iron", 15, [2, 6, 5, 2], 0, 0, 120, 6, 24, 48),
        (McTier.Gold, "golden", "gold", 7, [2, 5, 3, 1], 0, 0, 90, 5, 30, 60),
        (McTier.Diamond, "diamond", "diamond", 33, [3, 8, 6, 3], 2, 0, 280, 3, 55, 100),
        (McTier.Netherite, "netherite", "netherite", 37, [3, 8, 6, 3], 3, 0.1f, 450, 2, 90, 160),
    ];

    /// <summary>
    /// The order must match McKind's Helmet..Boots, since each piece gets Kind = Helmet + i.
    /// </summary>
    private static readonly string[] Pieces = ["helmet", "chestplate", "leggings", "boots"];
    /// <summary>
    /// Durability is this base times the tier factor, e.g. diamond chestplate 16 × 33 = 528.
    /// </summary>
    private static readonly int[] PieceDurability = [11, 16, 15, 13]; // Minecraft's per-slot base
    /// <summary>
    /// Scales the helmet's price and scrap values, e.g. iron chestplate price RoundToInt(120 × 1.6)
    /// = 192.
    /// </summary>
    private static readonly float[] PieceCost = [1f, 1.6f, 1.4f, 0.8f];
    /// <summary>
    /// Netherite pieces get 0.03 more, e.g. a netherite chestplate weighs 1.15.
    /// </summary>
    private static readonly float[] PieceWeight = [1.05f, 1.12f, 1.09f, 1.04f];

    static McItemDefs()
    {
        foreach (var t in ToolTiers)
        {
            bool copper = t.tier == McTier.Copper; // copper isn't in IsMetal's tiers
            // Cost 1 keeps the tier's figures for the sword. Axe and pickaxe take 0.9 of them,
            // e.g. iron axe price 135 and scrap 22 to 43.
            Tool(t, McKind.Sword, "sword", 4 + t.bonus, 1.6f, 1f, 1.06f, copper);
            Tool(t, McKind.Axe, "axe", t.axe, t.axeSpeed, 0.9f, 1.08f, copper);
            Tool(t, McKind.Pickaxe, "pickaxe", 2 + t.bonus, 1.2f, 0.9f, 1.08f, copper);
        }
        // Tier by tier, then the four pieces in Pieces order. This loop's place in the sequence is
        // part of the saved indexes too.
        foreach (var t in ArmorTiers)
            for (int i = 0; i < 4; i++)
                Add(new McItemDef
                {
                    Id = $"{t.prefix}_{Pieces[i]}", Name = $"{Title(t.prefix)} {Title(Pieces[i])}",
                    Kind = McKind.Helmet + i, Tier = t.tier, Texture = $"item/{t.prefix}_{Pieces[i]}",
                    Equipment = t.equipment, Durability = PieceDurability[i] * t.factor, Armor = t.points[i],
                    Toughness = t.tough, KnockbackResistance = t.kb, Metal = t.tier == McTier.Copper,
                    Weight = PieceWeight[i] + (t.tier == McTier.Netherite ? 0.03f : 0f),
                    Price = Mathf.RoundToInt(t.price * PieceCost[i]), Rarity = t.rarity,
                    MinValue = Mathf.RoundToInt(t.min * PieceCost[i]), MaxValue = Mathf.RoundToInt(t.max * PieceCost[i]),
                });

        // The positional numbers are price, loot weight and the scrap range, as in Item's
        // parameters.
        Item("bow", "Bow", McKind.Bow, "item/bow", 120, 6, 20, 45, durability: 384, weight: 1.04f);
        Item("crossbow", "Crossbow", McKind.Crossbow, "item/crossbow_standby", 180, 4, 30, 60, durability: 465, weight: 1.08f);
        Item("arrows", "Arrows", McKind.Arrows, "item/arrow", 20, 8, 5, 15, ammo: 16, weight: 1.02f);
        // The crossbow's pack: it fires the tipped-arrow entity, so a distinct arrow icon marks it.
        Item("bolts", "Bolts", McKind.Bolts, "item/spectral_arrow", 25, 6, 6, 16, ammo: 16, weight: 1.02f);
        Item("fishing_rod", "Fishing Rod", McKind.FishingRod, "item/fishing_rod", 35, 5, 10, 25, durability: 64, weight: 1.04f);

        // A drinkable and a splash bottle per potion type, the liquid tinted with the type's colour.
        foreach (McPotionType p in McPotions.All)
        {
            string rgb = ColorUtility.ToHtmlStringRGB(p.Color);
            // The texture is keyed by colour, e.g. "gen/potion/FF0000" for pure red, so two types
            // with the same colour share one texture.
            Item("potion_of_" + p.Id, "Potion of " + p.Title, McKind.Potion, "gen/potion/" + rgb, 50, 4, 18, 36,
                weight: 1.03f).PotionId = p.Id;
            Item("splash_potion_of_" + p.Id, "Splash Potion of " + p.Title, McKind.SplashPotion, "gen/splash_potion/" + rgb,
                70, 3, 22, 44, weight: 1.03f).PotionId = p.Id;
        }

        // Item returns the def, so fields it has no parameter for are set on the result.
        Item("golden_apple", "Golden Apple", McKind.Food, "item/golden_apple", 150, 3, 40, 80).Nutrition = 4;
        // Minecraft draws it with the golden apple's texture and the glint (McConsumable.HasGlint).
        Item("enchanted_golden_apple", "Enchanted Golden Apple", McKind.Food, "item/golden_apple", -1, 2, 150, 250).Nutrition = 4;
        Item("milk_bucket", "Milk Bucket", McKind.MilkBucket, "item/milk_bucket", 60, 3, 15, 30, weight: 1.08f);
        Item("bucket", "Bucket", McKind.Bucket, "item/bucket", 30, 4, 8, 18);

        // Ore drops and what they smelt to.
        Mat("coal", "Coal", 2);
        // SmeltsTo names another id, and the target may be registered later in this list.
        Mat("raw_copper", "Raw Copper", 3, smelts: "copper_ingot", metal: true);
        Mat("raw_iron", "Raw Iron", 4, smelts: "iron_ingot", metal: true);
        Mat("raw_gold", "Raw Gold", 6, smelts: "gold_ingot", metal: true);
        Mat("diamond", "Diamond", 25, rarity: 3);
        Mat("ancient_debris", "Ancient Debris", 30, "block/ancient_debris_side", smelts: "netherite_scrap");
        Mat("copper_ingot", "Copper Ingot", 4, metal: true);
        Mat("iron_ingot", "Iron Ingot", 6, metal: true, rarity: 4);
        Mat("gold_ingot", "Gold Ingot", 9, metal: true, rarity: 3);
        Mat("netherite_scrap", "Netherite Scrap", 40, metal: true, rarity: 2);
        Mat("netherite_ingot", "Netherite Ingot", 180, metal: true);
        // Mob drops.
        Mat("rotten_flesh", "Rotten Flesh", 1, nutrition: 4);
        Mat("bone", "Bone", 2, rarity: 5);
        Mat("string", "String", 2, rarity: 5);
        Mat("spider_eye", "Spider Eye", 3, nutrition: 2);
        Mat("gunpowder", "Gunpowder", 4, rarity: 3);
        Mat("ender_pearl", "Ender Pearl", 12, rarity: 3);
        Mat("leather", "Leather", 3);
        Mat("beef", "Raw Beef", 3, smelts: "cooked_beef", nutrition: 3);
        Mat("cooked_beef", "Steak", 5, nutrition: 8);
        Mat("carrot", "Carrot", 2, nutrition: 3);
        Mat("potato", "Potato", 2, nutrition: 1);
        Mat("wither_skeleton_skull", "Wither Skeleton Skull", 60, "gen/face/entity/skeleton/wither_skeleton");
        Mat("sculk_catalyst", "Sculk Catalyst", 80, "block/sculk_catalyst_side");
        Mat("nether_star", "Nether Star", 250);
        Mat("ominous_bottle", "Ominous Bottle", 40);
        Mat("glowstone_dust", "Glowstone Dust", 4);
        Mat("sugar", "Sugar", 1);
        Mat("glass_bottle", "Glass Bottle", 2);
        Mat("stick", "Stick", 1);
        Mat("redstone", "Redstone Dust", 3);

        // One egg per mob of McMobs (which fills its own ById only when it registers, after the items).
        foreach (var (mob, name, rarity, min, max) in new[]
                 {
                     ("zombie", "Zombie", 3, 15, 30), ("skeleton", "Skeleton", 3, 15, 30), ("spider", "Spider", 3, 15, 30),
                     ("creeper", "Creeper", 2, 20, 40), ("witch", "Witch", 2, 25, 45), ("enderman", "Enderman", 2, 30, 55),
                     ("wither_skeleton", "Wither Skeleton", 2, 35, 60), ("warden", "Warden", 0, 80, 140),
                     ("wither", "Wither", 0, 100, 160), ("pillager", "Pillager", 2, 25, 45), ("cow", "Cow", 3, 10, 20),
                 })
            Item(mob + "_spawn_egg", name + " Spawn Egg", McKind.SpawnEgg, $"item/{mob}_spawn_egg", -1, rarity, min, max)
                .MobId = mob;
    }

    /// <summary>
    /// Mathf.RoundToInt rounds halves to even, so a product of exactly x.5 goes to the even
    /// neighbour.
    /// </summary>
    private static void Tool(ToolTier t, McKind kind, string suffix, float damage, float speed, float cost,
        float weight, bool metal)
    {
        var d = Item($"{t.prefix}_{suffix}", $"{Title(t.prefix)} {Title(suffix)}", kind, $"item/{t.prefix}_{suffix}",
            Mathf.RoundToInt(t.price * cost), t.rarity, Mathf.RoundToInt(t.min * cost), Mathf.RoundToInt(t.max * cost),
            durability: t.uses, weight: weight);
        d.Tier = t.tier;
        d.McDamage = damage;
        d.AttackSpeed = speed;
        d.Metal = metal;
    }

    /// <summary>
    /// Defaults are no durability, no ammo and weight 1.05. Price, loot weight and scrap range are
    /// taken as given.
    /// </summary>
    private static McItemDef Item(string id, string name, McKind kind, string texture, int price, int rarity,
        int min, int max, int durability = 0, int ammo = 0, float weight = 1.05f) =>
        Add(new McItemDef
        {
            Id = id, Name = name, Kind = kind, Texture = texture, Price = price, Rarity = rarity,
            MinValue = min, MaxValue = max, Durability = durability, AmmoCount = ammo, Weight = weight,
        });

    // A stack material: out of the shop, worth its unit value each (McItemBase prices the stack).
    private static void Mat(string id, string name, int unit, string texture = null, string smelts = "",
        int nutrition = 0, bool metal = false, int rarity = 0) =>
        Add(new McItemDef
        {
            Id = id, Name = name, Kind = McKind.Material, Texture = texture ?? "item/" + id, Price = -1, Rarity = rarity,
            MinValue = unit, MaxValue = unit, UnitValue = unit, SmeltsTo = smelts, Nutrition = nutrition, Metal = metal,
            Weight = 1.01f,
        });

    /// <summary>
    /// Materials gets only IsMaterial defs, in registration order. A material's saved index is
    /// therefore its position among materials alone.
    /// </summary>
    private static McItemDef Add(McItemDef d)
    {
        All.Add(d);
        ById.Add(d.Id, d);
        if (d.IsMaterial) Materials.Add(d);
        return d;
    }

    /// <summary>
    /// Upper-cases only the first letter, e.g. "netherite" gives "Netherite". An empty word throws.
    /// </summary>
    private static string Title(string word) => char.ToUpperInvariant(word[0]) + word.Substring(1);
}
