// Stand-in for Netcode for GameObjects (Unity.Netcode): NetworkObject and NetworkObjectReference.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public bool AutoObjectParentSync = true;
        public bool DontDestroyWithOwner;

        [NonSerialized] private bool _despawning;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        // Spawned means registered as itself in the session's table (a copy of a spawned object is not).
        public bool IsSpawned
        {
            get
            {
                var manager = NetworkManager;
                return manager != null && manager.SpawnManager != null
                    && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this);
            }
        }

        public bool IsOwner
        {
            get
            {
                var manager = NetworkManager;
                return manager != null && manager.IsListening && OwnerClientId == manager.LocalClientId;
            }
        }

        /// <summary>
        /// This Spawn takes no arguments, unlike Netcode's Spawn, which accepts an optional
        /// destroyWithScene flag.
        /// </summary>
        public void Spawn()
        {
            var manager = NetworkManager;
            // Each failed check here throws InvalidOperationException, where Netcode throws its
            // own NotListeningException, NotServerException or SpawnStateException.
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned");
            NetworkObjectId = manager.SpawnManager.NextId();
            OwnerClientId = NetworkManager.ServerClientId;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            var behaviours = Behaviours();
            foreach (var b in behaviours) b.SetUpForSpawn();
            foreach (var b in behaviours)
            {
                // as Netcode does: one failing behaviour is logged and the others still spawn
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { EngineDriver.Report(e); }
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned");
            DespawnHere();
            if (destroy) Destroy(gameObject);
        }

        // Destroying a spawned object on the server despawns it.
        private void OnDestroy()
        {
            if (IsSpawned) DespawnHere();
        }

        private void DespawnHere()
        {
            if (_despawning) return;
            _despawning = true;
            try
            {
                foreach (var b in Behaviours())
                {
                    try { b.OnNetworkDespawn(); }
                    catch (Exception e) { EngineDriver.Report(e); }
                }
            }
            finally
            {
                NetworkManager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                _despawning = false;
            }
        }

        // This object's behaviours: on it and its children, except those under a nested NetworkObject.
        private List<NetworkBehaviour> Behaviours() =>
            GetComponentsInChildren<NetworkBehaviour>(true).Where(b => ReferenceEquals(b.NetworkObject, this)).ToList();
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        // Ids start at 1, so default(NetworkObjectReference) finds nothing.
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var manager = networkManager != null ? networkManager : NetworkManager.Singleton;
            return manager != null && manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
    }
}
