/*
 * Append-only ledger of saga rewards already queued, keyed by profile key, tier and reward id.
 * Mark adds an entry only when the set index does not already hold it, which guarantees a reward
 * is recorded once. SagaRewards.Due consults Has to skip paid rewards, and Give calls Mark after a
 * successful enqueue. Serialize and Parse store it as tab-separated lines: a version line followed
 * by one "given" line per entry. Dirty is set by new marks and cleared after loading, so the owner
 * knows when to save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneRix.Core
{
    // The memory of saga rewards paid: one line per issued reward, so a
    // reward is paid exactly once.
    public sealed class SagaRewardLedger
    {
        public sealed class Entry { public string Key = ""; public int Tier; public string RewardId = ""; public long Time; }

        public const int Version = 1;

        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Mirrors _entries as joined strings so that Has and the duplicate check in Mark avoid
        /// scanning the list.
        /// </summary>
        private readonly HashSet<string> _index = new HashSet<string>(StringComparer.Ordinal);
        public bool Dirty;

        public IReadOnlyList<Entry> Entries { get { return _entries; } }

        public bool Has(string key, int tier, string rewardId) { return _index.Contains(IndexOf(key, tier, rewardId)); }

        // False when the reward is already marked.
        public bool Mark(string key, int tier, string rewardId, long now)
        {
            // HashSet.Add returns false for an existing key, so a duplicate changes nothing and
            // leaves Dirty as it was.
            if (!_index.Add(IndexOf(key, tier, rewardId))) return false;
            _entries.Add(new Entry { Key = key, Tier = tier, RewardId = rewardId, Time = now });
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Returns a new list, in insertion order.
        /// </summary>
        public List<Entry> Of(string key) { return _entries.Where(e => e.Key == key).ToList(); }

        public string Serialize()
        {
            var sb = new StringBuilder();
            Fields.Line(sb, "version", Fields.I(Version));
            // Entries are written in insertion order, which Parse restores because it replays them
            // through Mark.
            foreach (Entry e in _entries) Fields.Line(sb, "given", e.Key, Fields.I(e.Tier), e.RewardId, Fields.L(e.Time));
            return sb.ToString();
        }

        public static SagaRewardLedger Parse(string text)
        {
            var l = new SagaRewardLedger();
            // Removing "\r" lets files with Windows line endings parse the same as those with
            // plain newlines.
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            bool versionSeen = false;
            for (int i = 0; i < lines.Length; i++)
            {
                int n = i + 1;
                // Empty lines are skipped anywhere, including before the version line.
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                if (!versionSeen)
                {
                    // The first non-empty line must be exactly "version" plus one field, and the
                    // number must equal Version. Anything else throws, with the 1-based line
                    // number in the message.
                    if (f[0] != "version" || f.Length != 2) throw new FormatException("строка " + n + ": нет строки version");
                    if (Fields.IntAt(f[1], n) != Version)
                        throw new FormatException("строка " + n + ": версия " + f[1] + " не поддерживается");
                    versionSeen = true;
                    continue;
                }
                if (f[0] != "given" || f.Length != 5)
                    throw new FormatException("строка " + n + ": неизвестная запись «" + f[0] + "»");
                int tier = Fields.IntAt(f[2], n);
                // Each entry needs a non-empty key, a tier from 1 to Sagas.Count and an id
                // accepted by SagaRewards.ValidId, the same rules the map uses.
                if (f[1] == "" || tier < 1 || tier > Sagas.Count || !SagaRewards.ValidId(f[3]))
                    throw new FormatException("строка " + n + ": запись «" + lines[i] + "»");
                // Loading goes through Mark, so a duplicate line in the file collapses into one
                // entry.
                l.Mark(f[1], tier, f[3], Fields.LongAt(f[4], n));
            }
            // Marks made during loading are not unsaved changes.
            l.Dirty = false;
            return l;
        }

        private static string IndexOf(string key, int tier, string rewardId)
        {
            // The tab joins the parts, so that distinct (tier, id) pairs cannot run together;
            // ValidId forbids tabs in ids.
            return key + "\t" + tier.ToString(CultureInfo.InvariantCulture) + "\t" + rewardId;
        }
    }
}
