using System.Linq;
using HarmonyLib;

namespace MineCompany.Patches;

/// <summary>
/// After Terminal.RemovePunctuation, item names of several words, written with spaces or run together, become their hyphenated form so the terminal can match them. Longer names go first.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.RemovePunctuation))]
static class TerminalNamesPatch
{
    static (string name, string spaced, string hyphen)[] _names;

    static void Postfix(ref string __result)
    {
        // Built once. Longest first, so a shorter name inside a longer one cannot hyphenate part
        // of it early.
        _names ??= McItemDefs.All.Select(d => d.Name.ToLowerInvariant()).Where(n => n.Contains(' ')).OrderByDescending(n => n.Length)
            .Select(n => (name: n, spaced: n.Replace(" ", ""), hyphen: n.Replace(" ", "-"))).ToArray();
        foreach (var (name, spaced, hyphen) in _names)
        {
            __result = __result.Replace(name, hyphen);
            // The run-together form covers input typed without spaces.
            __result = __result.Replace(spaced, hyphen);
        }
    }
}
