/*
 * Applies item affixes to the game's stat getters and adds player titles to hover names and chat
 * lines. Each stat postfix reads the affix percent from the item and scales the returned value
 * only when that percent is positive, so items without the affix keep their vanilla values. Chat
 * titles use two patches on different AddString overloads. The sender overload's prefix records
 * the sender's name and title in static fields, the text overload's prefix rewrites a line only
 * while those fields are set, and a finalizer clears them. The tooltip postfix replaces the
 * tooltip for seal items and appends the affix block for other items.
 */
using System;
using HarmonyLib;
using LanneRix.Core;

namespace LanneRix
{
    // Аффиксы предмета меняют урон, прочность, вес, броню и блок.

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) })]
    static class DamagePatch
    {
        // Damage is scaled through DamageTypes.Modify by 1 + p/100, so a Sharp percent of 10 gives
        // 1.1 times the damage.
        static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            float p = ItemStats.Percent(__instance, Affix.Sharp);
            if (p > 0f)
            {
                __result.Modify(Affixes.DamageFactor(p));
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
    static class MaxDurabilityPatch
    {
        // Temper triples the percent: p of 10 gives a factor of 1.3 on max durability.
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float p = ItemStats.Percent(__instance, Affix.Temper);
            if (p > 0f)
            {
                __result *= Affixes.DurabilityFactor(p);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight), new[] { typeof(int) })]
    static class WeightPatch
    {
        // Light removes twice the percent: p of 10 gives 0.8 of the weight.
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float p = ItemStats.Percent(__instance, Affix.Light);
            if (p > 0f)
            {
                __result *= Affixes.WeightFactor(p);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetNonStackedWeight))]
    static class NonStackedWeightPatch
    {
        /// <summary>
        /// The unstacked weight gets the same Light factor, so both weight getters agree.
        /// </summary>
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float p = ItemStats.Percent(__instance, Affix.Light);
            if (p > 0f)
            {
                __result *= Affixes.WeightFactor(p);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new[] { typeof(int), typeof(float) })]
    static class ArmorPatch
    {
        // Sturdy scales armor by 1 + p/100, for example 1.05 at 5 percent.
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float p = ItemStats.Percent(__instance, Affix.Sturdy);
            if (p > 0f)
            {
                __result *= Affixes.ArmorFactor(p);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), new[] { typeof(int) })]
    static class BlockPowerPatch
    {
        // Block power uses the same Sturdy factor as armor.
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float p = ItemStats.Percent(__instance, Affix.Sturdy);
            if (p > 0f)
            {
                __result *= Affixes.ArmorFactor(p);
            }
        }
    }

    // Титул над головой чужого игрока: после его имени.
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    static class HoverNameTitlePatch
    {
        /// <summary>
        /// The local player's own hover name is never changed, and an empty title table skips the
        /// lookup.
        /// </summary>
        static void Postfix(Player __instance, ref string __result)
        {
            if (__instance == Player.m_localPlayer || ClientSide.TitlesById.Count == 0)
            {
                return;
            }
            if (ClientSide.TitlesById.TryGetValue(__instance.GetPlayerID(), out string title))
            {
                // The title goes after the name, separated by a comma and a space.
                __result = __result + ", " + title;
            }
        }
    }

    // Чат: запоминает отправителя сообщения и его титул на время вызова AddString;
    // отправителя ищем среди подключённых игроков.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
    static class ChatSenderPatch
    {
        // These fields hold state only for the duration of one AddString call that has a sender;
        // ChatTitlePatch reads them.
        internal static string Name;    // отправитель текущего сообщения; null — нет титула
        internal static string Title;

        static void Prefix(Terminal __instance, Splatform.PlatformUserID user)
        {
            // Cleared first, so a previous message's sender can never carry over to this one.
            Name = null;
            Title = null;
            // Only the chat terminal is handled, and nothing is looked up while no sender titles
            // are known.
            if (!(__instance is Chat) || ClientSide.TitlesBySender.Count == 0)
            {
                return;
            }
            // A failed lookup is logged as a warning and leaves both fields null, so the message
            // shows without a title.
            try
            {
                if (ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo info))
                {
                    string title = ClientSide.TitleOfSender(user, info.m_name);
                    if (title != null)
                    {
                        Name = info.m_name;
                        Title = title;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Путь: титул в чате: {ex.Message}");
            }
        }

        // После вызова состояние сбрасываем.
        static Exception Finalizer(Exception __exception)
        {
            Name = null;
            Title = null;
            return __exception;
        }
    }

    // Титул перед именем отправителя в «<color=orange>имя</color>: », если имя совпадает
    // с запомненным отправителем.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(string) })]
    static class ChatTitlePatch
    {
        // These markers surround the sender name in a chat line; Close also includes the colon and
        // space that follow the name.
        const string Open = "<color=orange>";
        const string Close = "</color>: ";

        static void Prefix(Terminal __instance, ref string text)
        {
            string title = ChatSenderPatch.Title;
            // Without a recorded title, on non-chat terminals or with null text, the line stays as
            // it is.
            if (title == null || !(__instance is Chat) || text == null)
            {
                return;
            }
            int open = text.IndexOf(Open, StringComparison.Ordinal);
            // Close is searched for only after the opening marker; if either marker is missing,
            // nothing changes.
            int end = open < 0 ? -1 : text.IndexOf(Close, open + Open.Length, StringComparison.Ordinal);
            if (end < 0)
            {
                return;
            }
            // Example: for "<color=orange>Rook</color>: hi" with the title Elder, the name is Rook
            // and the text becomes "<color=orange>Elder Rook</color>: hi".
            string name = text.Substring(open + Open.Length, end - open - Open.Length);
            // The name must match the recorded sender exactly, so other colored text is not given
            // a title.
            if (name == ChatSenderPatch.Name)
            {
                text = text.Substring(0, open + Open.Length) + title + " " + name + text.Substring(end);
            }
        }
    }

    // Список аффиксов под ванильным описанием предмета; для грамоты саги — своё описание.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    static class TooltipPatch
    {
        static void Postfix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            // Event reward items keep the vanilla tooltip untouched.
            if (item == null || tooltip == null || ItemKeys.IsEventReward(item.m_customData))
            {
                return;
            }
            // Seal items get their own title by tier, plus an issued line after the vanilla text,
            // and no affix block.
            string seal = ItemKeys.GetSeal(item.m_customData);
            if (seal != null)
            {
                int tier = ItemKeys.GetSealTier(item.m_customData);
                tooltip.Set(Sagas.SealName(tier), item.GetTooltip() +
                    "\n\n<color=#e8c070>" + PathTexts.SealIssued(tier) + "</color>",
                    __instance.m_tooltipAnchor);
                return;
            }
            // TryApplyPending runs before the block is built from the item's custom data.
            ClientSide.TryApplyPending(item);
            string block = ItemKeys.TooltipBlock(item.m_customData, PluginConfig.MaxAffixPercent.Value,
                PluginConfig.Enabled.Value);
            // An empty block leaves the vanilla tooltip in place.
            if (block.Length > 0)
            {
                tooltip.Set(item.m_shared.m_name, item.GetTooltip() + block, __instance.m_tooltipAnchor);
            }
        }
    }
}
