/*
 * Spends an item's ammo for its owner and lists the count in its tooltip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Items;

/// <summary>An item that carries ammo.</summary>
public class McAmmo : McItemBase
{
    internal void TakeAmmo(int amount)
    {
        // Clamped so ammo never goes negative: with 3 left, taking 5 sets 0.
        if (IsOwner && amount > 0) SetAmmo(Ammo - Math.Min(amount, Ammo));
    }

    protected override IEnumerable<string> ExtraTipLines()
    {
        yield return $"{Def.Name}: {Ammo}";
    }
}
