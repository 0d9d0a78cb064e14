/*
 * Maps each of the four crafts to a profile code, a Russian display name, a lowercase form for use
 * inside sentences, and a description of what its master makes. It also sorts item kinds into
 * crafts. Parse reads back either the code or the Russian name, so Code and Parse round-trip for
 * every real craft. Craft.None has no code or name, and every lookup falls back to it for unknown
 * input.
 */
using System;

namespace LanneRix.Core
{
    // Ремёсла мастеров: коды для профиля, названия и распознавание вещей.
    // Чистая логика, без движка.
    public static class Crafts
    {
        /// <summary>
        /// Only the four real crafts, in a fixed order; Craft.None is never included.
        /// </summary>
        public static readonly Craft[] All = { Craft.Smith, Craft.Armorer, Craft.Fletcher, Craft.Herbalist };

        // Записанное в профиле ремесло: маленькие ASCII-слова.
        public static string Code(Craft craft)
        {
            // The returned code is what Parse accepts back, so a changed code here must also be
            // changed in Parse.
            switch (craft)
            {
                case Craft.Smith: return "smith";
                case Craft.Armorer: return "armorer";
                case Craft.Fletcher: return "fletcher";
                case Craft.Herbalist: return "herbalist";
                // None and any unlisted value get an empty code, which Parse turns back into None.
                default: return "";
            }
        }

        // Обратно из кода или русского названия; неизвестное — None.
        public static Craft Parse(string text)
        {
            // Null becomes empty, and spaces and case are ignored, so " Кузнец " and "SMITH" both
            // give Smith; an empty or unknown text gives None.
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "smith":
                case "кузнец": return Craft.Smith;
                case "armorer":
                case "бронник": return Craft.Armorer;
                case "fletcher":
                case "оружейник": return Craft.Fletcher;
                case "herbalist":
                case "знахарь": return Craft.Herbalist;
                default: return Craft.None;
            }
        }

        // Название по-русски.
        public static string Name(Craft craft)
        {
            switch (craft)
            {
                case Craft.Smith: return "Кузнец";
                case Craft.Armorer: return "Бронник";
                case Craft.Fletcher: return "Оружейник";
                case Craft.Herbalist: return "Знахарь";
                default: return "нет";
            }
        }

        // Название со строчной буквы — для вставки внутрь фразы.
        public static string Suffix(Craft craft)
        {
            switch (craft)
            {
                case Craft.Smith: return "кузнец";
                case Craft.Armorer: return "бронник";
                case Craft.Fletcher: return "оружейник";
                case Craft.Herbalist: return "знахарь";
                default: return "";
            }
        }

        // Что делает мастер этого ремесла.
        public static string Makes(Craft craft)
        {
            switch (craft)
            {
                case Craft.Smith: return "оружие ближнего боя, инструменты, щиты";
                case Craft.Armorer: return "броня";
                case Craft.Fletcher: return "луки и арбалеты; стрелы и болты";
                case Craft.Herbalist: return "еда и основы медовух из котла";
                default: return "";
            }
        }

        // Ремёсла, которые делают штучные вещи; у Знахаря их нет.
        public static bool HasItems(Craft craft)
        {
            // Fletcher is the only craft that counts both here and in HasStacks, because it makes
            // bows as well as arrows and bolts.
            return craft == Craft.Smith || craft == Craft.Armorer || craft == Craft.Fletcher;
        }

        // Ремёсла, которые делают вещи стаками (стрелы, еда).
        public static bool HasStacks(Craft craft)
        {
            return craft == Craft.Fletcher || craft == Craft.Herbalist;
        }

        // Коды для сообщений в чат
        public static string CodeList()
        {
            return "smith (Кузнец), armorer (Бронник), fletcher (Оружейник) или herbalist (Знахарь)";
        }

        // Ремесло по виду вещи; None — вещь ни одному ремеслу не соответствует.
        public static Craft Of(ItemKind kind)
        {
            // Weapons, tools and shields all go to Smith, and bows and ammo both go to Fletcher;
            // any other kind belongs to no craft and gives None.
            switch (kind)
            {
                case ItemKind.Weapon:
                case ItemKind.Tool:
                case ItemKind.Shield: return Craft.Smith;
                case ItemKind.Armor: return Craft.Armorer;
                case ItemKind.Bow:
                case ItemKind.Ammo: return Craft.Fletcher;
                case ItemKind.Cauldron: return Craft.Herbalist;
                default: return Craft.None;
            }
        }
    }
}
