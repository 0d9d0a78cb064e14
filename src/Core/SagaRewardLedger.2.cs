/*
 * Keeps the record of full-saga rewards already queued, so each player, tier and reward id is
 * given once. Mark adds an entry and its composite index key together, Has answers from the index,
 * and Dirty tells the owner when Serialize output needs writing. Parse rebuilds a ledger through
 * Mark from serialized text and rejects the whole text on its first bad row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanneRix.Core
{
    /// <summary>
    /// The full-saga rewards already queued: one entry per player, tier and reward, kept as
    /// tab-separated text with a version line first.
    /// </summary>
    public sealed class SagaRewardLedger
    {
        /// <summary>
        /// Parse accepts only a version line carrying exactly this number.
        /// </summary>
        public const int Version = 1;

        public sealed class Entry
        {
            public string Key = "";
            public int Tier;
            public string RewardId = "";
            public long Time;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Holds the IndexOf key of every entry, so Has and Mark cost a set lookup instead of a
        /// scan.
        /// </summary>
        private readonly HashSet<string> _index = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True after <see cref="Mark"/> until the caller has written the file.</summary>
        public bool Dirty;

        public IReadOnlyList<Entry> Entries
        {
            get { return _entries; }
        }

        public bool Has(string key, int tier, string rewardId)
        {
            return _index.Contains(IndexOf(key, tier, rewardId));
        }

        /// <summary>Record a queued reward.  Returns false when it is already recorded.</summary>
        public bool Mark(string key, int tier, string rewardId, long now)
        {
            // Adding to the index first makes a duplicate return false before any entry is added
            // or Dirty is set.
            if (!_index.Add(IndexOf(key, tier, rewardId)))
            {
                return false;
            }
            _entries.Add(new Entry { Key = key, Tier = tier, RewardId = rewardId, Time = now });
            Dirty = true;
            return true;
        }

        public List<Entry> Of(string key)
        {
            // A new list in insertion order; changing it does not change the ledger.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_entries, (Entry e) => e.Key == key));
        }

        public string Serialize()
        {
            StringBuilder buf = new StringBuilder();
            // The version row goes first because Parse requires it before any given row.
            Fields.Line(buf, "version", Fields.I(Version));
            foreach (Entry e in _entries)
            {
                Fields.Line(buf, "given", e.Key, Fields.I(e.Tier), e.RewardId, Fields.L(e.Time));
            }
            return buf.ToString();
        }

        public static SagaRewardLedger Parse(string text)
        {
            SagaRewardLedger ledger = new SagaRewardLedger();
            // Carriage returns are dropped so CRLF text parses; null or empty text yields an empty
            // ledger without any version check.
            string[] rows = (text ?? "").Replace("\r", "").Split('\n');
            bool seenVersion = false;
            for (int number = 1; number <= rows.Length; number++)
            {
                if (rows[number - 1].Length == 0)
                {
                    continue;
                }
                string[] f = rows[number - 1].Split('\t');
                if (!seenVersion)
                {
                    // The first non-empty row must be the version row with exactly two fields, or
                    // the parse fails citing its 1-based row number.
                    if (f[0] != "version" || f.Length != 2)
                    {
                        throw new FormatException(string.Format("строка {0}: нет строки version", number));
                    }
                    if (Fields.IntAt(f[1], number) != Version)
                    {
                        throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                            "строка {0}: версия {1} не поддерживается", number, f[1]));
                    }
                    seenVersion = true;
                    continue;
                }
                if (f[0] != "given" || f.Length != 5)
                {
                    throw new FormatException(string.Format("строка {0}: неизвестная запись «{1}»", number, f[0]));
                }
                int tier = Fields.IntAt(f[2], number);
                // The key must be non-empty, the tier 1 to Sagas.Count and the id accepted by
                // SagaRewards.ValidId; duplicate rows are dropped silently by Mark.
                if (f[1] == "" || tier < 1 || tier > Sagas.Count || !SagaRewards.ValidId(f[3]))
                {
                    throw new FormatException(string.Format("строка {0}: запись «{1}»", number, rows[number - 1]));
                }
                ledger.Mark(f[1], tier, f[3], Fields.LongAt(f[4], number));
            }
            // Loading through Mark set Dirty, but nothing new needs writing yet.
            ledger.Dirty = false;
            return ledger;
        }

        private static string IndexOf(string key, int tier, string rewardId)
        {
            // Tabs separate the parts, and ValidId bars tabs in reward ids, so tier and id cannot
            // run into each other.
            return key + "\t" + tier.ToString(CultureInfo.InvariantCulture) + "\t" + rewardId;
        }
    }
}
