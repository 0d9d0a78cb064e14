/*
 * Writes records as tab-separated lines and reads numbers with the invariant culture, so the text
 * is the same on any locale. Writers clean each field first. Readers come in two forms: a lenient
 * one that yields zero, and a strict one that throws with the line number.
 */
using System;
using System.Globalization;
using System.Text;

namespace LanneRix.Core
{
    /// <summary>Строки записей через табуляцию и числа в инвариантной культуре.</summary>
    internal static class Fields
    {
        /// <summary>
        /// Null becomes empty, tabs and newlines become spaces, and CR is dropped, so a field can
        /// never split a record.
        /// </summary>
        public static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace("\r", "");

        public static void Line(StringBuilder sb, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                sb.Append(Clean(fields[i]));
            }
            sb.Append('\n');
        }

        public static string I(int v) => v.ToString(Inv);

        public static string L(long v) => v.ToString(Inv);

        /// <summary>
        /// The "R" format round-trips, so Flt or FloatAt reads back the same value.
        /// </summary>
        public static string F(float v) => v.ToString("R", Inv);

        public static string D(double v) => v.ToString("R", Inv);

        /// <summary>
        /// Lenient: empty or bad text gives 0, which cannot be told apart from a stored 0.
        /// </summary>
        public static int Int(string s) => int.TryParse(s, NumberStyles.Integer, Inv, out int value) ? value : 0;

        public static float Flt(string s) => float.TryParse(s, NumberStyles.Float, Inv, out float value) ? value : 0f;

        public static double Dbl(string s) => double.TryParse(s, NumberStyles.Float, Inv, out double value) ? value : 0d;

        public static int IntAt(string s, int line)
        {
            if (!int.TryParse(s, NumberStyles.Integer, Inv, out int value))
                throw new FormatException(string.Format("строка {0}: «{1}» — не целое число", line, s));
            return value;
        }

        public static long LongAt(string s, int line)
        {
            if (!long.TryParse(s, NumberStyles.Integer, Inv, out long value))
                throw new FormatException(string.Format("строка {0}: «{1}» — не целое число", line, s));
            return value;
        }

        public static float FloatAt(string s, int line)
        {
            if (!float.TryParse(s, NumberStyles.Float, Inv, out float value))
                throw new FormatException(string.Format("строка {0}: «{1}» — не число", line, s));
            return value;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
