namespace LanneRix.Core
{
    /// <summary>A seal issued to an owner, and when and by whom it was used.</summary>
    public sealed class SealRecord
    {
        public string Uid = "";
        public long Issued;
        public string Owner = "";
        public bool Delivered;
        public long UsedAt;
        public string UsedBy = "";
        public int Tier;
    }

    /// <summary>A saga pass or a full set, kept for the chronicle.</summary>
    public sealed class SagaChronicle
    {
        public int Tier;
        public bool Full;
        /// <summary>
        /// Marks a sea record, not a saga tier.
        /// </summary>
        public bool Sea;
        /// <summary>
        /// -1 means no quarry record.
        /// </summary>
        public int Quarry = -1;
        public long PlayerId;
        public string Name = "";
    }
}
