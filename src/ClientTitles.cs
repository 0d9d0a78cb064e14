/*
 * Shows other players' titles next to their names, both on hover and in chat. The chat path uses
 * two AddString patches that share static state. The overload that takes a platform user ID sets
 * Name and Title in its prefix and clears them in its finalizer. The string overload rewrites the
 * sender's name only while Title is set, which is only inside that outer call.
 */
using HarmonyLib;
using LanneRix.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanneRix
{
    /// <summary>Приписка титула к имени чужого игрока при наведении.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class HoverNameTitlePatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            // The local player never gets a title, and an empty table skips the lookup.
            if (__instance == Player.m_localPlayer || ClientSide.TitlesById.Count == 0) return;
            if (ClientSide.TitlesById.TryGetValue(__instance.GetPlayerID(), out string title))
                __result = __result + ", " + title;
        }
    }

    /// <summary>
    /// Запоминает имя и титул отправителя сообщения в чате.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool))]
    internal static class ChatSenderPatch
    {
        internal static string Name;
        internal static string Title;

        private static void Prefix(Terminal __instance, Splatform.PlatformUserID user)
        {
            // Cleared first, so values from an earlier message never survive one of the early
            // returns below.
            Name = null;
            Title = null;
            if (!(__instance is Chat) || ClientSide.TitlesBySender.Count == 0) return;
            // Any exception is logged and swallowed, so the chat line is still added, just without
            // a title.
            try
            {
                if (ZNet.TryGetPlayerByPlatformUserID(user, out var player))
                {
                    string title = ClientSide.TitleOfSender(user, player.m_name);
                    if (title != null)
                    {
                        Name = player.m_name;
                        Title = title;
                    }
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Путь: титул в чате: " + ex.Message); }
        }

        /// <summary>
        /// Runs even when the original throws, and returns the exception unchanged so it is not
        /// swallowed.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            Name = null;
            Title = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), typeof(string))]
    internal static class ChatTitlePatch
    {
        private const string Open = "<color=orange>";
        private const string Close = "</color>: ";

        private static void Prefix(Terminal __instance, ref string text)
        {
            string title = ChatSenderPatch.Title;
            if (title == null || !(__instance is Chat) || text == null) return;

            int start = text.IndexOf(Open, System.StringComparison.Ordinal);
            // The close tag is searched for only after the open tag. If either tag is missing, the
            // text is left as it is.
            int end = start < 0 ? -1 : text.IndexOf(Close, start + Open.Length, System.StringComparison.Ordinal);
            if (end < 0) return;

            string oldName = text.Substring(start + Open.Length, end - start - Open.Length);
            // Rewrites the text only when the coloured name matches the sender resolved in the
            // prefix.
            if (oldName != ChatSenderPatch.Name) return;
            // Example: "<color=orange>Name</color>: hi" with title "Smith" becomes
            // "<color=orange>Smith Name</color>: hi".
            text = text.Substring(0, start + Open.Length) + title + " " + oldName + text.Substring(end);
        }
    }
}
