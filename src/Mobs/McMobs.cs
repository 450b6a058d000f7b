/*
 * Builds a fixed list of Minecraft-style mob definitions, turns each into a networked enemy prefab
 * with its EnemyType, and registers scaled spawn weights per moon through LethalLib. RegisterAll
 * fills ById and Types for every mob, including disabled ones. SpawnAt, DevSpawn and the
 * spawn-list helpers read those maps, so they find nothing before it runs. SpawnAt and DevSpawn
 * set McPillager.SpawningAlone only for the duration of the spawn call and clear it in a finally
 * block. The remaining Dev methods inspect RoundManager's live enemies and the levels' spawn
 * lists, and return short text reports.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using static LethalLib.Modules.Enemies;
using static LethalLib.Modules.Levels;

namespace MineCompany.Mobs;

/// <summary>
/// Registers the Minecraft mob set. Each mob is a NavMeshAgent network prefab with its AI
/// script, a hurt collider, an optional interact trigger, an eye, a scan node and voice/SFX
/// audio sources. Spawn weights are scaled by the config multiplier; disabled mobs are still
/// created but not registered for spawning.
/// </summary>
internal static class McMobs
{
    /// <summary>
    /// Definition by Id, written in RegisterAll. A repeated Id overwrites the earlier entry instead
    /// of throwing.
    /// </summary>
    internal static readonly Dictionary<string, McMobDef> ById = new();
    /// <summary>
    /// EnemyType by Id, kept even for disabled mobs, so SpawnAt and DevSpawn can still spawn them
    /// by hand. DevSpawnLists and ModShare use ContainsValue on this map to tell this mod's enemies
    /// apart from others.
    /// </summary>
    internal static readonly Dictionary<string, EnemyType> Types = new();

    /// <summary>
    /// Lazy iterator that builds fresh definitions on every enumeration, so config values read
    /// inside it, such as DebrisMoons, are taken when RegisterAll enumerates it.
    /// </summary>
    static IEnumerable<McMobDef> All()
    {
        // Inside 35 and outside 25 become the registered rarities after scaling by the spawn
        // multiplier. With a multiplier of 1 they stay 35 and 25.
        yield return new McMobDef
        {
            Id = "zombie",
            Name = "Zombie",
            Behaviour = typeof(McZombie),
            Model = McMobModels.ZombieModel,
            Health = 20,
            Armor = 2,
            AttackDamage = 3,
            Speed = 0.23f,
            FollowRange = 35,
            Undead = true,
            BurnsInDaylight = true,
            Sounds = "mob/zombie",
            Drops =
            [
                new McDrop("rotten_flesh", 0, 2),
                new McDrop("iron_ingot|carrot|potato", 1, 1, 0.025f, true)
            ],
            InsideWeight = 35,
            OutsideWeight = 25,
            PowerLevel = 1,
            MaxCount = 5
        };
        yield return new McMobDef
        {
            Id = "skeleton",
            Name = "Skeleton",
            Behaviour = typeof(McSkeleton),
            Model = McMobModels.SkeletonModel,
            Health = 20,
            Speed = 0.25f,
            FollowRange = 16,
            Height = 1.99f,
            Undead = true,
            BurnsInDaylight = true,
            Sounds = "mob/skeleton",
            Drops =
            [
                new McDrop("arrows", 0, 2),
                new McDrop("bone", 0, 2)
            ],
            InsideWeight = 30,
            OutsideWeight = 20,
            PowerLevel = 1,
            MaxCount = 4
        };
        // Each mob's size and eye fields are in blocks; Create multiplies them by the configured
        // block size when it sizes the agent, colliders, eye and scan node.
        yield return new McMobDef
        {
            Id = "spider",
            Name = "Spider",
            Behaviour = typeof(McSpider),
            Model = McMobModels.SpiderModel,
            Health = 16,
            AttackDamage = 2,
            Speed = 0.3f,
            FollowRange = 16,
            Width = 1.4f,
            Height = 0.9f,
            EyeHeight = 0.65f,
            Sounds = "mob/spider",
            HurtSound = "say",
            Drops =
            [
                new McDrop("string", 0, 2),
                new McDrop("spider_eye", -1, 1, 1, true)
            ],
            InsideWeight = 30,
            OutsideWeight = 15,
            PowerLevel = 1,
            MaxCount = 4
        };
        // PowerLevel and MaxCount are copied straight onto the EnemyType in Create.
        yield return new McMobDef
        {
            Id = "creeper",
            Name = "Creeper",
            Behaviour = typeof(McCreeper),
            Model = McMobModels.CreeperModel,
            Health = 20,
            Speed = 0.25f,
            FollowRange = 16,
            Height = 1.7f,
            EyeHeight = 1.445f,
            Sounds = "mob/creeper",
            AmbientSound = "",
            HurtSound = "say",
            StepVolume = 0,
            Drops = [new McDrop("gunpowder", 0, 2)],
            InsideWeight = 25,
            OutsideWeight = 20,
            PowerLevel = 2,
            MaxCount = 3
        };
        yield return new McMobDef
        {
            Id = "witch",
            Name = "Witch",
            Behaviour = typeof(McWitch),
            Model = McMobModels.WitchModel,
            Health = 26,
            Speed = 0.25f,
            FollowRange = 16,
            Height = 1.95f,
            EyeHeight = 1.62f,
            Sounds = "entity/witch",
            AmbientSound = "ambient",
            InsideWeight = 6,
            PowerLevel = 2,
            MaxCount = 1
        };
        yield return new McMobDef
        {
            Id = "enderman",
            Name = "Enderman",
            Behaviour = typeof(McEnderman),
            Model = McMobModels.EndermanModel,
            Health = 40,
            AttackDamage = 7,
            Speed = 0.3f,
            FollowRange = 64,
            Height = 2.9f,
            EyeHeight = 2.55f,
            Sounds = "mob/endermen",
            AmbientSound = "idle",
            HurtSound = "hit",
            Drops = [new McDrop("ender_pearl", 0, 1)],
            InsideWeight = 5,
            OutsideWeight = 5,
            PowerLevel = 2,
            MaxCount = 1
        };
        // The only mob given a Moons list: the comma-split config string. Register trims each
        // entry and skips empty ones.
        yield return new McMobDef
        {
            Id = "wither_skeleton",
            Name = "Wither Skeleton",
            Behaviour = typeof(McWitherSkeleton),
            Model = McMobModels.WitherSkeletonModel,
            Health = 20,
            AttackDamage = 8,
            Speed = 0.25f,
            FollowRange = 16,
            Width = 0.7f,
            Height = 2.4f,
            EyeHeight = 2.1f,
            Undead = true,
            FireImmune = true,
            Sounds = "mob/wither_skeleton",
            AmbientSound = "idle",
            Drops =
            [
                new McDrop("coal", -1, 1),
                new McDrop("bone", 0, 2),
                new McDrop("wither_skeleton_skull", 1, 1, 0.025f, true)
            ],
            Moons = McConfig.DebrisMoons.Value.Split(','),
            InsideWeight = 10,
            PowerLevel = 2,
            MaxCount = 2
        };
        // Only an inside weight is set, so the outside and daytime registrations are skipped
        // unless their weights are positive.
        yield return new McMobDef
        {
            Id = "warden",
            Name = "Warden",
            Behaviour = typeof(McWarden),
            Model = McMobModels.WardenModel,
            Health = 500,
            AttackDamage = 30,
            Speed = 0.3f,
            FollowRange = 24,
            Width = 0.9f,
            Height = 2.9f,
            EyeHeight = 2.4f,
            KnockbackResistance = 1,
            Sounds = "mob/warden",
            StepVolume = 1,
            Drops = [new McDrop("sculk_catalyst", 1, 1)],
            InsideWeight = 3,
            PowerLevel = 3,
            MaxCount = 1
        };
        // NightOnly selects the probability curve in Create. The curve is 0 up to 0.59, rises to 1
        // by 0.69 and stays 1.
        yield return new McMobDef
        {
            Id = "wither",
            Name = "Wither",
            Behaviour = typeof(McWither),
            Model = McMobModels.WitherModel,
            Health = 300,
            Armor = 4,
            Speed = 0.6f,
            FollowRange = 21.6f,
            Width = 0.9f,
            Height = 3.5f,
            EyeHeight = 2.975f,
            Undead = true,
            FireImmune = true,
            Sounds = "mob/wither",
            AmbientSound = "idle",
            Drops = [new McDrop("nether_star", 1, 1)],
            OutsideWeight = 2,
            PowerLevel = 3,
            MaxCount = 1,
            NightOnly = true
        };
        // Also NightOnly. Pillager spawns are affected by the McPillager.SpawningAlone flag that
        // SpawnAt and DevSpawn set around their spawn calls.
        yield return new McMobDef
        {
            Id = "pillager",
            Name = "Pillager",
            Behaviour = typeof(McPillager),
            Model = McMobModels.PillagerModel,
            Health = 24,
            Speed = 0.35f,
            FollowRange = 32,
            Height = 1.95f,
            EyeHeight = 1.62f,
            Sounds = "mob/pillager",
            AmbientSound = "idle",
            OutsideWeight = 6,
            PowerLevel = 3,
            MaxCount = 1,
            NightOnly = true
        };
        // Interactable makes Create add an InteractTrigger child and assign it to mob.trigger. The
        // only weight set is DaytimeWeight.
        yield return new McMobDef
        {
            Id = "cow",
            Name = "Cow",
            Behaviour = typeof(McCow),
            Model = McMobModels.CowModel,
            Health = 10,
            Speed = 0.2f,
            FollowRange = 16,
            Width = 0.9f,
            Height = 1.4f,
            EyeHeight = 1.3f,
            Sounds = "mob/cow",
            DeathSound = "hurt",
            Interactable = true,
            Drops =
            [
                new McDrop("leather", 0, 2),
                new McDrop("beef", 1, 3, 1, false, "cooked_beef")
            ],
            DaytimeWeight = 30,
            PowerLevel = 1,
            MaxCount = 4
        };
    }

    /// <summary>
    /// Must run before any spawn or dev helper, because those look mobs up in Types.
    /// </summary>
    internal static void RegisterAll()
    {
        // A negative multiplier is clamped to 0. Every weight then rounds to 0 and nothing is
        // registered, although all types are still created.
        float mult = Mathf.Max(0f, McConfig.MobSpawnMultiplier.Value);
        // Entries are trimmed and lowercased, then matched exactly against mob.Id, so " Zombie "
        // disables "zombie".
        var disabled = McConfig.DisabledMobs.Value.Split(',')
            .Select(s => s.Trim().ToLowerInvariant())
            .ToHashSet();
        foreach (McMobDef mob in All())
        {
            // Both maps are filled before the disabled check, so a disabled mob still has a prefab
            // and type.
            ById[mob.Id] = mob;
            EnemyType type = Create(mob);
            Types[mob.Id] = type;
            if (disabled.Contains(mob.Id))
                continue;
            // Mathf.RoundToInt rounds halves to even. With a multiplier of 1.5, zombie inside 35
            // gives 52.5, which rounds to 52, and outside 25 gives 37.5, which rounds to 38. With
            // a multiplier of 0.01, 35 gives 0.35, which rounds to 0 and is skipped.
            int inside = Mathf.RoundToInt(mob.InsideWeight * mult),
                outside = Mathf.RoundToInt(mob.OutsideWeight * mult),
                day = Mathf.RoundToInt(mob.DaytimeWeight * mult);
            // One Register call per spawn type whose scaled weight is positive, so one mob can sit
            // in several spawn lists.
            foreach ((int weight, SpawnType spawnType) in new[]
                     { (inside, SpawnType.Inside), (outside, SpawnType.Outside), (day, SpawnType.Daytime) })
                if (weight > 0)
                    Register(type, weight, spawnType, mob.Moons);
        }

        // The count includes disabled mobs, since ById holds every definition.
        MineCompany.Logger.LogInfo($"Registered {ById.Count} Minecraft mobs");
    }

    /// <summary>
    /// A null moons array registers on every vanilla level. Otherwise each name is resolved on its
    /// own.
    /// </summary>
    static void Register(EnemyType type, int weight, SpawnType spawnType, string[] moons)
    {
        if (moons == null)
        {
            Enemies.RegisterEnemy(type, weight, LevelTypes.All, spawnType, (string[])null);
            return;
        }
        var custom = new List<string>();
        foreach (string m in moons)
        {
            string name = m.Trim();
            if (name.Length == 0) continue;
            // Appends "Level" and parses it case-insensitively as a LevelTypes member. A match
            // registers on that level alone; a non-match is kept as a custom planet name.
            if (System.Enum.TryParse(name + "Level", true, out LevelTypes lvl))
                Enemies.RegisterEnemy(type, weight, lvl, spawnType, (string[])null);
            else
                custom.Add(name);  // custom levels by planet name
        }
        // All unmatched names go into one extra registration with LevelTypes.None and the custom
        // name list.
        if (custom.Count > 0)
            Enemies.RegisterEnemy(type, weight, LevelTypes.None, spawnType, custom.ToArray());
    }

    /// <summary>
    /// Builds the prefab, its child objects and the EnemyType, and links them to each other through
    /// the McMob component.
    /// </summary>
    static EnemyType Create(McMobDef def)
    {
        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("MC_mob_" + def.Id);
        prefab.layer = LayerMask.NameToLayer("Enemies");

        var agent = prefab.AddComponent<NavMeshAgent>();
        // Block size converts block units to world units. For example, with a block size of 0.5, a
        // spider of width 1.4 gets an agent radius of 1.4 × 0.5 × 0.5 = 0.35.
        float block = McConfig.BlockSize.Value;
        agent.speed = def.BlocksPerSecond * block;
        agent.acceleration = 40;
        agent.angularSpeed = 540;
        agent.radius = def.Width * 0.5f * block;
        agent.height = def.Height * block;
        agent.stoppingDistance = 0;
        agent.autoBraking = true;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        // Behaviour must be a component type deriving from McMob, otherwise this cast throws.
        var mob = (McMob)prefab.AddComponent(def.Behaviour);
        mob.mobId = def.Id;

        // hurt collider in local space so it tracks the agent through movement prediction
        var collider = new GameObject("Collision");
        collider.layer = LayerMask.NameToLayer("Enemies");
        collider.tag = "Enemy";
        collider.transform.SetParent(prefab.transform, false);
        // The box spans width × height × width and its centre is lifted by half the height, so its
        // bottom sits at the prefab origin.
        var box = collider.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(def.Width, def.Height, def.Width) * block;
        box.center = new Vector3(0, def.Height * 0.5f * block, 0);
        // Unity raises trigger events only when one side has a Rigidbody. A kinematic body without
        // gravity does this without the physics moving the collider.
        var body = collider.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        // Links collisions on this child back to the mob's AI script.
        var detect = collider.AddComponent<EnemyAICollisionDetect>();
        detect.mainScript = mob;

        // The trigger reuses the hurt box's size and centre. It starts non-interactable with empty
        // tips, and every event field gets a fresh instance.
        if (def.Interactable)
        {
            var trigger = new GameObject("Trigger");
            trigger.layer = LayerMask.NameToLayer("InteractableObject");
            trigger.tag = "InteractTrigger";
            trigger.transform.SetParent(prefab.transform, false);
            var triggerBox = trigger.AddComponent<BoxCollider>();
            triggerBox.isTrigger = true;
            triggerBox.size = box.size;
            triggerBox.center = box.center;
            var interact = trigger.AddComponent<InteractTrigger>();
            interact.hoverTip = "";
            interact.disabledHoverTip = "";
            interact.holdTip = "";
            interact.interactable = false;
            interact.oneHandedItemAllowed = true;
            interact.twoHandedItemAllowed = false;
            interact.holdInteraction = false;
            interact.interactCooldown = true;
            interact.cooldownTime = 0.5f;
            interact.disableTriggerMesh = false;
            interact.onInteract = new InteractEvent();
            interact.onInteractEarly = new InteractEvent();
            interact.onStopInteract = new InteractEvent();
            interact.onCancelAnimation = new InteractEvent();
            interact.onInteractEarlyOtherClients = new InteractEvent();
            interact.holdingInteractEvent = new InteractEventFloat();
            mob.trigger = interact;
        }

        // The eye sits at EyeHeight blocks above the origin and is handed to the AI as mob.eye.
        GameObject eye = new GameObject("Eye");
        eye.transform.SetParent(prefab.transform, false);
        eye.transform.localPosition = new Vector3(0, def.EyeHeight * block, 0);
        mob.eye = eye.transform;

        // The scan node sits at 60% of the mob's height, the same factor DevView uses for its look
        // target.
        var scan = new GameObject("ScanNode");
        scan.layer = LayerMask.NameToLayer("ScanNode");
        scan.transform.SetParent(prefab.transform, false);
        scan.transform.localPosition = new Vector3(0, def.Height * 0.6f * block, 0);
        var scanBox = scan.AddComponent<BoxCollider>();
        scanBox.isTrigger = true;
        scanBox.size = Vector3.one;
        var node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = def.Name;
        node.subText = "";
        node.minRange = 1;
        node.maxRange = 25;
        node.requiresLineOfSight = true;
        node.creatureScanID = -1;
        node.nodeType = 1;

        // Two separate sources let voice and effects play at the same time.
        mob.creatureVoice = AddAudio(prefab, "Voice");
        mob.creatureSFX = AddAudio(prefab, "SFX");
        // The death clip is the first sound found under Sounds/DeathSound, or null if there is
        // none.
        mob.dieSFX = McAssets.Sounds(def.Sounds + "/" + def.DeathSound).FirstOrDefault();
        // A single default behaviour state. The base AI timing values set below are shared by
        // every mob.
        mob.enemyBehaviourStates = [new EnemyBehaviourState { name = "Default", parameterString = "" }];
        mob.AIIntervalTime = 0.2f;
        mob.syncMovementSpeed = 0.1f;
        mob.updatePositionThreshold = 0.3f;
        mob.exitVentAnimationTime = 1;

        // Spawn-list placement comes from the Register calls, not from the isOutsideEnemy and
        // isDaytimeEnemy flags, which are false for every mob.
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = "MC_" + def.Id;
        type.enemyName = def.Name;
        type.enemyPrefab = prefab;
        type.PowerLevel = def.PowerLevel;
        type.MaxCount = def.MaxCount;
        // NightOnly example: at curve time 0.64 the value is about 0.5. Other mobs use a flat 1
        // across the whole curve.
        type.probabilityCurve = def.NightOnly
            ? new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.59f, 0), new Keyframe(0.69f, 1), new Keyframe(1, 1))
            : AnimationCurve.Constant(0, 1, 1);
        type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
        type.useNumberSpawnedFalloff = false;
        type.spawnInGroupsOf = 1;
        type.isOutsideEnemy = false;
        type.isDaytimeEnemy = false;
        type.canDie = true;
        type.canBeDestroyed = true;
        type.destroyOnDeath = false;
        type.canBeStunned = true;
        type.stunTimeMultiplier = 1;
        type.doorSpeedMultiplier = 1;
        type.SizeLimit = NavSizeLimit.NoLimit;
        type.EnemySize = EnemySize.Medium;
        type.WaterType = EnemyWaterType.Normal;
        type.timeToPlayAudio = 15f;
        type.loudnessMultiplier = 1;
        type.pushPlayerForce = 0;
        type.pushPlayerDistance = 0;
        type.miscAnimations = [];
        type.audioClips = [];
        // The mob and its type point at each other. The type is also returned so RegisterAll can
        // store it.
        mob.enemyType = type;
        return type;
    }

    /// <summary>
    /// Adds a child one unit up holding a fully 3D source. It does not play on awake, has no
    /// Doppler shift, and fades linearly to silence at 16 blocks.
    /// </summary>
    static AudioSource AddAudio(GameObject prefab, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefab.transform, false);
        go.transform.localPosition = Vector3.up;
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1;
        source.maxDistance = 16 * McConfig.BlockSize.Value;
        source.dopplerLevel = 0;
        return source;
    }

    /// <summary>
    /// Examples: easy with 3 damage gives min(2.5, 3) = 2.5, and with 1 damage gives min(1.5, 1) =
    /// 1. Hard with 8 gives 12. Peaceful always gives 0, and any unrecognised setting leaves the
    /// damage unchanged.
    /// </summary>
    internal static float ScaleDamage(float normal) => McConfig.MobDifficulty.Value.Trim().ToLowerInvariant() switch
    {
        "easy" => Mathf.Min(normal / 2 + 1, normal),  // Minecraft: Easy deals half damage plus one, never more than normal
        "hard" => normal * 1.5f,
        "peaceful" => 0,
        _ => normal
    };

    /// <summary>
    /// Spawns one registered MC mob near a world position, snapped to the NavMesh within two
    /// blocks. The mob is flagged as spawning alone so it does not form a pillager patrol.
    /// </summary>
    internal static bool SpawnAt(string id, Vector3 pos, float yaw)
    {
        // Returns false for an unknown id or when no round is active, without touching
        // RoundManager.
        if (!Types.TryGetValue(id, out EnemyType type) || RoundManager.Instance == null)
            return false;
        // Snaps to the NavMesh within two blocks of the requested position. Failure is read from
        // GotNavMeshPositionResult, not from the returned vector.
        Vector3 navPos = RoundManager.Instance.GetNavMeshPosition(pos, RoundManager.Instance.navHit, 2f * McConfig.BlockSize.Value);
        if (!RoundManager.Instance.GotNavMeshPositionResult)
            return false;
        // The flag is cleared in finally, so a throwing spawn cannot leave later pillagers marked
        // as alone.
        McPillager.SpawningAlone = true;
        try
        {
            RoundManager.Instance.SpawnEnemyGameObject(navPos, yaw, -1, type);
        }
        finally
        {
            McPillager.SpawningAlone = false;
        }
        return true;
    }

    /// <summary>
    /// The id "pillager_patrol" spawns an ordinary pillager with SpawningAlone left false; every
    /// other id spawns alone.
    /// </summary>
    internal static string DevSpawn(string id, float distance = 4f)
    {
        bool alone = id == "pillager_patrol";
        if (alone)
            id = "pillager";
        if (!Types.TryGetValue(id, out EnemyType type))
            return $"no mob {id}; mobs: {string.Join(",", Types.Keys)}";
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        // The camera's forward vector is flattened, so the spawn point is distance metres ahead of
        // the player on the horizontal plane.
        Vector3 dir = player.gameplayCamera.transform.forward;
        dir.y = 0;
        Vector3 target = player.transform.position + dir.normalized * distance;
        Vector3 pos = RoundManager.Instance.GetNavMeshPosition(target, RoundManager.Instance.navHit, 5f);
        if (!RoundManager.Instance.GotNavMeshPositionResult)
            return $"no navmesh near {target}";
        // The yaw faces opposite the flattened direction, so the mob turns toward the player.
        float yaw = Quaternion.LookRotation(-dir).eulerAngles.y;
        McPillager.SpawningAlone = !alone;
        NetworkObjectReference netObjRef;
        try
        {
            netObjRef = RoundManager.Instance.SpawnEnemyGameObject(pos, yaw, -1, type);
        }
        finally
        {
            McPillager.SpawningAlone = false;
        }
        // An unresolved network reference is reported as a failure instead of throwing.
        if (!netObjRef.TryGet(out NetworkObject obj))
            return "spawn failed";
        return $"spawned {id} #{obj.NetworkObjectId} at {pos}";
    }

    /// <summary>
    /// Freezes the mobs, teleports the local player to a clear navmesh spot a few metres from the
    /// newest living mob (or the one with the given id), then returns a `lookat` command for the camera.
    /// </summary>
    internal static string DevView(float distance = 4f, float angle = 0f, int id = -1)
    {
        // The frozen flag is set before the search and is not cleared by this method, even when it
        // returns early.
        McMob.DevFrozen = true;
        // Takes the last living McMob in SpawnedEnemies, or the one whose NetworkObjectId, cast to
        // int, equals id.
        var mob = RoundManager.Instance.SpawnedEnemies.OfType<McMob>().LastOrDefault(m => !m.isEnemyDead && (id < 0 || (int)m.NetworkObjectId == id));
        if (mob == null)
            return "no mobs";
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * mob.transform.forward;
        Vector3 eye = mob.transform.position + Vector3.up;
        Vector3 pos = Vector3.zero;
        // Starts at the requested distance and steps 0.5 closer while above 0.9. For a distance of
        // 4 it tries 4, 3.5, 3, 2.5, 2, 1.5 and 1, and stops at the first good spot.
        for (float d = distance; d > 0.9f && pos == Vector3.zero; d -= 0.5f)
        {
            Vector3 spot = RoundManager.Instance.GetNavMeshPosition(mob.transform.position + dir * d, RoundManager.Instance.navHit, 1f);
            // A spot counts only if it is on the NavMesh, within 2 units of the mob vertically,
            // and has a clear line from a point 1 up on the mob to 1 up at the spot, ignoring
            // triggers.
            if (RoundManager.Instance.GotNavMeshPositionResult
                && Mathf.Abs(spot.y - mob.transform.position.y) < 2
                && !Physics.Linecast(eye, spot + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                pos = spot;
        }
        if (pos == Vector3.zero)
            return "no clear spot";
        player.TeleportPlayer(pos);
        // Aims at 60% of the mob's height in world units, matching the scan node placement.
        Vector3 at = mob.transform.position + Vector3.up * mob.Def.Height * 0.6f * McConfig.BlockSize.Value;
        // Invariant culture keeps a dot as the decimal separator, so the returned command reads
        // the same on every locale.
        return string.Format(CultureInfo.InvariantCulture, "lookat {0:F2} {1:F2} {2:F2}", at.x, at.y, at.z);
    }

    /// <summary>
    /// Plays an audible noise of the given range at the local player's position, for testing how
    /// mobs react to sound.
    /// </summary>
    internal static string DevNoise(float range = 20f)
    {
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        RoundManager.Instance.PlayAudibleNoise(player.transform.position, range, 0.6f, 0, false, 7);
        return $"noise at {player.transform.position}";
    }

    /// <summary>
    /// Lists this mod's enemies in the current level's inside, outside and daytime spawn lists,
    /// each with its rarity.
    /// </summary>
    internal static string DevSpawnLists()
    {
        // Keeps only entries whose type is one of this mod's, formatted as name=rarity and
        // comma-joined.
        string Of(List<SpawnableEnemyWithRarity> list)
        {
            return string.Join(",", list
                .Where(e => e.enemyType != null && Types.ContainsValue(e.enemyType))
                .Select(e => $"{e.enemyType.enemyName}={e.rarity}"));
        }
        SelectableLevel level = RoundManager.Instance?.currentLevel;
        if (level == null) return "no level";
        return $"{level.PlanetName}: inside[{Of(level.Enemies)}] outside[{Of(level.OutsideEnemies)}] day[{Of(level.DaytimeEnemies)}]";
    }

    /// <summary>
    /// Covers only levels that spawn enemies and scrap. It adds their inside, outside and daytime
    /// power caps after the three shares.
    /// </summary>
    internal static string DevSpawnShares()
    {
        return string.Join(" | ", StartOfRound.Instance.levels.Where(l => l.spawnEnemiesAndScrap).Select(l => $"{l.PlanetName}: in {ModShare(l.Enemies)} out {ModShare(l.OutsideEnemies)} day {ModShare(l.DaytimeEnemies)} power {l.maxEnemyPowerCount}/{l.maxOutsideEnemyPowerCount}/{l.maxDaytimeEnemyPowerCount}"));
    }

    /// <summary>
    /// Entries with a null type are left out of both sums. For example, mod rarities of 35 out of a
    /// total of 140 give "35/140=25%". An empty or all-null list gives "-".
    /// </summary>
    internal static string ModShare(List<SpawnableEnemyWithRarity> list)
    {
        int total = list.Where(e => e.enemyType != null).Sum(e => e.rarity);
        int mine = list.Where(e => e.enemyType != null && Types.ContainsValue(e.enemyType)).Sum(e => e.rarity);
        return total == 0 ? "-" : $"{mine}/{total}={100f * mine / total:F0}%";
    }

    /// <summary>
    /// One DevState string per live McMob, dead ones included, joined with semicolons.
    /// </summary>
    internal static string DevList()
    {
        var mobs = RoundManager.Instance.SpawnedEnemies.OfType<McMob>().ToList();
        return mobs.Count == 0 ? "no mobs" : string.Join("; ", mobs.Select(m => m.DevState()));
    }
}
