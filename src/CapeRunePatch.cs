/*
 * Harmony postfix forwarding the shoulder item hash to CapeRunes.OnShoulderChanged whenever
 * SetShoulderEquipped returns true.
 */
using HarmonyLib;

namespace LanneRix
{
    [HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped")]
    internal static class CapeRunePatch
    {
        static void Postfix(VisEquipment __instance, int hash, bool __result)
        {
            if (__result) CapeRunes.OnShoulderChanged(__instance, hash);
        }
    }
}
