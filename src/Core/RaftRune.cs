/*
 * Builds the raft rune as two zigzag lines, one above and one below the centre, and stores their
 * segment endpoints as flat x,y float pairs.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    public static class RaftRune
    {
        public const string Glyph = "raft";
        public const int Crests = 2;
        public const float HalfWidth = 0.8f;
        public const float Amplitude = 0.22f;

        public static readonly float[] Rows = { 0.40f, -0.40f };
        public static readonly float[] Strokes = Build();

        private static float[] Build()
        {
            var all = new List<float>();
            foreach (float y in Rows)
                all.AddRange(Wave(Crests, HalfWidth, Amplitude, y));
            return all.ToArray();
        }

        public static float[] Wave(int crests, float halfWidth, float amplitude, float y)
        {
            // Each segment adds four floats, a start point and an end point; a crest count of 0 or
            // less still draws two segments.
            int segments = Math.Max(1, crests) * 2;   // alternating, one per chord
            var o = new List<float>(segments * 4);
            // With two crests and half-width 0.8 there are four segments of width 0.4, so x steps
            // -0.8, -0.4, 0, 0.4, 0.8 while y alternates 0.22 below and above the row; each
            // segment ends where the next begins.
            float dx = 2.0f * halfWidth / segments;
            for (int i = 0; i < segments; i++)
            {
                o.Add(-halfWidth + dx * i);
                o.Add(y + (i % 2 == 0 ? -amplitude : amplitude));
                o.Add(-halfWidth + dx * (i + 1));
                o.Add(y + (i % 2 == 0 ? amplitude : -amplitude));
            }
            return o.ToArray();
        }
    }
}
