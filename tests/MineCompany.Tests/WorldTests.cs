/*
 * Exercises the mod's world content end to end on a hosted session: rolled loot state surviving a
 * save and reload, ore blocks placed in facility walls and on the ground and cleared at day's end,
 * mining with tier- and enchantment-dependent drops, item meshes built from textures, and the
 * furnace and crafting table as ship stations. The helpers at the bottom share one player,
 * Host.Me: NewSave starts a host on a fresh file, AtStations puts the player between the two
 * stations, Use hands the held item to a station, Row finds a menu entry by its label, and Ore
 * loads a map and aims the player at a chosen ore. Tests that change config values restore them in
 * finally so later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MineCompany.Armor;
using MineCompany.Effects;
using MineCompany.Items;
using MineCompany.World;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xunit;
using Object = UnityEngine.Object;

namespace MineCompany.Tests;

public class WorldTests
{
    [Fact]
    public void LootRollsItsStateAndShipItemsKeepItThroughSaveAndLoad()
    {
        // Kept so the finally block can restore the value even if an assertion throws.
        var chance = McConfig.EnchantedLootChance.Value;
        try
        {
            NewSave("WorldLoot");
            // A chance of 1 makes every enchantable loot item carry enchantments, which the first
            // assertion relies on.
            McConfig.EnchantedLootChance.Value = 1f;
            UnityEngine.Random.InitState(4); // potion variants
            GameSession.LoadMoon("Rend", 4);
            var loot = RoundManager.Instance.spawnedScrap.OfType<McItemBase>().ToList();
            // Kinds with no enchantment slots cannot hold any, so only the others are required to;
            // mcId labels a failure.
            Assert.All(loot.Where(i => Enchantments.Slots(i.Def.Kind).Length > 0), i => Assert.True(i.Enchants.Any, i.mcId));
            // Wear is at most 40% of durability: with durability 250 it lies between 0 and 100.
            Assert.All(loot.Where(i => i.Def.Durability > 0), i => Assert.InRange(i.DamageTaken, 0, i.Def.Durability * 0.4));
            // At least one piece must be worn, so the roll cannot always give zero wear.
            Assert.Contains(loot, i => i.DamageTaken > 0);
            // Ammo items arrive with at least one round, never an empty pack.
            Assert.All(loot.Where(i => i.Def.AmmoCount > 0), i => Assert.InRange(i.Ammo, 1, i.Def.AmmoCount));
            Assert.Contains(loot, i => i is McConsumable { Variant: not PotionVariant.Base });

            // Carried into the ship, saved at take-off, back in the next session.
            var ship = StartOfRound.Instance.elevatorTransform;
            // Each item is moved into the ship and flagged as in the ship room so the save at
            // take-off includes it.
            foreach (var i in loot)
            {
                i.transform.SetParent(ship, false);
                i.transform.localPosition = new Vector3(2f, 0.2f, 1f);
                i.isInShipRoom = i.isInElevator = true;
            }
            // States sorts its strings, so the comparison after reload does not depend on the
            // order objects are found in.
            var before = States(loot);
            GameNetworkManager.Instance.SaveGame();
            // Starting a host on the same save file loads the ship items again.
            GameSession.StartHost("WorldLoot");
            Assert.Equal(before, States(Object.FindObjectsOfType<McItemBase>()));

            // Shop price: the table's price for arrows.
            int credits = GameSession.Terminal.groupCredits;
            GameSession.TypeIntoTerminal("buy arrows");
            GameSession.TypeIntoTerminal("confirm");
            Assert.Equal(credits - McItemDefs.ById["arrows"].Price, GameSession.Terminal.groupCredits);
        }
        finally { McConfig.EnchantedLootChance.Value = chance; }
    }

    [Fact]
    public void OresGrowInFacilityWallsAndOnTheGroundAndGoAtTheEndOfTheDay()
    {
        Host.Session(null);
        GameSession.LoadMoon("Experimentation", 1);
        float b = McConfig.BlockSize.Value;
        // Facility ores lie far below y -80, outside ores above it, which is how the two groups
        // are told apart.
        var inside = McOreBlock.Spawned.Where(o => o.transform.position.y < -80f).ToList();
        var outside = McOreBlock.Spawned.Except(inside).ToList();
        Assert.NotEmpty(inside);
        Assert.NotEmpty(outside);
        // Sunk into a facility wall (the walls' inner faces are 22 from its middle) or the ground outside.
        Assert.All(inside, o =>
        {
            var p = o.transform.position - GameSession.FacilityOrigin;
            // The larger of |x| and |z| is the distance to the nearest of the square facility's
            // walls; minus 22 it is the depth into the wall, for example |z| 22.3 gives 0.3, which
            // must be at most half a block.
            Assert.InRange(Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)) - 22f, 0f, 0.5f * b);
        });
        // Outside ores are sunk between half a block below the ground and ground level.
        Assert.All(outside, o => Assert.InRange(o.transform.position.y, -0.5f * b, 0f));
        // Experimentation is not a debris moon, so no ancient debris may appear on it.
        Assert.DoesNotContain(McOreBlock.Spawned, o => o.Type.Id == "ancient_debris");

        GameSession.EndDay();
        Host.Frames(0.1f);
        // Checks the scene itself, not only the Spawned list.
        Assert.Empty(Object.FindObjectsOfType<McOreBlock>());

        GameSession.LoadMoon("Rend", 1); // one of the configured debris moons
        Assert.Contains(McOreBlock.Spawned, o => o.Type.Id == "ancient_debris");
    }

    [Fact]
    public void PickaxeHeldOnAnOreCracksItAndBreaksItIntoItsDropAndDebris()
    {
        var block = Ore("deepslate_iron_ore");
        var pick = Host.Hold<McMeleeWeapon>("iron_pickaxe");
        // Records each distinct material the block shows; the first is the uncracked look.
        var looks = new List<Material> { block.view.sharedMaterial };
        Assert.NotNull(looks[0]);
        pick.UseItemOnClient(true);
        // Stepped one frame at a time so no crack stage is missed; the loop stops at 3 s or once
        // the block is destroyed or despawned.
        for (float t = 0; t < 3f && block != null && block.IsSpawned; t += GameSession.FrameTime)
        {
            EngineDriver.Step(GameSession.FrameTime);
            // Unity's == reports a destroyed object as null, so a block removed during this step
            // is skipped.
            if (block != null && block.view.sharedMaterial != looks[^1]) looks.Add(block.view.sharedMaterial);
        }
        pick.UseItemOnClient(false);
        Assert.True(block == null || !block.IsSpawned, "broken");
        // The original look plus at least five crack stages.
        Assert.True(looks.Count >= 6, $"{looks.Count} looks while cracking");
        // No material repeats, so the cracks only ever advance.
        Assert.Equal(looks.Count, looks.Distinct().Count());
        Assert.Equal(1, Drops("raw_iron"));

        // Debris in the texture's own two colours.
        var debris = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "mc_particle").ToList();
        Assert.NotEmpty(debris);
        var mpb = new MaterialPropertyBlock();
        // Each debris renderer's colour comes from its own property block and must be one of the
        // two listed colours.
        Assert.All(debris, r =>
        {
            r.GetPropertyBlock(mpb);
            Color32 c = mpb.GetColor("_BaseColor");
            Assert.Contains((c.r, c.g, c.b), new[] { ((byte)216, (byte)175, (byte)147), ((byte)70, (byte)70, (byte)75) });
        });
    }

    // A wooden pickaxe is below copper's level: Efficiency V still breaks it quickly, for nothing.
    // Silk Touch gives one raw copper where copper ore drops 2-5.
    [Theory]
    [InlineData("wooden_pickaxe", "Efficiency", 5, 0)]
    [InlineData("iron_pickaxe", "SilkTouch", 1, 1)]
    public void ToolTierAndEnchantmentsDecideTheDrop(string tool, string ench, int level, int drops)
    {
        var block = Ore("deepslate_copper_ore");
        // A set with just the named enchantment at the given level, packed into the form Hold
        // takes in the middle of its tuple.
        var packed = EnchSet.From(McKind.Pickaxe, new Dictionary<Ench, int> { [Enum.Parse<Ench>(ench)] = level }).Packed;
        var pick = Host.Hold<McMeleeWeapon>(tool, (0, packed, 0));
        pick.UseItemOnClient(true);
        // Polled every 0.1 s for up to 1.5 s, stopping as soon as the block is gone.
        for (float t = 0; t < 1.5f && block != null && block.IsSpawned; t += 0.1f) Host.Frames(0.1f);
        pick.UseItemOnClient(false);
        Assert.True(block == null || !block.IsSpawned, "broken");
        Assert.Equal(drops, Drops("raw_copper"));
    }

    [Fact]
    public void ItemMeshesFollowTheirTexturesAndAMissingOneLeavesNoneAndLogsOnce()
    {
        Host.Session(null);
        // The mesh comes from the registered prefab, not from a held instance.
        Mesh MeshOf(string id) => McContent.Items[id].spawnPrefab.GetComponent<McItemBase>().modelFilter.sharedMesh;
        Vector3 Size(string id) => MeshOf(id).bounds.size;
        // Near compares within 1e-3, so float error in the built mesh does not fail the check.
        Assert.Equal(new Vector3(0.64f, 0.64f, 0.04f), Size("iron_sword"), new Near());
        Assert.Equal(new Vector3(0.32f, 0.32f, 0.04f), Size("diamond"), new Near()); // 8 opaque pixels of 16
        // Coal has no mesh at all.
        Assert.Null(MeshOf("coal"));

        var log = new StringWriter();
        var console = Console.Out;
        // Console output is captured to count log lines; the finally block puts the real writer
        // back.
        Console.SetOut(log);
        try
        {
            Assert.Null(McModels.MeshFor("item/world_missing"));
            Assert.Null(McModels.MaterialFor("item/world_missing"));
            Assert.Null(Host.Hold<McStack>("coal").modelFilter.sharedMesh);
        }
        finally { Console.SetOut(console); }
        // Three lookups of the missing texture must produce exactly one log line.
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("Missing texture") && l.Contains("world_missing"));
        Assert.DoesNotContain("item/coal", log.ToString()); // logged at the start, not again
    }

    [Fact]
    public void FurnaceSmeltsALoadedStackAndHandsOutTheIngotsAtTheirValue()
    {
        var (seconds, worth) = (McConfig.FurnaceSecondsPerItem.Value, McConfig.MaterialValueMultiplier.Value);
        try
        {
            Host.Session(null);
            AtStations();
            // 2 s per item makes three raw iron take 6 s in all.
            McConfig.FurnaceSecondsPerItem.Value = 2f;
            McConfig.MaterialValueMultiplier.Value = 2f;
            Host.Hold<McStack>("raw_iron", (3, 0, 0));
            // The whole held stack goes into the furnace, leaving the hands empty.
            Use(McStations.Furnace);
            Assert.Null(Host.Me.currentlyHeldObjectServer);
            Host.Frames(0.5f);
            Assert.Equal("Smelting Raw Iron x3 (5 s)", McStations.Furnace.trigger.hoverTip); // 1.1 s of 6 gone
            Host.Frames(5.5f);
            Use(McStations.Furnace);
            var ingots = Assert.IsType<McStack>(Host.Me.currentlyHeldObjectServer);
            Assert.Equal(("iron_ingot", 3), (ingots.mcId, ingots.Count));
            // 3 ingots x unit value x multiplier 2.
            Assert.Equal(3 * McItemDefs.ById["iron_ingot"].UnitValue * 2, ingots.scrapValue); // count x unit x multiplier
        }
        finally { (McConfig.FurnaceSecondsPerItem.Value, McConfig.MaterialValueMultiplier.Value) = (seconds, worth); }
    }

    [Fact]
    public void CraftingMenuCraftsTakesOutTakesArmourOffAndUpgradesToNetherite()
    {
        Host.Session(null);
        AtStations();
        // Each stack is held and put into the table in turn, which stores it.
        foreach (var (id, n) in new[] { ("iron_ingot", 3), ("coal", 5), ("netherite_ingot", 1) })
        {
            Host.Hold<McStack>(id, (n, 0, 0));
            Use(McStations.Table);
        }
        Host.Hold<McArmorItem>("iron_helmet").UseItemOnClient(true);
        Host.Frames(0.6f);
        Assert.True(McArmor.Any(0));

        // With nothing in hand, using the table opens its menu instead of storing an item.
        Use(McStations.Table); // empty hands open the menu
        Assert.True(Row("Iron Pickaxe").craftable);
        Row("Iron Pickaxe").button.Press();
        Host.Frames(0.6f);
        Assert.Equal("iron_pickaxe", (Host.Me.currentlyHeldObjectServer as McItemBase)?.mcId);
        Assert.Equal(0, McStations.Table.Count("iron_ingot"));
        // The three ingots went into the pickaxe, so the row is greyed; the second press must add
        // no second weapon.
        Assert.False(Row("Iron Pickaxe").craftable); // too few now: choosing it does nothing
        Row("Iron Pickaxe").button.Press();
        Host.Frames(0.6f);
        Assert.Single(Object.FindObjectsOfType<McMeleeWeapon>());

        Row("Take out Coal").button.Press();
        Host.Frames(0.6f);
        Assert.Equal(("coal", 5), Host.Me.currentlyHeldObjectServer is McStack s ? (s.mcId, s.Count) : default);
        Row("Take off armour").button.Press();
        Host.Frames(0.6f);
        Assert.Equal("iron_helmet", (Host.Me.currentlyHeldObjectServer as McItemBase)?.mcId);
        Assert.False(McArmor.Any(0));
        Assert.False(Row("Take off armour").craftable); // greyed as soon as nothing is worn
        Row("Close").button.Press();

        // Netherite upgrade keeps the enchantments and wear.
        var sword = Host.Hold<McMeleeWeapon>("diamond_sword", (0, 5, 40));
        // Holding the diamond sword while the table stores a netherite ingot turns it into the
        // netherite sword.
        Use(McStations.Table);
        var up = Assert.IsType<McMeleeWeapon>(Host.Me.currentlyHeldObjectServer);
        Assert.Equal(("netherite_sword", 5, 40), (up.mcId, up.EnchPacked, up.DamageTaken));
        Assert.True(sword == null || !sword.IsSpawned);
    }

    [Fact]
    public void StationsKeepTheirContentsThroughSaveAndAreEmptiedWithTheShip()
    {
        var seconds = McConfig.FurnaceSecondsPerItem.Value;
        try
        {
            NewSave("WorldStations");
            AtStations();
            // 100 s per item keeps the gold from finishing before the save.
            McConfig.FurnaceSecondsPerItem.Value = 100f;
            Host.Hold<McStack>("raw_gold", (2, 0, 0));
            Use(McStations.Furnace);
            Host.Hold<McStack>("coal", (7, 0, 0));
            Use(McStations.Table);
            GameNetworkManager.Instance.SaveGame();

            GameSession.StartHost("WorldStations");
            AtStations();
            // After reload, 0.5 s per item lets both ingots finish within the 1.5 s below.
            McConfig.FurnaceSecondsPerItem.Value = 0.5f;
            Assert.Equal(7, McStations.Table.Count("coal"));
            Host.Frames(1.5f);
            Assert.StartsWith("Take Gold Ingot x2", McStations.Furnace.trigger.hoverTip);
            // Resetting the ship must empty both stations: the table's coal and the furnace's
            // ingots.
            StartOfRound.Instance.ResetShip();
            Assert.Equal(0, McStations.Table.Count("coal"));
            Use(McStations.Furnace);
            Assert.Null(Host.Me.currentlyHeldObjectServer);
        }
        finally { McConfig.FurnaceSecondsPerItem.Value = seconds; }
    }

    // ---- helpers ----

    // A new host on a save file of its own, emptied first.
    static void NewSave(string save)
    {
        if (Host.Plugin == null) Host.Start();
        // ES3.Directory is where the game keeps save files; deleting the file makes the save start
        // empty.
        var file = Path.Combine(ES3.Directory, save);
        if (File.Exists(file)) File.Delete(file);
        GameSession.StartHost(save);
    }

    // The player stands between the furnace and the crafting table.
    static void AtStations()
    {
        // A point fixed relative to the ship, so it stays correct wherever the ship is.
        Host.Me.TeleportPlayer(StartOfRound.Instance.elevatorTransform.TransformPoint(new Vector3(3.2f, 0f, -2.6f)));
        Host.Frames(0.1f);
    }

    static void Use(McStation station)
    {
        Host.Frames(0.05f); // the trigger takes its state from what is held
        station.trigger.Interact(Host.Me.transform);
        // Waits for the interaction to take effect before the caller checks the result.
        Host.Frames(0.6f);
    }

    static (bool craftable, Button button) Row(string label)
    {
        // First throws when no text starts with the label, so a missing row fails the test.
        var text = Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.text.StartsWith(label));
        // White text marks an enabled row; its button sits on the text's parent.
        return (text.color == Color.white, text.transform.parent.GetComponent<Button>());
    }

    // A session on Experimentation whose map has this ore in the facility walls, and the player facing one.
    static McOreBlock Ore(string id)
    {
        Host.Session(null);
        GameSession.LoadMoon("Experimentation", 3);
        // The first ore of this id inside the facility, below y -80.
        var block = McOreBlock.Spawned.First(o => o.Type.Id == id && o.transform.position.y < -80f);
        var n = block.transform.forward;
        // Two units out from the block along its forward, flattened so the player stands level
        // with it.
        var at = block.transform.position + new Vector3(n.x, 0f, n.z).normalized * 2f;
        // Kept at the facility's floor height so the player is not placed inside the wall.
        Host.Me.TeleportPlayer(new Vector3(at.x, GameSession.FacilityOrigin.y, at.z));
        Host.Frames(0.1f);
        var cam = Host.Me.gameplayCamera.transform;
        // The camera is aimed straight at the block so the pickaxe swing finds it.
        cam.rotation = Quaternion.LookRotation(block.transform.position - cam.position);
        return block;
    }

    /// <summary>
    /// Adds up the counts of every stack with this id, wherever it lies.
    /// </summary>
    static int Drops(string id) => Object.FindObjectsOfType<McStack>().Where(s => s.mcId == id).Sum(s => s.Count);

    /// <summary>
    /// Variant prints empty for items that are not consumables.
    /// </summary>
    static List<string> States(IEnumerable<McItemBase> items) => items
        .Select(i => $"{i.mcId} e{i.EnchPacked} d{i.DamageTaken} a{i.Ammo} v{(i as McConsumable)?.Variant}")
        .OrderBy(s => s).ToList();

    sealed class Near : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-3f;
        /// <summary>
        /// A constant hash puts every vector in one bucket, so vectors that Equals treats as close
        /// are never separated by their hash.
        /// </summary>
        public int GetHashCode(Vector3 v) => 0;
    }
}
