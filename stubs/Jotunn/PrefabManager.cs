// Stand-in for Jotunn's PrefabManager: the vanilla-prefabs event (raised by the host) and the prefab cache.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        private static GameObject _container;

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Inactive parent of the cloned prefabs, as in Jotunn.</summary>
        internal static GameObject PrefabContainer
        {
            get
            {
                if (_container != null) return _container;
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
                return _container;
            }
        }

        /// <summary>Host hook: the game's prefabs (ObjectDB, ZNetScene) are in place.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            /// <summary>
            /// Finds a loaded prefab by name: the custom items, then ZNetScene's prefabs, then
            /// ObjectDB's items. Only game objects are cached here.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (string.IsNullOrEmpty(name) || typeof(T) != typeof(GameObject)) return null;
                foreach (var item in ItemManager.Instance.Items)
                    if (item.ItemPrefab != null && item.ItemPrefab.name == name) return item.ItemPrefab as T;
                if (ZNetScene.instance != null)
                    foreach (var prefab in ZNetScene.instance.m_prefabs)
                        if (prefab != null && prefab.name == name) return prefab as T;
                if (ObjectDB.instance != null)
                    foreach (var prefab in ObjectDB.instance.m_items)
                        if (prefab != null && prefab.name == name) return prefab as T;
                return null;
            }
        }
    }
}
