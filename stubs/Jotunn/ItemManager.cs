// Stand-in for Jotunn's ItemManager: keeps the custom items and status effects and puts them into
// the game's ObjectDB and ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public readonly List<CustomItem> Items = new List<CustomItem>();
        public readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        /// <summary>Rejects an item without a prefab or with a name already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null) return false;
            foreach (var item in Items)
                if (item.ItemPrefab.name == customItem.ItemPrefab.name) return false;
            Items.Add(customItem);
            RegisterAll();
            return true;
        }

        /// <summary>Rejects a missing effect or one whose name was already added.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null) return false;
            foreach (var effect in StatusEffects)
                if (effect.StatusEffect.name == customStatusEffect.StatusEffect.name) return false;
            StatusEffects.Add(customStatusEffect);
            RegisterAll();
            return true;
        }

        /// <summary>
        /// Host hook, also run by every Add: puts each custom item and effect not yet there into
        /// the current ObjectDB and ZNetScene (call it again after making a new ObjectDB).
        /// </summary>
        public void RegisterAll()
        {
            var db = ObjectDB.instance;
            if (db != null)
            {
                foreach (var item in Items)
                    if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                foreach (var effect in StatusEffects)
                    if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
            }
            var scene = ZNetScene.instance;
            if (scene != null)
                foreach (var item in Items)
                    if (!scene.m_prefabs.Contains(item.ItemPrefab)) scene.m_prefabs.Add(item.ItemPrefab);
        }
    }
}
