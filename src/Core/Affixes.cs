/*
 * Defines item affixes and grades, with string codes for storage and parsing. Codes round-trip
 * through Code and Parse: unknown codes parse to None or Common, and None or Common map back to an
 * empty code. Available chooses the affix pool by item kind and PickTwo draws two distinct affixes
 * from it. Clamp caps a percent, the factor functions turn it into the multipliers the stat
 * patches apply, and Effect writes the matching tooltip line.
 */
using System;

namespace LanneRix.Core
{
    // Аффиксы предмета: процент, не выше HardMaxPercent (и не выше MaxAffixPercent, если он меньше).
    // Состав — по типу: Острота/Закалка/Лёгкость для оружия и лука, Закалка/Лёгкость для
    // инструмента, Закалка/Лёгкость/Крепость для щита и доспеха. Факторы меняют урон,
    // прочность, вес, броню и блок.

    public enum Affix { None, Sharp, Temper, Light, Sturdy }

    public static class Affixes
    {
        /// <summary>
        /// The absolute cap on any affix percent, whatever the configured maximum.
        /// </summary>
        public const float HardMaxPercent = 25f;

        public static string Code(Affix a) => a switch
        {
            Affix.Sharp => "sharp",
            Affix.Temper => "temper",
            Affix.Light => "light",
            Affix.Sturdy => "sturdy",
            _ => "",
        };

        public static Affix Parse(string code) => code switch
        {
            "sharp" => Affix.Sharp,
            "temper" => Affix.Temper,
            "light" => Affix.Light,
            "sturdy" => Affix.Sturdy,
            _ => Affix.None,
        };

        // Что может встать на предмет — по типу предмета.
        static readonly Affix[] WeaponPool = { Affix.Sharp, Affix.Temper, Affix.Light };
        static readonly Affix[] ToolPool = { Affix.Temper, Affix.Light };
        static readonly Affix[] GuardPool = { Affix.Temper, Affix.Light, Affix.Sturdy };
        /// <summary>
        /// Kinds without a pool get an empty array, so PickTwo returns no affixes for them.
        /// </summary>
        static readonly Affix[] NoPool = Array.Empty<Affix>();

        public static Affix[] Available(ItemKind kind) => kind switch
        {
            ItemKind.Weapon or ItemKind.Bow => WeaponPool,
            ItemKind.Tool => ToolPool,
            ItemKind.Shield or ItemKind.Armor => GuardPool,
            _ => NoPool,
        };

        // Два разных аффикса из пула типа (без повторов).
        public static Affix[] PickTwo(ItemKind kind, Random rng)
        {
            Affix[] pool = Available(kind);
            // A pool with fewer than two entries is returned whole.
            if (pool.Length < 2)
            {
                return pool;
            }
            int first = rng.Next(pool.Length);
            // Draws the second index from one fewer slot and shifts it past the first. This gives
            // a distinct, uniform pick without retrying: with 3 entries and first = 1, a second of
            // 0 stays 0 and a second of 1 becomes 2.
            int second = rng.Next(pool.Length - 1);
            if (second >= first)
            {
                second++;
            }
            return new[] { pool[first], pool[second] };
        }

        // Фактический процент: не больше капа и HardMaxPercent; неположительный — ноль.
        public static float Clamp(float percent, float max)
        {
            // The configured max is capped at 25, so a max of 40 acts as 25.
            float limit = max > HardMaxPercent ? HardMaxPercent : max;
            // The negated comparisons make a NaN percent or NaN limit yield zero, as zero or
            // negative values do.
            if (!(percent > 0f) || !(limit > 0f))
            {
                return 0f;
            }
            // Example: a percent of 30 with a max of 20 gives 20, and a percent of 12 gives 12.
            return percent < limit ? percent : limit;
        }

        public static float DamageFactor(float p) => 1f + p / 100f;
        public static float DurabilityFactor(float p) => 1f + 3f * p / 100f;
        /// <summary>
        /// At the 25 cap this factor is 0.5, so a clamped percent never takes weight below half.
        /// </summary>
        public static float WeightFactor(float p) => 1f - 2f * p / 100f;
        public static float ArmorFactor(float p) => 1f + p / 100f;

        /// <summary>
        /// The tooltip numbers match the factors: Temper shows three times p and Light shows twice
        /// p.
        /// </summary>
        public static string Effect(Affix a, float p) => a switch
        {
            Affix.Sharp => $"Острота: +{PathTexts.Num(p)} % урона",
            Affix.Temper => $"Закалка: +{PathTexts.Num(3f * p)} % прочности",
            Affix.Light => $"Лёгкость: −{PathTexts.Num(2f * p)} % веса",
            Affix.Sturdy => $"Крепость: +{PathTexts.Num(p)} % брони и блока",
            _ => "",
        };
    }

    // Сорт предмета: код и имя.

    public enum Grade { Common, Masterpiece, Fine, Good }

    public static class Grades
    {
        public static string Code(Grade g) => g switch
        {
            Grade.Masterpiece => "masterpiece",
            Grade.Fine => "fine",
            Grade.Good => "good",
            _ => "",
        };

        /// <summary>
        /// Unknown or empty codes fall back to Common.
        /// </summary>
        public static Grade Parse(string code) => code switch
        {
            "masterpiece" => Grade.Masterpiece,
            "fine" => Grade.Fine,
            "good" => Grade.Good,
            _ => Grade.Common,
        };

        public static string Name(Grade g) => g switch
        {
            Grade.Masterpiece => "Шедевр",
            Grade.Fine => "Отменное",
            Grade.Good => "Добротное",
            _ => "Обычное",
        };
    }
}
