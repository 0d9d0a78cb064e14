/*
 * Decides whether a crafter has met the goals of one of three crafting chapters and builds the
 * progress lines shown for them. For most crafts, Collect counts the crafter's items from item
 * history by grade, tier and wearer, and Met and Conditions test those counts. For the herbalist
 * craft, CollectRecipes counts recipes by tier, and MetRecipes and RecipeConditions test them.
 * MetFor picks the path by craft. Chapters are numbered 1 to 3; any other number gives no name, no
 * goal and never counts as met.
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
        public string Text = "";
        public bool Met;
    }

    public static class Chapters
    {
        public const int Count = 3;

        public const int Chapter2Tier = 3;
        public const int Chapter3Tier = 5;
        public const int Chapter2Worn = 3;
        public const int Chapter3Worn = 8;
        public const int Chapter3Wearers = 3;

        private static readonly string[] Names = { "Первое клеймо", "Чужое плечо", "Слово мастера" };
        /// <summary>
        /// Indexed by chapter number directly, with entry 0 unused, whereas Names is indexed by
        /// chapter - 1. For example, chapter 2 needs 12 recipes, 3 of them of tier 3 or higher.
        /// </summary>
        private static readonly int[] RecipesNeeded = { 0, 5, 12, 25 };
        private static readonly int[] HighRecipesNeeded = { 0, 0, 3, 5 };

        public static string Name(int chapter)
        {
            return chapter < 1 || chapter > Count ? "" : Names[chapter - 1];
        }

        /// <summary>
        /// Считается по истории изделий (<see cref="ItemRecord"/>) мастера в данном ремесле.
        /// </summary>
        public static ChapterStats Collect(IEnumerable<ItemRecord> items, string crafter, Craft craft, bool altsAreOthers = false)
        {
            var s = new ChapterStats();
            var wearers = new HashSet<string>(StringComparer.Ordinal);

            foreach (ItemRecord it in items)
            {
                // Only items made by this crafter in this craft count; Crafter is compared by
                // ordinal string equality.
                if (it.Crafter != crafter || it.Craft != craft) continue;

                // Grades compare by enum order, so Good also covers every higher grade; GoodTier3
                // is always a subset of GoodItems.
                if (it.Grade >= Grade.Good)
                {
                    s.GoodItems++;
                    if (it.Tier >= Chapter2Tier) s.GoodTier3++;
                }
                if (it.Grade >= Grade.Fine && it.Tier >= Chapter3Tier) s.FineTier5++;

                // WornItems counts every worn item, while Wearers counts distinct Profile.PlayerOf
                // values, so three items worn under one such value give 3 and 1.
                if (!string.IsNullOrEmpty(it.Wearer))
                {
                    s.WornItems++;
                    wearers.Add(Profile.PlayerOf(it.Wearer, altsAreOthers));
                }
            }

            s.Wearers = wearers.Count;
            return s;
        }

        /// <summary>
        /// Глава выполнена, когда выполнены все её условия по изделиям (см.
        /// <see cref="Conditions"/>).
        /// </summary>
        public static bool Met(int chapter, ChapterStats s)
        {
            // Experience is not tested here; it appears only as the first entry of Conditions.
            switch (chapter)
            {
                case 1: return s.GoodItems >= 1;
                case 2: return s.GoodTier3 >= 1 && s.WornItems >= Chapter2Worn;
                case 3: return s.FineTier5 >= 1 && s.WornItems >= Chapter3Worn && s.Wearers >= Chapter3Wearers;
                default: return false;
            }
        }

        /// <summary>Условия текущей главы по порядку показа: свой опыт ремесла первым.</summary>
        public static List<Condition> Conditions(int chapter, ChapterStats s, int xp, int needXp)
        {
            // Every list starts with the experience entry, so an unknown chapter still yields that
            // one entry.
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

        /// <summary>
        /// Сколько разных рецептов надо главе ремесла по рецептам.
        /// </summary>
        public static int RecipesFor(int chapter)
        {
            // Out-of-range chapters need 0 recipes; chapter 3, for example, needs 25.
            return chapter < 1 || chapter > Count ? 0 : RecipesNeeded[chapter];
        }

        public static int HighRecipesFor(int chapter)
        {
            return chapter < 1 || chapter > Count ? 0 : HighRecipesNeeded[chapter];
        }

        /// <summary>
        /// Считает рецепты по их уровням: всего, уровня главы 2 и выше, уровня главы 3 и выше.
        /// </summary>
        public static RecipeStats CollectRecipes(Dictionary<string, int> recipes)
        {
            var s = new RecipeStats();
            // Only the tier values are used: a tier of 5 or more counts toward both Tier3 and
            // Tier5.
            foreach (int tier in recipes.Values)
            {
                s.Recipes++;
                if (tier >= Chapter2Tier) s.Tier3++;
                if (tier >= Chapter3Tier) s.Tier5++;
            }
            return s;
        }

        public static bool MetRecipes(int chapter, RecipeStats s)
        {
            switch (chapter)
            {
                // Chapter 1 needs 5 recipes and none of high tier.
                case 1: return s.Recipes >= RecipesNeeded[1];
                case 2: return s.Recipes >= RecipesNeeded[2] && s.Tier3 >= HighRecipesNeeded[2];
                case 3: return s.Recipes >= RecipesNeeded[3] && s.Tier5 >= HighRecipesNeeded[3];
                default: return false;
            }
        }

        public static List<Condition> RecipeConditions(int chapter, RecipeStats s, int xp, int needXp)
        {
            var list = new List<Condition> { Make("Опыт ремесла", xp, needXp) };
            // Chapters outside 1 to 3 return only the experience entry, which also keeps
            // RecipesNeeded from being indexed out of range.
            if (chapter < 1 || chapter > Count) return list;

            list.Add(Make("Разных рецептов создано", s.Recipes, RecipesNeeded[chapter]));
            if (chapter == 2) list.Add(Make("Из них уровня «" + Tiers.Biome(Chapter2Tier) + "» и выше", s.Tier3, HighRecipesNeeded[2]));
            if (chapter == 3) list.Add(Make("Из них уровня «" + Tiers.Biome(Chapter3Tier) + "» и выше", s.Tier5, HighRecipesNeeded[3]));
            return list;
        }

        /// <summary>Травник проверяется по рецептам, остальные ремёсла — по изделиям.</summary>
        public static bool MetFor(Profile p, Craft craft, int chapter, IEnumerable<ItemRecord> items, bool altsAreOthers)
        {
            // The herbalist path reads p.Recipes and ignores items and altsAreOthers; other crafts
            // look up items with p.Key as the crafter.
            if (craft == Craft.Herbalist) return MetRecipes(chapter, CollectRecipes(p.Recipes));
            return Met(chapter, Collect(items, p.Key, craft, altsAreOthers));
        }

        static Condition Make(string text, int have, int need)
        {
            // The shown count is capped at the target, while Met uses the raw count: have 7 and
            // need 3 give ': 3/3' and Met true. need 0 gives Met true for any non-negative have.
            return new Condition { Text = string.Format("{0}: {1}/{2}", text, Math.Min(have, need), need), Met = have >= need };
        }
    }
}
