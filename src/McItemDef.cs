namespace MineCompany;

/// <summary>
/// Everything decided about an item, as plain data.
/// </summary>
internal sealed class McItemDef
{
    internal string Id = "";
    internal string Name = "";
    internal McKind Kind;
    internal McTier Tier;
    internal float McDamage;            // the number in the tooltip, and the one we deal
    internal float AttackSpeed;
    internal int Durability;
    internal string Texture = "";
    internal float Weight = 1.05f;
    internal int Price;                  // -1 keeps it out of the shop
    internal int Rarity;                 // LethalLib spawn weight per moon
    internal int MinValue;
    internal int MaxValue;
    internal string PotionId = "";
    internal int AmmoCount;
    internal int UnitValue;
    internal bool Metal;                 // counts as metal whatever the tier
    internal string SmeltsTo = "";       // the item this one becomes in the smelter, or empty
    internal string Equipment = "";
    internal string MobId = "";          // the mob an egg spawns
    internal int Armor;
    internal float Toughness;
    internal float KnockbackResistance;
    internal int Nutrition;          // points on the hunger bar

    internal bool IsMelee => Kind is McKind.Sword or McKind.Axe or McKind.Pickaxe;
    internal bool IsRanged => Kind is McKind.Bow or McKind.Crossbow;
    internal bool IsAmmo => Kind is McKind.Arrows or McKind.Bolts;
    internal bool IsConsumable => Kind is McKind.Potion or McKind.Food or McKind.MilkBucket or McKind.Bucket;
    internal bool IsMaterial => Kind == McKind.Material;
    /// <summary>
    /// Relies on Helmet through Boots being contiguous in McKind.
    /// </summary>
    internal bool IsArmor => Kind is >= McKind.Helmet and <= McKind.Boots;
    /// <summary>
    /// 0 for Helmet, counting up in enum order. Only meaningful when IsArmor.
    /// </summary>
    internal int ArmorSlot => (int)Kind - (int)McKind.Helmet;

    /// <summary>
    /// An empty id means no potion. Any other id must name a potion in McPotions.ById.
    /// </summary>
    internal Effects.McPotionType Potion =>
        PotionId.Length == 0 ? null : Effects.McPotions.ById[PotionId];

    /// <summary>
    /// Metal by flag, by tier, or by kind for the crossbow and both buckets.
    /// </summary>
    internal bool IsMetal => Metal
                              || Tier is McTier.Iron or McTier.Gold or McTier.Diamond or McTier.Chainmail or McTier.Netherite
                              || Kind is McKind.Crossbow or McKind.MilkBucket or McKind.Bucket;
}
