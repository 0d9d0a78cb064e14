/*
 * Converts between Craft values, stored codes, display names and descriptions, and decides which
 * craft owns each item kind. Code gives the stored form and Parse reads it back. Parse also
 * accepts the Russian names, so either form typed by a player resolves to the same craft.
 */
namespace LanneRix.Core
{
    /// <summary>Ремёсла: коды, названия и что каждое делает.</summary>
    public static class Crafts
    {
        public static string Code(Craft craft)
        {
            switch (craft)
            {
                case Craft.Smith: return "smith";
                case Craft.Armorer: return "armorer";
                case Craft.Fletcher: return "fletcher";
                case Craft.Herbalist: return "herbalist";
                default: return "";
            }
        }

        public static Craft Parse(string text)
        {
            // Null becomes empty, and trimming plus ToLowerInvariant make the match ignore case
            // and surrounding spaces. Anything else gives Craft.None.
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "smith":
                case "кузнец":
                    return Craft.Smith;
                case "armorer":
                case "бронник":
                    return Craft.Armorer;
                case "fletcher":
                case "оружейник":
                    return Craft.Fletcher;
                case "herbalist":
                case "знахарь":
                    return Craft.Herbalist;
                default:
                    return Craft.None;
            }
        }

        public static string Name(Craft craft)
        {
            switch (craft)
            {
                case Craft.Smith: return "Кузнец";
                case Craft.Armorer: return "Бронник";
                case Craft.Fletcher: return "Оружейник";
                case Craft.Herbalist: return "Знахарь";
                // None maps to a non-empty word here, unlike Code and Suffix, which return an
                // empty string.
                default: return "нет";
            }
        }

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

        /// <summary>
        /// Text for display only; the actual kind-to-craft mapping lives in Of.
        /// </summary>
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

        /// <summary>
        /// Fletcher is both: it makes single items through bows and stacks through ammo. Herbalist
        /// makes only stacks.
        /// </summary>
        public static bool HasItems(Craft craft) =>
            craft == Craft.Smith || craft == Craft.Armorer || craft == Craft.Fletcher;

        public static bool HasStacks(Craft craft) =>
            craft == Craft.Fletcher || craft == Craft.Herbalist;

        /// <summary>
        /// Hand-written text, so it has to be kept in step with the codes Parse accepts.
        /// </summary>
        public static string CodeList() =>
            "smith (Кузнец), armorer (Бронник), fletcher (Оружейник) или herbalist (Знахарь)";

        /// <summary>
        /// Weapons, tools and shields go to Smith, bows and ammo go to Fletcher, and cauldron
        /// output goes to Herbalist. Every other kind gives Craft.None.
        /// </summary>
        public static Craft Of(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Weapon:
                case ItemKind.Tool:
                case ItemKind.Shield:
                    return Craft.Smith;
                case ItemKind.Armor:
                    return Craft.Armorer;
                case ItemKind.Bow:
                case ItemKind.Ammo:
                    return Craft.Fletcher;
                case ItemKind.Cauldron:
                    return Craft.Herbalist;
                default:
                    return Craft.None;
            }
        }

        /// <summary>
        /// Every craft except None.
        /// </summary>
        public static readonly Craft[] All = { Craft.Smith, Craft.Armorer, Craft.Fletcher, Craft.Herbalist };
    }
}
