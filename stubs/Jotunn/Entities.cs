// Stand-in for Jotunn's CustomItem and CustomStatusEffect: only the constructors and members the plugin uses.
using UnityEngine;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// Clones the base prefab found in the prefab cache under PrefabManager's inactive prefab
        /// container (so the clone is not a live scene object) and names the clone; when the base
        /// is not found, ItemPrefab and ItemDrop stay null.
        /// </summary>
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            if (basePrefab == null) return;
            ItemPrefab = Object.Instantiate(basePrefab, PrefabManager.PrefabContainer.transform);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null && ItemDrop.m_itemData != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }
    }
}
