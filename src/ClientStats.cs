/*
 * Harmony postfixes let the game compute each item stat first and then scale the result by a
 * factor derived from the item's affix percent, which comes from ItemStats.Percent. A percent of
 * zero or below leaves the game's value untouched, so items without the affix keep their stats.
 * Light scales both weight getters, and Sturdy scales both armor and block power with the same
 * factor. The tooltip postfix rewrites the inventory tooltip after the game has built it, and it
 * shows either a seal view or the grade block.
 */
using HarmonyLib;
using LanneRix.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanneRix
{
    /// <summary>Острота: прибавка к урону изделия.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new System.Type[] { typeof(int), typeof(float) })]
    internal static class DamagePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Only Sharp scales damage. For example, 8 percent gives DamageFactor 1.08, which is
            // handed to DamageTypes.Modify.
            float pct = ItemStats.Percent(__instance, Affix.Sharp);
            if (pct > 0f) __result.Modify(Affixes.DamageFactor(pct));
        }
    }

    /// <summary>Закалка: прибавка к прочности изделия.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new System.Type[] { typeof(int) })]
    internal static class MaxDurabilityPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float pct = ItemStats.Percent(__instance, Affix.Temper);
            // Example: Temper at 10 percent gives a factor of 1 + 3·10/100 = 1.3, so durability
            // 200 becomes 260.
            if (pct > 0f) __result = __result * Affixes.DurabilityFactor(pct);
        }
    }

    /// <summary>Лёгкость: меньше вес изделия.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight", new System.Type[] { typeof(int) })]
    internal static class WeightPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float pct = ItemStats.Percent(__instance, Affix.Light);
            // Example: Light at 10 percent gives a factor of 1 − 2·10/100 = 0.8, so weight 10
            // becomes 8.
            if (pct > 0f) __result = __result * Affixes.WeightFactor(pct);
        }
    }

    /// <summary>Лёгкость: вес одной штуки.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetNonStackedWeight")]
    internal static class NonStackedWeightPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float pct = ItemStats.Percent(__instance, Affix.Light);
            // Uses the same factor as GetWeight, so single-piece weight and stacked weight scale
            // alike.
            if (pct > 0f) __result = __result * Affixes.WeightFactor(pct);
        }
    }

    /// <summary>Крепость: прибавка к броне.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new System.Type[] { typeof(int), typeof(float) })]
    internal static class ArmorPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float pct = ItemStats.Percent(__instance, Affix.Sturdy);
            if (pct > 0f) __result = __result * Affixes.ArmorFactor(pct);
        }
    }

    /// <summary>Крепость: прибавка к силе блока.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new System.Type[] { typeof(int) })]
    internal static class BlockPowerPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float pct = ItemStats.Percent(__instance, Affix.Sturdy);
            // Block power also uses ArmorFactor, so one Sturdy percent raises armor and block by
            // the same share.
            if (pct > 0f) __result = __result * Affixes.ArmorFactor(pct);
        }
    }

    /// <summary>
    /// Блок качества и свойств изделия в подсказке инвентаря; для печати — её название и отметка о выдаче.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    internal static class TooltipPatch
    {
        private static void Postfix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (item == null || tooltip == null) return;
            // Event rewards keep the game's tooltip unchanged.
            if (ItemKeys.IsEventReward(item.m_customData)) return;
            // Sealed items get a seal title and an issued note in place of the grade block, and
            // the rest of the method is skipped.
            if (ItemKeys.GetSeal(item.m_customData) != null)
            {
                int seal = ItemKeys.GetSealTier(item.m_customData);
                tooltip.Set(Sagas.SealName(seal), item.GetTooltip() + "\n\n<color=#e8c070>" + PathTexts.SealIssued(seal) + "</color>",
                    __instance.m_tooltipAnchor, new Vector2());
                return;
            }
            // Runs before TooltipBlock reads m_customData, so the block is built from whatever
            // this call has applied.
            ClientSide.TryApplyPending(item);
            string grade = ItemKeys.TooltipBlock(item.m_customData,
                PluginConfig.MaxAffixPercent.Value, PluginConfig.Enabled.Value);
            // An empty block leaves the tooltip that the game already set.
            if (grade.Length == 0) return;
            tooltip.Set(item.m_shared.m_name, item.GetTooltip() + grade, __instance.m_tooltipAnchor, new Vector2());
        }
    }
}
