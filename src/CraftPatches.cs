/*
 * Follows one crafting action from start to finish. DoCraftingPatch opens a window around
 * InventoryGui.DoCrafting, and AddItemCapturePatch picks the crafted item out of the inventory
 * additions made inside it. CraftFlow then tags that item and reports a new craft or an upgrade to
 * the server. A CraftScope carries what the prefix saw before crafting to the postfix, while
 * Active, Created and ExpectedName are shared static state that is meaningful only during one
 * DoCrafting call. Equipping an item reports it as worn when it carries a uid and a stamp.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Per-call state passed from the DoCrafting prefix to its postfix through Harmony's __state.
    /// </summary>
    internal sealed class CraftScope
    {
        public ItemDrop.ItemData Upgrade;
        public int OldQuality;
        public Dictionary<string, string> Tags;
        public Recipe Recipe;
        public ItemKind StackKind;
        public int OthersAmount;
        public int Batches = 1;
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingPatch
    {
        internal static bool Active;
        internal static ItemDrop.ItemData Created;
        internal static string ExpectedName;

        private static void Prefix(ItemDrop.ItemData ___m_craftUpgradeItem, Recipe ___m_craftRecipe, bool ___m_multiCrafting, int ___m_multiCraftAmount, out CraftScope __state)
        {
            // Opens the capture window before the game adds items, and drops any item left over
            // from an earlier call.
            Active = true;
            Created = null;
            // This is null when the recipe or its item is missing, and then AddItemCapturePatch
            // captures nothing.
            ExpectedName = ___m_craftRecipe?.m_item?.m_itemData?.m_shared?.m_name;
            // Quality and tags are read before the game modifies the upgraded item, so the postfix
            // can compute the quality gain and put the tags back.
            __state = new CraftScope
            {
                Upgrade = ___m_craftUpgradeItem,
                OldQuality = ___m_craftUpgradeItem != null ? ___m_craftUpgradeItem.m_quality : 0,
                Tags = ItemKeys.Snapshot(___m_craftUpgradeItem?.m_customData),
            };
            // Stack preparation happens only for fresh crafts: multi-crafting passes the chosen
            // amount, otherwise one batch.
            if (___m_craftUpgradeItem == null && ___m_craftRecipe != null)
            {
                // On failure StackKind is reset to None, so CraftFlow takes the ordinary path
                // instead of the stack path.
                try { StackFlow.Prepare(__state, ___m_craftRecipe, ___m_multiCrafting ? ___m_multiCraftAmount : 1); }
                catch (Exception e) { __state.StackKind = ItemKind.None; Plugin.Log.LogError("Путь: подготовка стопки: " + e); }
            }
        }

        private static void Postfix(CraftScope __state)
        {
            var created = Created;
            // Nothing happens when no matching item was added during the call, for example when
            // crafting did not complete.
            if (created == null || __state == null)
                return;
            try { CraftFlow.OnCreated(created, __state); }
            catch (Exception e) { Plugin.Log.LogError("Путь: создание: " + e); }
        }

        /// <summary>
        /// The finalizer runs even if DoCrafting or the postfix throws, so the window never stays
        /// open to capture AddItem calls made outside crafting.
        /// </summary>
        private static void Finalizer()
        {
            Active = false;
            Created = null;
            ExpectedName = null;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
    internal static class AddItemCapturePatch
    {
        // Only the item named by the recipe is taken as the crafted one.
        private static void Postfix(ItemDrop.ItemData __result)
        {
            // Only the first matching addition is kept; once Created is set, later additions are
            // ignored.
            if (!DoCraftingPatch.Active || DoCraftingPatch.Created != null || __result == null)
                return;
            var expected = DoCraftingPatch.ExpectedName;
            if (expected != null && __result.m_shared.m_name == expected)
                DoCraftingPatch.Created = __result;
        }
    }

    internal static class CraftFlow
    {
        public static void OnCreated(ItemDrop.ItemData created, CraftScope scope)
        {
            var player = Player.m_localPlayer;
            if (player == null || created.m_dropPrefab == null)
                return;
            // An event-reward mark on either the result or the item being upgraded stops both
            // tagging and reporting.
            if (ItemKeys.IsEventReward(created.m_customData) || (scope.Upgrade != null && ItemKeys.IsEventReward(scope.Upgrade.m_customData)))
                return;
            // Fresh crafts with a stack kind are handled entirely by StackFlow.
            if (scope.Upgrade == null && scope.StackKind != ItemKind.None)
            {
                StackFlow.OnCrafted(player, scope, created);
                return;
            }
            if (ItemInfo.KindOf(created) == ItemKind.None)
                return;
            // Reporting needs both the config switch and a connection; upgrades still copy tags
            // back while offline.
            var report = PluginConfig.Enabled.Value && ClientSide.Connected;
            var prefab = created.m_dropPrefab.name;
            if (scope.Upgrade == null)
            {
                if (report)
                {
                    // A 32-hex-digit uid ("N" format) is stored on the item before sending, so
                    // later equip reports can refer to it.
                    var uid = Guid.NewGuid().ToString("N");
                    created.m_customData[ItemKeys.UidKey] = uid;
                    var tier = ItemInfo.TierOf(created);
                    var profile = ClientSide.Profile;
                    // A masterpiece needs a non-empty MasterpieceReady and the trophy for the
                    // item's tier. In that case no seal is sent and the flag is "1"; otherwise the
                    // seal comes from SealFor and the flag is empty.
                    var masterpiece = profile != null && profile.MasterpieceReady != ""
                        && ClientSide.HasTrophy(Masterpieces.TrophyFor(tier));
                    var seal = masterpiece ? null : ClientSide.SealFor(tier);
                    ClientSide.SendCraft(uid, prefab, seal, masterpiece ? "1" : "");
                }
            }
            else if (created.m_shared.m_name == scope.Upgrade.m_shared.m_name)
            {
                // The upgrade branch runs only when the result has the upgraded item's shared
                // name. The snapshotted tags are copied back, durability is refilled and the
                // inventory is marked changed.
                if (scope.Tags.Count > 0)
                {
                    ItemKeys.CopyTo(scope.Tags, created.m_customData);
                    ItemStats.FillDurability(created);
                    ClientSide.MarkChanged(player.GetInventory());
                }
                if (report)
                {
                    // Example: an upgrade from quality 2 to 3 sends delta 1, while a zero or
                    // negative delta sends nothing.
                    var delta = created.m_quality - scope.OldQuality;
                    if (delta > 0)
                        ClientSide.SendUpgrade(prefab, delta);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || item == null || __instance != Player.m_localPlayer)
                return;
            ClientSide.TryApplyPending(item);
            var uid = ItemKeys.GetUid(item.m_customData);
            // Worn is reported only for items that carry both a uid and a stamp, checked after
            // TryApplyPending has run.
            if (uid != null && ItemKeys.HasStamp(item.m_customData))
                ClientSide.SendWorn(uid);
        }
    }
}
