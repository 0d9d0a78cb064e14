namespace LanneRix.Core
{
    /// <summary>
    /// The four ranks of the craft level, 0-3: apprentice, skilled, master, grand master.
    /// A rank's title is its name joined with the craft's suffix.
    /// </summary>
    public static class Ranks
    {
        public const int Count = 4;

        private static readonly string[] Names =
            { "Подмастерье", "Умелец", "Мастер", "Великий мастер" };

        public static string Name(int rank)
        {
            return Names[Clamp(rank)];
        }

        /// <summary>The full title: the rank's name plus the craft's suffix, joined by a hyphen;
        /// with no craft just the rank's name.</summary>
        public static string Title(Craft craft, int rank)
        {
            if (craft == Craft.None)
                return Name(rank);
            return Name(rank) + "-" + Crafts.Suffix(craft);
        }

        /// <summary>Finish stamp: title plus the crafted item's own name.</summary>
        public static string Stamp(Craft craft, int rank, string name)
        {
            return Title(craft, rank) + " " + name;
        }

        /// <summary>Floor of the next rank; -1 at the top, where the bar is just full.</summary>
        public static int NextXp(int rank, int[] rankXp)
        {
            // The top rank has no next floor. rankXp needs an entry for every rank up to 3.
            if (rank + 1 >= Count)
                return -1;
            return rankXp[rank + 1];
        }

        private static int Clamp(int rank)
        {
            // Out-of-range ranks are clamped, so names never index outside the table.
            if (rank < 0)
                return 0;
            if (rank >= Count)
                return Count - 1;
            return rank;
        }
    }
}
