// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): one process is the host, client 0,
// unless a test switches the NetworkManager to a client. There is no transport: a ClientRpc or
// ServerRpc method called here just runs here.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager? Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();

        /// <summary>
        /// Both start true and can be set here, so a test can act as a client. In Netcode both are
        /// read-only and stay false until a server or host starts.
        /// </summary>
        public bool IsServer { get; set; } = true;

        public bool IsHost { get; set; } = true;

        public ulong LocalClientId { get; set; }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        private void Awake()
        {
            Singleton = this;
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        public List<NetworkPrefab> Prefabs { get; } = new List<NetworkPrefab>();
    }

    public class NetworkPrefab
    {
        public GameObject? Prefab { get; set; }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }

        public void SpawnWithOwnership(ulong clientId)
        {
            OwnerClientId = clientId;
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            OwnerClientId = newOwnerClientId;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0UL;

        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
