using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using MineCompany.Effects;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace MineCompany.World;

/// <summary>The placed rock. One cube; its look comes from the synchronized ore type.
/// PendingType is what the server writes into that type on spawn.</summary>
public class McOreBlock : NetworkBehaviour
{
    public MeshRenderer view;
    public ScanNodeProperties scan;

    /// <summary>Which side faces the air: drops pop out that way.</summary>
    internal Vector3 OutDir = Vector3.up;

    /// <summary>
    /// Read only on the server, in OnNetworkSpawn.
    /// </summary>
    internal int PendingType;

    internal OreType Type => Ores.Get(_type.Value);
    internal float Size => transform.lossyScale.x;

    private readonly NetworkVariable<int> _type = new();
    internal static readonly List<McOreBlock> Spawned = [];
    /// <summary>
    /// -1 means no crack is shown.
    /// </summary>
    private int _crack = -1;  // server-broadcast only, self-reverts

    private void Awake()
    {
        foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.hideFlags = HideFlags.None;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // The server writes the type once. Clients get it through the network variable.
        if (IsServer) _type.Value = PendingType;
        transform.localScale = Vector3.one * McConfig.BlockSize.Value;
        // Clients whose type arrives after spawn get the right look through this handler.
        _type.OnValueChanged += (_, _) => Look();
        Spawned.Add(this);
        Look();
    }

    public override void OnNetworkDespawn()
    {
        Spawned.Remove(this);
        base.OnNetworkDespawn();
    }

    private void Look()
    {
        // NOT view.material = - that instantiates and leaks.
        view.sharedMaterial = McBlocks.Material(Type.Faces, _crack);
        scan.headerText = Type.Name;
        scan.subText    = Type.NeedsText;
    }

    /// <summary>Everyone's own, it's cosmetic. Server broadcasts to the OTHERS; miner sees it locally.</summary>
    internal void SetCrack(int stage) { _crackSeen = Time.time; if (stage != _crack) { _crack = stage; Look(); } }

    private float _crackSeen;
    private bool _broken;

    // Stuck crack = crack bug. Silent reset if nobody's hit it in a while.
    private void Update() { if (_crack >= 0 && Time.time - _crackSeen > 30f) SetCrack(-1); }

    [ServerRpc(RequireOwnership = false)]
    internal void CrackServerRpc(int stage, ServerRpcParams rpc = default)
    {
        if (NetworkManager is not { IsListening: true }) return;
        // The sender's id goes along so the miner's own client skips a stage it already shows.
        CrackClientRpc(Mathf.Clamp(stage, -1, 9), rpc.Receive.SenderClientId);
    }

    [ClientRpc]
    private void CrackClientRpc(int stage, ulong miner)
    {
        if (NetworkManager is not { IsListening: true }) return;
        // The miner already set this stage locally in McMining.Tick.
        if (NetworkManager.LocalClientId != miner) SetCrack(stage);
    }

    /// <summary>Server decides. Validation because a client could lie about which tool:
    /// the sender must control a living player within reach who holds a pickaxe.</summary>
    [ServerRpc(RequireOwnership = false)]
    internal void BreakServerRpc(int playerId, ServerRpcParams rpc = default)
    {
        if (NetworkManager is not { IsListening: true }) return;
        // Stops a second break request from dropping items twice before the despawn lands.
        if (_broken) return;
        var all = StartOfRound.Instance.allPlayerScripts;
        // The player id comes from the client, so it is checked against the player array.
        if (playerId < 0 || playerId >= all.Length) return;
        var p = all[playerId];
        if (p.actualClientId != rpc.Receive.SenderClientId || p.isPlayerDead || !p.isPlayerControlled) return;
        // Allows two block sizes more than the miner's own reach.
        if (Vector3.Distance(p.gameplayCamera.transform.position, transform.position) > McMining.Reach + 2 * Size) return;
        if (p.currentlyHeldObjectServer is not McMeleeWeapon { Def.Kind: McKind.Pickaxe } tool) return;

        _broken = true;
        var ore = Type;
        // Tool tier must meet ore level to yield the drop AT ALL.
        if (Ores.ToolLevel(tool.Def.Tier) >= ore.Level)
        {
            var e = tool.Enchants;
            // unchecked lets the product wrap instead of throwing on overflow.
            var r = new Random(unchecked((int)NetworkObjectId * 31 + Environment.TickCount));
            int drops = Ores.DropCount(ore, e.Level(Ench.Fortune), e.Level(Ench.SilkTouch) > 0, r);
            // Drops appear just outside the face that points into the air.
            McSpawn.Item(ore.Drop, transform.position + OutDir * (Size * 0.5f + 0.25f),
                false, (drops, 0, 0));
        }
        RoundManager.Instance.PlayAudibleNoise(transform.position, 16f, 0.7f);
        // Sent before the despawn, so clients still get the break effects for this object.
        BrokenClientRpc();
        NetworkObject.Despawn();
    }

    [ClientRpc]
    private void BrokenClientRpc()
    {
        if (NetworkManager is not { IsListening: true }) return;
        var ore = Type;

        // The sound plays from a separate object so it outlives the despawned block. That object
        // is destroyed after 3 s.
        var go = new GameObject("mc_block_break") { transform = { position = transform.position } };
        var src = go.AddComponent<AudioSource>();
        src.spatialBlend = 1; src.maxDistance = 30f; src.rolloffMode = AudioRolloffMode.Linear;
        src.outputAudioMixerGroup = McContent.SfxMixer();
        var clips = McAssets.Sounds(ore.BreakSound);
        if (clips.Length > 0) { src.pitch = 0.8f; src.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]); }
        UnityEngine.Object.Destroy(go, 3f);

        McParticles.BlockBreak(transform.position, Size, transform.rotation, ore.Faces.Side);
    }
}
