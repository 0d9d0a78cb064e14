/*
 * Turns progress counters into title codes, display names and ranks. A title code is a short
 * "key:number" string; each check in Titles tries every title family in turn and the first parser
 * that accepts the code decides the family. Earned tests whether a profile still qualifies for a
 * code, Highest finds the best code in the same family, and Upgrade uses both to raise the stored
 * title without switching families. Available lists the best code per family, skipping families
 * with nothing earned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core
{
    /// <summary>
    /// Rank 0 is the starting rank and 3 the highest; there are exactly four rank names.
    /// </summary>
    public static class Ranks
    {
        public const int Count = 4;

        private static readonly string[] Names =
        {
            "Подмастерье", "Умелец", "Мастер", "Великий мастер"
        };

        public static string Name(int rank)
        {
            // Out-of-range ranks are clamped, so -1 names rank 0 and 9 names rank 3.
            return Names[Clamp(rank)];
        }

        public static string Title(Craft craft, int rank)
        {
            if (craft == Craft.None) return Name(rank);
            return Name(rank) + "-" + Crafts.Suffix(craft);
        }

        public static string Stamp(Craft craft, int rank, string name)
        {
            return Title(craft, rank) + " " + name;
        }

        /// <summary>
        /// rankXp is indexed by rank + 1 and must have at least Count entries; from rank 1 it
        /// returns rankXp[2], and from rank 3 it returns -1 because there is no next rank.
        /// </summary>
        public static int NextXp(int rank, int[] rankXp)
        {
            if (rank + 1 >= Count) return -1;
            return rankXp[rank + 1];
        }

        private static int Clamp(int rank)
        {
            if (rank < 0) return 0;
            if (rank >= Count) return Count - 1;
            return rank;
        }
    }

    public static class Titles
    {
        /// <summary>
        /// Produces a craft title code from the craft code and an invariant-culture rank, so
        /// TryParse reads the same digits on any locale.
        /// </summary>
        public static string Code(Craft craft, int rank)
        {
            return Crafts.Code(craft) + ":" + rank.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only ranks 1..3: rank 0 has no title, and anything above the last rank is
        /// rejected.
        /// </summary>
        public static bool TryParse(string code, out Craft craft, out int rank)
        {
            craft = Craft.None;
            rank = 0;
            int colon = (code ?? "").IndexOf(':');
            // A missing colon or one at position 0 fails early, before the code is split.
            if (colon <= 0) return false;
            craft = Crafts.Parse(code.Substring(0, colon));
            return craft != Craft.None
                && int.TryParse(code.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out rank)
                && rank >= 1 && rank < Ranks.Count;
        }

        /// <summary>
        /// Families are tried in a fixed order; each family has its own key, so only the matching
        /// parser accepts a code. Saga and sea codes need two awards for the hero form and one for
        /// the plain form.
        /// </summary>
        public static bool Earned(Profile p, string code)
        {
            Craft craft;
            int rank;
            if (TryParse(code, out craft, out rank))
                return p.Of(craft).Chapters >= rank;

            int sagaTier;
            bool hero;
            if (Sagas.TryParseTitle(code, out sagaTier, out hero))
            {
                SagaProgress saga;
                if (p.Sagas.TryGetValue(sagaTier, out saga))
                    return saga.Awarded >= (hero ? 2 : 1);
                return false;
            }

            bool seaHero;
            if (Sea.TryParseTitle(code, out seaHero))
                return p.SeaAwarded >= (seaHero ? 2 : 1);

            QuarryKind kind;
            int tier;
            if (Quarry.TryParseTitle(code, out kind, out tier))
                return p.QuarryAwarded[kind.Index] >= tier;

            if (Widow.TryParseTitle(code))
                return p.SeaDragonWins >= 1;

            if (Raft.TryParseTitle(code))
                return p.RaftAwarded;

            return Cart.TryParseTitle(code) && p.CartAwarded;
        }

        /// <summary>
        /// Rebuilds a code from its parsed parts so the text is in canonical form; an unrecognised
        /// code becomes an empty string, which callers treat as no title.
        /// </summary>
        public static string Normalize(string code)
        {
            Craft craft;
            int rank;
            if (TryParse(code, out craft, out rank))
                return Code(craft, rank);

            bool seaHero;
            if (Sea.TryParseTitle(code, out seaHero))
                return Sea.TitleCode(seaHero);

            QuarryKind kind;
            int tier;
            if (Quarry.TryParseTitle(code, out kind, out tier))
                return kind.TitleCode(tier);

            if (Widow.TryParseTitle(code)) return "seadragon:1";
            if (Raft.TryParseTitle(code)) return Raft.TitleCode;
            if (Cart.TryParseTitle(code)) return "cart:1";

            int sagaTier;
            bool hero;
            if (!Sagas.TryParseTitle(code, out sagaTier, out hero)) return "";
            return Sagas.TitleCode(sagaTier, hero);
        }

        public static string Name(string code)
        {
            Craft craft;
            int rank;
            if (TryParse(code, out craft, out rank))
                return Ranks.Title(craft, rank);

            bool seaHero;
            if (Sea.TryParseTitle(code, out seaHero))
                return Sea.Title(seaHero);

            QuarryKind kind;
            int tier;
            if (Quarry.TryParseTitle(code, out kind, out tier))
                return kind.Title(tier);

            if (Widow.TryParseTitle(code)) return "Укротивший вдову";
            if (Raft.TryParseTitle(code)) return Raft.Title;
            if (Cart.TryParseTitle(code)) return "Тягловый ярл";

            int sagaTier;
            bool hero;
            if (!Sagas.TryParseTitle(code, out sagaTier, out hero)) return "";
            return Sagas.Title(sagaTier, hero);
        }

        /// <summary>
        /// One entry per craft, per saga tier 1 through 7, per quarry kind, and one each for sea,
        /// widow, raft and cart, always the highest earned in that family.
        /// </summary>
        public static List<string> Available(Profile p)
        {
            List<string> list = new List<string>();
            foreach (Craft craft in Crafts.All)
                Add(list, TopCraft(p, craft));
            for (int tier = 1; tier <= Sagas.Count; tier++)
                Add(list, TopSaga(p, tier));
            Add(list, TopSea(p));
            foreach (QuarryKind kind in Quarry.Kinds)
                Add(list, TopQuarry(p, kind));
            Add(list, TopWidow(p));
            Add(list, TopRaft(p));
            Add(list, TopCart(p));
            return list;
        }

        /// <summary>
        /// Returns the best code in the family of the given code, not across families, so a craft
        /// title is only ever replaced by a higher title of the same craft.
        /// </summary>
        public static string Highest(Profile p, string code)
        {
            Craft craft;
            int rank;
            if (TryParse(code, out craft, out rank))
                return TopCraft(p, craft);

            bool seaHero;
            if (Sea.TryParseTitle(code, out seaHero))
                return TopSea(p);

            QuarryKind kind;
            int tier;
            if (Quarry.TryParseTitle(code, out kind, out tier))
                return TopQuarry(p, kind);

            if (Widow.TryParseTitle(code)) return TopWidow(p);
            if (Raft.TryParseTitle(code)) return TopRaft(p);
            if (Cart.TryParseTitle(code)) return TopCart(p);

            int sagaTier;
            bool hero;
            if (!Sagas.TryParseTitle(code, out sagaTier, out hero)) return "";
            return TopSaga(p, sagaTier);
        }

        /// <summary>
        /// Only changes the title when the current one is still earned and a strictly different
        /// best exists: with a rank-1 smith title and Chapters at 3, it is replaced by the rank-3
        /// code and true is returned.
        /// </summary>
        public static bool Upgrade(Profile p)
        {
            if (p == null || string.IsNullOrEmpty(p.Title) || !Earned(p, p.Title))
                return false;
            string best = Highest(p, p.Title);
            if (best == "" || best == p.Title)
                return false;
            p.Title = best;
            return true;
        }

        private static void Add(List<string> list, string code)
        {
            if (code != "") list.Add(code);
        }

        private static string TopCraft(Profile p, Craft craft)
        {
            // Chapters above the last rank are capped: 5 chapters give rank 3, and 0 chapters give
            // no title.
            int rank = Math.Min(p.Of(craft).Chapters, Ranks.Count - 1);
            return rank < 1 ? "" : Code(craft, rank);
        }

        private static string TopSaga(Profile p, int tier)
        {
            SagaProgress saga;
            int awarded = p.Sagas.TryGetValue(tier, out saga) ? saga.Awarded : 0;
            if (awarded >= 2) return Sagas.TitleCode(tier, true);
            if (awarded == 1) return Sagas.TitleCode(tier, false);
            return "";
        }

        private static string TopSea(Profile p)
        {
            if (p.SeaAwarded >= 2) return Sea.TitleCode(true);
            if (p.SeaAwarded == 1) return Sea.TitleCode(false);
            return "";
        }

        private static string TopQuarry(Profile p, QuarryKind kind)
        {
            // Awarded tiers are capped at Tiers, so a stored 6 still yields the tier-4 code.
            int tier = Math.Min(p.QuarryAwarded[kind.Index], Quarry.Tiers);
            return tier < 1 ? "" : kind.TitleCode(tier);
        }

        private static string TopWidow(Profile p)
        {
            return p.SeaDragonWins < 1 ? "" : "seadragon:1";
        }

        private static string TopRaft(Profile p)
        {
            return p.RaftAwarded ? Raft.TitleCode : "";
        }

        private static string TopCart(Profile p)
        {
            return p.CartAwarded ? "cart:1" : "";
        }
    }
}
