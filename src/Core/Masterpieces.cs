/*
 * Holds fixed masterpiece rules: it maps a tier to a boss trophy name, checks a proposed
 * masterpiece name, and picks a forge bonus by rank from a table the caller supplies.
 */
using System;
using System.Linq;

namespace LanneRix.Core
{
    public static class Masterpieces
    {
        public const int Rank = 3;
        public const int MaxNameLength = 24;

        public static string TrophyFor(int tier)
        {
            // Only tiers 1 to 7 index the table. Zero, negatives and 8 or more all give an empty
            // string.
            return tier >= 1 && tier < Trophies.Length ? Trophies[tier] : "";
        }

        // tier → трофей босса.
        private static readonly string[] Trophies =
        {
            "",                  // 0
            "TrophyEikthyr",     // 1
            "TrophyTheElder",    // 2
            "TrophyBonemass",    // 3
            "TrophyDragonQueen", // 4
            "TrophyGoblinKing",  // 5
            "TrophySeekerQueen", // 6
            "TrophyFader",       // 7
        };

        // Имя шедевра: буквы, цифры, пробел и дефис.
        public static string CleanName(string raw)
        {
            string name = (raw ?? "").Trim();
            // Returns the trimmed name, or null when it fails a check. For example, "  Old-Axe 2 "
            // becomes "Old-Axe 2", while an empty name, an all-space name, a name over 24
            // characters or one with an underscore gives null.
            return name.Length >= 1 && name.Length <= MaxNameLength
                && name.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-')
                ? name : null;
        }

        public static float ForgeBonus(Craft playerCraft, int rank, ItemKind kind, int[] byRank)
        {
            // Craft.None gets no bonus.
            if (playerCraft == Craft.None) return 0f;
            // The bonus applies only when the item's craft matches the player's craft and rank is
            // a valid index into byRank. A null table or an out-of-range rank gives 0.
            if (Crafts.Of(kind) == playerCraft && byRank != null && rank >= 0 && rank < byRank.Length)
                return byRank[rank];
            return 0f;
        }
    }
}
