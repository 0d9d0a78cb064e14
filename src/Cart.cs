/*
 * Harmony patches change wagon behaviour on clients and hand the decisions to CartClient. A prefix
 * that returns false skips the game's own method, and one that returns true lets it run. Each
 * patch catches its own exceptions, so a failing prefix falls back to the vanilla behaviour. The
 * batch-mode checks keep dedicated servers on vanilla behaviour. Creature damage, mass, alternate
 * use, hover text, hitching, portal entry and distant teleports are routed through CartClient only
 * for wagons it marks as sacred.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LanneRix
{
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class CartSacredPatch
    {
        /// <summary>
        /// The triple-underscore parameter has Harmony inject the patched object's private m_nview
        /// field. The creature check runs only on the view's owner; everyone else applies damage as
        /// usual.
        /// </summary>
        private static bool Prefix(ZNetView ___m_nview, HitData hit)
        {
            try {
                if (Application.isBatchMode || hit == null || !PluginConfig.CartSacred.Value
                        || !CartClient.Sacred(___m_nview) || !___m_nview.IsOwner()) return true;
                // Returning false drops the whole damage call when CartClient.CreatureHit matches
                // the hit.
                return !CartClient.CreatureHit(hit);
            } catch (Exception) { return true; }
        }
    }

    [HarmonyPatch(typeof(Vagon), "UpdateMass")]
    internal static class CartMassPatch
    {
        private static bool Prefix(Vagon __instance, ZNetView ___m_nview, Rigidbody[] ___m_bodies)
        {
            try {
                if (Application.isBatchMode || !PluginConfig.CartWeightless.Value
                        || !CartClient.Sacred(___m_nview)) return true;    // чужая телега — как была
                // The mass is set only by the owner, and only when there are bodies, which avoids
                // a division by zero.
                if (___m_nview.IsOwner() && ___m_bodies != null && ___m_bodies.Length > 0) {
                    // The base mass is shared evenly, so cargo adds nothing: a base of 20 across 2
                    // bodies gives 10 each.
                    float p = __instance.m_baseMass / ___m_bodies.Length;
                    foreach (Rigidbody b in ___m_bodies)
                        if (b != null) b.mass = p;
                }
                // The original method is skipped for every sacred wagon, including ones this
                // client doesn't own, so their mass is left untouched.
                return false;
            } catch (Exception) { return true; }
        }
    }

    [HarmonyPatch(typeof(Vagon), "AttachTo")]
    internal static class CartHitchPatch
    {
        private static void Postfix(Vagon __instance)
        {
            try { if (!Application.isBatchMode) CartClient.Hitch(__instance); }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Vagon), "Interact")]
    internal static class CartInteractPatch
    {
        private static bool Prefix(Vagon __instance, Humanoid character,
                bool hold, bool alt, ref bool __result)
        {
            try {
                // Only a tap with the alternate key can open the bench; if UseBench returns false,
                // the vanilla interaction runs.
                if (hold || !alt || !CartClient.UseBench(__instance, character)) return true;
                __result = true;
                return false;                                // мастерская открыта
            } catch (Exception e) { Plugin.Log.LogError("Путь: походная мастерская: " + e); return true; }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class CartBodyInteractPatch
    {
        private static bool Prefix(Container __instance, Humanoid character,
                bool hold, bool alt, ref bool __result)
        {
            try {
                // A null m_wagon means this container is not a wagon's cargo box.
                if (hold || !alt || __instance.m_wagon == null
                        || !CartClient.UseBench(__instance.m_wagon, character)) return true;
                __result = true;
                return false;
            } catch (Exception e) { Plugin.Log.LogError("Путь: походная мастерская: " + e); return true; }
        }
    }

    [HarmonyPatch(typeof(Vagon), "GetHoverText")]
    internal static class CartHoverPatch
    {
        private static void Postfix(Vagon __instance, ref string __result)
        {
            try { __result += CartClient.HoverLines(__instance); }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class CartBodyHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            try { if (__instance.m_wagon != null) __result += CartClient.HoverLines(__instance.m_wagon); }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class CartPortalEnterPatch
    {
        /// <summary>
        /// This prefix runs before other prefixes on Teleport, so CartClient sees the portal entry
        /// first.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(TeleportWorld __instance, Player player)
        {
            try { if (!Application.isBatchMode) CartClient.PortalEntered(__instance, player); }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class CartTeleportPatch
    {
        private static void Postfix(Player __instance, Vector3 pos, Quaternion rot,
                bool distantTeleport, bool __result)
        {
            try {
                // Only successful, distant teleports are handed on.
                if (__result && distantTeleport && !Application.isBatchMode)
                    CartClient.Teleported(__instance, pos, rot);
            }
            catch (Exception e) {
                Plugin.Log.LogError("Путь: освящённая телега, вход в портал: " + e);
            }
        }
    }
}
