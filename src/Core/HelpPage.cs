/*
 * Supplies what the help pages need: a page type holding a title and lines, a context giving what
 * the game offers to those pages, and one-line hints for each chapter of a path. Saga hints depend
 * on the chapter and biome tier, and sea hints take their distances from PathSettings. A chapter
 * number outside 0 to 4 gives an empty hint.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    // Страница справки: заголовок и строки.
    public sealed class HelpPage
    {
        public readonly List<string> Lines = new List<string>();
        public string Title = "";
    }

    // Что нужно страницам справки от игры.
    public sealed class HelpContext
    {
        // Имя вещи по её названию в игре или null.
        public Func<string, string> PieceName;

        // Открыта ли лавка.
        public bool Shop;

        /// <summary>
        /// The key named in help text, so pages can mention the "Путь" window's hotkey.
        /// </summary>
        public string Hotkey = "F8";
    }

    // Короткие подсказки к главам пути.
    public static class ChapterHints
    {
        public static string Saga(int chapter, int tier)
        {
            switch (chapter)
            {
                // Only tiers 5 and 4 add an alternative way to win. Example: chapter 0 at tier 4
                // also accepts repelling the Ice Widow's revenge, while every other tier ends
                // right after "биома".
                case 0: return "Победа в «Охоте за головами» этого биома"
                    + (tier == 5 ? " или в осаде лагеря" : tier == 4 ? " или отражённая месть Ледяной вдовы" : "") + ".";
                case 1: return "Пройдите испытание этого биома (портал испытания).";
                case 2: return "Найдите клад этого биома.";
                case 3: return "Выполните заказ с Доски заказов или заказ мастеру (вкладка «Заказы») на вещь этого биома.";
                case 4: return "Отбейте набег этого биома.";
                default: return "";
            }
        }

        public static string Sea(int chapter, PathSettings s)
        {
            switch (chapter)
            {
                case 0: return "Убейте морского змея (хватит и одного вашего удара по нему).";
                // Distances come from the current settings, so the hint follows any change to
                // SeaVoyageKm or SeaLeviathanMeters.
                case 1: return "Пройдите на борту корабля " + HelpPages.Num(s.SeaVoyageKm) + " км (плот не в счёт).";
                case 2: return "Подойдите на корабле к левиафану ближе " + HelpPages.Num(s.SeaLeviathanMeters) + " м.";
                case 3: return "Войдите на корабле в воды Пепельных земель.";
                case 4: return "Войдите на корабле в воды Дальнего Севера.";
                default: return "";
            }
        }
    }
}
