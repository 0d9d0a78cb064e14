/*
 * Postfix on Vagon.Awake registers each enabled cart with CartClient, except in batch mode. It
 * swallows every exception so that a failed registration never breaks the cart's own Awake.
 */
using System;
using HarmonyLib;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Телега регистрируется в Vagon.Awake.
    /// </summary>
    [HarmonyPatch(typeof(Vagon), "Awake")]
    internal static class CartAwakePatch
    {
        private static void Postfix(Vagon __instance)
        {
            try
            {
                if (Application.isBatchMode || !__instance.enabled)
                {
                    return;
                }

                CartClient.Register(__instance);
            }
            catch (Exception)
            {
            }
        }
    }
}
