namespace MineCompany.Effects;

/// The effects, in the order of McEffects' Infos table: McNet sends them as a byte and takes
/// only those up to SlowFalling from other players (Absorption and Invulnerable stay local).
internal enum McEffect
{
    Speed, Slowness, Strength, InstantHealth, InstantDamage, JumpBoost, Regeneration, Resistance,
    FireResistance, WaterBreathing, Invisibility, NightVision, Weakness, Poison, Wither, Darkness,
    SlowFalling, Absorption, Invulnerable,
}

/// A potion's strength: sent and saved as an int, clamped to 0..2.
internal enum PotionVariant { Base = 0, Long, Strong }
