/*
 * Builds a networked prefab and an Item asset for each entry in McItemDefs.All, keeps each Item in
 * Items by id, and registers it with LethalLib as a shop item, as scrap on all level types, as
 * both, or as a plain item when neither applies. Create assembles each prefab: a model child
 * holding the mesh, a trigger collider and a scan node sized from the mesh bounds, a 3D audio
 * source, and a behaviour component picked by kind. It then fills the Item fields from the def and
 * the Placement table. SfxMixer lazily borrows an audio mixer group from stock items, and
 * SoundsToPreload lists clip paths.
 */
using LethalLib.Modules;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.World;
using UnityEngine;
using UnityEngine.Audio;

namespace MineCompany;

/// <summary>
/// Registers every Minecraft item with the game, for the shop and as scrap.
/// </summary>
internal static class McContent
{
    /// <summary>
    /// Assigned as grabAnim by every branch of the tooltip switch in Create except the default one,
    /// which leaves grabAnim unset.
    /// </summary>
    internal const string HoldAnim = "";

    /// <summary>
    /// Filled by RegisterAll and keyed by def.Id; a repeated id overwrites the earlier Item.
    /// </summary>
    internal static readonly Dictionary<string, Item> Items = new();

    /// <summary>
    /// Where every item is held, and how it rests on the floor.
    /// </summary>
    private static readonly Dictionary<McKind, (Vector3 rotation, Vector3 position, Vector3 resting)> Placement = new()
    {
        [McKind.Sword] = (new Vector3(-30, -35, 25), Vector3.zero, new Vector3(90, 0, 0)),
        [McKind.Axe] = (new Vector3(-30, -35, 25), Vector3.zero, new Vector3(90, 0, 0)),
        [McKind.Pickaxe] = (new Vector3(-30, -35, 25), Vector3.zero, new Vector3(90, 0, 0)),
        [McKind.Bow] = (new Vector3(-30, -35, 45), Vector3.zero, new Vector3(90, 0, 0)),
        [McKind.Crossbow] = (new Vector3(-30, -35, -20), Vector3.zero, new Vector3(90, 0, 0)),
        [McKind.Arrows] = (new Vector3(-15, -35, 45), Vector3.zero, new Vector3(90, 0, 0)),
        [McKind.Bolts] = (new Vector3(-15, -35, 45), Vector3.zero, new Vector3(90, 0, 0)),
        [McKind.Potion] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.SplashPotion] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.Food] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.MilkBucket] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.Bucket] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.Material] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.Helmet] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.Chestplate] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.Leggings] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.Boots] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.SpawnEgg] = (new Vector3(-30f, -35, -20), new Vector3(0, 0.12f, 0), new Vector3(90, 0, 0)),
        [McKind.FishingRod] = (new Vector3(-30f, -35, 25), Vector3.zero, new Vector3(90, 0, 0)),
    };

    /// <summary>
    /// Call after McItemDefs.All and the config entries are available; it reads both before
    /// creating anything.
    /// </summary>
    internal static void RegisterAll()
    {
        // Negative config values clamp to zero, so a negative loot multiplier turns every scrap
        // spawn off and a negative price multiplier makes shop items cost 0.
        float lootMultiplier = Mathf.Max(0, McConfig.LootWeightMultiplier.Value);
        float priceMultiplier = Mathf.Max(0f, McConfig.PriceMultiplier.Value);

        foreach (McItemDef def in McItemDefs.All)
        {
            Item item = Create(def);
            Items[def.Id] = item;

            bool registered = false;
            // Any negative price keeps the item out of the shop, while 0 lists it for free. For
            // example, a price of 30 with a multiplier of 1.5 is listed at 45 credits.
            if (def.Price >= 0)
            {
                LethalLib.Modules.Items.RegisterShopItem(item, Mathf.RoundToInt(def.Price * priceMultiplier));
                registered = true;
            }

            // The spawn weight is rounded, so a small product drops the item from scrap. Rarity 10
            // × 0.04 = 0.4 rounds to 0 and skips scrap, while Rarity 20 × 0.5 = 10 registers with
            // weight 10.
            int scrapRarity = Mathf.RoundToInt(def.Rarity * lootMultiplier);
            if (scrapRarity > 0)
            {
                LethalLib.Modules.Items.RegisterScrap(item, scrapRarity, LethalLib.Modules.Levels.LevelTypes.All);
                registered = true;
            }

            // An item that is neither sold nor spawned as scrap is still registered with
            // LethalLib, so every def ends up registered exactly one way.
            if (!registered)
                LethalLib.Modules.Items.RegisterItem(item);
        }

        McOreSpawner.RegisterPrefab();
        McStations.RegisterPrefabs();
        Mobs.McMobs.RegisterAll();
        // The count is taken from the def list, so it includes any defs whose ids collided in
        // Items.
        Logger.LogInfo($"Registered {McItemDefs.All.Count} Minecraft items");
    }

    /// <summary>
    /// Builds the prefab and its Item for one def and links them both ways: the Item's spawnPrefab
    /// is the prefab, and the prefab's behaviour has itemProperties set to the Item.
    /// </summary>
    private static Item Create(McItemDef def)
    {
        // The prefab name matches item.name set further down.
        var prefab = NetworkPrefabs.CreateNetworkPrefab($"MC_{def.Id}");

        var netObject = prefab.GetComponent<Unity.Netcode.NetworkObject>();
        // Netcode won't sync reparenting of this object on its own, and the object stays alive
        // when its owner disconnects.
        netObject.AutoObjectParentSync = false;
        netObject.DontDestroyWithOwner = true;

        prefab.layer = 6; // Props
        prefab.tag = "PhysicsProp";

        // The mesh sits on its own child so it can be offset, rotated and scaled without moving
        // the networked root or its colliders.
        var model = new GameObject("Model") { layer = 6 };
        model.transform.SetParent(prefab.transform, false);

        var mf = model.AddComponent<MeshFilter>();
        mf.sharedMesh = McModels.MeshFor(def.Texture);
        var mr = model.AddComponent<MeshRenderer>();

        // Melee weapons and the fishing rod shift their model by 5.5 texture pixels on both x and
        // y, that is (5.5, 5.5, 0) × PixelSize; every other kind stays at the origin.
        Vector2 textureCentre = def.IsMelee || def.Kind == McKind.FishingRod
            ? new Vector2(5.5f, 5.5f)          // the tool is laid out along the texture
            : Vector2.zero;
        model.transform.localPosition = new Vector3(textureCentre.x, textureCentre.y, 0) * McModels.PixelSize;
        // A 180° turn about the (1,1,0) diagonal swaps the mesh's x and y axes and flips z.
        if (def.Kind == McKind.FishingRod)
            model.transform.localRotation = Quaternion.AngleAxis(180, new Vector3(1f, 1f, 0).normalized);
        // This relies on McKind's declaration order: each kind declared at or after Potion, except
        // FishingRod, is drawn at 0.55 scale.
        float modelScale = def.Kind >= McKind.Potion && def.Kind != McKind.FishingRod ? 0.55f : 1.0f;
        model.transform.localScale = Vector3.one * modelScale;

        // With no mesh, a 0.6-unit cube around the origin stands in for the bounds.
        Bounds bounds = mf.sharedMesh != null
            ? mf.sharedMesh.bounds
            : new Bounds(Vector3.zero, Vector3.one * 0.6f);
        // Converts the mesh bounds into prefab space by scaling and then adding the model offset.
        // For example, a centre of (0, 0.1, 0) at scale 0.55 becomes (0, 0.055, 0) plus
        // localPosition.
        bounds = new Bounds(bounds.center * modelScale + model.transform.localPosition,
            bounds.size * modelScale);

        // One trigger around the mesh, for the player's interact ray.
        var box = prefab.AddComponent<BoxCollider>();
        box.center = bounds.center;
        // Each axis of the collider is at least 0.3 units, so a very thin mesh can still be hit.
        box.size = Vector3.Max(bounds.size, new Vector3(0.3f, 0.3f, 0.3f));
        box.isTrigger = true;
        // The sound is fully 3D and fades linearly from full volume at 2 units to silence at 35.
        var source = prefab.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 35f;

        // The scan node is centred on the same bounds as the collider.
        AddScanNode(prefab, def.Name, bounds);

        // Kinds not named here, such as potions, splash potions, food and buckets, get
        // McConsumable.
        McItemBase script = def.Kind switch
        {
            McKind.Sword or McKind.Axe or McKind.Pickaxe => prefab.AddComponent<McMeleeWeapon>(),
            McKind.Bow or McKind.Crossbow => prefab.AddComponent<McRangedWeapon>(),
            McKind.Arrows or McKind.Bolts => prefab.AddComponent<McAmmo>(),
            McKind.Material => prefab.AddComponent<McStack>(),
            McKind.Helmet or McKind.Chestplate or McKind.Leggings or McKind.Boots => prefab.AddComponent<McArmorItem>(),
            McKind.SpawnEgg => prefab.AddComponent<McSpawnEgg>(),
            McKind.FishingRod => prefab.AddComponent<McFishingRod>(),
            _ => prefab.AddComponent<McConsumable>(),
        };
        // The behaviour gets its mesh filter, renderer and audio source directly instead of
        // searching the prefab for them.
        script.mcId = def.Id;
        script.modelFilter = mf;
        script.modelRenderer = mr;
        script.audioSource = source;
        script.mainObjectRenderer = mr;
        script.grabbable = true;
        script.grabbableToEnemies = true;
        script.isInFactory = true;

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = $"MC_{def.Id}";
        item.itemName = def.Name;
        item.spawnPrefab = prefab;
        item.itemIcon = McAssets.Sprite(def.Texture);
        // An empty list, so no spawn position type is named for this item.
        item.spawnPositionTypes = new List<ItemGroup>();

        item.weight = def.Weight;
        item.isConductiveMetal = def.IsMetal;
        item.isScrap = def.IsMaterial; // materials count towards the quota like scrap
        // This copies the raw price, so items kept out of the shop carry -1 here.
        item.creditsWorth = def.Price;
        item.highestSalePercentage = 80;
        // Def values are divided by 0.4 and rounded; for example, MinValue 20 becomes 50.
        item.minValue = Mathf.RoundToInt(def.MinValue / 0.4f);
        item.maxValue = Mathf.RoundToInt(def.MaxValue / 0.4f);
        item.itemSpawnsOnGround = true;
        item.canBeGrabbedBeforeGameStart = true;
        item.saveItemVariable = true;
        item.requiresBattery = false;
        item.automaticallySetUsingPower = false;
        item.canBeInspected = false;

        // Anything with nutrition counts as eatable, including a Material such as an edible drop,
        // not only the Potion, Food and MilkBucket kinds.
        bool eats = def.Kind is McKind.Potion or McKind.Food or McKind.MilkBucket
                    || def.Nutrition > 0;
        // Use is synced only for weapons, eatable items and splash potions; other kinds leave it
        // off.
        item.syncUseFunction = def.IsMelee || def.IsRanged
                                || eats
                                || def.Kind == McKind.SplashPotion;
        item.syncInteractLRFunction = false;
        item.isDefensiveWeapon = def.IsMelee || def.IsRanged;
        // Ranged weapons draw, eatable items are consumed, and pickaxes mine, all while the button
        // is held.
        item.holdButtonUse = def.IsRanged || eats || def.Kind == McKind.Pickaxe;
        item.twoHanded = false;

        // Sets the tooltip per kind. Kinds that reach the default branch, such as Arrows and
        // Bolts, get the ammo hint and keep their grabAnim unset.
        switch (def.Kind)
        {
            case McKind.Sword:
            case McKind.Axe:
            case McKind.Pickaxe:
                item.grabAnim = HoldAnim;
                item.toolTips = def.Kind == McKind.Pickaxe ? new[] { "Attack, mine ore : [RMB]" } : new[] { "Attack : [RMB]" };
                break;
            case McKind.Material:
                item.grabAnim = HoldAnim;
                // Materials with nutrition show the eat hint, the "ender_pearl" id shows the throw
                // hint, and all other materials show no tooltip.
                item.toolTips = def.Nutrition > 0
                    ? new[] { "Eat : hold [RMB]" }
                    : def.Id == "ender_pearl"
                    ? new[] { "Throw : [RMB]" }
                    : System.Array.Empty<string>();
                break;
            case McKind.SpawnEgg:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Spawn on the floor : [RMB]" };
                break;
            case McKind.Helmet:
            case McKind.Chestplate:
            case McKind.Leggings:
            case McKind.Boots:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Put on : [RMB]" };
                break;
            case McKind.Bow:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Draw and shoot : hold [RMB]" };
                break;
            case McKind.Crossbow:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Load : hold [RMB]", "Fire : [RMB]" };
                break;
            case McKind.Potion:
            case McKind.MilkBucket:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Drink : hold [RMB]" };
                break;
            case McKind.Food:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Eat : hold [RMB]" };
                break;
            case McKind.SplashPotion:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Throw : [RMB]" };
                break;
            case McKind.FishingRod:
                item.grabAnim = HoldAnim;
                item.toolTips = new[] { "Cast / reel in : [RMB]" };
                break;
            case McKind.Bucket:
                item.grabAnim = HoldAnim;
                item.toolTips = System.Array.Empty<string>();
                break;
            default:
                item.toolTips = new[] { "Keep in the inventory to shoot a bow or crossbow" };
                break;
        }

        // The indexer throws if a def's kind has no entry in Placement, so every kind used in
        // McItemDefs needs a row there.
        var placement = Placement[def.Kind];
        item.rotationOffset = placement.rotation;
        item.positionOffset = placement.position;
        item.restingRotation = placement.resting;

        item.verticalOffset = 0.05f;
        item.floorYOffset = 0;

        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.grabSFX = McAssets.Sound("random/pop");
        // The drop sound is glass for potions and splash potions, stone for metal items and
        // materials, and wood for everything else.
        item.dropSFX = McAssets.Sound(
            def.Kind is McKind.Potion or McKind.SplashPotion ? "random/glass1"
            : def.IsMetal || def.IsMaterial ? "step/stone1"
            : "step/wood1");
        item.pocketSFX = McAssets.Sound("random/pop");

        script.itemProperties = item;
        return item;
    }

    /// <summary>
    /// Adds a child with a 0.5-unit trigger and scan properties. The node shows the item's name
    /// from 1 to 13 units away and needs a clear line of sight.
    /// </summary>
    private static void AddScanNode(GameObject prefab, string header, Bounds bounds)
    {
        // On the scan node layer, at the centre of the item's bounds.
        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, false);
        node.transform.localPosition = bounds.center;
        var trigger = node.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = Vector3.one * 0.5f;

        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = header;
        scan.subText = "";
        scan.minRange = 1;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;   // not a player and not an enemy
        scan.nodeType = 2;          // scrap
    }

    /// The mixer group the game plays its item sounds through, taken from
    /// a stock item's prefab the first time it is asked for.
    private static AudioMixerGroup _sfx;

    /// <summary>
    /// Returns the cached group once found. If there is no StartOfRound yet, or none of the three
    /// stock items has an AudioSource with a group, it returns null and tries again on the next
    /// call.
    /// </summary>
    internal static AudioMixerGroup SfxMixer()
    {
        if (_sfx != null)
            return _sfx;
        // Takes the first AudioSource found in each matching prefab's hierarchy and keeps the
        // first non-null mixer group.
        _sfx = StartOfRound.Instance?.allItemsList?.itemsList
            ?.Where(i => i.itemName is "Shotgun" or "Spray paint" or "Jetpack")
            .Select(i => i.spawnPrefab?.GetComponentInChildren<AudioSource>()?.outputAudioMixerGroup)
            .FirstOrDefault(g => g != null);
        return _sfx;
    }

    /// <summary>
    /// Returns a new array on each call.
    /// </summary>
    internal static IEnumerable<string> SoundsToPreload() => new[]
    {
        "random/pop", "random/break",
        "random/bow", "random/bowhit",
        "step/stone", "step/wood", "dig/stone",
        "entity/player/attack/weak", "entity/player/attack/strong", "entity/player/attack/sweep",
        "entity/player/attack/crit", "entity/player/attack/knockback",
        "item/crossbow/loading_start", "item/crossbow/loading_middle", "item/crossbow/loading_end",
        "item/crossbow/shoot", "entity/bobber/castfast", "entity/bobber/retrieve1", "entity/bobber/retrieve2",
        "random/drink", "random/eat", "random/burp",
        "random/glass",
        "step/stone",
        "block/deepslate/step",
        "block/deepslate/break",
        "block/ancient_debris/break",
        "block/furnace/fire_crackle",
        "random/wood_click", "random/click",
        "block/smithing_table/smithing_table",
        "item/armor/equip_chain", "item/armor/equip_copper", "item/armor/equip_iron",
        "item/armor/equip_gold", "item/armor/equip_diamond", "item/armor/equip_netherite",
        "item/armor/equip_generic",
        // The mobs' clips.
        "mob/zombie/say", "mob/zombie/hurt", "mob/zombie/death", "mob/zombie/step",
        "mob/skeleton/say", "mob/skeleton/hurt", "mob/skeleton/death", "mob/skeleton/step",
    };
}
