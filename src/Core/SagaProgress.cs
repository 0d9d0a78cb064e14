namespace LanneRix.Core
{
    /// <summary>What this account has done toward one biome's saga.</summary>
    public sealed class SagaProgress
    {
        /// <summary>
        /// Bit i is set when chapter i has been done, so a full saga has mask 31.
        /// </summary>
        public int Mask;
        /// <summary>
        /// 1 means the pass has been awarded and 2 means the full saga has been awarded.
        /// </summary>
        public int Awarded;
    }
}
