/*
 * Checks in one start that every item def sits in the game's item list, that 11 of the mod's mob
 * types appear on some moon's spawn list, that the plugin's Harmony patch covers
 * GeneratedFloorPostProcessing, and that three seconds of frames log no exceptions.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace MineCompany.Tests;

public class StartTests
{
    [Fact]
    public void StartRegistersEveryItemAndMobAndPatchesTheGame()
    {
        Host.Session();
        var items = StartOfRound.Instance.allItemsList.itemsList;
        Assert.All(McItemDefs.All, d => Assert.Contains(McContent.Items[d.Id], items));
        var mobs = StartOfRound.Instance.levels.SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
            .Select(e => e.enemyType.enemyName).Distinct().ToList();
        // Matched by enemyName across inside, outside and daytime lists, each type counted once.
        Assert.Equal(11, Mobs.McMobs.Types.Values.Count(t => mobs.Contains(t.enemyName)));
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "GeneratedFloorPostProcessing"
            && Harmony.GetPatchInfo(m).Owners.Contains(Host.Plugin.Info.Metadata.GUID));
        Host.Frames(3f);
        Assert.Empty(UnityEngine.EngineDriver.Exceptions);
    }
}
