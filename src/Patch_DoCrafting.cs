/*
 * Hooks crafting so new and upgraded items get follow-up handling. Prefix resets the shared
 * statics and records the upgrade item's quality and custom data in a CraftScope. Postfix passes
 * the item held in Created to CraftFlow.OnCreated, and Finalizer clears the statics. OnCreated
 * either hands new items to stack handling, stamps new items with a uid and sends a craft message,
 * or restores data on upgrades and reports the quality gain.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using LanneRix.Core;

namespace LanneRix
{
    /// <summary>
    /// Carried from Prefix to Postfix through Harmony's __state; a StackKind of None turns off the
    /// stack path in OnCreated.
    /// </summary>
    internal sealed class CraftScope
    {
        public int Batches = 1;
        public ItemDrop.ItemData Upgrade;
        public int OldQuality;
        public Dictionary<string, string> Tags;

        public Recipe Recipe;
        public ItemKind StackKind;
        public int OthersAmount;
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingPatch
    {
        /// <summary>
        /// These statics are meaningful only between Prefix and Finalizer of a single DoCrafting
        /// call.
        /// </summary>
        internal static bool Active;
        internal static ItemDrop.ItemData Created;
        internal static string ExpectedName;

        private static void Prefix(ItemDrop.ItemData ___m_craftUpgradeItem,
                                   Recipe ___m_craftRecipe,
                                   bool ___m_multiCrafting, int ___m_multiCraftAmount,
                                   out CraftScope __state)
        {
            Active = true;
            Created = null;
            ExpectedName = ___m_craftRecipe?.m_item?.m_itemData?.m_shared?.m_name;
            __state = new CraftScope
            {
                Upgrade = ___m_craftUpgradeItem,
                OldQuality = ___m_craftUpgradeItem?.m_quality ?? 0,
                Tags = ItemKeys.Snapshot(___m_craftUpgradeItem?.m_customData)
            };

            // Stack preparation applies only to fresh crafts. If it fails, StackKind is reset so
            // the craft falls back to the normal path instead of aborting.
            if (___m_craftUpgradeItem == null && ___m_craftRecipe != null)
            {
                try { StackFlow.Prepare(__state, ___m_craftRecipe,
                                        ___m_multiCrafting ? ___m_multiCraftAmount : 1); }
                catch (Exception e)
                {
                    __state.StackKind = ItemKind.None;
                    Plugin.Log.LogError("Путь: подготовка стопки: " + e);
                }
            }
        }

        private static void Postfix(CraftScope __state)
        {
            var created = Created;
            // Prefix cleared Created, so this continues only if Created was assigned during the
            // craft.
            if (created == null || __state == null) return;
            try { CraftFlow.OnCreated(created, __state); }
            catch (Exception e) { Plugin.Log.LogError("Путь: создание: " + e); }
        }

        /// <summary>
        /// Harmony runs finalizers even when the patched method throws, so these statics never
        /// carry over to the next craft.
        /// </summary>
        private static void Finalizer()
        {
            Active = false;
            Created = null;
            ExpectedName = null;
        }
    }

    internal static class CraftFlow
    {
        public static void OnCreated(ItemDrop.ItemData created, CraftScope scope)
        {
            var player = Player.m_localPlayer;
            if (player == null || created.m_dropPrefab == null) return;
            // Event rewards are left alone, whether they are the created item or the upgrade base.
            if (ItemKeys.IsEventReward(created.m_customData)) return;
            if (scope.Upgrade != null && ItemKeys.IsEventReward(scope.Upgrade.m_customData)) return;

            if (scope.Upgrade == null && scope.StackKind != ItemKind.None)
            {
                StackFlow.OnCrafted(player, scope, created);
                return;
            }
            if (ItemInfo.KindOf(created) == ItemKind.None) return;

            // Messages go out only when the plugin is enabled and connected, but tag restoration
            // below runs either way.
            bool on = PluginConfig.Enabled.Value && ClientSide.Connected;
            string prefab = created.m_dropPrefab.name;

            if (scope.Upgrade == null)
            {
                if (on)
                {
                    string uid = Guid.NewGuid().ToString("N");
                    created.m_customData["elralix.Path.uid"] = uid;

                    int tier = ItemInfo.TierOf(created);
                    var profile = ClientSide.Profile;
                    // A masterpiece needs the profile flag and the trophy for the item's tier; in
                    // that case no seal is sent.
                    bool masterpiece = profile != null && profile.MasterpieceReady != "" &&
                                       ClientSide.HasTrophy(Masterpieces.TrophyFor(tier));
                    string seal = masterpiece ? null : ClientSide.SealFor(tier);

                    ClientSide.SendCraft(uid, prefab, seal, masterpiece ? "1" : "");
                }
                return;
            }

            // An upgrade that produced a differently named item is ignored.
            if (created.m_shared.m_name != scope.Upgrade.m_shared.m_name) return;

            // Puts back the custom data captured before the craft, then refills durability and
            // marks the inventory as changed.
            if (scope.Tags.Count > 0)
            {
                ItemKeys.CopyTo(scope.Tags, created.m_customData);
                ItemStats.FillDurability(created);
                ClientSide.MarkChanged(player.GetInventory());
            }

            // For example, upgrading from quality 2 to 3 gives a gain of 1, while a gain of 0
            // sends nothing.
            int gain = created.m_quality - scope.OldQuality;
            if (on && gain > 0) ClientSide.SendUpgrade(prefab, gain);
        }
    }
}
