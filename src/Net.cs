/*
 * Holds the names of the network messages as constants, so the side that sends a message and the
 * side that receives it use the same string. DomeTagText builds the dome note text as the key and
 * the reward joined by a single tab.
 */
using Jotunn.Managers;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>Names of the network messages.</summary>
    internal static class Net
    {
        public const string Craft = "LanneRix_Craft";
        public const string Upgrade = "LanneRix_Upgrade";
        public const string Worn = "LanneRix_Worn";
        public const string Request = "LanneRix_Request";
        public const string SealTaken = "LanneRix_SealTaken";
        public const string PayoutTaken = "LanneRix_PayoutTaken";
        public const string Stack = "LanneRix_Stack";
        public const string Crafted = "LanneRix_Crafted";
        public const string Profile = "LanneRix_Profile";
        public const string Message = "LanneRix_Message";
        public const string Seal = "LanneRix_Seal";
        public const string Titles = "LanneRix_Titles";
        public const string OrderBill = "LanneRix_OrderBill";

        public const string OrderPaidSeen = "LanneRix_OrderPaidSeen";

        public const string Payout = "LanneRix_Payout";
        public const string SeaTag = "LanneRix_SeaTag";

        /// <summary>The dome note's text: the generator key and the reward, split by DomeClient.OnNote at the first tab.</summary>
        public static string DomeTagText(string domeKey, string reward)
        {
            // Null parts become "", so the result always contains the tab added here. For example,
            // ("k", "10") gives "k\t10".
            return (domeKey ?? "") + "\t" + (reward ?? "");
        }
    }
}
