/*
 * After the local player successfully equips an item, applies pending client changes and reports
 * the item as worn when it has a uid and stamp.
 */
using HarmonyLib;
using LanneRix.Core;

namespace LanneRix
{
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class EquipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Failed equips and equips by other humanoids are ignored.
            if (!__result || item == null || __instance != Player.m_localPlayer) return;
            ClientSide.TryApplyPending(item);
            string uid = ItemKeys.GetUid(item.m_customData);
            if (uid != null && ItemKeys.HasStamp(item.m_customData))
                ClientSide.SendWorn(uid);
        }
    }
}
