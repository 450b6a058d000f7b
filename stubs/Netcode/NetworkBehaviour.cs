// Stand-in for Netcode for GameObjects (Unity.Netcode): NetworkBehaviour, RPC attributes and the woven RPC plumbing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    // [ServerRpc]/[ClientRpc] methods are ordinary methods here: on the one host a call runs the body.
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public enum RpcDelivery { Reliable, Unreliable }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;   // null: every connected client
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct __RpcParams
    {
    }

    public enum __RpcExecStage
    {
        None = 0,
        Send = 1,
        Execute = 2,
        Server = Send,
        Client = Execute,
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

        // Handlers registered through __registerRpc, per behaviour type (the handlers are static methods).
        private static readonly Dictionary<Type, Dictionary<uint, RpcReceiveHandler>> RpcTables = new();
        private static readonly Dictionary<Type, FieldInfo[]> VariableFields = new();

        [NonSerialized] internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.Send;
        [NonSerialized] private bool _variablesInitialized;
        [NonSerialized] private NetworkObject _networkObject;

        // Derived field initializers have run by now: claim the NetworkVariables they made.
        protected NetworkBehaviour()
        {
            foreach (var f in FieldsOfVariables(GetType()))
                if (f.GetValue(this) is NetworkVariableBase v) v.Behaviour = this;
        }

        /// <summary>
        /// Always the singleton here; Netcode takes it from this behaviour's NetworkObject when
        /// that has one and falls back to the singleton only otherwise.
        /// </summary>
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        // The NetworkObject on this object or the nearest parent.
        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject != null && (_networkObject.gameObject == gameObject || transform.IsChildOf(_networkObject.transform)))
                    return _networkObject;
                _networkObject = null;
                for (var t = transform; t != null; t = t.parent)
                {
                    var found = t.GetComponent<NetworkObject>();
                    if (found != null) return _networkObject = found;
                }
                return null;
            }
        }

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject is { } no && no != null && no.IsOwner;
        public bool IsSpawned => NetworkObject is { } no && no != null && no.IsSpawned;
        public ulong NetworkObjectId => NetworkObject is { } no && no != null ? no.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkDespawn() { }

        // Called by the frame loop; despawning on destroy is NetworkObject's job.
        public virtual void OnDestroy() { }

        // Called by NetworkObject.Spawn before OnNetworkSpawn.
        internal void SetUpForSpawn()
        {
            // A copy made by Instantiate may hold the original's variables: give it its own.
            foreach (var f in FieldsOfVariables(GetType()))
            {
                if (f.GetValue(this) is not NetworkVariableBase v || ReferenceEquals(v.Behaviour, this)) continue;
                var own = v.Behaviour is null ? v : v.CloneUnbound();
                own.Behaviour = this;
                f.SetValue(this, own);
            }
            if (!_variablesInitialized)
            {
                _variablesInitialized = true;
                __initializeVariables();
            }
            RpcHandlers();
        }

        private static FieldInfo[] FieldsOfVariables(Type type)
        {
            if (VariableFields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)));
            return VariableFields[type] = list.ToArray();
        }

        private Dictionary<uint, RpcReceiveHandler> RpcHandlers()
        {
            if (RpcTables.TryGetValue(GetType(), out var table)) return table;
            RpcTables[GetType()] = table = new Dictionary<uint, RpcReceiveHandler>();
            __initializeRpcs();
            return table;
        }

        // ---- what woven (hand-written) RPC code calls

        protected virtual void __initializeVariables() { }

        protected virtual void __initializeRpcs() { }

        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) =>
            RpcTables[GetType()][hash] = handler;

        protected internal virtual string __getTypeName() => nameof(NetworkBehaviour);

        internal FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) =>
            new FastBufferWriter(1024, Allocator.Temp, 65536);

        // The only client is the host's own: it receives the RPC at once through the registered handler.
        internal void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            byte[] payload = bufferWriter.ToArray();
            bufferWriter.Dispose();
            var manager = NetworkManager;
            if (manager == null || !manager.IsClient) return;
            var targets = clientRpcParams.Send.TargetClientIds ?? manager.ConnectedClientsIds;
            if (!targets.Contains(manager.LocalClientId)) return;
            if (!RpcHandlers().TryGetValue(rpcMethodId, out var handler))
                throw new InvalidOperationException($"{__getTypeName()}: no RPC handler registered for {rpcMethodId}");
            using var reader = new FastBufferReader(payload, Allocator.Temp);
            var parameters = new __RpcParams();
            try
            {
                handler(this, reader, parameters);
            }
            catch (Exception e)
            {
                // as the message loop does: a failing handler is logged, the sender goes on
                EngineDriver.Report(e);
            }
        }
    }
}
