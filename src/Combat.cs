using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany;

/// <summary>
/// MC combat helpers: applies MC damage to vanilla enemies, MC creatures and players,
/// computes enchant bonuses, knockback, burning and critical hits.
/// </summary>
internal static class Combat
{
    /// <summary>
    /// One bit per layer index; to include another layer, OR in one more 1 &lt;&lt; n term.
    /// </summary>
    internal const int HitMask = (1 << 3) | (1 << 6) | (1 << 8) | (1 << 11) | (1 << 19) | (1 << 21) | (1 << 23) | (1 << 30);

    internal static bool IsUndead(EnemyAI e) => NameMatches(e, McConfig.UndeadEnemies.Value);
    internal static bool IsArthropod(EnemyAI e) => NameMatches(e, McConfig.ArthropodEnemies.Value);

    private static bool NameMatches(EnemyAI e, string list)
    {
        // A missing enemy type or name becomes an empty string, which no entry can match.
        string name = e.enemyType?.enemyName?.ToLowerInvariant() ?? "";
        // Entries match as case-insensitive substrings of the enemy name. Blank entries from
        // doubled or trailing commas are skipped, because an empty string would match every name.
        return list.Split(',').Select(s => s.Trim().ToLowerInvariant()).Any(s => s.Length > 0 && name.Contains(s));
    }

    /// <summary>
    /// Extra MC damage from an enchant set vs this specific target.
    /// Sharpness: +0.5 per level plus 0.5. Smite: undead. Bane: arthropods.
    /// </summary>
    internal static float EnchantBonus(EnchSet ench, EnemyAI enemy)
    {
        float b = 0f;
        int sharpness = ench.Level(Ench.Sharpness);
        // Sharpness applies even without a target. Level 3 gives 0.5 * 3 + 0.5 = 2.0.
        if (sharpness > 0) b += 0.5f * sharpness + 0.5f;
        // Smite and Bane need a known enemy, so a null target gets only the Sharpness part.
        if (enemy != null)
        {
            int smite = ench.Level(Ench.Smite);
            // Level 2 against a listed undead adds 5. If both enchants are packed and the name is
            // in both lists, both bonuses add.
            if (smite > 0 && IsUndead(enemy)) b += 2.5f * smite;
            int bane = ench.Level(Ench.BaneOfArthropods);
            if (bane > 0 && IsArthropod(enemy)) b += 2.5f * bane;
        }
        return b;
    }

    /// <summary>
    /// Applies MC damage to a detected target. Returns the whole-HP hits actually
    /// dealt (0 possible: the remainder is carried in <see cref="Carry"/> until it
    /// crosses 1.0).
    /// MC creatures take the raw float damage.
    /// </summary>
    internal static int HitEnemy(EnemyAICollisionDetect target, float mcDamage, Vector3 dir,
        PlayerControllerB attacker, bool playSfx = true, bool projectile = false, bool magic = false)
    {
        EnemyAI enemy = target.mainScript;
        // A missing or dead enemy takes nothing, returns 0 and leaves its carry untouched.
        if (enemy == null || enemy.isEnemyDead) return 0;

        if (enemy is McMob mm)
        {
            mm.HitMc(mcDamage, dir, attacker, projectile, magic);
            // MC creatures skip the carry and report the hit count rounded up. For example, 2.5
            // damage at 1.0 per HP reports 3. The 0.01 floor keeps a zero or negative setting from
            // dividing by zero.
            return Mathf.CeilToInt(mcDamage / Mathf.Max(0.01f, McConfig.McDamagePerEnemyHp.Value));
        }

        if (!Carry.TryGetValue(enemy, out float carried)) carried = 0f;
        // With 2 MC damage per HP, a carry of 0.5 and 3 damage, the pool is 0.5 + 1.5 = 2.0. That
        // gives 2 hits and a carry of 0.
        float pool = carried + mcDamage / Mathf.Max(0.01f, McConfig.McDamagePerEnemyHp.Value);
        // The small epsilon lets a float sum like 0.9999999 count as one whole hit instead of
        // waiting in the carry.
        int wholeHits = Mathf.FloorToInt(pool + 0.0001f);
        // The remainder stays for the next hit on this same instance. Because of the epsilon it
        // can dip marginally below zero.
        Carry[enemy] = pool - wholeHits;
        ((IHittable)target).Hit(wholeHits, dir, attacker, playSfx, 1);
        // Pruning runs only past 64 entries and removes only destroyed or dead enemies, so living
        // ones keep their remainder. ToList is needed because the dictionary cannot change while
        // its keys are being enumerated.
        if (Carry.Count > 64)
        {
            foreach (EnemyAI k in Carry.Keys.Where(k => k == null || k.isEnemyDead).ToList())
            {
                Carry.Remove(k);
            }
        }
        return wholeHits;
    }

    /// <summary>Whole-HP overflow waiting to carry over, keyed by enemy instance.</summary>
    private static readonly Dictionary<EnemyAI, float> Carry = new();

    internal static void HitPlayer(PlayerControllerB victim, float mcDamage, Vector3 dir, PlayerControllerB attacker)
    {
        // Self-hits and already dead victims are ignored. When friendly fire is off, every player
        // hit is ignored.
        if (victim == attacker || victim.isPlayerDead || !McConfig.FriendlyFire.Value) return;
        // At least 1 HP, so any landed hit counts. For example, 0.3 MC damage at 2 HP per MC
        // rounds 0.6 to 1.
        int hp = Mathf.Max(1, Mathf.RoundToInt(mcDamage * McConfig.PlayerHpPerMcDamage.Value));
        victim.DamagePlayerFromOtherClientServerRpc(hp, dir, (int)attacker.playerClientId);
    }

    /// <summary>Eases an enemy backwards over a quarter second when struck.</summary>
    internal static IEnumerator PushEnemy(EnemyAI enemy, Vector3 push)
    {
        float t = 0f;
        // The push is horizontal only, so knockback never lifts or sinks the agent.
        push.y = 0f;
        // Resistance is clamped to 0..1. A value of 1 cancels the push, although the loop still
        // runs.
        if (enemy is McMob mm) push *= 1f - Mathf.Clamp01(mm.Def.KnockbackResistance);
        // The loop stops early once the enemy dies, loses its agent or leaves the NavMesh, since
        // Move needs an agent on the mesh.
        while (t < 0.25f && enemy != null && !enemy.isEnemyDead && enemy.agent != null && enemy.agent.isOnNavMesh)
        {
            // Each frame moves push * dt / 0.25, so over the quarter second the total comes to
            // about the full push.
            enemy.agent.Move(push * (Time.deltaTime / 0.25f));
            t += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>1 MC burn damage per second until the timer ends or the enemy dies.</summary>
    internal static IEnumerator Burn(EnemyAICollisionDetect target, float seconds, PlayerControllerB attacker)
    {
        // The mob path never calls HitEnemy here, so a mob is not burned twice.
        if (target.mainScript is McMob mob) { mob.SetOnFire(seconds); yield break; } // a mob burns by its own fire ticks
        // The first tick comes after one second. A 3-second burn gives at most 3 ticks, fewer if
        // frames overshoot the waits.
        float end = Time.time + seconds;
        while (Time.time < end && target != null && target.mainScript != null && !target.mainScript.isEnemyDead)
        {
            yield return new WaitForSeconds(1f);
            // The 1 MC damage goes through the carry, so at 2 MC per HP it takes two ticks to
            // remove one HP.
            HitEnemy(target, 1f, Vector3.up, attacker, playSfx: false);
        }
    }

    /// <summary>MC critical-hit condition: airborne, falling, not on a ladder and not underwater.</summary>
    internal static bool IsCritical(PlayerControllerB p) =>
        !p.thisController.isGrounded && p.fallValue < -0.5f && !p.isClimbingLadder && !p.isUnderwater;

    /// <summary>Blocks -> world units, using the configured block size.</summary>
    internal static float BlocksToUnits(float blocks) => blocks * McConfig.BlockSize.Value;

    /// <summary>
    /// Used to drop network vectors holding NaN or infinity before they reach positions or physics.
    /// </summary>
    internal static bool IsFinite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
        !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
}

/// <summary>
/// Minecraft enchantments packed into one int: each slot takes 1-3 bits,
/// with a kind-specific slot order.
/// </summary>
internal readonly struct EnchSet
{
    /// <summary>
    /// Slot n starts at the summed bit widths of the slots before it in its kind's table. A value
    /// must be decoded with the same kind it was packed with.
    /// </summary>
    private readonly int _packed;
    private readonly McKind _kind;

    internal EnchSet(McKind kind, int packed) { _kind = kind; _packed = packed; }

    internal int Packed => _packed;
    internal bool Any => _packed != 0;

    /// <summary>
    /// An enchant missing from this kind's table reads as level 0.
    /// </summary>
    internal int Level(Ench e)
    {
        int shift = 0;
        foreach ((Ench kind, int max) in Enchantments.Slots(_kind))
        {
            int bits = Enchantments.Bits(max);
            // For a sword, Sharpness uses bits 0-2, Smite 3-5, Bane 6-8 and Knockback 9-10.
            if (kind == e) return (_packed >> shift) & ((1 << bits) - 1);
            shift += bits;
        }
        return 0;
    }

    internal static EnchSet From(McKind kind, IDictionary<Ench, int> levels)
    {
        int packed = 0, shift = 0;
        foreach ((Ench ench, int max) in Enchantments.Slots(kind))
        {
            int bits = Enchantments.Bits(max);
            // Levels above the slot's max are clamped to it. Enchants not in this kind's table are
            // dropped.
            if (levels.TryGetValue(ench, out int lvl)) packed |= Math.Min(lvl, max) << shift;
            shift += bits;
        }
        return new EnchSet(kind, packed);
    }

    internal IEnumerable<(Ench, int)> All()
    {
        // A lambda inside a struct cannot capture this, so a copy is captured instead.
        EnchSet self = this;
        return Enchantments.Slots(_kind).Select(s => (s.kind, self.Level(s.kind))).Where(x => x.Item2 > 0).ToList();
    }

    public override string ToString()
    {
        var b = new StringBuilder();
        foreach ((Ench e, int lvl) in All())
        {
            // Entries are comma-separated. An empty set gives an empty string.
            if (b.Length > 0) b.Append(", ");
            b.Append(Enchantments.Display(e, lvl));
        }
        return b.ToString();
    }
}

internal static class Enchantments
{
    // Slot tables: order defines the packing order, slot size = bit count of max level.
    private static readonly (Ench, int)[] Melee =
        new[] { (Ench.Sharpness, 5), (Ench.Smite, 5), (Ench.BaneOfArthropods, 5), (Ench.Knockback, 2), (Ench.FireAspect, 2), (Ench.SweepingEdge, 3), (Ench.Unbreaking, 3) };
    /// <summary>
    /// Reordering a table or changing a max shifts the bits of every value already packed for that
    /// kind.
    /// </summary>
    private static readonly (Ench, int)[] Axe =
        new[] { (Ench.Sharpness, 5), (Ench.Smite, 5), (Ench.BaneOfArthropods, 5), (Ench.Efficiency, 5), (Ench.Unbreaking, 3) };
    private static readonly (Ench, int)[] Pickaxe =
        new[] { (Ench.Efficiency, 5), (Ench.Fortune, 3), (Ench.SilkTouch, 1), (Ench.Unbreaking, 3) };
    private static readonly (Ench, int)[] Bow =
        new[] { (Ench.Power, 5), (Ench.Punch, 2), (Ench.Flame, 1), (Ench.Infinity, 1), (Ench.Unbreaking, 3) };
    private static readonly (Ench, int)[] Crossbow =
        new[] { (Ench.QuickCharge, 3), (Ench.Multishot, 1), (Ench.Piercing, 4), (Ench.Unbreaking, 3) };
    private static readonly (Ench, int)[] Armor =
        new[] { (Ench.Protection, 4), (Ench.FireProtection, 4), (Ench.BlastProtection, 4), (Ench.ProjectileProtection, 4), (Ench.Unbreaking, 3) };
    private static readonly (Ench, int)[] Boots =
        new[] { (Ench.Protection, 4), (Ench.FireProtection, 4), (Ench.BlastProtection, 4), (Ench.ProjectileProtection, 4), (Ench.FeatherFalling, 4), (Ench.Unbreaking, 3) };
    /// <summary>
    /// Kinds without a table get this empty one, so Roll returns an empty set and Level always
    /// returns 0.
    /// </summary>
    private static readonly (Ench, int)[] None = Array.Empty<(Ench, int)>();

    // Mutually-exclusive groups MC never mixes on one item.
    private static readonly Ench[][] Exclusive = new[]
    {
        new[] { Ench.Sharpness, Ench.Smite, Ench.BaneOfArthropods },
        new[] { Ench.Fortune, Ench.SilkTouch },
        new[] { Ench.Multishot, Ench.Piercing },
        new[] { Ench.Protection, Ench.FireProtection, Ench.BlastProtection, Ench.ProjectileProtection },
    };

    /// <summary>
    /// Helmet, chestplate and leggings share one table, so their packed values read the same way.
    /// </summary>
    internal static (Ench kind, int max)[] Slots(McKind kind) => kind switch
    {
        McKind.Sword => Melee,
        McKind.Axe => Axe,
        McKind.Pickaxe => Pickaxe,
        McKind.Bow => Bow,
        McKind.Crossbow => Crossbow,
        McKind.Helmet or McKind.Chestplate or McKind.Leggings => Armor,
        McKind.Boots => Boots,
        _ => None,
    };

    /// <summary>Packed bits per enchant: 1 bit if max is at most 1, else 2 (levels 1-3) or 3 (levels 1-7).</summary>
    internal static int Bits(int max) => max > 1 ? (max > 3 ? 3 : 2) : 1;

    /// <summary>
    /// A sword needs 3+3+3+2+2+2+2 = 17 bits, and boots need 17 as well. Every table must stay
    /// under 32 bits to fit the int.
    /// </summary>
    internal static int TotalBits(McKind kind) => Slots(kind).Sum(s => Bits(s.Item2));

    internal static string Display(Ench e, int level)
    {
        string name = e switch
        {
            Ench.BaneOfArthropods => "Bane of Arthropods",
            Ench.FireAspect => "Fire Aspect",
            Ench.SweepingEdge => "Sweeping Edge",
            Ench.SilkTouch => "Silk Touch",
            Ench.QuickCharge => "Quick Charge",
            Ench.FireProtection => "Fire Protection",
            Ench.BlastProtection => "Blast Protection",
            Ench.ProjectileProtection => "Projectile Protection",
            Ench.FeatherFalling => "Feather Falling",
            _ => e.ToString(),
        };
        // Uses the highest max across the tables. Boots list every armor enchant, so the plain
        // armor table is not needed. Enchants whose max is 1 everywhere, or that appear in no
        // table, get no numeral.
        int max = Slots(McKind.Sword).Concat(Slots(McKind.Bow)).Concat(Slots(McKind.Crossbow))
            .Concat(Slots(McKind.Pickaxe)).Concat(Slots(McKind.Axe)).Concat(Slots(McKind.Boots))
            .Where(s => s.kind == e).Select(s => s.Item2).DefaultIfEmpty(1).Max();
        return max == 1 ? name : name + " " + Roman(level);
    }

    /// <summary>
    /// Levels above 5 fall back to digits; no table allows more than 5.
    /// </summary>
    private static string Roman(int n) => n switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", _ => n.ToString() };

    /// <summary>
    /// Rolls random enchants for an item: usually 1 enchant (60%), sometimes 2 (30%),
    /// rarely 3 (10%), never mixing exclusive ones. The tier sets the luck that skews
    /// levels upward: gold most, then wood, then diamond/netherite, then the rest.
    /// </summary>
    internal static EnchSet Roll(McKind kind, McTier tier, System.Random rng)
    {
        var slots = Slots(kind);
        // An item kind with no table rolls an empty set.
        if (slots.Length == 0) return new EnchSet(kind, 0);
        var chosen = new Dictionary<Ench, int>();
        double r = rng.NextDouble();
        // 60% one enchant, 30% two, 10% three.
        int count = r < 0.6 ? 1 : (r < 0.9 ? 2 : 3);
        double luck = tier switch { McTier.Gold => 1.0, McTier.Wood => 0.75, McTier.Diamond or McTier.Netherite => 0.65, _ => 0.55 };
        for (int i = 0; i < count; i++)
        {
            // The pool leaves out enchants already chosen and any enchant sharing an exclusive
            // group with a chosen one. For example, once Fortune is chosen, Silk Touch is
            // excluded.
            var pool = slots.Where(s => !chosen.ContainsKey(s.Item1)
                && !Exclusive.Any(g => g.Contains(s.Item1) && g.Any(chosen.ContainsKey))).ToArray();
            // Small tables can run out before the rolled count is reached.
            if (pool.Length == 0) break;
            (Ench e, int max) = pool[rng.Next(pool.Length)];
            // The exponent is 0.6 for gold and 1.05 for the fallback tiers. An exponent below 1
            // pushes u toward 1, which gives higher levels.
            double u = Math.Pow(rng.NextDouble(), 1.6 - luck);
            // u lies in [0,1), so the level lands in 1..max. For max 5 and u 0.7, the level is 1 +
            // 3 = 4.
            chosen[e] = Math.Max(1, Math.Min(max, 1 + (int)(u * max)));
        }
        return EnchSet.From(kind, chosen);
    }
}
