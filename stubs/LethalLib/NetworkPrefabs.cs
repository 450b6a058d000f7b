// Replacement for LethalLib (another mod): network prefabs made at load time and registered with each session.
using LethalLib.StandIn;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject _holder;

        // An active prefab under an inactive holder: its components don't wake, its copies do.
        public static GameObject CreateNetworkPrefab(string name)
        {
            Registry.EnsurePatched();
            if (_holder == null)
            {
                _holder = new GameObject("LethalLib network prefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            Registry.AddPrefab(prefab);
            return prefab;
        }
    }
}
