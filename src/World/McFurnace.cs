using System;
using GameNetcodeStuff;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.World;

/// <summary>
/// A furnace: hold raw ore and press E to load it, wait, come back for
/// the bar.
/// </summary>
public class McFurnace : McStation
{
    // State: one input slot, one output slot; smelting runs on its own while
    // there is something to cook.
    private int _inId = -1;
    private int _inCount;
    private int _outId = -1;
    private int _outCount;
    private float _progress;
    /// <summary>
    /// Client time of the last sync. The client uses it to estimate progress between syncs.
    /// </summary>
    private float _progressAt;

    // Look: the lit state swaps in the glowing front texture.
    internal static readonly McBlocks.Faces Idle = new("block/furnace_front", "block/furnace_side", "block/furnace_top", "block/furnace_top");
    private static readonly McBlocks.Faces Lit = new("block/furnace_front_on", "block/furnace_side", "block/furnace_top", "block/furnace_top");
    internal static Vector3 Position = new(2.55f, 0.7f, -4.02f);
    internal static float Yaw = 180f;
    protected override Vector3 ShipPosition => Position;
    protected override float ShipYaw => Yaw;
    protected override string SaveKey => "MC_Furnace";
    private bool _lit;
    private float _nextCrackle;

    // Seconds per item: configurable, and dev-tunable without reloading.
    internal static float DevSeconds;
    /// <summary>
    /// A positive DevSeconds overrides the config, and the configured value never drops below 0.5
    /// s.
    /// </summary>
    private static float Seconds => DevSeconds > 0 ? DevSeconds : Mathf.Max(0.5f, McConfig.FurnaceSecondsPerItem.Value);

    internal static string DevState()
    {
        var f = McStations.Furnace;
        return f == null ? "no furnace"
            : $"in={f.Input?.Id}x{f._inCount} out={f.Output?.Id}x{f._outCount} progress={f._progress:F1} lit={f._lit}";
    }

    public override void OnNetworkSpawn()
    {
        McStations.Furnace = this;
        base.OnNetworkSpawn();
        ApplyLook();
    }

    protected override void Update()
    {
        base.Update();
        if (IsServer) Smelt();
        if (_lit && Time.time >= _nextCrackle)
        {
            _nextCrackle = Time.time + UnityEngine.Random.Range(2f, 6f);
            PlaySound("block/furnace/fire_crackle", 0.8f);
        }
    }

    /// <summary>
    /// A material by its index in the materials list, or null.
    /// </summary>
    private static McItemDef Mat(int index) =>
        index < 0 || index >= McItemDefs.Materials.Count ? null : McItemDefs.Materials[index];
    private McItemDef Input => Mat(_inId);
    private McItemDef Output => Mat(_outId);
    /// <summary>
    /// Null when the input is empty or does not smelt into anything.
    /// </summary>
    private McItemDef Result => Input != null && Input.SmeltsTo.Length > 0
        ? McItemDefs.ById[Input.SmeltsTo] : null;

    // Smelt only while there's both a reachable output and free space for it.
    private bool CanSmelt =>
        _inCount > 0 && Result != null && (_outCount == 0 || Output == Result) && _outCount < McStack.Max;

    // Server only. Progress only runs while something is cooking, and the
    // lit fire is a state everyone syncs.
    private void Smelt()
    {
        // When nothing can cook, the bar resets. The sync sends the unlit flag, because SaveState
        // writes CanSmelt as the lit state.
        if (!CanSmelt)
        {
            if (_lit || _progress > 0)
            {
                _progress = 0;
                Sync();
            }
            return;
        }
        // Syncing once when cooking starts sends lit=1 to everyone.
        if (!_lit) Sync();
        _progress += Time.deltaTime;
        if (_progress < Seconds) return;
        // Any time beyond Seconds is dropped, and the next item starts from 0.
        _progress = 0;
        var result = Result;
        _inCount--;
        // An emptied input slot frees the furnace for a different ore.
        if (_inCount == 0) _inId = -1;
        _outId = McItemDefs.Materials.IndexOf(result);
        _outCount++;
        Sync();
    }

    protected override (string, bool) HoverTip(PlayerControllerB me, GrabbableObject held)
    {
        if (held is McStack stack && stack.Def.SmeltsTo.Length > 0)
        {
            var index = McItemDefs.Materials.IndexOf(stack.Def);
            // Loading is accepted when the slot is empty, or holds the same ore and is not full.
            return (_inCount == 0 || _inId == index) && _inCount < McStack.Max
                ? ($"Smelt {stack.Def.Name} x{stack.Count} : [E]", true)
                : ($"The furnace is busy with {Input?.Name}", false);
        }
        if (held == null && _outCount > 0)
            return ($"Take {Output.Name} x{_outCount} : [E]", true);
        if (CanSmelt)
        {
            // Clients add the time since the last sync, because progress is only sent on changes.
            // With Seconds 10, progress 3 and 4 items, this is 7 + 30 = 37 s.
            var left = Mathf.Max(0f, Seconds - (_progress + (IsServer ? 0f : Time.time - _progressAt))) + (_inCount - 1) * Seconds;
            return ($"Smelting {Input.Name} x{_inCount} ({Mathf.CeilToInt(left)} s)", false);
        }
        // The output is full, or holds a different bar, so smelting has stopped.
        if (_inCount > 0) return ($"{Input.Name} x{_inCount} waiting: take the {Output?.Name} out", false);
        return ("Furnace: hold raw ore and press [E]", false);
    }

    protected override void OnInteract(PlayerControllerB player)
    {
        if (player != Me) return;
        var held = player.currentlyHeldObjectServer;
        // Loading goes through its own RPC with the held stack
        if (held is McStack stack && stack.Def.SmeltsTo.Length > 0)
            LoadServerRpc((int)player.playerClientId, stack.NetworkObject);
        // Empty hand: take the whole output stack
        else if (held == null) TakeServerRpc((int)player.playerClientId);
    }

    [ServerRpc(RequireOwnership = false)]
    private void LoadServerRpc(int playerId, NetworkObjectReference stackRef, ServerRpcParams rpc = default)
    {
        // Listening guard: an RPC can queue while offline and replay later
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        var player = Player(playerId, rpc);
        if (player == null || !InReach(player)) return;
        if (!stackRef.TryGet(out var obj, null)) return;
        var stack = obj.GetComponent<McStack>();
        if (stack == null || player.currentlyHeldObjectServer != stack || stack.Def.SmeltsTo.Length == 0) return;
        var index = McItemDefs.Materials.IndexOf(stack.Def);
        // A different ore is refused while the input slot is in use.
        if (_inCount > 0 && _inId != index) return;
        // With 50 loaded and a stack of 30, only 14 are taken, so the input never passes
        // McStack.Max.
        var take = Mathf.Min(stack.Count, McStack.Max - _inCount);
        if (take <= 0) return;
        _inId = index;
        _inCount += take;
        Sync();
        McSpawn.Hand(player, stack.NetworkObject, take);
    }

    [ServerRpc(RequireOwnership = false)]
    private void TakeServerRpc(int playerId, ServerRpcParams rpc = default)
    {
        // Listening guard: an RPC can queue while offline and replay later
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        var player = Player(playerId, rpc);
        if (player == null || !InReach(player) || _outCount <= 0 || Output == null) return;
        // CanSmelt caps the output at McStack.Max, so it always fits in one stack.
        var pulled = McSpawn.Item(Output.Id, OutputPoint, true, (_outCount, 0, 0));
        _outCount = 0;
        _outId = -1;
        Sync();
        McSpawn.Hand(player, null, 0, pulled);
    }

    // Persisted: both slots and the bar's progress, so a save/load keeps the
    // smelt where it was.
    protected override int[] SaveState() =>
        new[] { _inId, _inCount, _outId, _outCount, Mathf.RoundToInt(_progress * 1000), CanSmelt ? 1 : 0 };

    protected override void LoadState(int[] d)
    {
        // Missing entries in a short save fall back to empty slots.
        _inId = d.Length > 0 ? d[0] : -1;
        _inCount = d.Length > 1 ? Mathf.Clamp(d[1], 0, McStack.Max) : 0;
        _outId = d.Length > 2 ? d[2] : -1;
        _outCount = d.Length > 3 ? Mathf.Clamp(d[3], 0, McStack.Max) : 0;
        // Progress is saved in thousandths of a second, so 2.5 s is stored as 2500.
        _progress = d.Length > 4 ? d[4] / 1000f : 0;
        // A slot whose id is no longer a valid material is emptied.
        if (Input == null) _inCount = 0;
        if (Output == null) _outCount = 0;
    }

    protected override void ApplySync(int[] d)
    {
        // The host already holds its own slots and progress
        if (!IsServer) LoadState(d);
        // Restarts the client's estimate from the progress that just arrived.
        _progressAt = Time.time;
        // The sixth entry is the lit flag written by SaveState.
        var lit = d.Length > 5 && d[5] == 1;
        if (lit == _lit) return;
        _lit = lit;
        ApplyLook();
    }

    private void ApplyLook()
    {
        view.sharedMaterial = McBlocks.Material(_lit ? Lit : Idle);
    }
}
