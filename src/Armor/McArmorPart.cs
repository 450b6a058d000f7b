using UnityEngine;

namespace MineCompany.Armor;

/// <summary>
/// Marks a renderer of worn armour made by McArmorModel. Invisibility hides the player's body but
/// leaves these, as Minecraft shows the armour of an invisible player.
/// </summary>
public class McArmorPart : MonoBehaviour
{
    public int Slot;    // 0 helmet .. 3 boots
}
