/*
 * Turns a configured map from saga tiers to reward ids into rewards for players who finished a
 * saga in full, queued once each. Parse builds the map from text, Due compares a profile's full
 * sagas with the ledger, and Give hands each due reward to the caller's enqueue function, marking
 * the ledger only on success. Report and Describe render the same map and ledger as text; the
 * ledger's Dirty flag tells the caller when to save it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanneRix.Core
{
    /// <summary>A full saga's reward that has not been queued yet, and the reason it is given.</summary>
    public sealed class SagaRewardDue
    {
        public int Tier;
        public string RewardId = "";
        /// <summary>
        /// Built by Reason, and used by Give as the key in its tried collection.
        /// </summary>
        public string Reason = "";
    }

    public sealed class SagaRewardResult
    {
        public SagaRewardDue Due;
        /// <summary>
        /// Null when enqueue succeeded; otherwise the text enqueue returned, and the reward stays
        /// due.
        /// </summary>
        public string Error;
    }

    /// <summary>
    /// Rewards for completing a biome saga in full, given once per player and reward.
    /// </summary>
    public static class SagaRewards
    {
        /// <summary>
        /// The format Parse reads: tier:id pairs separated by commas, with '+' joining several ids
        /// for one tier.
        /// </summary>
        public const string Default = "5:ivaldi_hoe,6:volund_woodaxe,7:sindri_pickaxe";
        public const string ReasonPrefix = "path:saga:";

        public static Dictionary<int, List<string>> Parse(string text, List<string> warnings)
        {
            Dictionary<int, List<string>> map = new Dictionary<int, List<string>>();
            // Null text yields an empty map; empty parts such as one after a trailing comma are
            // skipped.
            foreach (string raw in (text ?? "").Split(','))
            {
                string part = raw.Trim();
                if (part == "")
                {
                    continue;
                }
                int colon = part.IndexOf(':');
                int tier;
                // colon <= 0 refuses both a missing colon and an empty tier; NumberStyles.None
                // allows no sign or separators, so only plain digits pass after trimming.
                if (colon <= 0 || !int.TryParse(
                    part.Substring(0, colon).Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out tier))
                {
                    // warnings may be null, in which case refused parts are dropped silently.
                    warnings?.Add("SagaFullRewards: «" + part + "» — нужно уровень:id[+id]");
                    continue;
                }
                if (tier < 1 || tier > Sagas.Count)
                {
                    warnings?.Add(string.Format(CultureInfo.InvariantCulture,
                        "SagaFullRewards: «{0}» — саги уровня {1} нет (1–{2})",
                        part, tier, Sagas.Count));
                    continue;
                }
                // Each id is checked on its own: a bad one is warned about and dropped while the
                // rest are kept. Repeated tiers merge and duplicate ids are dropped, so
                // "5:hoe+axe, 5:hoe, 9:x" gives {5: [hoe, axe]} and a warning for tier 9.
                foreach (string rawId in part.Substring(colon + 1).Split('+'))
                {
                    string id = rawId.Trim();
                    if (!ValidId(id))
                    {
                        warnings?.Add("SagaFullRewards: «" + part + "» — плохой id награды «" + id + "»");
                        continue;
                    }
                    List<string> ids;
                    if (!map.TryGetValue(tier, out ids))
                    {
                        map[tier] = ids = new List<string>();
                    }
                    if (!ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            return map;
        }

        /// <summary>An id of at most 64 characters with no separators, no whitespace and no
        /// control characters.</summary>
        public static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64)
            {
                return false;
            }
            foreach (char ch in id)
            {
                // Space and every character below it fail ch <= ' '; the separators are barred
                // because Parse splits on them and the ledger splits its rows on tabs.
                if (ch <= ' ' || ch == ',' || ch == '+' || ch == ':' || ch == '\t')
                {
                    return false;
                }
            }
            return true;
        }

        public static string Reason(int tier, string rewardId)
        {
            // Example: tier 5 and ivaldi_hoe give "path:saga:5:ivaldi_hoe".
            return ReasonPrefix + tier.ToString(CultureInfo.InvariantCulture) + ":" + rewardId;
        }

        public static string Describe(Dictionary<int, List<string>> map)
        {
            if (map.Count == 0)
            {
                return "нет";
            }
            List<string> parts = new List<string>();
            // Tiers are sorted so the text is stable; ids keep the order Parse added them, as in
            // "5:a+b, 6:c".
            foreach (int tier in System.Linq.Enumerable.OrderBy(map.Keys, (int x) => x))
            {
                parts.Add(tier.ToString(CultureInfo.InvariantCulture) + ":" +
                    string.Join("+", map[tier]));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>Entitled and not yet queued, in tier order.  The ledger is not advanced —
        /// that belongs to <see cref="Give"/>, after the reward has been queued.</summary>
        public static List<SagaRewardDue> Due(Profile p, Dictionary<int, List<string>> map, SagaRewardLedger ledger)
        {
            List<SagaRewardDue> due = new List<SagaRewardDue>();
            // A null profile or map means nothing is due; the ledger itself is not null-checked.
            if (p == null || map == null)
            {
                return due;
            }
            int[] tiers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(map.Keys, (int x) => x));
            foreach (int tier in tiers)
            {
                SagaProgress progress;
                // Awarded of 2 is the full saga; a pass alone, or a tier never played, earns
                // nothing here.
                if (!p.Sagas.TryGetValue(tier, out progress) || progress.Awarded < 2)
                {
                    continue;
                }
                foreach (string id in map[tier])
                {
                    // Ledger entries are matched on p.Key, the tier and the id.
                    if (ledger.Has(p.Key, tier, id))
                    {
                        continue;
                    }
                    due.Add(new SagaRewardDue { Tier = tier, RewardId = id, Reason = Reason(tier, id) });
                }
            }
            return due;
        }

        /// <summary>
        /// Queue the due rewards through <paramref name="enqueue"/> and mark each one given only
        /// when it returns null.  Reasons already in <paramref name="tried"/> are skipped, and every
        /// attempted reason is added to it.
        /// </summary>
        public static List<SagaRewardResult> Give(Profile p, Dictionary<int, List<string>> map,
            SagaRewardLedger ledger, Func<SagaRewardDue, string> enqueue, ICollection<string> tried, long now)
        {
            List<SagaRewardResult> results = new List<SagaRewardResult>();
            // Due is computed once before the loop; each success is marked right after its own
            // enqueue call.
            foreach (SagaRewardDue due in Due(p, map, ledger))
            {
                // The reason is recorded before enqueue runs, so a failed reward is not retried
                // while the same collection is passed in; with a null collection every due reward
                // is attempted.
                if (tried != null)
                {
                    if (tried.Contains(due.Reason))
                    {
                        continue;
                    }
                    tried.Add(due.Reason);
                }
                string error = enqueue(due);
                // Only success is marked, so a failed reward reappears in Due and can be tried
                // again later.
                if (error == null)
                {
                    ledger.Mark(p.Key, due.Tier, due.RewardId, now);
                }
                // Both successes and failures are reported; rewards skipped through tried are not.
                results.Add(new SagaRewardResult { Due = due, Error = error });
            }
            return results;
        }

        /// <summary>Every reward this player's full sagas have queued, and the ones still waiting,
        /// with times shown at the given UTC offset.</summary>
        public static string Report(Profile p, Dictionary<int, List<string>> map,
            SagaRewardLedger ledger, double offsetHours)
        {
            StringBuilder buf = new StringBuilder(p.Name + ": награды за полные саги");
            // Given entries come from the ledger even when their tier or id is no longer in the
            // map.
            List<SagaRewardLedger.Entry> given = ledger.Of(p.Key);
            foreach (SagaRewardLedger.Entry e in System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderBy(given, (SagaRewardLedger.Entry x) => x.Tier),
                (SagaRewardLedger.Entry x) => x.Time))
            {
                // Time is Unix seconds shown at the given offset, so with an offset of 3 a time of
                // 00:00 UTC shows as 03:00.
                string when = DateTimeOffset.FromUnixTimeSeconds(e.Time)
                    .ToOffset(TimeSpan.FromHours(offsetHours)).ToString("yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture);
                buf.Append("\n" + Sagas.Genitive(e.Tier) + ": " + e.RewardId + " — поставлена в очередь " + when);
            }
            List<SagaRewardDue> waiting = Due(p, map, ledger);
            foreach (SagaRewardDue due in waiting)
            {
                buf.Append("\n" + Sagas.Genitive(due.Tier) + ": " + due.RewardId +
                    " — ждёт (сага полная, в очередь ещё не поставлена)");
            }
            // The header gets the empty marker only when nothing was given and nothing is waiting.
            if (given.Count == 0 && waiting.Count == 0)
            {
                buf.Append(": нет");
            }
            return buf.ToString();
        }

        /// <summary>
        /// Announcement text for a queued reward; rewardName is inserted as given.
        /// </summary>
        public static string Queued(int tier, string rewardName)
        {
            return "Сага " + Sagas.Genitive(tier) + " завершена: в награду — " + rewardName +
                   ". Награда придёт через Event Rewards.";
        }
    }
}
