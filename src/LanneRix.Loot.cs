/*
 * Links the game's item data to the LanneRix.Core rules. ItemInfo resolves prefab names through
 * ObjectDB and classifies items into an ItemKind. It treats an item as orderable when it has a
 * known kind and an enabled recipe. It takes a tier from the prefab names of a recipe's
 * ingredients and picks, for a prefab, its highest-tier stackable recipe. ItemStats reads affix
 * percentages from an item's custom data and refills durability.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Security.Cryptography;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix {
internal static class ItemInfo {
    /// <summary>
    /// A null item is None. Otherwise the item is classified from its type as an int, its skill
    /// name, its max stack size and whether its custom data marks it as an event reward.
    /// </summary>
    public static ItemKind KindOf(ItemDrop.ItemData item) =>
        item == null ? ItemKind.None : ItemClass.Classify(
            (int)item.m_shared.m_itemType, item.m_shared.m_skillType.ToString(),
            item.m_shared.m_maxStackSize, ItemKeys.IsEventReward(item.m_customData));

    public static bool TryPrefab(string prefab, out ItemDrop.ItemData data) {
        data = null;
        // Rejects names over 128 characters before any lookup, and fails while ObjectDB is not
        // loaded.
        if (string.IsNullOrEmpty(prefab) || prefab.Length > 128 || ObjectDB.instance == null) return false;
        var go = ObjectDB.instance.GetItemPrefab(prefab);
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        data = drop != null ? drop.m_itemData : null;
        return data != null;
    }

    public static bool Orderable(string prefab, out ItemDrop.ItemData data) {
        if (!TryPrefab(prefab, out data) || KindOf(data) == ItemKind.None) return false;
        var recipe = ObjectDB.instance.GetRecipe(data);
        return recipe != null && recipe.m_enabled;
    }

    public static int TierOf(ItemDrop.ItemData data) => TierOfRecipe(
        ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(data) : null);

    public static int TierOfRecipe(Recipe recipe) {
        // With no recipe or no ingredient list, the tier defaults to 1. Ingredient entries that
        // are null or lack an item are skipped before Tiers.Of sees the names.
        if (recipe == null || recipe.m_resources == null) return 1;
        return Tiers.Of(recipe.m_resources
            .Where(r => r != null && r.m_resItem != null)
            .Select(r => r.m_resItem.gameObject.name));
    }

    public static string StationOf(Recipe recipe) {
        var station = recipe != null ? recipe.m_craftingStation : null;
        if (station == null) return "";
        // The two cauldrons are matched by their $-token station name and mapped to fixed prefab
        // names. Every other station uses its game object name.
        if (string.Equals(station.m_name, "$piece_cauldron", StringComparison.OrdinalIgnoreCase)) return "piece_cauldron";
        if (string.Equals(station.m_name, "$piece_meadcauldron", StringComparison.OrdinalIgnoreCase)) return "piece_MeadCauldron";
        return station.gameObject.name;
    }

    public static ItemKind StackKindOf(Recipe recipe) {
        // Recipes that need only one of their ingredients never count as stack recipes.
        if (recipe == null || recipe.m_item == null || recipe.m_requireOnlyOneIngredient) return ItemKind.None;
        var shared = recipe.m_item.m_itemData.m_shared;
        return ItemClass.StackKind(
            (int)shared.m_itemType, shared.m_skillType.ToString(),
            shared.m_maxStackSize, false,
            StationOf(recipe));
    }

    public static bool TryStackRecipe(string prefab, out ItemKind kind, out int tier) {
        kind = ItemKind.None;
        tier = 1;
        // Only enabled recipes whose product prefab name equals the argument are considered.
        // Returns false, with kind None and tier 1, when none has a stack kind.
        if (string.IsNullOrEmpty(prefab) || prefab.Length > 128 || ObjectDB.instance == null) return false;
        foreach (var recipe in ObjectDB.instance.m_recipes) {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            if (recipe.m_item.name != prefab) continue;
            var candidate = StackKindOf(recipe);
            if (candidate == ItemKind.None) continue;
            int t = TierOfRecipe(recipe);
            // The first candidate is always taken, whatever its tier. A later one replaces it only
            // with a strictly higher tier. For example, with tiers 2, 3, 3 in m_recipes order, the
            // first tier-3 recipe wins.
            if (kind == ItemKind.None || t > tier) { kind = candidate; tier = t; }
        }
        return kind != ItemKind.None;
    }
}

internal static class ItemStats {
    /// <summary>
    /// Returns 0 for a null item, missing or empty custom data, or a disabled plugin. Each of the
    /// two affix slots that carries the wanted affix is clamped against the configured cap on its
    /// own, and the two are then added.
    /// </summary>
    public static float Percent(ItemDrop.ItemData item, Affix wanted) {
        var data = item?.m_customData;
        if (data == null || data.Count == 0 || !PluginConfig.Enabled.Value) return 0f;
        float cap = PluginConfig.MaxAffixPercent.Value;
        float sum = 0f;
        if (ItemKeys.TryAffix(data, out var a, out var ap) && a == wanted) sum += Affixes.Clamp(ap, cap);
        if (ItemKeys.TryAffix2(data, out var b, out var bp) && b == wanted) sum += Affixes.Clamp(bp, cap);
        // Reward items keep the rune but grant no effect.
        return sum > 0f && ItemKeys.IsEventReward(data) ? 0f : sum;
    }

    public static void FillDurability(ItemDrop.ItemData item) {
        // Items that don't use durability are left untouched. Otherwise current durability is set
        // to its maximum.
        if (item != null && item.m_shared.m_useDurability) item.m_durability = item.GetMaxDurability();
    }
}
}
