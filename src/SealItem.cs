/*
 * Registers the saga seal item once the stock prefabs are available. Register subscribes a
 * one-shot handler, which clones the Ruby prefab through Jotunn, turns its shared item data into a
 * single-stack, light, valueless, teleportable misc item, and hands it to the item manager,
 * logging whether the manager accepted it.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// The saga seal: the token of a completed biome saga. A master who carries it crafts that
    /// biome's item as Excellent, and the seal is spent. It can be handed over.
    /// </summary>
    internal static class SealItem
    {
        // Jotunn clones the item from the stock Ruby prefab.
        internal const string Prefab = "LanneRixSeal";
        private const string BasePrefab = "Ruby";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        }

        private static void OnVanillaPrefabs()
        {
            // Unsubscribes itself first, so the item is built only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;

            var item = new CustomItem(Prefab, BasePrefab);
            // A null ItemDrop means the clone failed, and the item is then not registered at all.
            if (item.ItemDrop == null)
            {
                Plugin.Log.LogError("Путь: не удалось создать LanneRixSeal из Ruby.");
                return;
            }

            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "Печать саги";
            shared.m_description = "Знак полной саги биома. Мастер с печатью в сумке создаёт изделие этого биома Отменным; печать тратится. Её можно передать.";
            shared.m_maxStackSize = 1;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_weight = 0.1f;
            shared.m_value = 0;
            shared.m_teleportable = true;

            if (ItemManager.Instance.AddItem(item))
                Plugin.Log.LogInfo("Путь: предмет LanneRixSeal (основа Ruby) зарегистрирован.");
            else
                Plugin.Log.LogError("Путь: Jotunn не принял предмет LanneRixSeal.");
        }
    }
}
