/*
 * Appends line-segment strokes to a caller-owned float list, four floats per stroke. Arc computes
 * points around a circle and joins each consecutive pair. Circle passes Arc a full 360° sweep, and
 * Node adds a zero-length centre stroke after the circle. The list is never cleared, so repeated
 * calls accumulate strokes.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    /// <summary>
    /// Mechanic-free shape geometry for stone strokes.
    /// </summary>
    public static class RuneShapes
    {
        /// <summary>
        /// An arc centred at (cx, cy) with radius r, swept from fromDeg to toDeg.
        /// Each chord is one [x0, y0, x1, y1] stroke.
        /// </summary>
        public static void Arc(List<float> strokes, float cx, float cy, float r,
            float fromDeg, float toDeg, int segments)
        {
            if (strokes == null) throw new ArgumentNullException(nameof(strokes));
            if (segments < 1 || r <= 0f) throw new ArgumentOutOfRangeException(nameof(segments),
                "arc needs segments ≥ 1 and r > 0");
            // A sweep within 0.001° of a full turn counts as closed. The last point then reuses
            // the first exactly, rather than a recomputed point that floating error could shift.
            bool closed = Math.Abs(toDeg - fromDeg) >= 360f - 1e-3f;
            float px = 0f, py = 0f, firstX = 0f, firstY = 0f;
            for (int i = 0; i <= segments; i++)
            {
                float x, y;
                if (closed && i == segments)
                {
                    x = firstX;
                    y = firstY;
                }
                else
                {
                    // The angle interpolates linearly in degrees: from 0 to 90 with 3 segments
                    // gives 0, 30, 60 and 90.
                    double ang = (fromDeg + (toDeg - fromDeg) * i / (double)segments)
                                 * Math.PI / 180.0;
                    x = cx + Snap(r * Math.Cos(ang));
                    y = cy + Snap(r * Math.Sin(ang));
                }
                // The first point only seeds the chain, so segments+1 points yield exactly
                // segments strokes.
                if (i == 0)
                {
                    firstX = x;
                    firstY = y;
                }
                else
                {
                    strokes.Add(px);
                    strokes.Add(py);
                    strokes.Add(x);
                    strokes.Add(y);
                }
                px = x;
                py = y;
            }
        }

        /// <summary>
        /// A full closed circle centred at (cx, cy) with radius r. Starts at 90°
        /// and sweeps around the whole ring.
        /// </summary>
        public static void Circle(List<float> strokes, float cx, float cy, float r, int segments)
            => Arc(strokes, cx, cy, r, 90f, 450f, segments);

        /// <summary>Circle plus a zero-length stroke at the centre.</summary>
        public static void Node(List<float> strokes, float cx, float cy, float r, int segments)
        {
            Circle(strokes, cx, cy, r, segments);
            strokes.Add(cx);
            strokes.Add(cy);
            strokes.Add(cx);
            strokes.Add(cy);
        }

        /// <summary>
        /// Clears tiny cosine or sine residue: cos 90° ≈ 6e-17 becomes 0.
        /// </summary>
        private static float Snap(double v)
            => Math.Abs(v) < 1e-6 ? 0f : (float)v;
    }
}
