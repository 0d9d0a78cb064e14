/*
 * Maps affixes to stable codes and back, chooses which affixes an item kind may roll, and caps
 * percents. It also turns a percent into the stat multipliers and tooltip lines that the patches
 * use. Effect scales the shown numbers exactly as the factors do, so the text matches the change
 * actually applied.
 */
namespace LanneRix.Core
{
    /// <summary>Свойства изделий: коды, наборы по роду вещи, множители и описания.</summary>
    public static class Affixes
    {
        public const float HardMaxPercent = 25f;

        public static string Code(Affix affix)
        {
            switch (affix)
            {
                case Affix.Sharp: return "sharp";
                case Affix.Temper: return "temper";
                case Affix.Light: return "light";
                case Affix.Sturdy: return "sturdy";
                default: return "";
            }
        }

        /// <summary>
        /// Exact, case-sensitive match. Null or unknown codes give Affix.None.
        /// </summary>
        public static Affix Parse(string code)
        {
            switch (code)
            {
                case "sharp": return Affix.Sharp;
                case "temper": return Affix.Temper;
                case "light": return Affix.Light;
                case "sturdy": return Affix.Sturdy;
                default: return Affix.None;
            }
        }

        /// <summary>
        /// Returns the shared static pools, so writing into a returned array changes it for all
        /// later calls. Kinds without affixes get the empty pool.
        /// </summary>
        public static Affix[] Available(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Weapon:
                case ItemKind.Bow:
                    return WeaponPool;
                case ItemKind.Tool:
                    return ToolPool;
                case ItemKind.Shield:
                case ItemKind.Armor:
                    return GuardPool;
                default:
                    return NoPool;
            }
        }

        public static Affix[] PickTwo(ItemKind kind, System.Random rng)
        {
            Affix[] pool = Available(kind);
            // Pools with fewer than two entries are returned whole.
            if (pool.Length < 2) return pool;
            int first = rng.Next(pool.Length);
            int second = rng.Next(pool.Length - 1);
            // Shifting past first makes the two picks distinct. Example: with length 3 and first
            // 1, a draw of 0 stays 0 and a draw of 1 becomes 2.
            if (second >= first) second++;
            return new Affix[] { pool[first], pool[second] };
        }

        public static float Clamp(float percent, float max)
        {
            // The limit is max capped at 25, and NaN or non-positive inputs give 0. Example:
            // percent 30 with max 40 gives 25.
            float limit = max > HardMaxPercent ? HardMaxPercent : max;
            if (!(percent > 0f) || !(limit > 0f)) return 0f;
            return percent < limit ? percent : limit;
        }

        public static float DamageFactor(float p) => 1f + p / 100f;

        /// <summary>
        /// Temper triples the percent and Light doubles it, so at 25 percent durability is
        /// multiplied by 1.75 and weight by 0.5.
        /// </summary>
        public static float DurabilityFactor(float p) => 1f + 3f * p / 100f;

        public static float WeightFactor(float p) => 1f - 2f * p / 100f;

        public static float ArmorFactor(float p) => 1f + p / 100f;

        public static string Effect(Affix affix, float p)
        {
            switch (affix)
            {
                case Affix.Sharp: return "Острота: +" + PathTexts.Num(p) + " % урона";
                case Affix.Temper: return "Закалка: +" + PathTexts.Num(3f * p) + " % прочности";
                case Affix.Light: return "Лёгкость: −" + PathTexts.Num(2f * p) + " % веса";
                case Affix.Sturdy: return "Крепость: +" + PathTexts.Num(p) + " % брони и блока";
                default: return "";
            }
        }

        private static readonly Affix[] WeaponPool = { Affix.Sharp, Affix.Temper, Affix.Light };
        private static readonly Affix[] ToolPool = { Affix.Temper, Affix.Light };
        private static readonly Affix[] GuardPool = { Affix.Temper, Affix.Light, Affix.Sturdy };
        private static readonly Affix[] NoPool = new Affix[0];
    }
}
