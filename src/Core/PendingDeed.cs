namespace LanneRix.Core
{
    /// <summary>One recorded saga deed of a player.</summary>
    public sealed class PendingDeed
    {
        /// <summary>
        /// A kind such as "hunt" or "siege", read by ChapterOf.
        /// </summary>
        public string Kind = "";
        public long PlayerId;
        /// <summary>
        /// A tier from 1 to 7 counts toward a saga chapter.
        /// </summary>
        public int Tier;
        public string Name = "";
        public long Time;
    }
}
