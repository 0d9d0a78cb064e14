/*
 * Immutable description of one rune: where it is earned (saga tier, craft or trial), which stat it
 * changes and which glyph draws it.
 */
namespace LanneRix.Core
{
    // One runestone rune. Named runes are taught by a saga (Tier) or
    // a Kell trial (Trial), craft runes by a craft rank. The percent each
    // rune gives comes from RunePercents.
    public sealed class RuneDef
    {
        public readonly string Code;
        public readonly string Name;
        public readonly int Tier;       // 1..7, a saga level; 0 for a craft or trial rune
        public readonly Craft Craft;    // Craft.None for a saga or a trial rune
        public readonly RuneStat Stat;
        public readonly string Trial;   // "" or "kell" / "kell_plus": won here, not in a saga
        public readonly string Glyph;   // "" = no glyph

        /// <summary>
        /// Null trial or glyph is stored as "", so callers such as Runes.Level can test r.Trial !=
        /// "" without a null check.
        /// </summary>
        public RuneDef(string code, string name, int tier, Craft craft, RuneStat stat, string trial = "", string glyph = "")
        {
            Trial = trial ?? "";
            Glyph = glyph ?? "";
            Code = code; Name = name; Tier = tier; Craft = craft; Stat = stat;
        }

        // The three elemental resistances: no percent, the effect is the same
        // for everyone.
        public bool IsResistance { get { return Stat == RuneStat.Poison || Stat == RuneStat.Frost || Stat == RuneStat.Fire; } }
    }
}
