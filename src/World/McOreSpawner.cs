using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.World;

/// Vanilla-style ore placement: after the facility is generated, cast rays from vanilla AINode spots
/// and embed a short vein of blocks into the wall they meet, so they look like they belong there
/// instead of floating in a room. Outside, ground is chosen with a physics ray from vanilla
/// OutsideAINode positions and clustered blocks are placed flush with the terrain.
internal static class McOreSpawner
{
    static GameObject _prefab;
    internal static GameObject Prefab => _prefab;

    // Share of a block that sticks out of a wall, and out of the ground.
    const float Protrude = 0.30f;
    const float GroundProtrude = 0.45f;

    internal static void RegisterPrefab()
    {
        var prefab = NetworkPrefabs.CreateNetworkPrefab("MC_ore");
        // No NetworkTransform: the block never moves once spawned.
        prefab.GetComponent<NetworkObject>().AutoObjectParentSync = false;

        // Layer 8 (Room).
        prefab.layer = 8;
        // A unit cube with its pivot at the centre; the instance scale sets the block size.
        prefab.AddComponent<BoxCollider>().size = Vector3.one;

        // The visible cube sits on the same layer as the collider.
        var view = new GameObject("View") { layer = 8 };
        view.transform.SetParent(prefab.transform, false);
        view.AddComponent<MeshFilter>().sharedMesh = McBlocks.Cube;
        var render = view.AddComponent<MeshRenderer>();

        var node = new GameObject("ScanNode") { layer = 22 };       // ScanNode
        node.transform.SetParent(prefab.transform, false);
        var trigger = node.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // The scan trigger covers 0.8 of the block.
        trigger.size = Vector3.one * 0.8f;
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.minRange = 1;
        scan.maxRange = 20;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;
        scan.nodeType = 0;

        var block = prefab.AddComponent<McOreBlock>();
        block.view = render;
        block.scan = scan;
        _prefab = prefab;
    }

    // --- generation -----------------------------------------------------------------------------

    // Live, not cached.
    static float BlockSize => McConfig.BlockSize.Value;
    // Relative weights and vein sizes (min/max blocks). ancient_debris is left out unless the moon
    // is listed in DebrisMoons.
    static readonly (string Id, int Weight, int Min, int Max)[] Inside =
    {
        ("deepslate_coal_ore", 18, 3, 6), ("deepslate_copper_ore", 22, 3, 6), ("deepslate_iron_ore", 24, 2, 5),
        ("deepslate_gold_ore", 14, 2, 4), ("deepslate_diamond_ore", 8, 1, 4), ("ancient_debris", 5, 1, 2),
    };

    // Same layout as Inside; coal is the most common.
    static readonly (string Id, int Weight, int Min, int Max)[] Outside =
    {
        ("coal_ore", 40, 3, 6), ("copper_ore", 30, 3, 6), ("iron_ore", 25, 2, 5), ("gold_ore", 5, 2, 4),
    };

    /// Skipped surface spots, counted by reason for one log line per round.
    static readonly Dictionary<string, int> Misses = new();

    static (string Id, int Weight, int Min, int Max) Pick((string Id, int Weight, int Min, int Max)[] table, System.Random rng)
    {
        // This is a weighted roll. For Outside the weights total 100: a roll of 72 passes coal
        // (leaves 32) and copper (leaves 2), then lands on iron.
        var roll = rng.Next(table.Sum(t => t.Weight));
        foreach (var t in table)
        {
            if (roll < t.Weight) return t;
            roll -= t.Weight;
        }
        return table[0];
    }

    static void Spawn(int type, List<Block> blocks, List<Block> placed)
    {
        foreach (var block in blocks)
        {
            var blockGo = UnityEngine.Object.Instantiate(_prefab, block.Center, block.Rotation);
            blockGo.transform.localScale = Vector3.one * BlockSize;
            var b = blockGo.GetComponent<McOreBlock>();
            // Must be set before Spawn, because OnNetworkSpawn copies it into the network
            // variable.
            b.PendingType = type;
            b.OutDir = block.Out;     // the model's +Z points out of the surface
            blockGo.GetComponent<NetworkObject>().Spawn();
            // Placed blocks are recorded so later veins avoid them.
            placed.Add(block);
        }
    }

    /// <summary>
    /// 0.81 is 0.9 squared, so centres closer than 0.9 of a block count as overlapping.
    /// </summary>
    static bool Overlaps(Vector3 c, List<Block> placed, List<Block> vein) =>
        placed.Any(p => (p.Center - c).sqrMagnitude < 0.81f * BlockSize * BlockSize) || vein.Any(p => (p.Center - c).sqrMagnitude < 0.81f * BlockSize * BlockSize);

    // Level geometry only: nothing physical, interactive, hostile or spawned by this mod.
    static bool IsStatic(Collider c) => c.attachedRigidbody == null && c.GetComponentInParent<DoorLock>() == null &&
        c.GetComponentInParent<AnimatedObjectTrigger>() == null && c.GetComponentInParent<GrabbableObject>() == null &&
        c.GetComponentInParent<EnemyAI>() == null && c.GetComponentInParent<McOreBlock>() == null &&
        c.GetComponentInParent<McStation>() == null && c.GetComponentInParent<TerminalAccessibleObject>() == null &&
        c.GetComponentInParent<Landmine>() == null && c.GetComponentInParent<Turret>() == null && c.GetComponentInParent<SpikeRoofTrap>() == null;

    // Terrain colliders count as ground; any other static collider only when it is very large
    // (width plus depth over 80u).
    static bool IsGround(Collider c)
    {
        if (!IsStatic(c)) return false;
        if (c is TerrainCollider) return true;
        // For example, a collider 50u wide and 40u deep (90) counts as ground.
        return c.bounds.size.x + c.bounds.size.z > 80f;
    }

    static bool WallVein(System.Random rng, Vector3[] nodes, int type, int size, List<Block> placed)
    {
        var mask = StartOfRound.Instance.collidersAndRoomMask;
        // Up to 16 random spots per vein. Returns false if none works.
        for (int tries = 0; tries < 16; tries++)
        {
            var node = nodes[rng.Next(nodes.Length)];
            // The ray starts 0.9u to 1.9u above the node.
            var origin = node + Vector3.up * (0.9f + (float)rng.NextDouble());
            // A random horizontal ray must meet a near-vertical static wall at least 0.7u away.
            var dir = Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0) * Vector3.forward;
            if (!Physics.Raycast(origin, dir, out var hit, 8f, mask, QueryTriggerInteraction.Ignore)) continue;
            // A normal.y within 0.2 means a near-vertical wall.
            if (Mathf.Abs(hit.normal.y) > 0.2f || hit.distance < 0.7f || !IsStatic(hit.collider)) continue;
            var n = new Vector3(hit.normal.x, 0, hit.normal.z).normalized;
            var right = Vector3.Cross(Vector3.up, n).normalized;
            var rot = Quaternion.LookRotation(n);
            var floor = node.y;
            var vein = new List<Block>();
            var cells = new List<Vector2Int>();
            bool Try(Vector2Int cell)
            {
                var at = hit.point + right * (cell.x * BlockSize) + Vector3.up * (cell.y * BlockSize);
                // Blocks stay between 0.55 and 1.9 block sizes above the node's floor.
                if (at.y - floor < 0.55f * BlockSize || at.y - floor > 1.9f * BlockSize) return false;
                // The whole block face must sit on flat wall.
                if (!FlatWallAt(at, n, right, mask, out var surface)) return false;
                // The centre sits 0.2 of a block behind the wall surface, so 0.3 of the block
                // sticks out.
                var c = surface - n * ((0.5f - Protrude) * BlockSize);
                if (Overlaps(c, placed, vein)) return false;
                vein.Add(new Block { Center = c, Rotation = rot, Out = n });
                cells.Add(cell);
                return true;
            }
            // If the first cell does not fit, the whole spot is dropped and another is tried.
            if (!Try(Vector2Int.zero)) continue;
            Grow(rng, size, cells, Try);
            Spawn(type, vein, placed);
            return true;
        }
        return false;
    }

    // Samples a 3x3 grid across the block face: every ray must hit the same flat static wall at the
    // expected depth.
    static bool FlatWallAt(Vector3 p, Vector3 n, Vector3 right, int mask, out Vector3 surface)
    {
        surface = p;
        for (int x = -1; x <= 1; x++)
        for (int y = -1; y <= 1; y++)
        {
            // The samples sit 0.42 of a block from the face centre, near its edges.
            var c = p + right * (x * 0.42f * BlockSize) + Vector3.up * (y * 0.42f * BlockSize);
            if (!Physics.Raycast(c + n * 0.60f, -n, out var h, 1f, mask, QueryTriggerInteraction.Ignore)) return false;
            // Each ray starts 0.6u in front of the wall, so a flat wall is hit at 0.6u, within
            // 0.12u either way.
            if (Mathf.Abs(h.distance - 0.6f) > 0.12f || Vector3.Dot(h.normal, n) < 0.9f || !IsStatic(h.collider)) return false;
            if (x == 0 && y == 0) surface = h.point;
        }
        return true;
    }

    static bool GroundVein(System.Random rng, Vector3[] nodes, int type, int size, List<Block> placed)
    {
        var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var ship = StartOfRound.Instance.elevatorTransform.position;
        // Veins keep clear of the ship and of every entrance.
        var exits = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Select(e => e.transform.position).ToArray();
        for (int tries = 0; tries < 16; tries++)
        {
            var node = nodes[rng.Next(nodes.Length)];
            var angle = (float)rng.NextDouble() * Mathf.PI * 2f;
            // Up to 10u from the node, dropped from 8u above.
            var origin = node + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (float)(rng.NextDouble() * 10f) + Vector3.up * 8f;
            if (!Physics.Raycast(origin, Vector3.down, out var hit, 20f, mask, QueryTriggerInteraction.Ignore)) { Miss("no ground"); continue; }
            // Ground tilted more than about 37 degrees is skipped.
            if (hit.normal.y < 0.8f) { Miss("steep"); continue; }
            if (!IsGround(hit.collider)) { Miss("not ground " + hit.collider.name); continue; }
            // Veins stay 25u from the ship and 8u from any entrance.
            if (Vector3.Distance(hit.point, ship) < 25f || exits.Any(e => Vector3.Distance(e, hit.point) < 8f)) { Miss("near ship or entrance"); continue; }
            var up = hit.normal;
            var fwd = Vector3.ProjectOnPlane(Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0) * Vector3.forward, up).normalized;
            var right = Vector3.Cross(up, fwd).normalized;
            var rot = Quaternion.LookRotation(fwd, up);
            var vein = new List<Block>();
            var cells = new List<Vector2Int>();
            bool Try(Vector2Int cell)
            {
                var at = hit.point + right * (cell.x * BlockSize) + fwd * (cell.y * BlockSize);
                if (!Physics.Raycast(at + up * 2f, -up, out var h, 4f, mask, QueryTriggerInteraction.Ignore)) return false;
                // Each cell's ground must lie within half a block of the first hit, measured along
                // its normal.
                if (h.normal.y < 0.75f || Mathf.Abs(Vector3.Dot(h.point - hit.point, up)) > 0.5f * BlockSize || !IsGround(h.collider)) return false;
                // The centre sits 0.05 of a block below the ground, so 0.45 sticks out.
                var c = h.point - up * ((0.5f - GroundProtrude) * BlockSize);
                if (Overlaps(c, placed, vein)) return false;
                vein.Add(new Block { Center = c, Rotation = rot, Out = up });
                cells.Add(cell);
                return true;
            }
            if (!Try(Vector2Int.zero)) continue;
            Grow(rng, size, cells, Try);
            Spawn(type, vein, placed);
            return true;
        }
        return false;
    }

    static void Miss(string why)
    {
        // Counts pile up across every call until SpawnAll logs them and clears them.
        Misses[why] = Misses.TryGetValue(why, out var n) ? n + 1 : 1;
    }

    /// Teleports the local player next to the Nth nearest ore.
    internal static string DevGoto(int n)
    {
        var me = GameNetworkManager.Instance.localPlayerController;
        var blocks = McOreBlock.Spawned.Where(o => o != null).OrderBy(o => Vector3.Distance(o.transform.position, me.transform.position)).ToList();
        if (n < 0 || n >= blocks.Count) return $"only {blocks.Count} ores";
        var b = blocks[n];
        var dir = b.transform.forward;
        // The spot chosen is one block out from the block's face.
        var front = b.transform.position + dir * b.Size;    // +Z sticks out of the face
        if (Physics.Raycast(front, Vector3.down, out var floor, 4f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
            me.TeleportPlayer(floor.point);
        else
            me.TeleportPlayer(b.transform.position + dir * 2f);   // fallback: at least keep it in sight
        // The inside flag only tests whether the block is below y = -80.
        return $"{b.Type.Name} at {b.transform.position}, inside={b.transform.position.y < -80f}";
    }

    /// Sets the crack stage on the nearest ore and reports the material the renderer ended up with.
    internal static string DevCrack(int stage)
    {
        var me = GameNetworkManager.Instance.localPlayerController;
        var b = McOreBlock.Spawned.Where(o => o != null).OrderBy(o => Vector3.Distance(o.transform.position, me.transform.position)).FirstOrDefault();
        if (b == null) return "no ore";
        b.SetCrack(stage);
        return $"{b.Type.Name} crack {stage}, material {b.view.sharedMaterial?.name}";
    }

    // Grows a vein from random neighbours of its cells until it has size blocks or runs out of tries.
    static void Grow(System.Random rng, int size, List<Vector2Int> cells, System.Func<Vector2Int, bool> tryCell)
    {
        var dirs = new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
        // Stops after size*8 attempts, for example 40 for a vein of 5. The vein may end up smaller
        // than size.
        for (int i = 0; cells.Count < size && i < size * 8; i++)
        {
            var step = cells[rng.Next(cells.Count)] + dirs[rng.Next(4)];
            // Cells already in the vein are skipped. Cells that failed are not remembered and can
            // be tried again.
            if (cells.Contains(step)) continue;
            tryCell(step);
        }
    }

    internal static void DespawnAll()
    {
        foreach (var b in McOreBlock.Spawned.ToList())
            if (b != null && b.NetworkObject != null && b.NetworkObject.IsSpawned)
                b.NetworkObject.Despawn();
        // Also drops entries that were null or already despawned.
        McOreBlock.Spawned.Clear();
    }

    [HarmonyPatch(typeof(RoundManager))]
    static class Patches
    {
        [HarmonyPatch(nameof(RoundManager.GeneratedFloorPostProcessing))]
        [HarmonyPostfix]
        static void AfterLevel(RoundManager __instance)
        {
            // Only the server places ores. Clients receive them as spawned network objects.
            if (!__instance.IsServer) return;
            // A failure is logged so the rest of the level's post-processing still runs.
            try { SpawnAll(); }
            catch (Exception e) { MineCompany.Logger.LogError($"Spawning ores failed: {e}"); }
        }

        [HarmonyPatch(nameof(RoundManager.DespawnPropsAtEndOfRound))]
        [HarmonyPostfix]
        static void EndOfDay(RoundManager __instance) { if (__instance.IsServer) DespawnAll(); }
    }

    /// Every ore a level gets: veins set into facility walls near AINodes and veins on the ground
    /// near OutsideAINodes, seeded from the round's map seed.
    internal static void SpawnAll()
    {
        if (_prefab == null) return;
        // The same map seed always gives the same sequence of rolls.
        var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 9172);
        var level = StartOfRound.Instance.currentLevel;
        // Entries are comma-separated and matched case-insensitively as substrings. An entry "ab"
        // matches any planet name containing "ab".
        var debris = McConfig.DebrisMoons.Value.Split(',')
            .Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0)
            .Any(s => level.PlanetName.ToLowerInvariant().Contains(s));
        var placed = new List<Block>();
        int facilityVeins = 0, surfaceVeins = 0;

        var nodes = GameObject.FindGameObjectsWithTag("AINode").Select(n => n.transform.position).ToArray();
        if (nodes.Length > 0)
        {
            // About one vein per five nodes, between 6 and 26, scaled by the config multiplier.
            int facilityTries = Mathf.RoundToInt(Mathf.Clamp(nodes.Length * 0.20f, 6, 26)
                                         * Mathf.Max(0, McConfig.InsideOreMultiplier.Value));
            var table = Inside.Where(o => debris || o.Id != "ancient_debris").ToArray();
            for (int i = 0; i < facilityTries; i++)
            {
                var (id, _, min, max) = Pick(table, rng);
                // max + 1 because the upper bound of Next is exclusive.
                if (WallVein(rng, nodes, Ores.IndexOf(id), rng.Next(min, max + 1), placed)) facilityVeins++;
            }
        }

        var outside = GameObject.FindGameObjectsWithTag("OutsideAINode").Select(n => n.transform.position).ToArray();
        if (outside.Length > 0)
        {
            // 3 to 6 surface veins, scaled by the config multiplier.
            int surfaceTries = Mathf.RoundToInt(rng.Next(3, 7) * Mathf.Max(0, McConfig.SurfaceOreMultiplier.Value));
            for (int i = 0; i < surfaceTries; i++)
            {
                var (id, _, min, max) = Pick(Outside, rng);
                if (GroundVein(rng, outside, Ores.IndexOf(id), rng.Next(min, max + 1), placed)) surfaceVeins++;
            }
        }

        if (Misses.Count > 0)
            MineCompany.Logger.LogInfo($"Ore spots skipped: {string.Join(", ", Misses.Select(kv => $"{kv.Key} x{kv.Value}"))}");
        // Cleared every round, so each log line covers one level only.
        Misses.Clear();

        var scope = debris ? " (ancient debris possible)" : "";
        MineCompany.Logger.LogInfo($"Ores: {McOreBlock.Spawned.Count} blocks in {facilityVeins} facility veins and {surfaceVeins} surface veins on {level.PlanetName}{scope}");
    }

    struct Block
    {
        internal Vector3 Center;
        internal Quaternion Rotation;
        internal Vector3 Out;
    }
}
