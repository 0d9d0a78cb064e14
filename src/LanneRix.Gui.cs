/*
 * Harmony patches that mute the game while the path window is open and keep key bindings from
 * firing while someone types in it. Postfixes on PlayerController.TakeInput and Player.TakeInput
 * force false while PathWindow.BlocksGame is set, and a Menu.Update prefix skips the menu update
 * for that time. Around each Chat.Update, PathBindGuard swaps Terminal's static binding set for an
 * empty one in the prefix and puts it back in the finalizer. When Server Devcommands is loaded,
 * its key-command lookup is also made to return an empty list while the text field has focus.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using LanneRix.Core;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LanneRix {
[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class ControllerInputPatch {
    private static void Postfix(ref bool __result) {
        if (PathWindow.BlocksGame) __result = false;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class PlayerInputPatch {
    private static void Postfix(ref bool __result) {
        if (PathWindow.BlocksGame) __result = false;
    }
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class MenuPatch {
    private static bool Prefix() => !PathWindow.BlocksGame;
}

// Пока в окне печатают, игра не должна слышать привязки клавиш
// (свои и Server Devcommands). Потом возвращается прежний набор привязок.
internal static class PathBindGuard {
    /// <summary>
    /// Read and written with a null target, so the field is static. If it is not found, Suspend
    /// does nothing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Binds = AccessTools.Field(typeof(Terminal), "m_binds");
    /// <summary>
    /// The displaced binding set. Non-null means a swap is active, so repeated Suspend calls keep
    /// the first saved set, and Resume with nothing saved does nothing.
    /// </summary>
    private static object _saved;

    internal static void PatchServerDevcommands(Harmony harmony) {
        var bind = AccessTools.TypeByName("ServerDevcommands.BindManager");
        var method = bind != null ? AccessTools.Method(bind, "GetBestKeyCommands") : null;
        if (method == null) return;
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(PathBindGuard), nameof(SdcPrefix)));
        Plugin.Log.LogInfo("Привязки клавиш Server Devcommands приглушаются, пока вы печатаете в окне «Путь».");
    }

    private static bool SdcPrefix(ref IList __result, System.Reflection.MethodBase __originalMethod) {
        if (!PathWindow.TextFocused) return true;
        // Builds an empty instance of the original method's declared return type, so that type
        // must be constructible. Returning false skips the original lookup.
        __result = (IList)Activator.CreateInstance(((System.Reflection.MethodInfo)__originalMethod).ReturnType);
        return false;
    }

    internal static void Suspend() {
        if (!PathWindow.TextFocused || Binds == null || _saved != null) return;
        var cur = Binds.GetValue(null);
        // An already empty set is left alone and _saved stays null, so the matching Resume does
        // nothing.
        if (cur is ICollection c && c.Count == 0) return; // уже пусто
        _saved = cur;
        Binds.SetValue(null, Activator.CreateInstance(Binds.FieldType));
    }

    internal static void Resume() {
        if (_saved == null) return;
        Binds.SetValue(null, _saved);
        _saved = null;
    }
}

// Пока Chat.Update идёт, набор привязок затеняем пустым.
[HarmonyPatch(typeof(Chat), "Update")]
[HarmonyAfter("elralix.Admin")]
internal static class ChatBindsPatch {
    private static void Prefix() => PathBindGuard.Suspend();

    /// <summary>
    /// A finalizer runs even when Chat.Update throws, so the saved bindings are always restored
    /// after a suspended update.
    /// </summary>
    private static void Finalizer() => PathBindGuard.Resume();
}

}
