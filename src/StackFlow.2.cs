/*
 * Grants bonus batches when a player crafts a stack item that belongs to their own craft. Prepare
 * runs first and stores the batch count, baseline amount, recipe and stack kind on the CraftScope.
 * OnCrafted reads them once the item exists, rolls the bonus, hands it out through Give and
 * reports the craft to the server.
 */
using System;
using LanneRix.Core;
using HarmonyLib;
using UnityEngine;

namespace LanneRix
{
    /// <summary>Учёт выхода припаса из крафта.</summary>
    internal static class StackFlow
    {
        internal static void Prepare(CraftScope scope, Recipe recipe, int batches)
        {
            ItemKind stack = ItemInfo.StackKindOf(recipe);
            // Non-stack recipes leave the scope untouched.
            if (stack == ItemKind.None) return;

            // At least one batch, so zero or negative counts still yield one.
            scope.Batches = Mathf.Max(1, batches);
            int quality;
            ItemDrop.ItemData tool;
            // Stores the amount that recipe.GetAmount reports for quality 1 at this batch count.
            scope.OthersAmount = recipe.GetAmount(1, out quality, out tool, scope.Batches);
            scope.Recipe = recipe;
            scope.StackKind = stack;
        }

        internal static void OnCrafted(Player player, CraftScope scope, ItemDrop.ItemData created)
        {
            Recipe recipe = scope.Recipe;
            ProfileView profile = ClientSide.Profile;
            // Bails unless the plugin is on and connected, a profile exists, the recipe has an
            // item, the profile's craft owns this stack kind, and that craft is enabled.
            if (!PluginConfig.Enabled.Value || !ClientSide.Connected || profile == null ||
                recipe == null || recipe.m_item == null ||
                profile.Craft != Crafts.Of(scope.StackKind) || !PluginConfig.CraftEnabled(profile.Craft)) return;

            // The result is a count of extra batches, and Give turns each batch into
            // recipe.m_amount pieces.
            int extra = Stacks.Roll(Stacks.PathChance(profile.YieldChance,
                recipe.m_amount * scope.Batches, scope.OthersAmount), scope.Batches, Rng);
            // Cheated crafts still get the bonus, marked as cheated, but they are not reported
            // below.
            if (extra > 0) Give(player, recipe, extra, created.m_cheated);

            // Серверу уходит род припаса и число партий, не число стрел.
            if (!created.m_cheated)
                ClientSide.SendStack(recipe.m_item.gameObject.name, scope.Batches, ItemInfo.TierOfRecipe(recipe));
        }

        private static void Give(Player player, Recipe recipe, int batches, bool cheated)
        {
            GameObject prefab = recipe.m_item.gameObject;
            ItemDrop.ItemData proto = recipe.m_item.m_itemData;
            int total = recipe.m_amount * batches;
            // Clamped to 1, because with 0 the loop below would never finish.
            int maxStack = Mathf.Max(1, proto.m_shared.m_maxStackSize);
            Inventory inv = player.GetInventory();

            ItemDrop.ItemData probe = Piece(proto, prefab, player, 1, cheated);
            // If the whole total does not fit, every piece is dropped. Otherwise only a piece that
            // AddItem rejects is dropped.
            bool anyFit = inv.CanAddItem(probe, total);

            Vector3 drop = player.transform.position + Vector3.up;
            int remaining = total;
            while (remaining > 0)
            {
                ItemDrop.ItemData piece = Piece(proto, prefab, player, Mathf.Min(remaining, maxStack), cheated);
                if (!anyFit || !inv.AddItem(piece)) ItemDrop.DropItem(piece, piece.m_stack, drop, Quaternion.identity);
                // Example: total 250 with stack size 100 gives pieces of 100, 100 and 50.
                remaining -= maxStack;
            }

            player.Message(MessageHud.MessageType.TopLeft,
                PathTexts.ExtraBatch(proto.m_shared.m_name, batches, total), 0, null);
            Plugin.Log.LogInfo($"Путь: лишняя партия {prefab.name} ×{batches} (+{total}{(anyFit ? "" : ", на землю")})");
        }

        private static ItemDrop.ItemData Piece(ItemDrop.ItemData proto, GameObject prefab, Player player,
            int stack, bool cheated)
        {
            ItemDrop.ItemData piece = proto.Clone();
            piece.m_dropPrefab = prefab;
            piece.m_stack = stack;
            piece.m_quality = 1;
            piece.m_variant = 0;
            // Read after m_quality is set, so full durability is the value for quality 1,
            // including the Temper postfix.
            piece.m_durability = piece.GetMaxDurability();
            piece.m_crafterID = player.GetPlayerID();
            piece.m_crafterName = player.GetPlayerName();
            piece.m_worldLevel = (byte)Game.m_worldLevel;
            piece.m_pickedUp = false;
            piece.m_cheated = cheated;
            piece.m_equipped = false;
            return piece;
        }

        private static readonly System.Random Rng = new System.Random();
    }
}
