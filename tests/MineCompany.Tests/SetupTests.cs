/*
 * Checks that a started session puts the mod's content into the shop, the moons' spawn lists and
 * their scrap tables, and that the config file on disk both describes each option and drives that
 * content. The helpers read live game state, so each test first calls Host.Session and then
 * queries through Moon, Weight and Price. The config test edits the file, restarts the plugin with
 * Host.Start so the file is read again, and always writes the original text back and restarts so
 * later tests see the defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using MineCompany.Mobs;
using Xunit;

namespace MineCompany.Tests;

public class SetupTests
{
    /// <summary>
    /// First throws when no level name contains the text, so a misspelt moon fails loudly instead
    /// of passing.
    /// </summary>
    static SelectableLevel Moon(string name) => StartOfRound.Instance.levels.First(l => l.PlanetName.Contains(name));

    /// <summary>
    /// An absent entry counts as weight 0, so a disabled mob and a zero-weight mob read the same.
    /// </summary>
    static int Weight(List<SpawnableEnemyWithRarity> list, string mob) =>
        list.FirstOrDefault(e => e.enemyType == McMobs.Types[mob])?.rarity ?? 0;

    /// <summary>
    /// Matches the registered Item by reference; -1 means it is not for sale at all.
    /// </summary>
    static int Price(string id) => GameSession.Terminal.buyableItemsList.FirstOrDefault(i => i == McContent.Items[id])?.creditsWorth ?? -1;

    [Fact]
    public void ConfigFileListsEveryOptionAndEditsApplyOnTheNextStart()
    {
        Host.Session();
        string path = Host.Plugin.Config.ConfigFilePath, original = File.ReadAllText(path);
        // Every static non-public field of McConfig is taken as a config entry, so the cast throws
        // if one is anything else.
        var options = typeof(McConfig).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        Assert.NotEmpty(options);
        // Each entry must appear with the header block BepInEx writes above it: description,
        // setting type, then default value.
        Assert.All(options, o => Assert.Contains($"## {o.Description}\n# Setting type: {o.SettingType.Name}\n# Default value: ", original));
        Assert.All(options, o => Assert.Matches($"(?m)^{o.Key} = ", original));
        try
        {
            // The mixed case and the spaces round the comma are part of the edit; the assertions
            // below expect both mobs gone anyway.
            string edited = Regex.Replace(original, "(?m)^DisabledMobs = .*$", "DisabledMobs = Zombie , witch");
            edited = Regex.Replace(edited, "(?m)^PriceMultiplier = .*$", "PriceMultiplier = 2");
            edited = Regex.Replace(edited, "(?m)^SpawnMultiplier = .*$", "SpawnMultiplier = 2");
            edited = Regex.Replace(edited, "(?m)^LootWeightMultiplier = .*$", "LootWeightMultiplier = 0");
            File.WriteAllText(path, edited);
            // The new values are only read when the plugin starts again.
            Host.Start();
            Host.Session();
            Assert.Equal(2 * 35, Price("fishing_rod"));
            var exp = Moon("Experimentation");
            Assert.Equal(0, Weight(exp.Enemies, "zombie") + Weight(exp.OutsideEnemies, "zombie") + Weight(exp.Enemies, "witch"));
            // Skeleton's default weight 30 times SpawnMultiplier 2 gives 60.
            Assert.Equal(2 * 30, Weight(exp.Enemies, "skeleton"));
            // A loot multiplier of 0 must drop the mod's scrap entries entirely, not leave them in
            // at weight zero.
            Assert.DoesNotContain(exp.spawnableScrap, s => McContent.Items.ContainsValue(s.spawnableItem));
            Assert.Contains("DisabledMobs = Zombie , witch", File.ReadAllText(path)); // the user's edit is kept
        }
        finally
        {
            // Restoring in finally keeps a failed assertion from leaving the edited file for other
            // tests.
            File.WriteAllText(path, original);
            Host.Start();
        }
        Host.Session();
        Assert.Equal(35, Price("fishing_rod"));
        Assert.Equal(35, Weight(Moon("Experimentation").Enemies, "zombie"));
    }

    [Fact]
    public void ShopScrapAndMoonsHoldTheRegisteredContent()
    {
        Host.Session();
        // Defs with a negative price are not sold, so only the others are compared with the
        // terminal.
        Assert.All(McItemDefs.All.Where(d => d.Price >= 0), d => Assert.Equal(d.Price, Price(d.Id)));
        var exp = Moon("Experimentation");
        // Mathf.RoundToInt rounds halves to even, so a rarity of 5 gives 2.5, then 2; together
        // with the check for at least 1 below, a rarity of 1 would give 0 and fail.
        static int Loot(McItemDef d) => UnityEngine.Mathf.RoundToInt(d.Rarity * 0.5f); // LootWeightMultiplier's default
        Assert.All(McItemDefs.All.Where(d => d.Rarity > 0), d =>
            Assert.Contains(exp.spawnableScrap, s => s.spawnableItem == McContent.Items[d.Id] && s.rarity == Loot(d) && s.rarity >= 1));
        Assert.Equal((35, 25, 0), (Weight(exp.Enemies, "zombie"), Weight(exp.OutsideEnemies, "zombie"), Weight(exp.DaytimeEnemies, "zombie")));
        Assert.Equal((0, 30), (Weight(exp.Enemies, "cow"), Weight(exp.DaytimeEnemies, "cow")));
        // Debris moons match by substring of the planet name, just as Moon does.
        var debris = McConfig.DebrisMoons.Value.Split(',');
        Assert.All(StartOfRound.Instance.levels, l =>
            Assert.Equal(debris.Any(m => l.PlanetName.Contains(m)) ? 10 : 0, Weight(l.Enemies, "wither_skeleton")));
    }

    [Fact]
    public void TerminalBuysItemNamesTypedSpacedOrRunTogetherAndTheShipDeliversThem()
    {
        Host.Session(null);
        var terminal = GameSession.Terminal;
        // 300 credits cover both purchases, leaving 300 - 135 - 150 = 15.
        terminal.groupCredits = 300;
        // Unpatched, "iron" alone would match the first iron item, the sword.
        Assert.Contains("Iron Pickaxe", GameSession.TypeIntoTerminal("buy iron pickaxe"));
        GameSession.TypeIntoTerminal("confirm");
        Assert.Contains("Golden Apple", GameSession.TypeIntoTerminal("buy goldenapple"));
        GameSession.TypeIntoTerminal("confirm");
        Assert.Equal(300 - 135 - 150, terminal.groupCredits);

        // Landing is what brings the bought items out of the ship's delivery into propsContainer.
        GameSession.LoadMoon("Experimentation");
        var delivered = StartOfRound.Instance.propsContainer.GetComponentsInChildren<GrabbableObject>().Select(g => g.itemProperties).ToList();
        Assert.Contains(McContent.Items["iron_pickaxe"], delivered);
        Assert.Contains(McContent.Items["golden_apple"], delivered);
    }

    [Fact]
    public void NightOnlyMobsSpawnOnlyAtNight()
    {
        Host.Session();
        var rm = RoundManager.Instance;
        var exp = Moon("Experimentation");
        var night = exp.OutsideEnemies.Where(e => e.enemyType == McMobs.Types["wither"] || e.enemyType == McMobs.Types["pillager"]).ToList();
        Assert.Equal(2, night.Count);
        float power = 0;
        // The two calls differ only in the last argument: at 0.4 neither night mob may spawn, at
        // 0.8 one must.
        Assert.Null(rm.SpawnRandomEnemy(night, rm.outsideAINodes, ref power, 100, 0.4f));
        Assert.IsAssignableFrom<McMob>(rm.SpawnRandomEnemy(night, rm.outsideAINodes, ref power, 100, 0.8f));
    }
}
