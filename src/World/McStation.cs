using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.World;

/// <summary>
/// What the furnace and the crafting table have in common: a prefab placed on the ship, a trigger on it, a RequestSync/Sync pair that sends its whole state, and saving.
/// The rest stays in each script.
/// </summary>
public abstract class McStation : NetworkBehaviour
{
    public MeshRenderer view;
    public InteractTrigger trigger;
    public AudioSource audioSource;

    static Sprite _hoverIcon;

    protected static PlayerControllerB Me => GameNetworkManager.Instance?.localPlayerController;

    /// <summary>
    /// Where it sits on the ship, in the ship's own space, the same point on the host and here.
    /// </summary>
    protected abstract Vector3 ShipPosition { get; }
    protected abstract float ShipYaw { get; }
    protected abstract string SaveKey { get; }
    protected float Size => McConfig.BlockSize.Value;

    protected abstract (string tip, bool help) HoverTip(PlayerControllerB me, GrabbableObject held);
    protected abstract void OnInteract(PlayerControllerB player);
    /// <summary>
    /// What the save needs and what a Sync carries.
    /// </summary>
    protected abstract int[] SaveState();
    protected abstract void LoadState(int[] data);
    /// <summary>
    /// Puts a received state on whoever did not make it.
    /// </summary>
    protected abstract void ApplySync(int[] data);

    protected virtual void Awake()
    {
        // make sure nothing in the prefab stays hidden
        foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.hideFlags = HideFlags.None;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // The parent is not network-synced (see McStations.Make), so every machine places the
        // station itself.
        PlaceInShip();
        trigger.onInteract.AddListener(OnInteract);
        // The host reads the save and broadcasts it. A client has to ask, because it joins after
        // the host's Sync has gone out.
        if (IsServer) Load();
        else RequestSyncServerRpc();
    }

    internal void PlaceInShip()
    {
        // worldPositionStays is false, so the values below are in ship space and match on every
        // machine.
        transform.SetParent(StartOfRound.Instance.elevatorTransform, false);
        transform.localPosition = ShipPosition;
        transform.localRotation = Quaternion.Euler(0f, ShipYaw, 0f);
        transform.localScale = Vector3.one * Size;
    }

    protected virtual void Update()
    {
        var me = Me;
        if (me == null) return;
        // borrow the game's hover icon from any trigger that has one
        if (_hoverIcon == null)
        {
            // The search repeats every frame until some trigger with an icon exists. The result is
            // shared by all stations.
            _hoverIcon = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().Select(t => t.hoverIcon)
                .FirstOrDefault(i => i != null);
        }
        trigger.hoverIcon = _hoverIcon;
        var (tip, help) = HoverTip(me, me.currentlyHeldObjectServer); // shows why it will not do anything with what is in the hand, so you do not open it to find out
        // A trigger that is not interactable shows disabledHoverTip, so both tips are set to the
        // same text.
        trigger.interactable = help;
        trigger.hoverTip = tip;
        trigger.disabledHoverTip = tip;
    }

    /// <summary>
    /// Everyone gets the whole state, the host right now, the clients by RPC.
    /// </summary>
    protected void Sync()
    {
        var data = SaveState();
        // The host applies the state here because SyncClientRpc skips the server.
        ApplySync(data);
        SyncClientRpc(data);
    }

    [ServerRpc(RequireOwnership = false)]
    void RequestSyncServerRpc()
    {
        // The reply goes to every client, not only the one that asked, so the others re-apply the
        // same state.
        SyncClientRpc(SaveState());
    }

    [ClientRpc]
    void SyncClientRpc(int[] data)
    {
        if (!IsServer) ApplySync(data);
    }

    /// <summary>
    /// Reads the state this host saved, if there is one, and sends it to everyone.
    /// </summary>
    void Load()
    {
        try
        {
            var file = GameNetworkManager.Instance.currentSaveFileName;
            // A missing key leaves the state as LoadState's defaults. A failed load is logged, and
            // the state is synced anyway.
            if (ES3.KeyExists(SaveKey, file)) LoadState(ES3.Load<int[]>(SaveKey, file));
        }
        catch (System.Exception e)
        {
            MineCompany.Logger.LogError($"Loading {SaveKey} failed: {e}");
        }
        Sync();
    }

    internal void Save(string file) => ES3.Save(SaveKey, SaveState(), file);

    internal void ClearAndSync()
    {
        // An empty array is what ClearAndSync hands LoadState to mean a cleared station.
        LoadState(System.Array.Empty<int>());
        Sync();
    }

    protected static PlayerControllerB Player(int id, ServerRpcParams rpc)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (id < 0 || id >= players.Length) return null;
        var player = players[id];
        // A client can only act as its own living, controlled player. A wrong id, another client's
        // player or a dead player gives null.
        if (player.actualClientId != rpc.Receive.SenderClientId || !player.isPlayerControlled || player.isPlayerDead) return null;
        return player;
    }

    /// <summary>
    /// Reach grows with the block size. For example, Size 1 allows anything under 4 m.
    /// </summary>
    internal bool InReach(PlayerControllerB p) =>
        Vector3.Distance(p.transform.position, transform.position) < 3f + Size;

    /// <summary>
    /// In front of the output side, just off the cube, where a player can reach it from.
    /// </summary>
    protected Vector3 OutputPoint => transform.position + transform.forward * (Size * 0.5f + 0.35f) + Vector3.up * 0.2f;

    protected void PlaySound(string key, float volume = 1f) => McAssets.Play(audioSource, key, volume);
}
