using System;
using System.Globalization;

namespace LanneRix.Core
{
    /// <summary>Biome sagas: five chapters per tier, what counts for them, and the names and
    /// title codes they write.
    /// </summary>
    public static class Sagas
    {
        public const int Count = 7;
        public const int Chapters = 5;
        /// <summary>
        /// Chapters 0 to 4 map to bits 0 to 4, so a complete saga has mask 1+2+4+8+16 = 31.
        /// </summary>
        public const int AllChapters = 31;   // 1Fh: five distinct bits

        /// <summary>The chapter an action of this kind counts for, or -1 when the tier, the kind or
        /// the result does not count.  A siege counts as a hunt, in tier 5 only.</summary>
        public static int ChapterOf(string kind, int tier, string result)
        {
            // Only a "victory" or "found" result counts, and only for tiers 1 to 7.
            if (tier < 1 || tier > Count || (result != "victory" && result != "found"))
            {
                return -1;
            }
            switch (kind)
            {
                case "hunt": return 0;
                // A siege counts as chapter 0, the hunt, in tier 5 only; in any other tier it
                // counts for nothing.
                case "siege": return tier == 5 ? 0 : -1;
                case "trial": return 1;
                case "treasure": return 2;
                case "order": return 3;
                case "raid": return 4;
                default: return -1;
            }
        }

        /// <summary>
        /// Index 0 is empty so that a tier can index these arrays directly, with tiers running from
        /// 1 to 7.
        /// </summary>
        private static readonly string[] GenitiveNames =
        {
            "", "Лугов", "Чёрного леса", "Болот", "Гор", "Равнин",
            "Туманных земель", "Пепельных земель"
        };

        private static readonly string[] Codes =
        {
            "", "Meadows", "BlackForest", "Swamp", "Mountain", "Plains",
            "Mistlands", "AshLands"
        };

        private static readonly string[] ChapterNames =
        {
            "Охота", "Испытание", "Клад", "Заказ", "Набег"
        };

        /// <summary>"Лугов", "Чёрного леса", … — what a chapter is of.</summary>
        public static string Genitive(int tier)
        {
            return tier >= 1 && tier <= Count ? GenitiveNames[tier] : "";
        }

        /// <summary>The biome's code, such as "Meadows".</summary>
        public static string BiomeCode(int tier)
        {
            return tier >= 1 && tier <= Count ? Codes[tier] : "";
        }

        public static string ChapterName(int chapter)
        {
            return chapter >= 0 && chapter < Chapters ? ChapterNames[chapter] : "";
        }

        /// <summary>«Покоритель Лугов» / «Хранитель Лугов».</summary>
        public static string Title(int tier, bool full)
        {
            return (full ? "Хранитель " : "Покоритель ") + Genitive(tier);
        }

        public static string SealName(int tier)
        {
            return "Печать " + Genitive(tier);
        }

        public static int ChapterCount(int mask)
        {
            int n = 0;
            for (int i = 0; i < Chapters; i++)
            {
                // Only the five chapter bits are counted; higher bits in the mask are ignored.
                if ((mask & (1 << i)) != 0)
                {
                    n++;
                }
            }
            return n;
        }

        public static string TitleCode(int tier, bool full)
        {
            return "saga:" + tier.ToString(CultureInfo.InvariantCulture) + (full ? ":full" : ":pass");
        }

        public static bool TryParseTitle(string code, out int tier, out bool full)
        {
            tier = 0;
            full = false;
            string[] f = (code ?? "").Split(':');
            // NumberStyles.None refuses signs and spaces, so the title must be exactly
            // "saga:<tier>:pass" or "saga:<tier>:full".
            if (f.Length != 3 || f[0] != "saga" || (f[2] != "pass" && f[2] != "full") ||
                !int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out tier) ||
                tier < 1 || tier > Count)
            {
                return false;
            }
            full = f[2] == "full";
            return true;
        }
    }
}
