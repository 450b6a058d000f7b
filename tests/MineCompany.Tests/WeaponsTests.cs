using System.Linq;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MineCompany.Tests;

public class WeaponsTests
{
    // In the facility (no daylight to set mobs alight), `z` units in from its middle, facing its north wall.
    static PlayerControllerB Inside(float z = 0f)
    {
        var me = Host.Session();
        me.TeleportPlayer(GameSession.FacilityOrigin + new Vector3(0f, 0f, z));
        me.isInsideFactory = true;
        // A fixed seed makes crits and other random rolls repeat from run to run.
        Random.InitState(7);
        Host.Frames(0.1f);
        return me;
    }

    // A mob on the floor, `ahead` units along the player's facing turned by `turn` degrees. Mobs think only a second
    // after they spawn, so hits before then land on a mob standing still.
    static McMob Mob(string id, float ahead, float turn = 0f)
    {
        var t = Host.Me.transform;
        Assert.True(McMobs.SpawnAt(id, t.position + Quaternion.Euler(0f, turn, 0f) * t.forward * ahead, 0f));
        // This relies on the mob that was just spawned being last in SpawnedEnemies.
        return (McMob)RoundManager.Instance.SpawnedEnemies.Last();
    }

    // A vanilla enemy that no hit can kill (the base EnemyAI takes no damage), with its hit box as the game's enemies have.
    static EnemyAI Ghost(float ahead)
    {
        var go = new GameObject("DressGirl");
        go.transform.position = Host.Me.transform.position + Host.Me.transform.forward * ahead;
        go.AddComponent<NetworkObject>();
        var ai = go.AddComponent<DressGirlAI>();
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        // The trigger is 1 by 2.5 by 1, centred 1.25 up, so it spans from the floor to 2.5 units
        // high.
        var box = new GameObject("Collision") { layer = 19 };
        box.transform.SetParent(go.transform, false);
        var c = box.AddComponent<BoxCollider>();
        c.isTrigger = true;
        c.size = new Vector3(1f, 2.5f, 1f);
        c.center = new Vector3(0f, 1.25f, 0f);
        box.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        // Spawned only after every component is in place.
        go.GetComponent<NetworkObject>().Spawn();
        return ai;
    }

    static (int, int, int) With(McKind kind, params (Ench e, int level)[] levels) =>
        (1, EnchSet.From(kind, levels.ToDictionary(l => l.e, l => l.level)).Packed, 0);

    static void Face(float yaw) => Host.Me.transform.eulerAngles = new Vector3(0f, yaw, 0f);

    static McArrow[] Arrows => Object.FindObjectsOfType<McArrow>();

    // Press, hold for `seconds`, release.
    static void Draw(GrabbableObject weapon, float seconds)
    {
        weapon.UseItemOnClient(true);
        Host.Frames(seconds);
        weapon.UseItemOnClient(false);
    }

    // ---- melee ----

    [Fact]
    public void ChargedSwingHitsTheNearestEnemySweepsTheNextAndHitsPlayers()
    {
        Inside();
        var sword = Host.Hold<McMeleeWeapon>("iron_sword", With(McKind.Sword, (Ench.SweepingEdge, 1)));
        var near = Mob("cow", 1.2f);
        var far = Mob("cow", 2.2f);
        Host.Frames(0.06f);
        sword.UseItemOnClient(true);
        Assert.Equal(10f - 6f, near.Health, 3);      // iron sword: 6 at full charge
        Assert.Equal(10f - 4f, far.Health, 3);       // sweep: 1 + 6 * 1/2 with Sweeping Edge I
        // One swing costs one point of wear, even though it hit two cows.
        Assert.Equal(1, sword.DamageTaken);

        // Turned away from the cows, the swing finds the other player in reach.
        Host.Frames(0.7f);
        var other = StartOfRound.Instance.allPlayerScripts[1];
        Face(180f);
        other.TeleportPlayer(Host.Me.transform.position + Host.Me.transform.forward * 1.2f);
        // The 0.7 s wait lets the second swing land at full charge, as the 6 × 5 below expects.
        Host.Frames(0.02f);
        sword.UseItemOnClient(true);
        // A player takes 5 times the weapon's damage: 6 × 5 = 30.
        Assert.Equal(100 - 6 * 5, other.health);
    }

    [Fact]
    public void EnchantBonusesDependOnTheTarget()
    {
        Inside();
        var swords = new[]
        {
            Host.Hold<McMeleeWeapon>("iron_sword", With(McKind.Sword, (Ench.Sharpness, 2))),
            Host.Hold<McMeleeWeapon>("iron_sword", With(McKind.Sword, (Ench.Smite, 2))),
            Host.Hold<McMeleeWeapon>("iron_sword", With(McKind.Sword, (Ench.Smite, 2))),
            Host.Hold<McMeleeWeapon>("iron_sword", With(McKind.Sword, (Ench.BaneOfArthropods, 1))),
        };
        // One target each way; the camera looks down so the low spiders are in reach too.
        McMob[] mobs = [Mob("skeleton", 2f, 0f), Mob("skeleton", 2f, 90f), Mob("spider", 2.5f, 180f), Mob("spider", 2.5f, 270f)];
        Host.Me.gameplayCamera.transform.localEulerAngles = new Vector3(30f, 0f, 0f);
        Host.Frames(0.06f);
        // Hold fills slots in order, so sword i sits in slot i and faces 90·i degrees, the same
        // turn its target was spawned at.
        for (int i = 0; i < 4; i++)
        {
            Face(90f * i);
            Host.Me.SwitchToItemSlot(i);
            swords[i].UseItemOnClient(true);
        }
        Assert.Equal(20f - 7.5f, mobs[0].Health, 3);  // Sharpness II: +1.5 against anything
        Assert.Equal(20f - 11f, mobs[1].Health, 3);   // Smite II: +5 against the undead
        Assert.Equal(16f - 6f, mobs[2].Health, 3);    // ... and nothing against a spider
        Assert.Equal(16f - 8.5f, mobs[3].Health, 3);  // Bane of Arthropods I: +2.5 against it
    }

    [Fact]
    public void SprintKnocksBackFireAspectBurnsAndFallingCrits()
    {
        Inside();
        var plain = Host.Hold<McMeleeWeapon>("iron_sword");
        var fiery = Host.Hold<McMeleeWeapon>("iron_sword", With(McKind.Sword, (Ench.FireAspect, 1)));
        var critter = Host.Hold<McMeleeWeapon>("iron_sword");
        // The cows stand at 90, 270 and 0 degrees, so each swing has exactly one cow in front of
        // it.
        McMob sprinted = Mob("cow", 2.2f, 90f), burnt = Mob("cow", 2.2f, 270f), crit = Mob("cow", 2.2f);
        Host.Frames(0.06f);
        var before = sprinted.transform.position;

        Face(90f);
        Host.Me.SwitchToItemSlot(0);
        // Sprinting is on only for the first swing, so only that cow is knocked back.
        Host.Me.isSprinting = true;
        plain.UseItemOnClient(true);
        Host.Me.isSprinting = false;

        Face(270f);
        Host.Me.SwitchToItemSlot(1);
        fiery.UseItemOnClient(true);

        // In the air and falling: a critical hit, 1.5 times the damage, and no sweep.
        Face(0f);
        Host.Me.SwitchToItemSlot(2);
        Host.Me.TeleportPlayer(Host.Me.transform.position + Vector3.up * 0.6f);
        // The player is 0.6 up and still falling when the swing lands, giving 6 × 1.5 = 9.
        Host.Frames(0.04f);
        critter.UseItemOnClient(true);
        Assert.Equal(10f - 9f, crit.Health, 3);

        Host.Frames(0.3f);
        Assert.True(Vector3.Distance(before, sprinted.transform.position) > 2f, "a sprint hit knocks back 2 blocks");
        Assert.Equal(10f - 6f, sprinted.Health, 3);
        Host.Frames(2f); // burns once a second, past the mob's half second of immunity
        Assert.True(burnt.Burning && burnt.Health < 10f - 6f, "Fire Aspect sets the mob alight");
    }

    [Fact]
    public void AWallBetweenBlocksTheSwing()
    {
        Inside();
        var sword = Host.Hold<McMeleeWeapon>("iron_sword");
        var cow = Mob("cow", 2.2f);
        // The 3 by 3 by 0.2 box sits 1 unit ahead, between the player and the cow at 2.2.
        var wall = new GameObject("Wall") { layer = 8 };
        wall.transform.position = Host.Me.transform.position + Host.Me.transform.forward * 1f + Vector3.up * 1.5f;
        wall.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.2f);
        Host.Frames(0.06f);
        sword.UseItemOnClient(true);
        Assert.Equal(10f, cow.Health);
        // A blocked swing costs no wear.
        Assert.Equal(0, sword.DamageTaken);
    }

    [Fact]
    public void WearFollowsTheToolAndUnbreakingAndAWornOutToolBreaks()
    {
        Inside();
        var pick = Host.Hold<McMeleeWeapon>("iron_pickaxe");
        var tough = Host.Hold<McMeleeWeapon>("iron_sword", With(McKind.Sword, (Ench.Unbreaking, 3)));
        // The sword is already worn by 31, so the single swing below must break it.
        var worn = Host.Hold<McMeleeWeapon>("golden_sword", (1, 0, 31));
        // The ghost takes no damage, so it stays in reach for all twelve swings.
        Ghost(1.5f);
        Host.Frames(0.06f);

        Host.Me.SwitchToItemSlot(0);
        Draw(pick, 0.04f); // aimed at no ore, a pickaxe swings
        Assert.Equal(2, pick.DamageTaken); // and wears twice as fast as a sword

        Host.Me.SwitchToItemSlot(1);
        // Twelve hits with a 1 in 4 chance each average 3 points of wear, and 0 to 6 leaves room
        // for the rolls.
        for (int i = 0; i < 12; i++)
        {
            tough.UseItemOnClient(true);
            Host.Frames(0.16f);
        }
        Assert.InRange(tough.DamageTaken, 0, 6); // a hit costs wear once in four with Unbreaking III

        Host.Me.SwitchToItemSlot(2);
        worn.UseItemOnClient(true);
        Host.Frames(0.04f);
        Assert.Null(Host.Me.ItemSlots[2]);
        // Unity's == reports a destroyed object as null.
        Assert.True(worn == null, "the broken sword is gone");
    }

    // ---- bow ----

    [Fact]
    public void BowShotUsesAnArrowAndSendsOneDamagingArrowThatHits()
    {
        Inside();
        var pack = Host.Hold<McAmmo>("arrows", (3, 0, 0));
        var bow = Host.Hold<McRangedWeapon>("bow");
        bow.UseItemOnClient(true);
        Host.Frames(0.9f);
        // The target is spawned during the draw, so it has not started moving when the arrow
        // arrives.
        var target = Mob("skeleton", 5f);
        Host.Frames(0.1f);
        bow.UseItemOnClient(false);
        // The shot went to the server and back: still only the shooter's own arrow, the one that deals damage.
        Assert.True(Assert.Single(Arrows).DealsDamage);
        // One arrow is taken from the pack of 3.
        Assert.Equal(2, pack.Ammo);
        Assert.Equal(1, bow.DamageTaken);
        Host.Frames(0.3f);
        Assert.InRange(target.Health, 20f - 11f, 20f - 6f); // 6 at full draw; a crit adds up to 5
        // An arrow that hits a mob is removed.
        Assert.Empty(Arrows);
    }

    [Fact]
    public void ArrowsComeFromPacksUnlessInfinityAndStickInWalls()
    {
        Inside(18f); // the north wall's face is 4 units ahead
        var bow = Host.Hold<McRangedWeapon>("bow");
        var pack = Host.Hold<McAmmo>("arrows", (1, 0, 0));
        Host.Me.SwitchToItemSlot(0);
        Draw(bow, 0.3f);
        Assert.Null(Host.Me.ItemSlots[1]); // the last arrow used up its pack
        Host.Frames(0.5f);
        var arrow = Assert.Single(Arrows);
        // The wall's face is at 18 + 4 = 22, so a stuck arrow sits within 0.6 short of it or 0.1
        // into it.
        Assert.InRange(arrow.transform.position.z, GameSession.FacilityOrigin.z + 21.4f, GameSession.FacilityOrigin.z + 22.1f);

        Draw(bow, 0.3f); // nothing left to shoot
        // The stuck arrow is still there and no new one was fired.
        Assert.Single(Arrows);

        var infinite = Host.Hold<McRangedWeapon>("bow", With(McKind.Bow, (Ench.Infinity, 1)));
        var last = Host.Hold<McAmmo>("arrows", (1, 0, 0));
        Host.Me.SwitchToItemSlot(1);
        Draw(infinite, 0.3f);
        Assert.Equal(2, Arrows.Length);
        // The Infinity shot leaves the pack's single arrow unused.
        Assert.Equal(1, last.Ammo);
    }

    [Fact]
    public void PowerPunchAndFlameAddToTheArrow()
    {
        Inside();
        Host.Hold<McAmmo>("arrows", (3, 0, 0));
        var bow = Host.Hold<McRangedWeapon>("bow", With(McKind.Bow, (Ench.Power, 5), (Ench.Punch, 2), (Ench.Flame, 1)));
        bow.UseItemOnClient(true);
        Host.Frames(0.8f);
        var target = Mob("skeleton", 4f);
        Host.Frames(0.1f);
        var before = target.transform.position;
        bow.UseItemOnClient(false); // not fully drawn: no crit, about 2.6 blocks a tick
        Host.Frames(0.3f);
        float hit = target.Health;
        Assert.InRange(hit, 20f - 14f, 20f - 13f); // ceil(2.6 * (2 + 3)); without Power it would be 6
        Assert.True(Vector3.Distance(before, target.transform.position) > 3.5f, "Punch II knocks back 3 blocks");
        // Flame's burn needs time to tick after the hit.
        Host.Frames(2.1f);
        Assert.True(target.Health < hit, "Flame sets it alight");
    }

    // ---- crossbow ----

    [Fact]
    public void CrossbowLoadsWhileHeldAndFiresOnTheNextPress()
    {
        Inside();
        var bolts = Host.Hold<McAmmo>("bolts", (3, 0, 0));
        var quick = Host.Hold<McRangedWeapon>("crossbow", With(McKind.Crossbow, (Ench.QuickCharge, 3)));
        var slow = Host.Hold<McRangedWeapon>("crossbow");
        Draw(slow, 0.6f); // let go before it is loaded: nothing loaded, nothing used
        Assert.Equal(3, bolts.Ammo);

        Host.Me.SwitchToItemSlot(1);
        Draw(quick, 0.6f); // Quick Charge III loads in half a second
        // The bolt is taken from the pack at loading, not at firing.
        Assert.Equal(2, bolts.Ammo);
        // Loading alone fires nothing.
        Assert.Empty(Arrows);

        McMob near = Mob("skeleton", 3f), far = Mob("skeleton", 5f);
        Host.Frames(0.06f);
        // The loaded bolt fires on a single press, with no hold.
        quick.UseItemOnClient(true);
        Host.Frames(0.3f);
        Assert.InRange(near.Health, 20f - 12.5f, 20f - 7f); // ceil(3.15 * 2), always a crit
        Assert.Equal(20f, far.Health); // without Piercing the bolt stops in the first
    }

    [Fact]
    public void MultishotFiresThreeBoltsAndPiercingGoesThrough()
    {
        Inside();
        var bolts = Host.Hold<McAmmo>("bolts", (5, 0, 0));
        var piercing = Host.Hold<McRangedWeapon>("crossbow", With(McKind.Crossbow, (Ench.QuickCharge, 3), (Ench.Piercing, 1)));
        var multi = Host.Hold<McRangedWeapon>("crossbow", With(McKind.Crossbow, (Ench.QuickCharge, 3), (Ench.Multishot, 1)));
        Draw(multi, 0.6f);
        multi.UseItemOnClient(true);
        // One load uses one bolt, yet three bolts fly and the crossbow takes 3 wear.
        Assert.Equal(3, Arrows.Length);
        Assert.Equal(4, bolts.Ammo);
        Assert.Equal(3, multi.DamageTaken);

        Host.Me.SwitchToItemSlot(1);
        Draw(piercing, 0.6f);
        McMob near = Mob("skeleton", 3f), far = Mob("skeleton", 5f);
        Host.Frames(0.06f);
        piercing.UseItemOnClient(true);
        Host.Frames(0.3f);
        Assert.True(near.Health < 20f && far.Health < 20f, "Piercing I goes through one enemy into the next");
    }
}
