using HarmonyLib;
using UnityEngine;

namespace LanneRix
{
    // Плащ в слот плеча кладёт VisEquipment.SetShoulderEquipped; после успешной смены обновляем руну.
    [HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped")]
    internal static class CapeRunePatch
    {
        /// <summary>
        /// A failed equip reports false, and then the rune is left as it was.
        /// </summary>
        static void Postfix(VisEquipment __instance, int hash, bool __result)
        {
            if (__result) CapeRunes.OnShoulderChanged(__instance, hash);
        }
    }
}
