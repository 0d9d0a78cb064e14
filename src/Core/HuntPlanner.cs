using System;
using System.Globalization;

namespace LanneRix.Core
{
    //  чистое ядро заказных охот: геометрия точки спавна, срок охоты и её теги.
    public static class HuntPlanner
    {
        //  точка в кольце (min..max) вокруг (cx,cz) ─ равномерно по площади кольца.
        public static void RingPoint(Random rng, double cx, double cz, double min, double max,
            out double x, out double z)
        {
            // Taking the square root of a uniform draw between min² and max² spreads points evenly
            // by area; a plain uniform radius would crowd them near the centre. Example: min 10,
            // max 20, draw 0.5 gives r = sqrt(250) ≈ 15.8.
            double r = Math.Sqrt(min * min + rng.NextDouble() * (max * max - min * min));
            double a = rng.NextDouble() * 2 * Math.PI;
            x = cx + r * Math.Cos(a);
            z = cz + r * Math.Sin(a);
        }

        //  охота кончилась, когда срок вышел вместе с запасом grace, или когда срок вышел и боя больше нет.
        public static bool Expired(double now, double expiresAt, bool fighting, double grace)
        {
            // While a fight goes on, the hunt lasts up to grace seconds past its deadline; with no
            // fight it ends exactly at expiresAt.
            return now >= expiresAt + grace || (now >= expiresAt && !fighting);
        }

        //  тег охоты ─ секунды её начала.
        public static string Tag(double startedAt)
        {
            // The fraction is truncated, so two hunts started within the same second get the same
            // tag.
            return ((long)startedAt).ToString(CultureInfo.InvariantCulture);
        }

        //  «вид:тег», а при номере больше одного ─ «вид:тег/номер».
        public static string Reason(string kind, double startedAt, int n)
        {
            // Example: kind "hunt", start 1234.7, n 3 gives "hunt:1234/3"; n of 0 or 1 gives no
            // suffix.
            return kind + ":" + Tag(startedAt) + (n > 1 ? "/" + n.ToString(CultureInfo.InvariantCulture) : "");
        }
    }
}
