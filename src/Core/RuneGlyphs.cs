/*
 * Static table of rune glyph shapes, each a name with a flat list of stroke coordinates, and a
 * lookup by name. Every array holds whole strokes of four numbers, so its length is a multiple of
 * four and stroke k sits at indices 4k to 4k+3. RuneDef.Glyph values such as "isa" and "algiz" are
 * looked up here through Get, and a renderer can draw each stroke as a segment from (x1,y1) to
 * (x2,y2). For example, the isa entry { 0, -1, 0, 1 } is a single stroke from the bottom centre
 * straight up to the top centre.
 */
using System;

namespace LanneRix.Core
{
    // Stroke data for rune glyphs in the Northern futhark, in [-1;1] space with
    // (0,0) at the cell centre and y growing upward: four numbers per stroke
    // (x1,y1,x2,y2).
    public static class RuneGlyphs
    {
        /// <summary>
        /// The names are distinct, so Get can stop at the first match. The entry order has no
        /// effect on lookups.
        /// </summary>
        public static readonly RuneGlyph[] All = new RuneGlyph[]
        {
            new RuneGlyph("algiz", new float[] { 0f, -1f, 0f, 1f, 0f, 0.1f, -0.55f, 0.85f, 0f, 0.1f, 0.55f, 0.85f }), // winter (Kell+)
            new RuneGlyph("tiwaz", new float[] { 0f, -1f, 0f, 1f, 0f, 1f, -0.55f, 0.45f, 0f, 1f, 0.55f, 0.45f }),
            new RuneGlyph("sowilo", new float[] { 0.4f, 1f, -0.4f, 0.33f, -0.4f, 0.33f, 0.4f, -0.33f, 0.4f, -0.33f, -0.4f, -1f }),
            new RuneGlyph("othala", new float[] { 0f, 1f, 0.5f, 0.3f, 0.5f, 0.3f, 0f, -0.4f, 0f, -0.4f, -0.5f, 0.3f, -0.5f, 0.3f, 0f, 1f, 0.2f, -0.12f, 0.55f, -1f, -0.2f, -0.12f, -0.55f, -1f }),
            new RuneGlyph("raido", new float[] { -0.4f, -1f, -0.4f, 1f, -0.4f, 1f, 0.4f, 0.6f, 0.4f, 0.6f, -0.4f, 0.15f, -0.4f, 0.15f, 0.45f, -1f }),
            new RuneGlyph("gebo", new float[] { -0.6f, -0.8f, 0.6f, 0.8f, -0.6f, 0.8f, 0.6f, -0.8f }),
            new RuneGlyph("kenaz", new float[] { 0.35f, 1f, -0.35f, 0f, -0.35f, 0f, 0.35f, -1f }),
            new RuneGlyph("berkana", new float[] { -0.4f, -1f, -0.4f, 1f, -0.4f, 1f, 0.35f, 0.5f, 0.35f, 0.5f, -0.4f, 0f, -0.4f, 0f, 0.35f, -0.5f, 0.35f, -0.5f, -0.4f, -1f }),
            new RuneGlyph("fehu", new float[] { -0.35f, -1f, -0.35f, 1f, -0.35f, 0.45f, 0.45f, 0.95f, -0.35f, -0.05f, 0.45f, 0.45f }),
            new RuneGlyph("eihwaz", new float[] { 0f, -1f, 0f, 1f, 0f, 1f, 0.4f, 0.65f, 0f, -1f, -0.4f, -0.65f }),
            new RuneGlyph("nauthiz", new float[] { 0f, -1f, 0f, 1f, -0.45f, 0.4f, 0.45f, -0.4f }),
            new RuneGlyph("isa", new float[] { 0f, -1f, 0f, 1f }), // rime (Kell)
            new RuneGlyph("jera", new float[] { -0.45f, 0.35f, 0.05f, 0.85f, -0.45f, 0.35f, 0.05f, -0.15f, 0.45f, -0.35f, -0.05f, 0.15f, 0.45f, -0.35f, -0.05f, -0.85f }),
            new RuneGlyph("perthro", new float[] { -0.4f, -1f, -0.4f, 1f, -0.4f, 1f, 0.35f, 0.6f, 0.35f, 0.6f, -0.1f, 0.2f, -0.4f, -1f, 0.35f, -0.6f, 0.35f, -0.6f, -0.1f, -0.2f }),
            new RuneGlyph("laguz", new float[] { 0f, -1f, 0f, 1f, 0f, 1f, 0.5f, 0.45f }),
            new RuneGlyph("hagalaz", new float[] { -0.4f, -1f, -0.4f, 1f, 0.4f, -1f, 0.4f, 1f, -0.4f, 0.3f, 0.4f, -0.3f }),
            new RuneGlyph("thurisaz", new float[] { 0f, -1f, 0f, 1f, 0f, 0.55f, 0.5f, 0f, 0.5f, 0f, 0f, -0.55f }),
            new RuneGlyph("ingwaz", new float[] { 0f, 0.9f, 0.5f, 0f, 0.5f, 0f, 0f, -0.9f, 0f, -0.9f, -0.5f, 0f, -0.5f, 0f, 0f, 0.9f }),
            new RuneGlyph("dagaz", new float[] { -0.5f, -1f, -0.5f, 1f, -0.5f, 1f, 0.5f, -1f, 0.5f, -1f, 0.5f, 1f, 0.5f, 1f, -0.5f, -1f }),
            new RuneGlyph("ehwaz", new float[] { -0.45f, -1f, -0.45f, 1f, -0.45f, 1f, 0f, 0.5f, 0f, 0.5f, 0.45f, 1f, 0.45f, 1f, 0.45f, -1f }),
            new RuneGlyph("uruz", new float[] { -0.4f, -1f, -0.4f, 1f, -0.4f, 1f, 0.4f, 0.4f, 0.4f, 0.4f, 0.4f, -1f }),
            new RuneGlyph("ansuz", new float[] { 0f, -1f, 0f, 1f, 0f, 1f, 0.5f, 0.45f, 0f, 0.4f, 0.5f, -0.15f }),
            new RuneGlyph("wunjo", new float[] { -0.3f, -1f, -0.3f, 1f, -0.3f, 1f, 0.35f, 0.55f, 0.35f, 0.55f, -0.3f, 0.1f }),
            new RuneGlyph("mannaz", new float[] { -0.45f, -1f, -0.45f, 1f, 0.45f, -1f, 0.45f, 1f, -0.45f, 1f, 0.45f, 0.2f, 0.45f, 1f, -0.45f, 0.2f })
        };

        // Stroke data by glyph name. Unknown name, null.
        public static float[] Get(string name)
        {
            // Linear scan over a small fixed table; the cost is a few dozen string comparisons at
            // most.
            foreach (RuneGlyph g in All)
            {
                // Ordinal and case-sensitive: "Isa" or " isa" finds nothing, unlike Runes.Find,
                // which trims and lowercases.
                if (string.Equals(g.Name, name, StringComparison.Ordinal)) return g.Strokes;
            }
            // Also reached for a null name, because string.Equals with null never matches a
            // non-null glyph name.
            return null;
        }
    }
}
