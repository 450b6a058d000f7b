using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace MineCompany;

/// <summary>
/// What BepInEx starts: everything else is started by the game through the patches.
/// </summary>
[BepInPlugin("sollavel.minecompany", "MineCompany", "1.0.0")]
public class McPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        // This comes first so the steps below can log. Until it is set, Logger's calls do nothing.
        MineCompany.Logger.Source = Logger;
        McConfig.Bind(Config);
        Logger.LogInfo("Config bound: " + Config.ConfigFilePath);
        McAssets.Init(System.IO.Path.GetDirectoryName(Info.Location));
        var harmony = new Harmony(Info.Metadata.GUID);
        harmony.PatchAll(typeof(McPlugin).Assembly);
        Logger.LogInfo($"Patched {harmony.GetPatchedMethods().Count()} game methods");
        McContent.RegisterAll();
        // Preload takes its sound list from McContent, so registration has to come first.
        McAssets.Preload(McContent.SoundsToPreload());
    }
}

/// <summary>The plug-in's log, for the classes that aren't the plug-in.</summary>
internal static class Logger
{
    internal static ManualLogSource Source;

    internal static void LogInfo(string message) => Source?.LogInfo(message);
    internal static void LogWarning(string message) => Source?.LogWarning(message);
    internal static void LogError(string message) => Source?.LogError(message);
}
