/*
 * Builds network prefabs for the furnace and the crafting table, each a cube with a trigger, an
 * audio source and its station script. The server instantiates them under the ship's elevator
 * transform when StartOfRound starts, and the spawned network objects reach the clients. The
 * Furnace and Table fields feed the save that follows the game's ship-item save. They also feed
 * the clear on ship reset. RegisterPrefabs must run before SpawnAll, or both prefabs are null and
 * nothing spawns.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.World;

/// <summary>
/// The two crafting stations. This class builds their prefabs, spawns them on the ship, and saves and resets them. McFurnace and McCraftingTable each derive from McStation.
/// </summary>
internal static class McStations
{
    /// <summary>
    /// Null-conditional calls in Save and Reset skip a station these fields do not hold.
    /// </summary>
    internal static McFurnace Furnace;
    internal static McCraftingTable Table;

    static GameObject _furnace, _table;

    internal static void RegisterPrefabs()
    {
        _furnace = Make<McFurnace>("MC_furnace", McFurnace.Idle);
        _table = Make<McCraftingTable>("MC_crafting_table", McCraftingTable.Look);
    }

    /// <summary>
    /// The prefab is built fully here, so every spawned copy shares the same collider, trigger,
    /// audio and script wiring.
    /// </summary>
    static GameObject Make<T>(string name, McBlocks.Faces faces) where T : McStation
    {
        var go = NetworkPrefabs.CreateNetworkPrefab(name);
        // Netcode does not sync the parent; each machine parents the station itself through
        // PlaceInShip in OnNetworkSpawn.
        go.GetComponent<NetworkObject>().AutoObjectParentSync = false;
        go.layer = 8;
        // A unit box matching the unit cube mesh, scaled with the transform by the configured
        // block size.
        go.AddComponent<BoxCollider>().size = Vector3.one;
        var view = new GameObject("View") {layer = 8};
        view.transform.SetParent(go.transform, false);
        view.AddComponent<MeshFilter>().sharedMesh = McBlocks.Cube;
        var renderer = view.AddComponent<MeshRenderer>();

        var trig = new GameObject("Trigger") {layer = 9, tag = "InteractTrigger"};
        trig.transform.SetParent(go.transform, false);
        var col = trig.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = Vector3.one * 1.06f; // just outside the block, so the click wins
        var trigger = trig.AddComponent<InteractTrigger>();
        trigger.hoverTip = "";
        trigger.disabledHoverTip = "";
        trigger.holdTip = "";
        trigger.interactable = true;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = false;
        trigger.holdInteraction = false;
        trigger.interactCooldown = true;
        trigger.cooldownTime = 0.3f;
        trigger.disableTriggerMesh = false;
        // Fresh events so OnNetworkSpawn can add its listener to onInteract without a null event.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();

        var audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        // Fully 3D sound with linear falloff, silent beyond 25 units.
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 2f;
        audio.maxDistance = 25f;

        // McStation reads view, trigger and audioSource, so they are set before the prefab is
        // registered.
        var script = go.AddComponent<T>();
        script.view = renderer;
        script.trigger = trigger;
        script.audioSource = audio;
        return go;
    }

    /// <summary>
    /// Puts the already-spawned stations back where PlaceInShip says they belong.
    /// </summary>
    internal static void DevReplace()
    {
        foreach (var s in UnityEngine.Object.FindObjectsOfType<McStation>()) s.PlaceInShip();
    }

    static void SpawnAll()
    {
        foreach (var prefab in new[] {_furnace, _table})
        {
            if (prefab == null) continue;
            // Spawned under the elevator transform; the exact local position and rotation come
            // later from PlaceInShip.
            var go = UnityEngine.Object.Instantiate(prefab, StartOfRound.Instance.elevatorTransform);
            go.GetComponent<NetworkObject>().Spawn();
        }
    }

    [HarmonyPatch]
    static class Patches
    {
        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        static void ShipLoaded(StartOfRound __instance)
        {
            // server only: the spawned network objects reach every client
            if (!__instance.IsServer) return;
            // A failed spawn is logged rather than thrown out of the Start postfix.
            try { SpawnAll(); }
            catch (Exception e) { MineCompany.Logger.LogError($"Spawning the furnace and crafting table failed: {e}"); }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip"), HarmonyPostfix]
        static void Save(GameNetworkManager __instance)
        {
            // Challenge files keep no station state.
            if (!StartOfRound.Instance || StartOfRound.Instance.isChallengeFile) return;
            try { Furnace?.Save(__instance.currentSaveFileName); Table?.Save(__instance.currentSaveFileName); }
            catch (Exception e) { MineCompany.Logger.LogError($"Saving the furnace and crafting table failed: {e}"); }
        }

        [HarmonyPatch(typeof(StartOfRound), "ResetShip"), HarmonyPostfix]
        static void Reset(StartOfRound __instance)
        {
            // Clients get the cleared state through the Sync inside ClearAndSync.
            if (!__instance.IsServer) return;
            Furnace?.ClearAndSync();
            Table?.ClearAndSync();
        }
    }
}
