/*
 * Exercises the plug-in's consumable items, potion effects and the witch in a live host session.
 * Each test opens a fresh session with Host.Session, puts items into the player's hands with
 * Host.Hold or mobs into the world through McMobs.SpawnAt, advances the engine with Host.Frames,
 * and then checks health, stack counts, McEffects state, HUD text and mob components. The helpers
 * share no state: Use holds the use button for a set time, Spawn returns the newest spawned enemy,
 * LookDown aims the camera at the ground so thrown potions land at the player's feet, and
 * SlotLabel reads a hotbar count. Several tests seed Unity's random generator first so that any
 * randomness repeats from run to run.
 */
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Effects;
using MineCompany.Items;
using MineCompany.Mobs;
using TMPro;
using UnityEngine;
using Xunit;

namespace MineCompany.Tests;

public class ConsumablesTests
{
    // Presses the use button, keeps it down for a while, lets go (if the item is still in hand).
    private static void Use(GrabbableObject item, float seconds)
    {
        // Passing true presses the button and the later call with false releases it; letting go
        // too soon cancels eating, as the 0.5 s case below shows.
        item.UseItemOnClient(true);
        Host.Frames(seconds);
        // Unity's overloaded equality makes a destroyed item compare equal to null, so a stack
        // eaten to nothing or a drunk potion is not released a second time.
        if (item != null && item.isHeld) item.UseItemOnClient(false);
    }

    private static T Spawn<T>(string id, Vector3 at) where T : EnemyAI
    {
        // SpawnAt reports failure as false, which fails the test and names the mob id.
        Assert.True(McMobs.SpawnAt(id, at, 180f), "spawn " + id);
        // The new mob is read from the end of SpawnedEnemies, and the cast throws if that enemy is
        // another type.
        return (T)RoundManager.Instance.SpawnedEnemies.Last();
    }

    /// <summary>
    /// A local pitch of 90 degrees points the camera straight down, so a throw comes down right
    /// beside the player.
    /// </summary>
    private static void LookDown(PlayerControllerB p) => p.gameplayCamera.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

    /// <summary>
    /// Each hotbar slot icon carries its count as a TextMeshPro child; the null-conditional gives
    /// null when the slot has no such label.
    /// </summary>
    private static string SlotLabel(int slot) =>
        HUDManager.Instance.itemSlotIcons[slot].GetComponentInChildren<TextMeshProUGUI>()?.text;

    [Fact]
    public void GrabbedStacksMergeUpTo64AndShowTheirCount()
    {
        var me = Host.Session();
        // The state tuple is (count, enchantment, damage), so this is a held stack of 60 bones.
        var first = Host.Hold<McStack>("bone", (60, 0, 0));
        Host.Frames(0.1f);
        var second = Host.Hold<McStack>("bone", (3, 0, 0));
        Host.Frames(0.2f);
        // 60 + 3 = 63 stays under the cap of 64, so all three bones join the held stack and the
        // second stack object is destroyed, which Unity's null comparison reports as null.
        Assert.Equal(63, first.Count);
        Assert.True(second == null, "a stack that folded in completely is gone");
        Assert.Same(first, me.currentlyHeldObjectServer);

        var third = Host.Hold<McStack>("bone", (5, 0, 0));
        Host.Frames(0.2f);
        // 63 + 5 would be 68, so the held stack fills to 64 and the 4 left over stay in their own
        // stack.
        Assert.Equal(64, first.Count);
        Assert.Equal(4, third.Count);
        // The slot labels match the counts: slot 0 shows 64 and whichever slot holds the leftover
        // stack shows 4.
        Assert.Equal(("64", "4"), (SlotLabel(0), SlotLabel(System.Array.IndexOf(me.ItemSlots, third))));
    }

    [Fact]
    public void EatingHealsAndSpiderEyePoisons()
    {
        var me = Host.Session();
        // Health is lowered first so the heal can be measured exactly.
        me.health = 50;
        var beef = Host.Hold<McStack>("cooked_beef", (2, 0, 0));
        Use(beef, 0.5f);                                 // let go too early: nothing eaten
        Assert.Equal((50, 2), (me.health, beef.Count));
        // 1.7 s of holding is long enough to finish one bite, so one beef of the two is used.
        Use(beef, 1.7f);
        Assert.Equal((70, 1), (me.health, beef.Count));  // 8 food points * 2.5 HP

        var eye = Host.Hold<McStack>("spider_eye", (1, 0, 0));
        Use(eye, 1.7f);
        Assert.True(McEffects.Has(McEffect.Poison));
        // The single spider eye was the last of its stack, so the stack object itself is
        // destroyed.
        Assert.True(eye == null, "the last one eaten is gone");
    }

    [Fact]
    public void EnderPearlTeleportsAndHurtsOncePerSecond()
    {
        // Seeding Unity's random generator makes any randomness in the throw repeat on each run,
        // since the distance check depends on where the pearl comes down.
        Random.InitState(5);
        var me = Host.Session();
        var start = me.transform.position;
        var pearls = Host.Hold<McStack>("ender_pearl", (3, 0, 0));
        pearls.UseItemOnClient(true);
        pearls.UseItemOnClient(true);                    // still cooling down
        // 3 - 1 = 2: the first press threw one pearl and the press during the cooldown threw
        // nothing.
        Assert.Equal(2, pearls.Count);
        Host.Frames(2f);
        Assert.True(Vector3.Distance(start, me.transform.position) > 5f, "teleported to where it landed");
        // Health goes from 100 to 75, so 5 MC damage arrives as 25 HP, 5 HP per MC point.
        Assert.Equal(75, me.health);                     // 5 MC damage
    }

    [Fact]
    public void DrinkingGivesEffectsAndMilkClearsThemLeavingABucket()
    {
        var me = Host.Session();
        // The base walk speed is saved so the swiftness multiplier can be checked against it.
        float walk = me.movementSpeed;
        var potion = Host.Hold<McConsumable>("potion_of_swiftness");
        Use(potion, 1.7f);
        Assert.True(potion == null, "the potion is drunk");
        // Swiftness raises movementSpeed to 1.2 times the saved value, compared to three decimal
        // places because of float rounding.
        Assert.Equal(walk * 1.2f, me.movementSpeed, 3);

        var milk = Host.Hold<McConsumable>("milk_bucket");
        Use(milk, 1.7f);
        Assert.False(McEffects.Has(McEffect.Speed));
        Assert.True(McEffects.Has(McEffect.Invulnerable));
        // Milk clears the swiftness and leaves Invulnerable, and the held object is not replaced:
        // the same McConsumable now carries the mcId bucket and stays in hand.
        Assert.Equal("bucket", milk.mcId);
        Assert.Same(milk, me.currentlyHeldObjectServer);
    }

    [Fact]
    public void CowFillsAHeldBucket()
    {
        var me = Host.Session();
        var bucket = Host.Hold<McConsumable>("bucket");
        var cow = Spawn<McCow>("cow", me.transform.position + new Vector3(0f, 0f, 2f));
        Host.Frames(0.1f);
        // Interacting with the cow's trigger while an empty bucket is held starts the milking.
        cow.trigger.Interact(me.transform);
        Host.Frames(1f);
        // Unlike drinking milk, which rewrote the held object in place, milking destroys the
        // bucket object and puts a different object with mcId milk_bucket into the hand.
        Assert.True(bucket == null, "the empty bucket is taken");
        Assert.Equal("milk_bucket", (me.currentlyHeldObjectServer as McItemBase)?.mcId);
    }

    [Fact]
    public void SplashPotionReachesPlayerAndEnemiesByDistance()
    {
        Random.InitState(7);
        var me = Host.Session();
        var at = me.transform.position;
        // The near cow is about 1.8 units away (the square root of 1 + 2.25) and the far one 9
        // units away, which puts one inside the splash and the other outside it.
        var near = Spawn<McMob>("cow", at + new Vector3(1f, 0f, 1.5f));
        var far = Spawn<McMob>("cow", at + new Vector3(0f, 0f, 9f));
        Host.Frames(0.1f);
        LookDown(me);
        var splash = Host.Hold<McConsumable>("splash_potion_of_poison");
        splash.UseItemOnClient(true);
        Host.Frames(1.5f);
        Assert.True(splash == null, "thrown");
        Assert.True(McEffects.Has(McEffect.Poison));
        Assert.True(McEffects.Local[McEffect.Poison].Total < 45f, "a splash beside you lasts less than the drink");
        // Effects on an enemy live on an McEnemyEffects component added to it, so the far cow
        // having none shows the splash never reached it.
        Assert.NotNull(near.GetComponent<McEnemyEffects>());
        Assert.Null(far.GetComponent<McEnemyEffects>());
        // The near cow's health is read after the splash has landed, so the later drop comes from
        // the poison ticking and not from the throw.
        float hp = near.Health;
        Host.Frames(4f);                                 // 1 MC damage per 25 ticks: one enemy HP in 5 s
        Assert.True(near.Health < hp, "the thrower's poison wears the enemy down");
    }

    [Theory]
    [InlineData("splash_potion_of_healing", true, false)]
    [InlineData("splash_potion_of_harming", false, true)]
    public void InstantSplashIsInvertedOnUndead(string potion, bool zombieHurt, bool spiderHurt)
    {
        Random.InitState(3);
        var me = Host.Session();
        var at = me.transform.position;
        // The zombie and the spider stand one unit to either side and one unit ahead, so both are
        // inside the splash.
        var zombie = Spawn<McMob>("zombie", at + new Vector3(1f, 0f, 1f));
        var spider = Spawn<McMob>("spider", at + new Vector3(-1f, 0f, 1f));
        Host.Frames(0.1f);
        float z = zombie.Health, s = spider.Health;
        LookDown(me);
        Host.Hold<McConsumable>(potion).UseItemOnClient(true);
        Host.Frames(1f);
        // Healing hurts the undead zombie and spares the spider, and harming does the reverse;
        // both outcomes are compared as one tuple, so a case fails if either mob is wrong.
        Assert.Equal((zombieHurt, spiderHurt), (zombie.Health < z, spider.Health < s));
    }

    [Fact]
    public void EffectsTickExpireAndChangeMovement()
    {
        var me = Host.Session();
        float jump = me.jumpForce;
        me.health = 50;
        McEffects.Give(new McEffectStack(McEffect.Regeneration, 1, 60));   // one heal per 25 ticks
        McEffects.Give(new McEffectStack(McEffect.JumpBoost, 1, 40));
        // 1.3 s leaves room for one regeneration heal, 50 to 55, while jump boost is still
        // running.
        Host.Frames(1.3f);
        Assert.Equal(55, me.health);
        Assert.True(me.jumpForce > jump);
        // Two more seconds outlast both durations (60 and 40 ticks), so the effect list is empty
        // and jumpForce is back to the saved value, which shows the boost is undone when it ends.
        Host.Frames(2f);
        Assert.Empty(McEffects.Local);
        Assert.Equal(jump, me.jumpForce);

        me.health = 20;
        McEffects.Give(new McEffectStack(McEffect.Poison, 3, 200));        // poison never kills
        Host.Frames(3f);
        // Three seconds of level III poison bring health from 20 down to 5 and no lower, and the
        // player is still alive.
        Assert.Equal((5, false), (me.health, me.isPlayerDead));
        McEffects.Give(new McEffectStack(McEffect.Wither, 3, 200));        // wither does
        Host.Frames(2f);
        Assert.True(me.isPlayerDead);
        // Death clears every active effect.
        Assert.Empty(McEffects.Local);
    }

    [Fact]
    public void ProtectiveEffectsCutOrBlockDamage()
    {
        var me = Host.Session();
        McEffects.Give(new McEffectStack(McEffect.Resistance, 1, 400));
        me.DamagePlayer(50);
        // 50 HP with 40% taken off is 30 HP, leaving 70.
        Assert.Equal(70, me.health);                      // 40% off
        McEffects.Give(new McEffectStack(McEffect.Absorption, 0, 400));    // 4 hearts = 20 HP
        me.DamagePlayer(50);
        // Resistance still applies, so 50 becomes 30; absorption soaks its 20 and the remaining 10
        // leaves health at 60.
        Assert.Equal(60, me.health);
        Host.Frames(0.1f);
        // The removal is checked after a frame, not straight after the hit.
        Assert.False(McEffects.Has(McEffect.Absorption), "absorption ends once used up");

        McEffects.Give(new McEffectStack(McEffect.FireResistance, 0, 400));
        McEffects.Give(new McEffectStack(McEffect.SlowFalling, 0, 400));
        McEffects.Give(new McEffectStack(McEffect.WaterBreathing, 0, 400));
        me.DamagePlayer(30, causeOfDeath: CauseOfDeath.Burning);
        me.DamagePlayer(30, causeOfDeath: CauseOfDeath.Gravity, fallDamage: true);
        me.KillPlayer(Vector3.zero, causeOfDeath: CauseOfDeath.Drowning);
        // Fire resistance cancels the burning hit, slow falling the fall damage and water
        // breathing the drowning kill, so health and life are unchanged.
        Assert.Equal((60, false), (me.health, me.isPlayerDead));

        McEffects.Give(new McEffectStack(McEffect.Invulnerable, 0, 200));
        me.DamagePlayer(50);
        me.KillPlayer(Vector3.zero, causeOfDeath: CauseOfDeath.Blast);
        // Invulnerable blocks plain damage and even a direct KillPlayer by blast.
        Assert.Equal((60, false), (me.health, me.isPlayerDead));
    }

    [Fact]
    public void InvisibilityHidesNightVisionLightsDarknessDims()
    {
        var me = Host.Session();
        var zombie = Spawn<McMob>("zombie", me.transform.position + new Vector3(0f, 0f, 8f));
        // The zombie stands 8 units ahead, turned 180 degrees to face the player, and the turret 8
        // units behind and one unit up, so both have a clear line of sight before any effect.
        zombie.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        var turret = new GameObject("Turret").AddComponent<Turret>();
        turret.transform.position = me.transform.position + new Vector3(0f, 1f, -8f);
        Host.Frames(0.1f);
        // Both detectors are first shown to find the player, so the null results after the effects
        // come from invisibility.
        Assert.Same(me, zombie.CheckLineOfSightForPlayer());
        Assert.Same(me, turret.CheckForPlayersInLineOfSight());

        McEffects.Give(new McEffectStack(McEffect.Invisibility, 0, 400));
        McEffects.Give(new McEffectStack(McEffect.NightVision, 0, 400));
        McEffects.Give(new McEffectStack(McEffect.Darkness, 0, 400));
        Host.Frames(0.1f);
        Assert.Null(zombie.CheckLineOfSightForPlayer());
        Assert.Null(turret.CheckForPlayersInLineOfSight());
        // Night vision must switch on the player's nightVision light and stretch its range past
        // 12.
        Assert.True(me.nightVision.enabled && me.nightVision.range > 12f);
        // Darkness is a post-processing Volume named McDarkness at full weight whose colour
        // adjustment lowers exposure; Single fails unless exactly one such volume exists.
        var dark = Object.FindObjectsOfType<UnityEngine.Rendering.Volume>().Single(v => v.name == "McDarkness");
        Assert.True(dark.weight == 1f && dark.sharedProfile.components.OfType<UnityEngine.Rendering.HighDefinition.ColorAdjustments>()
            .Single().postExposure.value < 0f);
    }

    [Fact]
    public void EffectsShowInTheHudAndAsSwirls()
    {
        Random.InitState(2);
        var me = Host.Session();
        McEffects.Give(new McEffectStack(McEffect.Speed, 1, 1200));
        McEffects.Give(new McEffectStack(McEffect.Absorption, 0, 400));
        Host.Frames(0.1f);
        var hud = Object.FindObjectsOfType<McEffectHud>().Single();
        // Each effect row is a TextMeshPro label, so the texts are gathered and searched by
        // prefix.
        var rows = hud.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToList();
        Assert.Contains(rows, t => t.StartsWith("Speed II  0:3"));   // 60 s, shortened by the config's 0.5
        Assert.Contains(rows, t => t.StartsWith("Absorption"));
        var hearts = hud.transform.Find("Absorption").GetComponentsInChildren<UnityEngine.UI.Image>();
        Assert.Equal(4, hearts.Length);                  // 2 heart containers, 2 filled
        Host.Frames(1f);
        // McParticles.Alive counts live particles; after a second of active effects, some must
        // exist.
        Assert.True(McParticles.Alive > 0, "effect swirls around the player");

        // Using a chestplate from the hand puts it on, which brings up the armour row.
        Host.Hold<GrabbableObject>("iron_chestplate").UseItemOnClient(true);
        Host.Frames(0.1f);
        // Once the chestplate is worn, the Armor row holds 10 icon images.
        Assert.Equal(10, hud.transform.Find("Armor").GetComponentsInChildren<UnityEngine.UI.Image>().Length);
        float Row(string name) => ((RectTransform)hud.transform.Find(name)).anchoredPosition.y;
        Assert.True(Row("Absorption") < Row("Armor"), "the absorption hearts make room for the armour row");
    }

    [Fact]
    public void WitchDrinksThenThrowsASplashThatReachesPlayersAndEnemies()
    {
        Random.InitState(11);
        var me = Host.Session();
        var at = me.transform.position;
        var cow = Spawn<McMob>("cow", at + new Vector3(1f, 0f, 0f));
        Host.Frames(0.1f);
        // The cow's normal speed is read before the witch arrives so the slowness can be detected
        // later.
        float cowWalk = cow.agent.speed;
        var witch = Spawn<McWitch>("witch", at + new Vector3(0f, 0f, 18f));   // far enough to drink swiftness
        Host.Frames(0.1f);
        float walk = witch.agent.speed, fastest = walk;
        int flasks = 0;
        // Up to 400 steps of 0.02 s, about 8 s, ending as soon as any effect reaches the player;
        // each step records the witch's top speed and the largest number of thrown potions in the
        // air at once.
        for (int i = 0; i < 400 && !McEffects.Local.Any(); i++)
        {
            Host.Frames(0.02f);
            fastest = Mathf.Max(fastest, witch.agent.speed);
            flasks = Mathf.Max(flasks, Object.FindObjectsOfType<McThrownPotion>().Length);
        }
        // A last 0.1 s gives the splash time to reach the cow as well.
        Host.Frames(0.1f);
        // A top speed over 1.4 times her walking speed shows a swiftness drink, not ordinary
        // movement.
        Assert.True(fastest > walk * 1.4f, "the witch drank swiftness");
        Assert.Equal(1, flasks);                         // the throw RPC ran once on the host
        Assert.True(McEffects.Has(McEffect.Slowness), "far off, she throws slowness");
        Assert.True(cow.agent.speed < cowWalk, "the splash slows the cow beside the player");
    }
}
