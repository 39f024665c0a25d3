// Stand-in for Unity Netcode for GameObjects: the network manager's role flags, spawned objects
// found by id, ownership, and the RPC execution stage that generated RPC code keeps on each
// NetworkBehaviour. Nothing is sent over a network.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkManager
    {
        public static NetworkManager Singleton;
        public bool IsClient, IsServer, IsConnectedClient;
        public ulong LocalClientId;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong nextId;
        internal static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>Gives the object the next free id, owned by the server (client 0).</summary>
        public void Spawn()
        {
            NetworkObjectId = ++nextId;
            IsSpawned = true;
            Spawned[NetworkObjectId] = this;
        }

        public void ChangeOwnership(ulong newOwnerClientId) { OwnerClientId = newOwnerClientId; }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        /// <summary>Finds the live spawned object with this id.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            return NetworkObject.Spawned.TryGetValue(NetworkObjectId, out networkObject) && networkObject;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Send while an RPC method is called locally, Execute while its body runs on
        /// arrival.</summary>
        public enum __RpcExecStage { Send = 0, Execute = 1 }
        public __RpcExecStage __rpc_exec_stage;

        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
}
