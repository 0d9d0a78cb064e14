/*
 * Harmony patches for hunt creatures and quarry kills. A creature's ZDO may store float
 * multipliers, which scale its max health and its attack damage factor. Creatures with a hunt tag
 * or retinue tag join a shared m_group. Tagged hunt creatures ignore damage from untamed
 * non-player attackers on their owner. On the server, destroyed ZDOs that are marked silent, or
 * that belong to a retinue while retinue loot is off, are written into m_deadZDOs. The owner of a
 * dying quarry creature sends a quarry-death request naming the players flagged as its attackers.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix {
internal static class HuntMultipliers {
    internal static float Of(Character character, int key) {
        try {
            // Gives 1 for null, players, a missing ZDO or key, a non-positive stored value or any
            // exception. For example, a stored -2 gives 1, and a stored 1.5 gives 1.5.
            if (character == null || character.IsPlayer()) return 1f;
            var id = character.GetZDOID();
            var zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            float m = zdo != null ? zdo.GetFloat(key, 1f) : 1f;
            return m > 0f ? m : 1f;
        } catch (Exception) {
            return 1f;
        }
    }
}

[HarmonyPatch(typeof(Character), "SetupMaxHealth")]
internal static class HuntHealthPatch {
    private static void Postfix(Character __instance) {
        float m = HuntMultipliers.Of(__instance, Hunt.HealthKeyHash);
        // For example, a max health of 200 with a stored 1.5 becomes 300. A neutral 1 leaves
        // health untouched.
        if (m != 1f) __instance.SetMaxHealth(__instance.GetMaxHealth() * m);
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class QuarryDeathReportPatch {
    /// <summary>
    /// Quarry prefab names are hashed once with GetStableHashCode to compare against the ZDO prefab
    /// hash.
    /// </summary>
    private static readonly HashSet<int> QuarryHashes = new HashSet<int>(
        Quarry.AllPrefabs.Select(p => p.GetStableHashCode()));

    private static void Prefix(Character __instance, ZNetView ___m_nview) {
        try {
            // Only the owner of the dying creature reports, and only while the client is
            // connected.
            if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()
                || !ClientSide.Connected) return;
            var zdo = ___m_nview.GetZDO();
            if (!QuarryHashes.Contains(zdo.GetPrefab())) return;
            var byList = new List<string>();
            // The attacker flag is stored per player name under s_attackers plus the name. Players
            // with empty names are skipped, and no request is sent when nobody is flagged.
            foreach (var pi in ZNet.instance.GetPlayerList())
                if (!string.IsNullOrEmpty(pi.m_name)
                    && zdo.GetBool(ZDOVars.s_attackers + pi.m_name, false)) byList.Add(pi.m_name);
            if (byList.Count == 0) return;
            ClientSide.Request("quarry-death",
                Sea.ShipKey(zdo.m_uid.UserID, zdo.m_uid.ID) + "\t" + string.Join("\t", byList));
        } catch (Exception e) {
            Plugin.Log.LogWarning("Путь: отчёт о гибели добычи: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
internal static class HuntDamagePatch {
    private static void Postfix(Humanoid ___m_character, ref float __result) {
        float m = HuntMultipliers.Of(___m_character, Hunt.DamageKeyHash);
        // The level damage factor is scaled. For example, 1.2 with a multiplier of 2 gives 2.4.
        if (m != 1f) __result *= m;
    }
}

[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
internal static class HuntGonePatch {
    /// <summary>
    /// Runs before other prefixes on HandleDestroyedZDO. The original method still runs afterwards,
    /// since this prefix returns nothing.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ZDOMan __instance, ZDOID uid, Dictionary<ZDOID, long> ___m_deadZDOs) {
        try {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Remove both tests and clears the silent mark, so each uid takes this branch once.
            if (Hunt.Silent.Remove(uid)) {
                ___m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
                return;
            }
            // With retinue loot enabled, retinue deaths are not recorded here.
            if (PluginConfig.HuntRetinueLoot != null && PluginConfig.HuntRetinueLoot.Value) return;
            var zdo = __instance.GetZDO(uid);
            if (zdo == null || zdo.GetString(Hunt.RetinueKeyHash, "") == "") return;
            ___m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
        } catch (Exception e) { Plugin.Log.LogError("Охота: удаление объекта: " + e); }
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class HuntGroupPatch {
    internal const string GroupPrefix = "elralix.Path.hunt:";

    private static void Postfix(Character __instance, ZNetView ___m_nview) {
        try {
            if (___m_nview == null || !___m_nview.IsValid() || __instance.IsPlayer()) return;
            var zdo = ___m_nview.GetZDO();
            string tag = zdo.GetString(Hunt.TagKeyHash, "");
            // The retinue tag is used only when there is no hunt tag.
            if (tag == "") tag = zdo.GetString(Hunt.RetinueKeyHash, "");
            // Creatures with the same tag end up with the same group name.
            if (tag != "") __instance.m_group = GroupPrefix + tag;
        } catch (Exception) { }
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class HuntLeaderDamagePatch {
    private static bool Prefix(ZNetView ___m_nview, HitData hit) {
        try {
            if (hit == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()
                || ___m_nview.GetZDO().GetString(Hunt.TagKeyHash, "") == "") return true;
            var attacker = hit.GetAttacker();
            // Returning false skips the original RPC_Damage. Hits from untamed non-player
            // attackers are therefore dropped, while hits with no attacker are kept.
            return attacker == null || attacker.IsPlayer() || attacker.IsTamed();
        } catch (Exception) {
            return true;
        }
    }
}
}
