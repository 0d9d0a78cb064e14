/*
 * Builds the cart glyph as a flat array of line segments of four floats each (x1, y1, x2, y2): a
 * regular polygon rim and diameter spokes, centred on the origin. Strokes is computed once, with 8
 * sides, 4 spokes and radius 0.8.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    public static class CartRune
    {
        public const string Glyph = "cart";

        public const int Sides = 8;
        public const int Spokes = 4;
        public const float Radius = 0.8f;

        public static readonly float[] Strokes = Wheel(Sides, Spokes, Radius);

        /// <summary>
        /// Многоугольное колесо со спицами, отрезками по четыре числа. Первая вершина и первая
        /// спица смотрят вверх.
        /// </summary>
        public static float[] Wheel(int sides, int spokes, float radius)
        {
            sides = Math.Max(3, sides);
            spokes = Math.Max(0, spokes);

            // The capacity is exact: 8 sides plus 4 spokes give 12 segments, or 48 floats.
            var strokes = new List<float>((sides + spokes) * 4);
            for (int i = 0; i < sides; i++)
            {
                Point(i, sides, radius, out float ax, out float ay);
                // For the last side, Point(sides) is a full turn past Point(0), so this edge
                // closes the rim.
                Point(i + 1, sides, radius, out float bx, out float by);
                strokes.Add(ax); strokes.Add(ay); strokes.Add(bx); strokes.Add(by);
            }
            for (int i = 0; i < spokes; i++)
            {
                // Each spoke is a full diameter from (x, y) to (-x, -y), spaced π/spokes apart, so
                // 4 spokes give 8 rays at 45° steps. spokes = 0 leaves a bare rim.
                double a = Math.PI / 2 + i * Math.PI / spokes;
                float x = (float)(radius * Math.Cos(a));
                float y = (float)(radius * Math.Sin(a));
                strokes.Add(x); strokes.Add(y); strokes.Add(-x); strokes.Add(-y);
            }
            return strokes.ToArray();
        }

        static void Point(int i, int sides, float radius, out float x, out float y)
        {
            double a = Math.PI / 2 + i * 2 * Math.PI / sides;
            x = (float)(radius * Math.Cos(a));
            y = (float)(radius * Math.Sin(a));
        }
    }
}
