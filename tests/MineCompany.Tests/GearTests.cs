/*
 * Checks armour, the spawn egg, the fishing rod, belt-slot handling and the crosshair colours in a
 * live host session. Most tests begin with OnField, which opens a session and moves the player
 * onto open ground, then hold items through Host.Hold, step frames and inspect health, durability,
 * HUD icons and scene objects. Bug builds a bare game enemy prefab at run time and spawns it
 * through RoundManager, so the rod has a small target. Hooks, Flat and ArmourIcons are read-only
 * lookups into the scene.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Armor;
using MineCompany.Effects;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.World;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace MineCompany.Tests;

public class GearTests
{
    // Open moon ground beside the ship, where no ore vein grows (they keep 25 units off the ship).
    static readonly Vector3 Field = new(0f, 0f, 18f);
    static readonly Vector3 Landing = Field + Vector3.forward * (1.2f * 1.39f); // 1.2 blocks ahead: where the rod lands its catch

    /// <summary>
    /// Each call opens a new session and waits 0.1 s after the teleport so the player has settled
    /// before positions are read.
    /// </summary>
    static PlayerControllerB OnField()
    {
        var me = Host.Session();
        me.TeleportPlayer(Field);
        Host.Frames(0.1f);
        return me;
    }

    /// <summary>
    /// Only icons active in the hierarchy are counted, so icons that are present but hidden do not
    /// count; Single fails unless exactly one HUD exists.
    /// </summary>
    static int ArmourIcons() => Object.FindObjectsOfType<McEffectHud>().Single().transform.Find("Armor")
        .GetComponentsInChildren<Image>().Count(i => i.gameObject.activeInHierarchy);

    static McFishingHook[] Hooks() => Object.FindObjectsOfType<McFishingHook>();

    /// <summary>
    /// Distance on the ground plane, so a difference in height does not count.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new(a.x, a.z), new(b.x, b.z));

    // A small vanilla-style enemy (Tiny, so the rod may hook it) that stands still, spawned as the round spawns enemies.
    static EnemyAI Bug(Vector3 at)
    {
        // The template sits under an inactive holder, so in Unity its components do not wake and
        // the template never runs as an enemy itself.
        var holder = new GameObject("BugPrefab");
        holder.SetActive(false);
        var prefab = new GameObject("Bug");
        prefab.transform.SetParent(holder.transform, false);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<NavMeshAgent>();
        var ai = prefab.AddComponent<EnemyAI>();
        // With moveTowardsDestination off the bug stands still, so where it lands depends on the
        // reel alone.
        ai.moveTowardsDestination = false;
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        ai.enemyType.enemyName = "Bug";
        ai.enemyType.EnemySize = EnemySize.Tiny;
        ai.enemyType.enemyPrefab = prefab;
        // A trigger box of 1 by 3 by 1 units on the Enemies layer, raised by half its height so it
        // rests on the ground, with EnemyAICollisionDetect pointing back at the AI, gives the hook
        // a body to catch.
        var body = new GameObject("Collision") { layer = LayerMask.NameToLayer("Enemies") };
        body.transform.SetParent(prefab.transform, false);
        var box = body.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(1f, 3f, 1f);
        box.center = new Vector3(0f, 1.5f, 0f);
        body.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        // SpawnEnemyGameObject returns a network reference; TryGet resolves it to the spawned
        // object and fails the test if it cannot.
        Assert.True(RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, ai.enemyType).TryGet(out var obj));
        return obj.GetComponent<EnemyAI>();
    }

    [Fact]
    public void HelmetGoesOnReducesHitsShowsOnBodyAndDropsAtDeath()
    {
        var me = OnField();
        Assert.Equal(0, ArmourIcons());
        // A golden helmet goes on first so the iron one has a helmet to replace.
        Host.Hold<McArmorItem>("golden_helmet").UseItemOnClient();
        Host.Frames(0.3f);
        // EnchSet packs Protection IV for a helmet into the integer that fills the ench field of
        // the item state.
        int protection4 = EnchSet.From(McKind.Helmet, new Dictionary<Ench, int> { [Ench.Protection] = 4 }).Packed;
        var iron = Host.Hold<McArmorItem>("iron_helmet", (0, protection4, 0));
        // Clearing the recorded audio leaves only the sounds of the iron helmet going on.
        me.itemAudio.played.Clear();
        iron.UseItemOnClient();
        Host.Frames(1f);

        Assert.Equal("iron_helmet", McArmor.Of(0)[0].Item.Id);
        Assert.True(iron == null, "the used helmet is gone from the world");
        Assert.Contains(me.ItemSlots, i => i is McArmorItem { mcId: "golden_helmet" }); // the old one dropped and picked up
        Assert.Contains(me.itemAudio.played, c => c.name == "mc_item_armor_equip_iron");
        Assert.Equal(10, ArmourIcons());
        Assert.Contains(me.GetComponentsInChildren<McArmorPart>(), p => p.Slot == 0);

        // 10 MC damage: armour 2 -> 9.84, Protection IV -> 8.27 MC = 41 HP; the hit wears the helmet by 10/4.
        me.DamagePlayer(50, causeOfDeath: CauseOfDeath.Mauling);
        Assert.Equal(59, me.health);
        // 10 divided by 4 is 2.5, and the helmet records 2 points of wear.
        Assert.Equal(2, McArmor.Of(0)[0].Damage);

        Vector3 died = me.transform.position;
        me.KillPlayer(Vector3.zero);
        Host.Frames(0.5f);
        // On death the worn piece leaves the armour set, its model comes off the body, and it is
        // dropped within 2 units of where the player died, still carrying its 2 points of wear.
        Assert.False(McArmor.Any(0));
        Assert.Empty(me.GetComponentsInChildren<McArmorPart>());
        Assert.Contains(Object.FindObjectsOfType<McArmorItem>(), i => i.mcId == "iron_helmet" && !i.isHeld
            && i.DamageTaken == 2 && Vector3.Distance(i.transform.position, died) < 2f);
    }

    [Fact]
    public void SwordHitFromAnotherPlayerWearsArmourBreaksTheWornOutPieceAndNetheriteResistsTheKnockback()
    {
        var me = OnField();
        // The chestplate starts one point short of its durability, so any further wear breaks it.
        Host.Hold<McArmorItem>("netherite_chestplate", (0, 0, McItemDefs.ById["netherite_chestplate"].Durability - 1))
            .UseItemOnClient();
        Host.Frames(0.3f);
        Host.Hold<McArmorItem>("netherite_boots").UseItemOnClient();
        Host.Frames(0.3f);
        // Chestplate and boots together give 11 armour points before the hit.
        Assert.Equal(11, McArmor.Points(0));
        var other = StartOfRound.Instance.allPlayerScripts[1];
        other.TeleportPlayer(Field - Vector3.forward * 1.2f); // facing me
        // The sword is spawned at the other player's feet and grabbed by that player, so the swing
        // comes from them and not from the local player.
        var sword = McSpawn.Item("iron_sword", other.transform.position, false);
        Assert.True(GameSession.GrabItem(sword, other));
        sword.UseItemOnClient();

        // Every piece wears by 1 before it absorbs, as in Minecraft: the chestplate breaks and only the boots' 3 points
        // and 3 toughness take the 6 MC down to 5.8 = 29 HP.
        Assert.Equal(71, me.health);
        // Armour slot 1, the chest, is empty after breaking, and slot 3, the feet, has 1 point of
        // wear.
        Assert.True(McArmor.Of(0)[1].IsEmpty);
        Assert.Equal(1, McArmor.Of(0)[3].Damage);
        // 0.5 blocks of knockback, 10% resisted by the boots left, doubled into the push.
        var push = me.externalForceAutoFade;
        Assert.Equal(0.5f * McConfig.BlockSize.Value * 0.9f * 2f, new Vector2(push.x, push.z).magnitude, 3);
    }

    [Fact]
    public void SpawnEggHatchesItsMobWhereAimedAndIsUsedUp()
    {
        var me = OnField();
        var egg = Host.Hold<McSpawnEgg>("zombie_spawn_egg");
        var cam = me.gameplayCamera.transform;
        cam.localEulerAngles = new Vector3(-60f, 0f, 0f); // at the sky: nothing to hatch on
        egg.UseItemOnClient();
        Host.Frames(0.3f);
        // Aimed at the sky there is no ground to hatch on, so the egg stays in hand unused.
        Assert.Same(egg, me.currentlyHeldObjectServer);

        cam.localEulerAngles = new Vector3(45f, 0f, 0f);
        // This is the ground point the camera looks at: stepping along forward by height divided
        // by the downward component reaches y = 0, so at a 45 degree pitch from height h the point
        // is h units ahead.
        Vector3 aim = cam.position + cam.forward * (cam.position.y / -cam.forward.y);
        egg.UseItemOnClient();
        // Single fails unless exactly one mob stands within half a unit of that point on the
        // ground plane.
        var zombie = Object.FindObjectsOfType<McMob>().Single(m => Flat(m.transform.position, aim) < 0.5f);
        Assert.Equal("zombie", zombie.mobId);
        // A forward z below -0.99 means the zombie faces almost exactly along -z, back towards the
        // player.
        Assert.True(zombie.transform.forward.z < -0.99f, "turned towards the player");
        Host.Frames(0.3f);
        // After use the egg is gone and every hotbar slot is empty.
        Assert.True(egg == null && me.ItemSlots.All(s => s == null), "the egg is used up");
    }

    [Fact]
    public void RodHooksAnEnemyAndReelsItInFrontOfThePlayer()
    {
        OnField();
        // The bug spawns 5 units straight ahead, in the line of the cast.
        var bug = Bug(Field + Vector3.forward * 5f);
        var rod = Host.Hold<McFishingRod>("fishing_rod");
        rod.UseItemOnClient();
        Host.Frames(0.5f);
        // Half a second after the cast there is one hook, and it is attached to the enemy.
        Assert.Equal(HookKind.Enemy, Hooks().Single().Kind);

        rod.UseItemOnClient();
        Host.Frames(1.5f);
        Assert.True(Flat(bug.transform.position, Landing) < 0.3f, "landed at " + bug.transform.position);
        Assert.Empty(Hooks());
        // Reeling in an enemy costs the rod 5 points of durability.
        Assert.Equal(5, rod.DamageTaken);
    }

    [Fact]
    public void RodOnTheGroundWearsLessPullsAHookedItemToThePlayerAndSnapsWhenFar()
    {
        var me = OnField();
        var rod = Host.Hold<McFishingRod>("fishing_rod");
        // A 40 degree downward pitch brings the cast down on nearby ground.
        me.gameplayCamera.transform.localEulerAngles = new Vector3(40f, 0f, 0f);
        rod.UseItemOnClient();
        Host.Frames(0.5f);
        var hook = Hooks().Single();
        Assert.Equal(HookKind.Ground, hook.Kind);
        Vector3 spot = hook.transform.position;
        rod.UseItemOnClient();
        Host.Frames(0.2f);
        // Reeling in from the ground costs 2.
        Assert.Equal(2, rod.DamageTaken);

        var item = McSpawn.Item("diamond", spot, false); // lying where the bobber comes down
        Host.Frames(0.5f);
        rod.UseItemOnClient();
        Host.Frames(0.5f);
        Assert.Equal(HookKind.Item, Hooks().Single().Kind);
        rod.UseItemOnClient();
        Host.Frames(1.5f);
        Assert.True(Flat(item.transform.position, Landing) < 0.3f && !item.isHeld, "landed at " + item.transform.position + " hooked at " + spot);
        // The total reaches 5, so the item reel cost 3 on top of the ground reel's 2.
        Assert.Equal(5, rod.DamageTaken);

        rod.UseItemOnClient();
        Host.Frames(0.5f);
        // Moving 60 units to the side puts the player far from the hook, and within 0.1 s the line
        // has snapped and the hook is gone.
        me.TeleportPlayer(Field + Vector3.right * 60f);
        Host.Frames(0.1f);
        Assert.Empty(Hooks());
        Assert.Equal(5, rod.DamageTaken); // a snapped line costs nothing
    }

    [Fact]
    public void UsingUpTheItemInTheBeltSlotClearsIt()
    {
        var me = OnField();
        var boots = Host.Hold<McArmorItem>("iron_boots");
        // The boots leave hotbar slot 0 and go onto the belt slot while staying in hand.
        me.ItemSlots[0] = null;
        me.SwitchToItemSlot(PlayerControllerB.BeltSlot, boots); // worn on the belt, in hand
        boots.UseItemOnClient();
        Host.Frames(0.5f);
        // Using armour from the belt must clear the belt slot, every holding flag and the belt
        // icon, and tell the body animator to stop holding.
        Assert.True(boots == null);
        Assert.Null(me.ItemOnlySlot);
        Assert.False(me.isHoldingObject || me.currentlyHeldObjectServer != null || HUDManager.Instance.itemOnlySlotIcon.enabled);
        Assert.True(me.playerBodyAnimator.GetBool("cancelHolding"), "the hands stop holding");

        var stowed = Host.Hold<McArmorItem>("iron_boots"); // on the belt, the hand empty
        // carryWeight above 1 shows the boots added weight.
        Assert.True(me.carryWeight > 1f);
        me.ItemSlots[0] = null;
        me.SwitchToItemSlot(PlayerControllerB.BeltSlot, stowed);
        me.SwitchToItemSlot(0);
        // Destroying the item through the belt slot while the hand is on the empty slot 0 must
        // clear the slot and bring carryWeight back to 1, taking the boots' weight off.
        me.DestroyItemInSlotAndSync(PlayerControllerB.BeltSlot);
        Assert.Null(me.ItemOnlySlot);
        Assert.Equal(1f, me.carryWeight);
    }

    [Fact]
    public void CrosshairCellsTakeTheInverseOfTheScreenBehindThem()
    {
        Host.Session();
        var rt = (RenderTexture)HUDManager.Instance.playerScreenTexture.texture;
        Color left = new Color32(10, 200, 60, 255), right = new Color32(250, 40, 120, 255);
        // The screen texture behind the crosshair is filled in two halves: pixels whose column is
        // below half the width get the left colour, the rest the right colour.
        rt.SetPixels(Enumerable.Range(0, rt.width * rt.height).Select(i => i % rt.width < rt.width / 2 ? left : right).ToArray());
        Host.Frames(0.1f);
        var mesh = GameObject.Find("McCrosshair").GetComponentInChildren<Graphic>().BuildMesh();
        UIVertex v = default;
        // Each crosshair cell is read as a quad of 4 vertices, so vertex i * 4 gives cell i's
        // colour.
        Color32 Cell(int i) { mesh.PopulateUIVertex(ref v, i * 4); return v.color; }
        // The inverse is 255 minus each channel: the left colour (10, 200, 60) gives (245, 55,
        // 195).
        Assert.Equal(new Color32(245, 55, 195, 255), Cell(0)); // leftmost cell
        // The right colour (250, 40, 120) gives (5, 215, 135).
        Assert.Equal(new Color32(5, 215, 135, 255), Cell(8)); // rightmost
        // The centre column is x = width / 2, which fails the less-than test, so the right colour
        // lies behind it.
        Assert.Equal(new Color32(5, 215, 135, 255), Cell(9)); // the vertical bar at the centre column
    }
}
