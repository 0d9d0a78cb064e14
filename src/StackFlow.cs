/*
 * Adds extra crafted batches after the game's own craft and reports the craft to the server.
 * Prepare runs before the craft and fills the shared CraftScope with the recipe, batch count,
 * stack kind and OthersAmount. OnCrafted runs afterwards and reads that scope. It checks the
 * plugin settings, the connection and the profile's craft, then rolls for extra batches and hands
 * them to Give. Give builds item copies through Piece and places them. OnCrafted depends on
 * Prepare having filled the scope for the same craft.
 */
using LanneRix.Core;
using System;
using HarmonyLib;
using UnityEngine;

namespace LanneRix
{
    // Крафт партиями: после ванильного крафта с шансом профиля выдаёт лишние партии
    // и сообщает серверу о крафте.
    internal static class StackFlow
    {
        /// <summary>
        /// A single shared generator used for every roll in OnCrafted.
        /// </summary>
        static readonly System.Random Rng = new System.Random();

        // До вызова CraftItem: запоминает рецепт, число партий и выход рецепта.
        internal static void Prepare(CraftScope scope, Recipe recipe, int batches)
        {
            // A recipe whose kind is None leaves the scope untouched.
            ItemKind kind = ItemInfo.StackKindOf(recipe);
            if (kind == ItemKind.None)
            {
                return;
            }
            // Clamps the batch count to at least one, so a zero or negative count still counts as
            // one batch for the amount and for the later roll.
            scope.Batches = Mathf.Max(1, batches);
            // GetAmount's out values are discarded; only the returned amount for these batches is
            // kept as OthersAmount for the chance calculation.
            scope.OthersAmount = recipe.GetAmount(1, out _, out _, scope.Batches);
            scope.Recipe = recipe;
            scope.StackKind = kind;
        }

        // После ванильного CraftItem: бросок лишних партий по шансу профиля и отчёт серверу
        // (кроме читерского крафта).
        internal static void OnCrafted(Player player, CraftScope scope, ItemDrop.ItemData created)
        {
            Recipe recipe = scope.Recipe;
            ProfileView profile = ClientSide.Profile;
            // Any failed check skips both the extra roll and the server report, including when the
            // profile's craft differs from the craft mapped from the prepared stack kind.
            if (!PluginConfig.Enabled.Value || !ClientSide.Connected || profile == null ||
                recipe == null || recipe.m_item == null ||
                profile.Craft != Crafts.Of(scope.StackKind) || !PluginConfig.CraftEnabled(profile.Craft))
            {
                return;
            }
            // The chance comes from the profile's yield chance, the recipe output over all batches
            // (amount 5 with 3 batches gives 15) and OthersAmount. The roll runs over
            // scope.Batches, and its result is the number of extra batches passed to Give.
            int extra = Stacks.Roll(Stacks.PathChance(profile.YieldChance, recipe.m_amount * scope.Batches,
                scope.OthersAmount), scope.Batches, Rng);
            if (extra > 0)
            {
                Give(player, recipe, extra, created.m_cheated);
            }
            // Cheated crafts still receive extra batches but are never reported.
            if (!created.m_cheated)
            {
                int tier = ItemInfo.TierOfRecipe(recipe);
                ClientSide.SendStack(recipe.m_item.gameObject.name, scope.Batches, tier);
            }
        }

        // Лишние партии: в инвентарь стаками по размеру стака предмета, а если не влезают —
        // на землю у ног.
        static void Give(Player player, Recipe recipe, int batches, bool cheated)
        {
            GameObject prefab = recipe.m_item.gameObject;
            ItemDrop.ItemData proto = recipe.m_item.m_itemData;
            // Total extra items is the recipe amount times the extra batches, for example 4 times
            // 2 gives 8.
            int total = recipe.m_amount * batches;
            // A max stack size of zero is treated as one, so the loop below always advances.
            int maxStack = Mathf.Max(1, proto.m_shared.m_maxStackSize);

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData probe = Piece(proto, prefab, player, 1, cheated);
            // The fit check is made once for the whole total using a one-item probe. If it fails,
            // every piece goes to the ground.
            bool addable = inventory.CanAddItem(probe, total);

            Vector3 pos = player.transform.position + Vector3.up;
            // Splits the total into stacks of maxStack: with a total of 8 and maxStack 5, the
            // pieces are 5 and 3.
            for (int left = total; left > 0; left -= maxStack)
            {
                ItemDrop.ItemData piece = Piece(proto, prefab, player, Mathf.Min(left, maxStack), cheated);
                // Even when the total fit, any piece that AddItem rejects is dropped one unit
                // above the player's position.
                if (!addable || !inventory.AddItem(piece))
                {
                    ItemDrop.DropItem(piece, piece.m_stack, pos, Quaternion.identity);
                }
            }
            player.Message(MessageHud.MessageType.TopLeft, PathTexts.ExtraBatch(proto.m_shared.m_name, batches, total), 0, null);
            Plugin.Log.LogInfo($"Путь: лишняя партия {prefab.name} ×{batches} (+{total}{(addable ? "" : ", на землю")})");
        }

        // Копия предмета рецепта с заданным стаком, от имени крафтера.
        static ItemDrop.ItemData Piece(ItemDrop.ItemData proto, GameObject prefab, Player player, int stack, bool cheated)
        {
            // Clones the recipe prototype and then resets quality to 1, variant to 0 and
            // durability to maximum. It also stamps the crafter and world level so the copy
            // carries the same crafter data as a fresh craft.
            ItemDrop.ItemData piece = proto.Clone();
            piece.m_dropPrefab = prefab;
            piece.m_stack = stack;
            piece.m_quality = 1;
            piece.m_variant = 0;
            piece.m_durability = piece.GetMaxDurability();
            piece.m_crafterID = player.GetPlayerID();
            piece.m_crafterName = player.GetPlayerName();
            piece.m_worldLevel = (byte)Game.m_worldLevel;
            piece.m_pickedUp = false;
            piece.m_cheated = cheated;
            piece.m_equipped = false;
            return piece;
        }
    }
}
