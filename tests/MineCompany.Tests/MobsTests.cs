/*
 * Runs each mob's behaviour against the local player on the Experimentation moon. Start opens a
 * session, loads a fixed map, seeds Unity's random generator and, unless told not to, puts the
 * player inside the facility. Spawn brings in mobs through McMobs.SpawnAt and Hit strikes them
 * through their collision detector. Time advances either in fixed blocks with Host.Frames or,
 * through Until, one frame at a time until a condition holds or a time limit runs out. Distances
 * are given in blocks and scaled by the configured block size, and drops are counted across the
 * whole scene with Dropped.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Effects;
using MineCompany.Items;
using MineCompany.Mobs;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

namespace MineCompany.Tests;

public class MobsTests
{
    /// <summary>
    /// Block size from the config, in world units, scales every distance below.
    /// </summary>
    static float Block => McConfig.BlockSize.Value;
    // The middle of the facility.
    static Vector3 Inside => RoundManager.Instance.insideAINodes[12].transform.position;
    static Vector3 Outside(int i) => RoundManager.Instance.outsideAINodes[i].transform.position;

    static McMob Spawn(string id, Vector3 at, float yaw = 0f)
    {
        Assert.True(McMobs.SpawnAt(id, at, yaw), id);
        // The new mob is read from the end of SpawnedEnemies; yaw defaults to 0.
        return (McMob)RoundManager.Instance.SpawnedEnemies[^1];
    }

    // A new session on a moon with a fixed map (ore veins included), the player in the middle of the facility,
    // out of the outside mobs' reach, unless told otherwise.
    static void Start(bool inside = true)
    {
        // The session opens without a moon so the map can be loaded here with the extra argument,
        // and the seed is set afterwards so the mobs' random choices repeat from run to run.
        Host.Session(null);
        GameSession.LoadMoon("Experimentation", 1);
        Random.InitState(3);
        if (!inside) return;
        Host.Me.TeleportPlayer(Inside);
        // The flag is set to match the indoor position.
        Host.Me.isInsideFactory = true;
    }

    /// <summary>
    /// Hits land through the IHittable of the collision detector child; passing null for by makes a
    /// hit with no player behind it.
    /// </summary>
    static void Hit(EnemyAI mob, int force, PlayerControllerB by)
        => ((IHittable)mob.GetComponentInChildren<EnemyAICollisionDetect>()).Hit(force, Vector3.forward, by);

    static bool Until(Func<bool> done, float seconds)
    {
        // Steps one frame at a time, so the loop stops on the first frame the condition holds.
        for (float t = 0f; t < seconds && !done(); t += GameSession.FrameTime) EngineDriver.Step(GameSession.FrameTime);
        // Checking once more at the end means a condition that turns true on the last step still
        // counts.
        return done();
    }

    /// <summary>
    /// Counts every item in the scene with that id, held or lying on the ground.
    /// </summary>
    static int Dropped(string id) => UnityEngine.Object.FindObjectsOfType<McItemBase>().Count(i => i.mcId == id);

    static GameObject Wall(Vector3 center, Vector3 size)
    {
        // A bare box collider on layer 8, used as a wall or a roof.
        var go = new GameObject("TestWall") { layer = 8 };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    [Fact]
    public void ZombieWalksUpToThePlayerAndHitsHim()
    {
        Start();
        Spawn("zombie", Inside + Vector3.right * 6f * Block);
        Assert.True(Until(() => Host.Me.health < 100, 5f), "zombie never hit");
        // The zombie's hit is 3 MC damage, turned into player HP at the configured rate and
        // rounded.
        Assert.Equal(100 - Mathf.RoundToInt(3f * McConfig.PlayerHpPerMcDamage.Value), Host.Me.health);
    }

    [Fact]
    public void SkeletonShootsArrowsAtThePlayer()
    {
        Start();
        Spawn("skeleton", Inside + Vector3.right * 8f * Block);
        Assert.True(Until(() => UnityEngine.Object.FindObjectsOfType<McArrow>().Any(), 4f), "no arrow shot");
        // The second wait comes after an arrow exists, so this checks for a hit and not just a
        // shot.
        Assert.True(Until(() => Host.Me.health < 100, 4f), "no arrow hit");
    }

    [Fact]
    public void SpiderLeavesThePlayerAloneByDayAndAttacksAtNight()
    {
        Start(false);
        var at = Outside(0);
        Host.Me.TeleportPlayer(at);
        Spawn("spider", at + Vector3.right * 3f * Block);
        // Two and a half seconds of daylight three blocks from the spider leave health full.
        Host.Frames(2.5f);
        Assert.Equal(100, Host.Me.health);
        // Switching dayMode to Midnight must make the spider attack within 3 s.
        TimeOfDay.Instance.dayMode = DayMode.Midnight;
        Assert.True(Until(() => Host.Me.health < 100, 3f), "spider never attacked at night");
    }

    [Fact]
    public void CreeperBlastHurtsAndPushesByExposureAndWallsShield()
    {
        Start();
        var creeper = Spawn("creeper", Inside + Vector3.right * 2.9f * Block);
        var blast = creeper.transform.position;
        Host.Frames(1.5f);
        var open = Spawn("cow", blast + Vector3.forward * 3f * Block);
        // The wall stands 1.5 blocks behind the blast point, 6 by 7 units with its centre 3.5 up
        // so it rests on the floor, between the creeper and the second cow; the first cow is 3
        // blocks ahead in the open.
        Wall(blast + new Vector3(0f, 3.5f, -1.5f * Block), new Vector3(6f, 7f, 0.4f));
        var shielded = Spawn("cow", blast + Vector3.back * 3f * Block);
        Assert.True(Until(() => creeper.isEnemyDead, 4f), "creeper never exploded");
        var before = Host.Me.transform.position;
        Host.Frames(1f);
        // Health between 1 and 99 means the player was hurt but lived.
        Assert.InRange(Host.Me.health, 1, 99);
        // The player must end at least one unit further from the blast point than before it.
        Assert.True(Vector3.Distance(Host.Me.transform.position, blast) > Vector3.Distance(before, blast) + 1f, "not pushed");
        Assert.True(open.Health < shielded.Health);
        // The shielded cow may lose at most 1 health.
        Assert.True(shielded.Health >= shielded.Def.Health - 1f, "the wall did not shield");
    }

    [Fact]
    public void EndermanDodgesArrowsAndTeleportsAndTurnsOnThePlayerWhenHit()
    {
        Start();
        // Arrows go into the inventory first so the bow has ammunition; it is drawn for 0.9 s
        // before the enderman appears 4 units straight ahead.
        Host.Hold<McAmmo>("arrows", (3, 0, 0));
        var bow = Host.Hold<McRangedWeapon>("bow");
        bow.UseItemOnClient(true);
        Host.Frames(0.9f);
        var enderman = Spawn("enderman", Host.Me.transform.position + Host.Me.transform.forward * 4f);
        Host.Frames(0.1f);
        var from = enderman.transform.position;
        bow.UseItemOnClient(false);
        Host.Frames(0.3f);
        // Full health and a move of more than 2 blocks show the arrow was dodged by teleporting
        // away.
        Assert.Equal(enderman.Def.Health, enderman.Health);
        Assert.True(Vector3.Distance(enderman.transform.position, from) > 2f * Block, "the arrow was not dodged");

        from = enderman.transform.position;
        // A direct hit, unlike the arrow, lands, and also makes the enderman teleport and take the
        // player as its target.
        Hit(enderman, 1, Host.Me);
        Host.Frames(0.1f);
        Assert.True(enderman.Health < enderman.Def.Health);
        Assert.True(Vector3.Distance(enderman.transform.position, from) > 2f * Block, "no teleport");
        Assert.Equal(Host.Me, enderman.targetPlayer);
    }

    [Fact]
    public void WitherSkeletonHitWithers()
    {
        Start();
        // Two blocks off, the wither skeleton is close enough to strike.
        Spawn("wither_skeleton", Inside + Vector3.right * 2f * Block);
        Assert.True(Until(() => Host.Me.health < 100, 4f), "never hit");
        Assert.True(McEffects.Has(McEffect.Wither));
    }

    [Fact]
    public void WardenWalksToANoiseItHears()
    {
        // Start(false) leaves the player outside, away from the warden spawned in the facility, so
        // it moves for the noise and not for the player.
        Start(false);
        var warden = Spawn("warden", Inside + Vector3.right * 8f * Block);
        Host.Frames(7f); // rising out of the floor
        var noise = Inside + new Vector3(2f, 0f, 5f) * Block;
        float start = Vector3.Distance(warden.transform.position, noise);
        RoundManager.Instance.PlayAudibleNoise(noise, 30f, 0.8f);
        Host.Frames(2f);
        // The warden must end at least 2 blocks closer to the noise than it began.
        Assert.True(Vector3.Distance(warden.transform.position, noise) < start - 2f * Block, "did not go to the noise");
    }

    [Fact]
    public void WardenHitByThePlayerRoarsThenFightsHim()
    {
        Start();
        var warden = Spawn("warden", Inside + Vector3.right * 8f * Block);
        Host.Frames(7f); // rising out of the floor
        Hit(warden, 1, Host.Me);
        Host.Frames(3f); // the roar
        // No damage during the 3 s roar; after it the warden has 6 s to land a blow.
        Assert.Equal(100, Host.Me.health);
        Assert.True(Until(() => Host.Me.health < 100, 6f), "the warden never fought back");
    }

    [Fact]
    public void WitherHoversAboveItsTargetUntilPoweredThenComesDownToTheSword()
    {
        Start(false);
        Host.Me.TeleportPlayer(Outside(4));
        McEffects.Give(new McEffectStack(McEffect.Invulnerable, 0, 2000)); // out of the skulls' harm
        var wither = Spawn("wither", Outside(4) + Vector3.right * 10f * Block);
        float Above() => (wither.transform.position.y - Host.Me.transform.position.y) / Block;
        Host.Frames(14f); // the charge, then up over the player
        // After 14 s the wither hovers 4 to 6.5 blocks above the player.
        Assert.InRange(Above(), 4f, 6.5f);
        // Three 20-force hits spaced 0.6 s apart, past the half-second window in which a second
        // hit only counts its excess, bring it to half health or less.
        for (int i = 0; i < 3; i++, Host.Frames(0.6f)) Hit(wither, 20, Host.Me);
        Assert.True(wither.Health <= wither.Def.Health / 2f);
        // Once powered, it must come down to under 1 block above the player within 5 s.
        Assert.True(Until(() => Above() < 1f, 5f), "the powered wither stayed up");

        // The player steps up to it and swings until it dies.
        var sword = Host.Hold<McMeleeWeapon>("netherite_sword");
        // Every 0.7 s the player is placed 1.2 units from the wither on the ground plane, turned
        // to face it, and swings, for up to 15 s or until it dies.
        for (float t = 0f; t < 15f && !wither.isEnemyDead; t += 0.7f)
        {
            Host.Frames(0.7f);
            var (w, me) = (wither.transform.position, Host.Me.transform.position);
            var away = new Vector3(me.x - w.x, 0f, me.z - w.z).normalized;
            Host.Me.TeleportPlayer(new Vector3(w.x, me.y, w.z) + away * 1.2f);
            Host.Me.transform.rotation = Quaternion.LookRotation(-away);
            sword.UseItemOnClient(true);
        }
        Assert.True(wither.isEnemyDead, "the sword never killed it");
        // Exactly one nether star drops.
        Assert.Equal(1, Dropped("nether_star"));
    }

    [Fact]
    public void WitherCannotBeHurtWhileItCharges()
    {
        Start(false);
        var wither = Spawn("wither", Outside(4));
        Host.Frames(1.2f);
        // 1.2 s in, the wither is still charging, so a 20-force hit leaves its health full.
        Hit(wither, 20, Host.Me);
        Assert.Equal(wither.Def.Health, wither.Health);
    }

    [Fact]
    public void WitherBlastsWhenItsChargeEndsThenSkullsWitherThePlayer()
    {
        Start(false);
        Host.Me.TeleportPlayer(Outside(4));
        // The player beyond the blast's 14 blocks but in the skulls' range, a cow next to the wither.
        var wither = Spawn("wither", Outside(4) + Vector3.right * 16f * Block);
        // The cow 3 blocks from the wither is untouched at 10.5 s and hurt within the next second
        // as the charge ends, while the player 16 blocks away keeps full health.
        var cow = Spawn("cow", wither.transform.position + Vector3.forward * 3f * Block);
        Host.Frames(10.5f);
        Assert.Equal(cow.Def.Health, cow.Health);
        Assert.True(Until(() => cow.Health < cow.Def.Health, 1f), "no blast at the end of the charge");
        Assert.Equal(100, Host.Me.health);
        // A skull must then wither the player within 3 s.
        Assert.True(Until(() => McEffects.Has(McEffect.Wither), 3f), "no skull withered the player");
        Assert.True(Host.Me.health < 100);
    }

    [Fact]
    public void PillagerPatrolComesWithACaptainAndOnlyHeDropsTheOminousBottle()
    {
        Start();
        Spawn("pillager", Outside(5)); // spawned alone, as an egg does: no patrol
        Host.Frames(0.1f);
        // Spawning the pillager directly with SpawnAt brings no followers, so it is the only one.
        Assert.Single(RoundManager.Instance.SpawnedEnemies.OfType<McPillager>());
        // Spawning through RoundManager, as the round does, brings a captain; the newest enemy is
        // taken as him.
        RoundManager.Instance.SpawnEnemyGameObject(Outside(2), 0f, -1, McMobs.Types["pillager"]);
        var captain = (McMob)RoundManager.Instance.SpawnedEnemies[^1];
        Host.Frames(0.1f);
        // Followers are the other pillagers within 5 blocks of the captain.
        var followers = RoundManager.Instance.SpawnedEnemies.OfType<McPillager>()
            .Where(p => p != captain && Vector3.Distance(p.transform.position, captain.transform.position) < 5f * Block).ToList();
        Assert.NotEmpty(followers);
        var from = captain.transform.position;
        Host.Frames(8f); // on the march: the followers keep their places behind the captain
        // In 8 s the captain covers more than 8 blocks, and every follower stays within 7 blocks
        // of him.
        Assert.True(Vector3.Distance(captain.transform.position, from) > 8f * Block, "the captain did not march");
        Assert.All(followers, f => Assert.True(Vector3.Distance(f.transform.position, captain.transform.position) < 7f * Block, "a follower fell behind"));
        // A killing hit on a follower drops no ominous bottle, and the same hit on the captain
        // drops one.
        Hit(followers[0], 20, Host.Me);
        Assert.Equal(0, Dropped("ominous_bottle"));
        Hit(captain, 20, Host.Me);
        Assert.True(captain.isEnemyDead);
        Assert.Equal(1, Dropped("ominous_bottle"));
    }

    [Fact]
    public void PillagerThatLosesItsTargetMidChargeChargesAgainAndShoots()
    {
        Start();
        var pillager = Spawn("pillager", Inside + Vector3.right * 6f * Block);
        Assert.True(Until(() => pillager.targetPlayer != null, 3f), "never saw the player");
        Host.Frames(0.6f); // charging
        // Teleporting the player outside mid-charge must clear the pillager's target within 1 s.
        Host.Me.TeleportPlayer(Outside(0));
        Assert.True(Until(() => pillager.targetPlayer == null, 1f), "kept its target");
        // Back inside, the pillager must find the player again and shoot within 6 s.
        Host.Me.TeleportPlayer(Inside);
        Assert.True(Until(() => UnityEngine.Object.FindObjectsOfType<McArrow>().Any(), 6f), "never shot again");
    }

    [Fact]
    public void BakedModelKeepsItsRootPartsRotation()
    {
        Host.Session(null);
        // A pole of 2 by 10 by 2, tall along y, is turned a quarter turn (pi/2) about z; baking it
        // wider in x than in y shows the root part's rotation is kept in the mesh.
        var def = new McModelDef("block/deepslate_iron_ore", 16, 16,
            new McPart("pole", Vector3.zero, [new McBox(-1, -5, -1, 2, 10, 2, 0, 0)], rotation: new Vector3(0f, 0f, Mathf.PI / 2f)));
        var size = McMobModel.BakedModelMesh(def, Matrix4x4.identity, "test").bounds.size;
        Assert.True(size.x > size.y, "baked upright: " + size);
    }

    [Fact]
    public void CowRunsFromAHitInsteadOfTurningOnThePlayer()
    {
        Start();
        var cow = Spawn("cow", Inside + Vector3.right * 1.5f * Block);
        // 1.5 s lets the cow settle before it is hit.
        Host.Frames(1.5f);
        Hit(cow, 1, Host.Me);
        float path = 0f;
        var last = cow.transform.position;
        // The condition always returns false, so Until runs the full 1.5 s while summing the
        // distance the cow moves each frame.
        Until(() => { path += Vector3.Distance(last, cow.transform.position); last = cow.transform.position; return false; }, 1.5f);
        // A path of over 3 blocks, no target and full player health mean the cow fled rather than
        // fought.
        Assert.True(path > 3f * Block, "cow did not flee");
        Assert.Null(cow.targetPlayer);
        Assert.Equal(100, Host.Me.health);
    }

    [Fact]
    public void ZombieBurnsUnderTheOpenSkyByDayButNotUnderARoof()
    {
        Start();
        // Two zombies on the surface by day, one in the open and one under a 30 by 30 unit roof 5
        // units above it, while the player stays inside.
        var open = Spawn("zombie", Outside(0));
        var roofed = Spawn("zombie", Outside(8));
        Wall(roofed.transform.position + Vector3.up * 5f, new Vector3(30f, 0.5f, 30f));
        Host.Frames(1f);
        // The open zombie must lose health within 6 s and be Burning, while the roofed one stays
        // unburnt at full health.
        Assert.True(Until(() => open.Health < open.Def.Health, 6f), "never burnt");
        Assert.True(open.Burning);
        Assert.False(roofed.Burning);
        Assert.Equal(roofed.Def.Health, roofed.Health);
    }

    [Fact]
    public void ArmourCutsDamageAndAHitWithinHalfASecondOnlyCountsItsExcess()
    {
        Start(false);
        var zombie = Spawn("zombie", Inside);
        var skeleton = Spawn("skeleton", Inside + Vector3.right * 4f * Block);
        Host.Frames(0.1f);
        // Both mobs take the same 1-force hit with no player, and the zombie keeping more health
        // shows its armour cut the hit.
        Hit(zombie, 1, null);
        Hit(skeleton, 1, null);
        Assert.True(zombie.Health > skeleton.Health, "armour did not reduce the hit");
        Assert.True(skeleton.Health < skeleton.Def.Health);
        float after = skeleton.Health;
        // A second 1-force hit right away changes nothing.
        Hit(skeleton, 1, null);
        Assert.Equal(after, skeleton.Health);
        // A 2-force hit counts only its excess of 1, which lowers health by one
        // McDamagePerEnemyHp.
        Hit(skeleton, 2, null);
        Assert.Equal(after - McConfig.McDamagePerEnemyHp.Value, skeleton.Health, 3);
    }

    [Fact]
    public void SpiderEyesDropOnlyWhenAPlayerKillsAndTheDeadDisappear()
    {
        Start(false);
        // Ten spiders in a row 2 units apart, 6 units ahead of the facility centre.
        McMob[] Spiders() => Enumerable.Range(0, 10)
            .Select(i => Spawn("spider", Inside + new Vector3(i - 5, 0f, 3f) * 2f)).ToArray();
        var byNothing = Spiders();
        Host.Frames(0.1f);
        // Spiders killed with no player behind the hit drop string but no spider eyes.
        foreach (var s in byNothing) Hit(s, 10, null);
        Assert.Equal(0, Dropped("spider_eye"));
        Assert.True(Dropped("string") > 0);
        var byMe = Spiders();
        Host.Frames(0.1f);
        // Killed by the player, at least one of the ten spiders drops an eye.
        foreach (var s in byMe) Hit(s, 10, Host.Me);
        Assert.True(Dropped("spider_eye") > 0);
        // 1.5 s later no spider, dead or alive, is left in SpawnedEnemies.
        Host.Frames(1.5f);
        Assert.DoesNotContain(RoundManager.Instance.SpawnedEnemies, e => e is McSpider);
    }
}
