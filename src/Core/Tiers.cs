/*
 * Gives each known material prefab a tier from 1 to 7 through an ordinal, case-sensitive
 * dictionary built once when the type initializes. An unknown or null prefab counts as tier 1, and
 * a recipe's tier is the highest tier among its materials. Biome turns a tier into one of seven
 * names, clamping out-of-range tiers.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    /// <summary>Material tier, 1 to 7.</summary>
    public static class Tiers
    {
        /// <summary>
        /// The top tier. Biome clamps to it, and the Materials table uses no tier above it.
        /// </summary>
        public const int Max = 7;

        /// <summary>Tier of a material prefab; unknown ones are tier 1.</summary>
        public static int OfMaterial(string prefab)
            => prefab != null && Materials.TryGetValue(prefab, out int t) ? t : 1;

        /// <summary>
        /// Tells an unknown prefab from a listed tier-1 one such as "RawMeat": OfMaterial returns 1
        /// for both, but only the listed one is known.
        /// </summary>
        public static bool IsKnown(string prefab)
            => prefab != null && Materials.ContainsKey(prefab);

        /// <summary>Highest tier among materials in a recipe; nothing
        /// known → 1.</summary>
        public static int Of(IEnumerable<string> materials)
        {
            // Starting at 1 means an empty list, or one with only unknown names, gives 1. For
            // example, ["Copper", "Iron", "X"] gives max(1, 2, 3, 1) = 3.
            int t = 1;
            foreach (string m in materials) t = Math.Max(t, OfMaterial(m));
            return t;
        }

        /// <summary>Biome name of a tier; clamps 1..7.</summary>
        public static string Biome(int tier)
            => Biomes[Math.Max(1, Math.Min(Max, tier)) - 1];

        /// <summary>
        /// Indexed by tier minus 1. Biome(0) reads index 0 and Biome(9) reads index 6, the last
        /// entry.
        /// </summary>
        private static readonly string[] Biomes =
        {
            "Луга", "Чёрный лес", "Болота", "Горы", "Равнины", "Туманные земли", "Пепельные земли"
        };

        // Prefab → tier.
        private static readonly Dictionary<string, int> Materials = Build();

        /// <summary>
        /// Builds the table once for the static Materials field. Each Add writes through the
        /// indexer, so a name listed more than once keeps the tier of its last Add.
        /// </summary>
        private static Dictionary<string, int> Build()
        {
            // Ordinal comparison makes lookups exact and case-sensitive, so "copper" is unknown
            // while "Copper" is tier 2.
            var d = new Dictionary<string, int>(StringComparer.Ordinal);

            // tier 2 — copper / tin / bronze; troll
            Add(d, 2, "Copper", "Tin", "Bronze", "BronzeNails",
                "TrollHide", "RoundLog", "TrophySkeleton",
                "BjornHide", "BjornPaw", "TrophyBjorn");
            // tier 3 — iron
            Add(d, 3, "Iron", "IronNails", "ElderBark",
                "Chain", "Root", "Guck", "Chitin", "SerpentScale",
                "TrophyDraugrElite",
                "WrithanRoots");
            // tier 4 — silver / wolves
            Add(d, 4, "Silver", "WolfPelt", "WolfFang", "WolfClaw",
                "WolfHairBundle", "FreezeGland", "Obsidian", "DragonTear",
                "JuteRed", "Crystal",
                "TrophyWolf", "TrophyCultist", "TrophyHatchling");
            // tier 5 — black metal
            Add(d, 5, "BlackMetal", "LinenThread", "LoxPelt", "Needle",
                "Flax", "Tar",
                "UndeadBjornRibcage",
                "TrophyBjornUndead");
            // tier 6 — carapace
            Add(d, 6, "Carapace", "Eitr", "ScaleHide", "Mandible",
                "YggdrasilWood", "BlackMarble", "BlackCore",
                "JuteBlue", "Sap",
                "Bilebag");
            // tier 7 — Ashlands
            Add(d, 7, "FlametalNew", "Flametal", "AskHide",
                               "AskBladder", "CharredBone", "CelestialFeather",
                               "MorgenSinew", "MorgenHeart",
                               "Blackwood", "Grausten", "CharcoalResin",
                               "GemstoneRed", "GemstoneBlue", "GemstoneGreen",
                               "SulfurStone",
                               "BonemawSerpentTooth",
                               "DyrnwynBladeFragment",
                               "DyrnwynHiltFragment",
                               "DyrnwynTipFragment",
                               "AxeBerzerkr", "MaceEldner", "SpearSplitner",
                               "SwordNiedhogg", "THSwordSlayer");
            // The Add calls that follow put more tier-7 names into the same table; splitting them
            // into separate calls does not change the result.
            Add(d, 7, "Gold");
            Add(d, 7, "Frostwood", "MooseHide", "MooseSinew");
            Add(d, 7, "NornThread");
            Add(d, 7, "SealHide", "ElakingHairBundle");
            Add(d, 7, "OrbFrostFire", "OrbThunderBlood");

            // food and herbs
            Add(d, 1, "RawMeat", "Honey", "Mushroom", "Raspberry", "Dandelion", "NeckTail",
                "FishRaw", "FishCooked", "CookedDeerMeat", "FreshSeaweed"
            );
            // Food and herb names share the same table as metals and hides, so a cooking recipe
            // gets its tier the same way.
            Add(d, 2, "Blueberries", "Carrot", "CookedBjornMeat",
                               "GreydwarfEye", "Thistle",
                               "MushroomBzerker",
                               "MushroomYellow",
                               "CuredSquirrelHamstring");
            Add(d, 3, "Bloodbag", "Turnip", "Ooze", "Entrails",
                "SerpentMeatCooked",
                "FragrantBundle", "PungentPebbles");
            Add(d, 4, "Onion", "WolfMeat", "PowderedDragonEgg");
            Add(d, 5, "Barley", "BarleyFlour", "Cloudberry", "ChickenEgg");
            Add(d, 6, "MushroomJotunPuffs", "MushroomMagecap", "RoyalJelly",
                               "BugMeat", "GiantBloodSack");
            Add(d, 7, "AsksvinMeat", "Vineberry", "MushroomSmokePuff",
                               "VoltureMeat", "Fiddleheadfern", "Kale", "Poteitr",
                               "OatFlour", "Oat", "OatMilk",
                               "SealBlubber",
                               "MooseMeat",
                               "Lingonberry",
                               "Ice");
            // No other code writes to the table after this point.
            return d;
        }

        /// <summary>
        /// Uses the indexer rather than Dictionary.Add, so a repeated name overwrites its earlier
        /// tier instead of throwing.
        /// </summary>
        private static void Add(Dictionary<string, int> d, int tier, params string[] names)
        {
            foreach (string n in names) d[n] = tier;
        }
    }
}
