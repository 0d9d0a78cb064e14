/*
 * Decides which titles a player may wear and how title codes are read, rewritten in canonical form
 * and named. Four kinds of code are handled (craft rank, saga, sea and quarry), each tried by its
 * own parser. Earned checks one code against a profile, while Available lists every code the
 * profile qualifies for in the canonical form Normalize produces, so the two agree once a code is
 * normalized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core
{
    /// <summary>What can be worn: a craft at a rank, a saga pass, a sea right or a quarry rank.
    ///
    /// Codes look like "smith:1" or "saga:3:pass".  <see cref="Normalize"/> gives a code its
    /// canonical form, and <see cref="Available"/> is what you can wear at all.</summary>
    public static class Titles
    {
        public static string Code(Craft craft, int rank)
        {
            // The canonical craft form: the craft's code, a colon and the rank as invariant
            // digits.
            return Crafts.Code(craft) + ":" + rank.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string code, out Craft craft, out int rank)
        {
            craft = Craft.None;
            rank = 0;
            int colon = (code ?? "").IndexOf(':');
            // A missing colon, or one at the start, is refused before Substring runs.
            if (colon <= 0)
            {
                return false;
            }
            craft = Crafts.Parse(code.Substring(0, colon));
            // NumberStyles.Integer accepts surrounding whitespace and a sign, so a craft code
            // followed by " +2" parses as rank 2; only ranks 1 to 3 exist. A saga code such as
            // "saga:3:pass" cannot pass, since "3:pass" is not an integer.
            return craft != Craft.None &&
                   int.TryParse(code.Substring(colon + 1), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out rank) &&
                   rank >= 1 && rank <= 3;
        }

        public static bool Earned(Profile p, string code)
        {
            Craft craft;
            int rank;
            // Kinds are tried in turn; a code that fits none is not earned.
            if (TryParse(code, out craft, out rank))
            {
                // Chapters are compared directly, so five chapters earn ranks 1 to 3.
                return p.Of(craft).Chapters >= rank;
            }
            int tier;
            bool full;
            if (Sagas.TryParseTitle(code, out tier, out full))
            {
                SagaProgress saga;
                // Awarded of 1 earns the pass title and 2 the full one; a tier never played earns
                // neither.
                return p.Sagas.TryGetValue(tier, out saga) && saga.Awarded >= (full ? 2 : 1);
            }
            if (Sea.TryParseTitle(code, out full))
            {
                return p.SeaAwarded >= (full ? 2 : 1);
            }
            QuarryKind kind;
            int rankName;
            // The quarry rank must not exceed the awards counted for that kind.
            return Quarry.TryParseTitle(code, out kind, out rankName) &&
                   p.QuarryAwarded[kind.Index] >= rankName;
        }

        /// <summary>What a title means, with craft ranks in a form that does not depend on how the
        /// player spelled them.  Unknown codes give an empty string.</summary>
        public static string Normalize(string code)
        {
            Craft craft;
            int rank;
            if (TryParse(code, out craft, out rank))
            {
                // Rebuilding from the parsed values drops any whitespace, sign or leading zeros
                // the input had.
                return Code(craft, rank);
            }
            bool full;
            if (Sea.TryParseTitle(code, out full))
            {
                return Sea.TitleCode(full);
            }
            QuarryKind kind;
            int rankName;
            if (Quarry.TryParseTitle(code, out kind, out rankName))
            {
                return kind.TitleCode(rankName);
            }
            int tier;
            // Saga codes are tried last; anything still unparsed becomes an empty string.
            if (!Sagas.TryParseTitle(code, out tier, out full))
            {
                return "";
            }
            return Sagas.TitleCode(tier, full);
        }

        public static string Name(string code)
        {
            Craft craft;
            int rank;
            if (TryParse(code, out craft, out rank))
            {
                // Same order of parsers as Normalize, returning display names instead of codes.
                return Ranks.Title(craft, rank);
            }
            bool full;
            if (Sea.TryParseTitle(code, out full))
            {
                return Sea.Title(full);
            }
            QuarryKind kind;
            int rankName;
            if (Quarry.TryParseTitle(code, out kind, out rankName))
            {
                return kind.Title(rankName);
            }
            int tier;
            if (!Sagas.TryParseTitle(code, out tier, out full))
            {
                return "";
            }
            return Sagas.Title(tier, full);
        }

        /// <summary>Everything this player may wear, coded as in <see cref="Normalize"/>.</summary>
        public static List<string> Available(Profile p)
        {
            List<string> all = new List<string>();
            foreach (Craft craft in Crafts.All)
            {
                // Craft ranks are capped at 3, so five chapters add ranks 1, 2 and 3.
                for (int rank = 1; rank <= Math.Min(p.Of(craft).Chapters, 3); rank++)
                {
                    all.Add(Code(craft, rank));
                }
            }
            for (int tier = 1; tier <= Sagas.Count; tier++)
            {
                SagaProgress saga;
                if (!p.Sagas.TryGetValue(tier, out saga))
                {
                    continue;
                }
                // A full saga adds both its pass title and its full title.
                if (saga.Awarded >= 1)
                {
                    all.Add(Sagas.TitleCode(tier, false));
                }
                if (saga.Awarded >= 2)
                {
                    all.Add(Sagas.TitleCode(tier, true));
                }
            }
            if (p.SeaAwarded >= 1)
            {
                all.Add(Sea.TitleCode(false));
            }
            if (p.SeaAwarded >= 2)
            {
                all.Add(Sea.TitleCode(true));
            }
            foreach (QuarryKind kind in Quarry.Kinds)
            {
                // Quarry ranks are capped at 4 for each kind, counted from that kind's awards.
                for (int rank = 1; rank <= Math.Min(p.QuarryAwarded[kind.Index], 4); rank++)
                {
                    all.Add(kind.TitleCode(rank));
                }
            }
            return all;
        }
    }
}
