using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Armor;

/// <summary>
/// The round's armour watcher: a new session starts with nothing worn, and on the host every death
/// leaves the dead player's worn pieces on the floor where they died.
/// </summary>
public class McArmorWatch : MonoBehaviour
{
    private static McArmorWatch _instance;
    private static StartOfRound _session;   // the session the worn sets belong to

    // Dead as last seen, by player id: a drop happens once per death, on the change to dead.
    private readonly Dictionary<int, bool> _dead = new();

    internal static void Create()
    {
        var sor = StartOfRound.Instance;
        if (_session == null || _session != sor)
        {
            _session = sor;
            McArmor.Reset();
        }
        if (_instance == null) _instance = new GameObject("McArmorWatch").AddComponent<McArmorWatch>();
    }

    private void Update()
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.allPlayerScripts == null) return;
        var net = NetworkManager.Singleton;
        bool host = net != null && net.IsServer;
        foreach (PlayerControllerB p in sor.allPlayerScripts)
        {
            if (p == null) continue;
            int id = (int)p.playerClientId;
            bool dead = p.isPlayerDead;
            _dead.TryGetValue(id, out bool was);
            _dead[id] = dead;
            if (dead && !was && host && McArmor.Any(id))
            {
                var dropped = McArmor.ServerDrop(id, p.transform.position + Vector3.up * 0.5f, p.isInHangarShipRoom);
                Logger.LogInfo($"{p.playerUsername} died wearing armour: {dropped.Count} pieces dropped");
            }
        }
    }
}
