/*
 * Keeps a cached catalog of orderable items built from ObjectDB's item prefabs. Each entry holds
 * the localized name, a lowercase copy, a tier, a craft category and the first icon. All rebuilds
 * whenever ObjectDB.instance is not the instance the catalog was built from, or the list is empty.
 * Find and NameOf go through All, so the prefab dictionary is fresh before any lookup.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LanneRix.Core;

namespace LanneRix {
internal static class OrderCatalog {
    private static ObjectDB _db;
    private static readonly List<Entry> Items = new List<Entry>();
    private static readonly Dictionary<string, Entry> ByPrefab = new Dictionary<string, Entry>(StringComparer.Ordinal);

    internal sealed class Entry {
        public string Prefab = "", Name = "", Lower = "";
        public int Tier;
        public Craft Craft;
        public Sprite Icon;
    }

    // The catalog is bound to the one ObjectDB it was built from.
    internal static List<Entry> All {
        // An empty catalog also rebuilds on every access, for example while ObjectDB has no
        // orderable items yet.
        get { if (!ReferenceEquals(_db, ObjectDB.instance) || Items.Count == 0) Build(); return Items; }
    }

    internal static Entry Find(string prefab) { _ = All; return !string.IsNullOrEmpty(prefab) && ByPrefab.TryGetValue(prefab, out var e) ? e : null; }
    /// <summary>
    /// An unknown or empty prefab falls back to the prefab string itself.
    /// </summary>
    internal static string NameOf(string prefab) => Find(prefab)?.Name ?? prefab;

    private static void Build() {
        _db = ObjectDB.instance;
        Items.Clear(); ByPrefab.Clear();
        if (_db == null) return;
        foreach (var go in _db.m_items) {
            // For duplicate prefab names in m_items, the first entry wins.
            if (go == null || ByPrefab.ContainsKey(go.name) || !ItemInfo.Orderable(go.name, out var data)) continue;
            string name = Localization.instance != null ? Localization.instance.Localize(data.m_shared.m_name) : data.m_shared.m_name;
            var icons = data.m_shared.m_icons;
            var entry = new Entry {
                Prefab = go.name, Name = name, Lower = name.ToLowerInvariant(),
                Tier = ItemInfo.TierOf(data),
                Craft = Crafts.Of(ItemInfo.KindOf(data)),
                Icon = icons != null && icons.Length > 0 ? icons[0] : null
            };
            Items.Add(entry); ByPrefab[entry.Prefab] = entry;
        }
        // Sorts by tier ascending, then by localized name under the current culture.
        Items.Sort((a, b) => a.Tier != b.Tier ? a.Tier.CompareTo(b.Tier) : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
    }
}
}
