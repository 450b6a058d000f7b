// Stand-in for Netcode for GameObjects (Unity.Netcode): NetworkManager for one host, spawn table, named messages.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    // This process is the server, the host and the only client (id 0).
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        [NonSerialized] private readonly List<ulong> _connectedClientsIds = new();
        [NonSerialized] internal readonly List<GameObject> Prefabs = new();

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab);
        }

        public bool StartHost()
        {
            if (IsListening)
            {
                Debug.LogWarning("Cannot start Host while an instance is already running");
                return false;
            }
            // Singleton is set only by StartHost in this stub, so it is null before a host starts,
            // while Netcode sets it when the component is enabled, so that
            // NetworkManager.Singleton.StartHost() can be called.
            Singleton = this;
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            _connectedClientsIds.Clear();
            _connectedClientsIds.Add(ServerClientId);
            // new per session, as McNet expects
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        // Despawns and destroys what was spawned, then stops listening.
        public void Shutdown(bool discardMessageQueue = false)
        {
            // Shutdown completes at once here and ignores discardMessageQueue, whereas Netcode
            // marks the shutdown as in progress and finishes it later in the frame.
            if (!IsListening) return;
            ShutdownInProgress = true;
            foreach (var obj in SpawnManager.SpawnedObjects.Values.ToList())
                if (obj != null && obj.IsSpawned) obj.Despawn(true);
            IsServer = IsHost = IsClient = IsListening = false;
            _connectedClientsIds.Clear();
            ShutdownInProgress = false;
        }

        private void OnDestroy()
        {
            IsServer = IsHost = IsClient = IsListening = false;
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();

        private ulong _lastId;

        internal ulong NextId() => ++_lastId;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);

        // The only client that exists is this process: a message addressed to it reaches its handler at once.
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening");
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in clientIds)
            {
                if (id != _manager.LocalClientId || !_manager.ConnectedClientsIds.Contains(id)) continue;
                if (!_handlers.TryGetValue(messageName, out var handler)) continue;
                using var reader = new FastBufferReader(payload, Allocator.Temp);
                handler(_manager.LocalClientId, reader);
            }
        }
    }
}
