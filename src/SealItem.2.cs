/*
 * Registers a teleportable, single-stack misc item cloned from a base item prefab once the base
 * prefabs are available. Register must be called before that event fires, and the handler removes
 * itself so the item is created only once.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LanneRix
{
    internal static class SealItem
    {
        internal const string Prefab = "LanneRixSeal";
        private const string BasePrefab = "Ruby";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        }

        private static void OnVanillaPrefabs()
        {
            // Unsubscribing first keeps a later raise of the event from cloning and adding the
            // item again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;

            // Clones the base prefab under the new name; a null ItemDrop means the clone failed,
            // so nothing is registered.
            var custom = new CustomItem(Prefab, BasePrefab);
            if (custom.ItemDrop == null)
            {
                Plugin.Log.LogError($"Путь: не удалось создать {Prefab} из {BasePrefab}.");
                return;
            }

            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_name = "Печать саги";
            shared.m_description = "Знак полной саги биома. Мастер с печатью в сумке создаёт изделие этого биома Отменным; печать тратится. Её можно передать.";
            shared.m_maxStackSize = 1;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_weight = 0.1f;
            shared.m_value = 0;
            shared.m_teleportable = true;

            if (ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogInfo($"Путь: предмет {Prefab} (основа {BasePrefab}) зарегистрирован.");
            }
            else
            {
                Plugin.Log.LogError($"Путь: Jotunn не принял предмет {Prefab}.");
            }
        }
    }
}
