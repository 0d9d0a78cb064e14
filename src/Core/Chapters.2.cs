/*
 * Tracks a crafter's progress through three chapters. Item crafts tally the crafter's item records
 * into ChapterStats, while Herbalist counts distinct recipes by tier into RecipeStats, and MetFor
 * chooses between the two paths by craft. The Met functions check only those tallies. The
 * Conditions lists also begin with an experience line, so experience appears only in the lists.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    public sealed class ChapterStats
    {
        public int GoodItems;
        public int GoodTier3;
        public int FineTier5;
        public int WornItems;
        public int Wearers;
    }

    public sealed class RecipeStats
    {
        public int Recipes;
        public int Tier3;
        public int Tier5;
    }

    public sealed class Condition
    {
        public bool Met;
        public string Text = "";
    }

    /// <summary>Главы пути ремесленника: сбор показателей и условия перехода.</summary>
    public static class Chapters
    {
        /// <summary>
        /// Tier and wear thresholds read by both Met and Conditions. Chapter numbers run from 1 to
        /// Count.
        /// </summary>
        public const int Count = 3;
        public const int Chapter2Tier = 3;
        public const int Chapter3Tier = 5;
        public const int Chapter2Worn = 3;
        public const int Chapter3Worn = 8;
        public const int Chapter3Wearers = 3;

        public static string Name(int chapter)
        {
            // Out-of-range chapters get an empty name instead of an index error.
            if (chapter < 1 || chapter > Count) return "";
            return Names[chapter - 1];
        }

        public static ChapterStats Collect(IEnumerable<ItemRecord> items, string crafter, Craft craft, bool altsAreOthers = false)
        {
            var stats = new ChapterStats();
            var wearers = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemRecord item in items)
            {
                // Only records made by this crafter in this craft are counted, and the crafter
                // comparison is ordinal string equality.
                if (item.Crafter != crafter || item.Craft != craft) continue;
                // Uses the Grade enum's numeric order, so any grade at or above Good counts here.
                if (item.Grade >= Grade.Good)
                {
                    stats.GoodItems++;
                    if (item.Tier >= Chapter2Tier) stats.GoodTier3++;
                }
                if (item.Grade >= Grade.Fine && item.Tier >= Chapter3Tier) stats.FineTier5++;
                if (!string.IsNullOrEmpty(item.Wearer))
                {
                    stats.WornItems++;
                    // Wearers are made distinct by the value Profile.PlayerOf returns for
                    // altsAreOthers, while WornItems counts every worn item. So three items worn
                    // by one player give WornItems 3 and Wearers 1.
                    wearers.Add(Profile.PlayerOf(item.Wearer, altsAreOthers));
                }
            }
            stats.Wearers = wearers.Count;
            return stats;
        }

        public static bool Met(int chapter, ChapterStats s)
        {
            switch (chapter)
            {
                // Experience is not part of these checks, and unknown chapters return false.
                case 1: return s.GoodItems >= 1;
                case 2: return s.GoodTier3 >= 1 && s.WornItems >= Chapter2Worn;
                case 3: return s.FineTier5 >= 1 && s.WornItems >= Chapter3Worn && s.Wearers >= Chapter3Wearers;
                default: return false;
            }
        }

        public static List<Condition> Conditions(int chapter, ChapterStats s, int xp, int needXp)
        {
            // The experience line always comes first, followed by the chapter's own lines. Unknown
            // chapters get only the experience line.
            var list = new List<Condition> { Make("Опыт ремесла", xp, needXp) };
            switch (chapter)
            {
                case 1:
                    list.Add(Make("Изделие Добротного качества или лучше", s.GoodItems, 1));
                    break;
                case 2:
                    list.Add(Make("Добротное или Отменное изделие уровня «" + Tiers.Biome(Chapter2Tier) + "» и выше", s.GoodTier3, 1));
                    list.Add(Make("Твои изделия надеты другими игроками", s.WornItems, Chapter2Worn));
                    break;
                case 3:
                    list.Add(Make("Отменное изделие уровня «" + Tiers.Biome(Chapter3Tier) + "» и выше", s.FineTier5, 1));
                    list.Add(Make("Твои изделия надеты другими игроками", s.WornItems, Chapter3Worn));
                    list.Add(Make("Разных игроков среди надевших", s.Wearers, Chapter3Wearers));
                    break;
            }
            return list;
        }

        public static RecipeStats CollectRecipes(Dictionary<string, int> recipes)
        {
            var stats = new RecipeStats();
            // Keys are ignored and each entry counts once. A tier 5 recipe counts in Recipes,
            // Tier3 and Tier5.
            foreach (int tier in recipes.Values)
            {
                stats.Recipes++;
                if (tier >= Chapter2Tier) stats.Tier3++;
                if (tier >= Chapter3Tier) stats.Tier5++;
            }
            return stats;
        }

        public static bool MetRecipes(int chapter, RecipeStats s)
        {
            switch (chapter)
            {
                // Indexed by chapter: 5, 12 and 25 recipes, plus 3 recipes of tier 3 for chapter 2
                // and 5 recipes of tier 5 for chapter 3.
                case 1: return s.Recipes >= RecipesNeeded[1];
                case 2: return s.Recipes >= RecipesNeeded[2] && s.Tier3 >= HighRecipesNeeded[2];
                case 3: return s.Recipes >= RecipesNeeded[3] && s.Tier5 >= HighRecipesNeeded[3];
                default: return false;
            }
        }

        public static List<Condition> RecipeConditions(int chapter, RecipeStats s, int xp, int needXp)
        {
            var list = new List<Condition> { Make("Опыт ремесла", xp, needXp) };
            if (chapter < 1 || chapter > Count) return list;
            list.Add(Make("Разных рецептов создано", s.Recipes, RecipesNeeded[chapter]));
            if (chapter == 2)
                list.Add(Make("Из них уровня «" + Tiers.Biome(Chapter2Tier) + "» и выше", s.Tier3, HighRecipesNeeded[2]));
            if (chapter == 3)
                list.Add(Make("Из них уровня «" + Tiers.Biome(Chapter3Tier) + "» и выше", s.Tier5, HighRecipesNeeded[3]));
            return list;
        }

        public static bool MetFor(Profile p, Craft craft, int chapter, IEnumerable<ItemRecord> items, bool altsAreOthers)
        {
            // Every craft except Herbalist, Craft.None included, goes through the item records
            // keyed by the profile's Key.
            if (craft != Craft.Herbalist) return Met(chapter, Collect(items, p.Key, craft, altsAreOthers));
            return MetRecipes(chapter, CollectRecipes(p.Recipes));
        }

        private static Condition Make(string text, int have, int need)
        {
            // The shown count is capped at need, so have 11 with need 8 prints "8/8". A need of 0
            // is always met.
            return new Condition
            {
                Text = string.Format("{0}: {1}/{2}", text, Math.Min(have, need), need),
                Met = have >= need
            };
        }

        private static readonly string[] Names = { "Первое клеймо", "Чужое плечо", "Слово мастера" };
        /// <summary>
        /// Index 0 is a filler, since callers read only indices 1 to 3.
        /// </summary>
        private static readonly int[] RecipesNeeded = { 0, 5, 12, 25 };
        private static readonly int[] HighRecipesNeeded = { 0, 0, 3, 5 };
    }
}
