/*
 * Keeps the local player from building pieces for which ClientSide.LockOf returns a view, and
 * shows ClientSide.LockText for that view instead. The requirement check reports such pieces as
 * unbuildable and placement is cancelled. The generic missing-requirement message is replaced by
 * the lock text, and the build HUD's piece description gets the text appended. All four patches
 * ask LockOf about the same player and piece, so they agree on what counts as locked.
 */
using HarmonyLib;
using UnityEngine;

namespace LanneRix
{
    [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class UnlockRequirementsPatch
    {
        // Runs last and only turns true into false, so a denial from another patch is never undone
        // and only CanBuild mode is affected.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result && mode == Player.RequirementMode.CanBuild && ClientSide.LockOf(__instance, piece) != null)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class UnlockPlacePatch
    {
        /// <summary>
        /// Runs first; returning false skips the game's placement and later prefixes, and __result
        /// false tells the caller nothing was placed.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            var view = ClientSide.LockOf(__instance, piece);
            if (view == null)
                return true;
            __instance.Message(MessageHud.MessageType.Center, ClientSide.LockText(view));
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    internal static class UnlockMessagePatch
    {
        private static void Prefix(Player __instance, ref string msg)
        {
            // Message receives no piece, so the selected piece is looked up again, and only the
            // local player's generic missing-requirement message is swapped.
            if (msg != "$msg_missingrequirement" || __instance != Player.m_localPlayer)
                return;
            var view = ClientSide.LockOf(__instance, __instance.GetSelectedPiece());
            if (view != null)
                msg = ClientSide.LockText(view);
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    internal static class UnlockInfoPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Hud __instance, Piece piece)
        {
            var player = Player.m_localPlayer;
            if (piece == null || player == null || __instance.m_pieceDescription == null)
                return;
            var view = ClientSide.LockOf(player, piece);
            if (view == null)
                return;
            var info = __instance.m_pieceDescription;
            // Existing description text is kept and the lock text goes on a new line; an empty
            // description gets no leading newline.
            info.text = (string.IsNullOrEmpty(info.text) ? "" : info.text + "\n")
                + "<color=#ffb347>" + ClientSide.LockText(view) + "</color>";
        }
    }
}
