/*
 * Holds the cart rules: its prefab, title and right name; how distance pulled is counted and how
 * weight maps to creak; when a cart rights itself or brakes; how much cargo a portal toll takes
 * and from which stacks; and the cart-through-portal request sent as tab-separated text. Every
 * check is a pure function of its arguments. The caller measures positions, weights and timers,
 * decides with these helpers, and then applies the result. Serialize and Parse must agree on the
 * seven-field tab layout. RightName removes tabs and line breaks from names that travel in that
 * format.
 */
using System;
using System.Globalization;

namespace LanneRix.Core
{
    // Телега: право на освящение, титул и руна.
    public static class Cart
    {
        public const string Prefab = "Cart";
        public const string DefaultRight = "Тачка Тьяльви";
        public const string Title = "Тягловый ярл";
        public const string TitleCode = "cart:1";
        public const string RuneKey = "cart";

        public static bool TryParseTitle(string code)
        {
            return code == TitleCode;
        }

        // Имя права для серверных строк: без табуляции и переводов строки — они
        // разделители, и не длиннее 40 знаков.
        public static string RightName(string setting)
        {
            // Example: a null setting gives "". A 50-character name is cut to 40 characters, then
            // trimmed again so no trailing space is left at the cut.
            var s = (setting ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= 40 ? s : s.Substring(0, 40).Trim();
        }
    }

    // Ход телеги: засчитываемый шаг, скрип от веса, самоподъём и торможение.
    public static class CartRules
    {
        public const double MinStep = 0.5;
        public const double MaxSpeed = 12.0;

        public const float PullMaxDistance = 8.0f;
        public const float CreakFullWeight = 2000f;

        public const float FlippedUp = 0.25f;
        public const float BrakeUp = 0.5f;

        // Длина шага по горизонтали или ноль, если шаг короче MinStep
        // или быстрее MaxSpeed за прошедшее время.
        public static float PullStep(float x0, float z0, float x1, float z1, float seconds)
        {
            // Only horizontal X/Z movement counts. The sum is done in double precision.
            var d = Math.Sqrt((double)(x1 - x0) * (x1 - x0) + (double)(z1 - z0) * (z1 - z0));
            // A step counts only if it is at least 0.5 and no longer than 12 times the elapsed
            // seconds, with seconds floored at 1. Examples: 0.3 gives 0; 5 in 0.2 s gives 5, since
            // the limit is 12; 30 in 2 s gives 0, since the limit is 24. The negated comparison
            // also rejects NaN.
            if (!(d >= MinStep) || d > MaxSpeed * Math.Max(1f, seconds))
            {
                return 0f;
            }
            return (float)d;
        }

        // Доля скрипа от веса, 0..1.
        public static float Creak(float weight)
        {
            // Creak scales linearly up to CreakFullWeight. Examples: 500 gives 0.25, 3000 gives 1.
            // Zero, negative and NaN weights give 0.
            return !(weight > 0f) ? 0f : (weight < CreakFullWeight ? weight / CreakFullWeight : 1f);
        }

        // Встаёт сама, если пролежала не меньше delay и свободна; при delay ≤ 0 — никогда.
        public static bool RightsItself(float downSeconds, float delay, bool attached, bool inUse)
        {
            // All conditions must hold: a positive delay, enough time lying down, not attached,
            // and not in use.
            return delay > 0f && downSeconds >= delay && !attached && !inUse;
        }

        // Тормозит, когда торможение включено, телега не впряжена и стоит достаточно прямо.
        public static bool Brakes(bool enabled, bool attached, float upY)
        {
            // upY below 0.5 counts as too tilted to brake.
            return enabled && !attached && upY >= BrakeUp;
        }
    }

    // Пошлина телеги у портала: доля груза.
    public static class CartToll
    {
        // Сколько из total берём: доля с округлением вверх, но не меньше одной штуки.
        public static int Take(int total, double share)
        {
            // A total of 0 or less, or a share that is not positive (including NaN), takes
            // nothing. A share of 1 or more takes the whole total.
            if (total <= 0 || !(share > 0.0))
            {
                return 0;
            }
            if (share >= 1.0)
            {
                return total;
            }
            // The small epsilon stops floating-point noise from rounding up an extra item.
            // Example: 10 × 0.3 gives 3.0000000000000004, which yields 3, not 4. Other examples:
            // 10 × 0.25 gives 3; 7 × 0.1 gives 1, the minimum of one item.
            var wanted = (int)System.Math.Ceiling(total * share - 1e-9);
            return wanted >= 1 ? (wanted > total ? total : wanted) : 1;
        }

        // По каждой стопке отдельно.
        public static int[] Take(System.Collections.Generic.IList<int> totals, double share)
        {
            // The result has one entry per input total, in the same order.
            var taken = new int[totals.Count];
            for (var i = 0; i < totals.Count; i++)
            {
                taken[i] = Take(totals[i], share);
            }
            return taken;
        }

        // Снимает take штук, начиная с конца списка стопок.
        public static int[] FromStacks(System.Collections.Generic.IList<int> stacks, int take)
        {
            var del = new int[stacks.Count];
            // Items are removed from the last stack backwards. Example: stacks [5,3,4] with take 6
            // gives [0,2,4]. Negative stacks count as empty. If take exceeds the total held, the
            // returned amounts add up to less than take.
            for (var i = stacks.Count - 1; i >= 0 && take > 0; i--)
            {
                var part = System.Math.Min(System.Math.Max(0, stacks[i]), take);
                del[i] = part;
                take -= part;
            }
            return del;
        }

        // Пошлина берётся, только если доля положительна и ни портал, ни мир не пропускают всё.
        public static bool Due(double share, bool portalAllowsAll, bool worldTeleportsAll)
        {
            return share > 0.0 && !portalAllowsAll && !worldTeleportsAll;
        }
    }

    // Запрос на проход телеги через портал: ключи телеги и портала, положение и поворот.
    public sealed class CartPortalRequest
    {
        public string Cart = "";
        public string Portal = "";
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public uint Revision;

        public string Serialize()
        {
            // Seven tab-separated fields in the order Parse reads them. Floats use the round-trip
            // "R" format, so they parse back to the same values.
            return string.Join("\t", new[]
            {
                Cart, Portal, F(X), F(Y), F(Z), F(Yaw),
                Revision.ToString(CultureInfo.InvariantCulture),
            });
        }

        public static CartPortalRequest Parse(string arg)
        {
            var p = (arg ?? "").Split('\t');
            var r = new CartPortalRequest();
            // Exactly seven fields are required. Both keys must be accepted by
            // Sea.TryParseShipKey, whose parsed values are discarded. Coordinates and yaw must be
            // finite and under 1,000,000 in magnitude. The revision must be plain digits, with no
            // sign or whitespace. Any failure returns null, so fields set partway through are
            // never seen.
            if (p.Length != 7
                || !Sea.TryParseShipKey(p[0], out _, out _)
                || !Sea.TryParseShipKey(p[1], out _, out _)
                || !P(p[2], out r.X) || !P(p[3], out r.Y) || !P(p[4], out r.Z) || !P(p[5], out r.Yaw)
                || !uint.TryParse(p[6], NumberStyles.None, CultureInfo.InvariantCulture, out r.Revision))
            {
                return null;
            }
            r.Cart = p[0];
            r.Portal = p[1];
            return r;
        }

        private static string F(float v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static bool P(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !float.IsNaN(v) && !float.IsInfinity(v) && System.Math.Abs(v) < 1000000f;
        }
    }
}
