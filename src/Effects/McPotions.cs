/*
 * Effect metadata, timed effect stacks and potion types, together with a registry of potion types
 * filled once by the static constructor. Each potion type holds a base list of effect stacks and
 * optional long and strong lists; Effects returns the requested one and falls back to the base
 * list when that variant is missing. The potion colour is a weighted mix of the base effects'
 * colours, read through McEffects.Info. The golden apple lists are separate stack arrays that are
 * never entered in the registry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Effects;

/// <summary>Display and behaviour data for one effect.</summary>
internal sealed class McEffectInfo
{
    internal McEffect Id;
    internal string Name = "";
    internal string Icon = "";
    internal Color Color;
    internal bool Beneficial;
    internal bool Instant;      // instant health/damage: applied once, not over time
}

/// <summary>An effect at an amplifier for <c>ticks</c> ticks (20 per second).</summary>
internal readonly struct McEffectStack
{
    internal readonly McEffect Effect;
    /// <summary>
    /// Zero-based: amplifier 0 is level I, 1 is level II.
    /// </summary>
    internal readonly int Amplifier;
    /// <summary>
    /// E.g. 3600 ticks is 180 seconds, and 1 tick marks an instant effect.
    /// </summary>
    internal readonly int Ticks;

    internal McEffectStack(McEffect effect, int amplifier, int ticks)
    {
        Effect = effect;
        Amplifier = amplifier;
        Ticks = ticks;
    }
}

internal sealed class McPotionType
{
    internal string Id = "";
    internal string Title = "";                     // "Night Vision"
    internal McEffectStack[] Base = System.Array.Empty<McEffectStack>();
    /// <summary>
    /// Null means the potion has no such variant; Effects then returns Base.
    /// </summary>
    internal McEffectStack[] Long;                  // extended (redstone) version
    internal McEffectStack[] Strong;                // level-II (glowstone) / amplified version

    /// <summary>The effects of a potion of this type at the given variant.</summary>
    internal McEffectStack[] Effects(PotionVariant v)
    {
        // E.g. asking Healing for its Long variant returns its Base list, because Healing
        // registers Long as null.
        return v == PotionVariant.Long && Long != null ? Long
            : v == PotionVariant.Strong && Strong != null ? Strong
            : Base;
    }

    /// <summary>Liquid colour (Minecraft's PotionUtils.getColor: weighted average).</summary>
    internal Color Color
    {
        get
        {
            // Only the Base list is used, so long and strong variants share one colour.
            float r = 0, g = 0, b = 0, w = 0;
            foreach (var e in Base)
            {
                var c = McEffects.Info(e.Effect).Color;
                // Each effect is weighted by its level, e.g. turtle master weighs Slowness
                // (amplifier 3) at 4 and Resistance (amplifier 2) at 3, so each channel is (4*slow
                // + 3*res)/7.
                int count = e.Amplifier + 1;
                r += c.r * count;
                g += c.g * count;
                b += c.b * count;
                w += count;
            }
            // A type with an empty Base list falls back to plain blue.
            return w > 0 ? new Color(r / w, g / w, b / w) : Color.blue;
        }
    }
}

/// <summary>Minecraft potion types and their effect lists.</summary>
internal static class McPotions
{
    /// <summary>
    /// All keeps registration order; ById maps ids to the same objects, and a repeated id would
    /// overwrite its dictionary entry while both stay in All.
    /// </summary>
    internal static readonly List<McPotionType> All = new();
    internal static readonly Dictionary<string, McPotionType> ById = new();

    private static McEffectStack E(McEffect e, int amp, int ticks) => new(e, amp, ticks);

    /// <summary>
    /// Stack lists for the apples, kept apart from the potion registry.
    /// </summary>
    internal static readonly McEffectStack[] GoldenApple =
    [
        E(McEffect.Regeneration, 1, 100),
        E(McEffect.Absorption, 0, 2400),
    ];

    internal static readonly McEffectStack[] EnchantedGoldenApple =
    [
        E(McEffect.Regeneration, 1, 400),
        E(McEffect.Absorption, 3, 2400),
        E(McEffect.Resistance, 0, 6000),
        E(McEffect.FireResistance, 0, 6000),
    ];

    /// <summary>
    /// Runs before the first use of any static member, after the field initializers, so both All
    /// and ById are full from the first lookup.
    /// </summary>
    static McPotions()
    {
        Add("night_vision", "Night Vision",
            [E(McEffect.NightVision, 0, 3600)],
            [E(McEffect.NightVision, 0, 9600)], null);
        Add("invisibility", "Invisibility",
            [E(McEffect.Invisibility, 0, 3600)],
            [E(McEffect.Invisibility, 0, 9600)], null);
        Add("leaping", "Leaping",
            [E(McEffect.JumpBoost, 0, 3600)],
            [E(McEffect.JumpBoost, 0, 9600)],
            [E(McEffect.JumpBoost, 1, 1800)]);
        Add("fire_resistance", "Fire Resistance",
            [E(McEffect.FireResistance, 0, 3600)],
            [E(McEffect.FireResistance, 0, 9600)], null);
        Add("swiftness", "Swiftness",
            [E(McEffect.Speed, 0, 3600)],
            [E(McEffect.Speed, 0, 9600)],
            [E(McEffect.Speed, 1, 1800)]);
        Add("slowness", "Slowness",
            [E(McEffect.Slowness, 0, 1800)],
            [E(McEffect.Slowness, 0, 4800)],
            [E(McEffect.Slowness, 3, 400)]);
        Add("turtle_master", "the Turtle Master",
            [E(McEffect.Slowness, 3, 400), E(McEffect.Resistance, 2, 400)],
            [E(McEffect.Slowness, 3, 800), E(McEffect.Resistance, 2, 800)],
            [E(McEffect.Slowness, 5, 400), E(McEffect.Resistance, 3, 400)]);
        Add("water_breathing", "Water Breathing",
            [E(McEffect.WaterBreathing, 0, 3600)],
            [E(McEffect.WaterBreathing, 0, 9600)], null);
        // Instant effects last a single tick and have no long variant; the strong variant raises
        // the amplifier instead.
        Add("healing", "Healing",
            [E(McEffect.InstantHealth, 0, 1)], null,
            [E(McEffect.InstantHealth, 1, 1)]);
        Add("harming", "Harming",
            [E(McEffect.InstantDamage, 0, 1)], null,
            [E(McEffect.InstantDamage, 1, 1)]);
        Add("poison", "Poison",
            [E(McEffect.Poison, 0, 900)],
            [E(McEffect.Poison, 0, 1800)],
            [E(McEffect.Poison, 1, 432)]);
        Add("regeneration", "Regeneration",
            [E(McEffect.Regeneration, 0, 900)],
            [E(McEffect.Regeneration, 0, 1800)],
            [E(McEffect.Regeneration, 1, 450)]);
        Add("strength", "Strength",
            [E(McEffect.Strength, 0, 3600)],
            [E(McEffect.Strength, 0, 9600)],
            [E(McEffect.Strength, 1, 1800)]);
        Add("weakness", "Weakness",
            [E(McEffect.Weakness, 0, 1800)],
            [E(McEffect.Weakness, 0, 4800)], null);
        Add("slow_falling", "Slow Falling",
            [E(McEffect.SlowFalling, 0, 1800)],
            [E(McEffect.SlowFalling, 0, 4800)], null);
    }

    /// <summary>
    /// The arrays are stored as passed, not copied, so changing one later also changes the
    /// registered potion.
    /// </summary>
    private static void Add(string id, string title, McEffectStack[] baseStacks, McEffectStack[] longStacks, McEffectStack[] strongStacks)
    {
        var t = new McPotionType { Id = id, Title = title, Base = baseStacks, Long = longStacks, Strong = strongStacks };
        All.Add(t);
        ById[id] = t;
    }

    /// <summary>Roman numeral suffix for an amplifier (0 -> "", 1 -> " II", ...).</summary>
    internal static string Roman(int amplifier) => amplifier switch
    {
        0 => "",
        1 => " II",
        2 => " III",
        3 => " IV",
        4 => " V",
        5 => " VI",
        _ => " " + (amplifier + 1),
    };
}
