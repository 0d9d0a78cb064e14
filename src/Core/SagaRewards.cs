/*
 * Works out and pays the extra rewards for a fully completed saga. Parse turns the config text
 * into a tier → reward-id map. Due compares that map with each profile's saga records and with the
 * SagaRewardLedger to find rewards owed. Give hands each owed reward to a caller-supplied enqueue
 * function and records the successes in the ledger. Report and Queued produce the admin and player
 * texts; the reason string built by Reason ties a queued reward back to its tier and id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanneRix.Core
{
    /// <summary>
    /// One owed reward: its tier, its reward id and the reason string sent with it.
    /// </summary>
    public sealed class SagaRewardDue { public int Tier; public string RewardId = ""; public string Reason = ""; }
    /// <summary>
    /// Error is null when the enqueue function accepted the reward, otherwise the text it returned.
    /// </summary>
    public sealed class SagaRewardResult { public SagaRewardDue Due; public string Error; }

    // Rewards for a full saga: once all chapters are done, the player gets
    // the level's rewards through Event Rewards. The map says which rewards
    // for which level, and each reward is only given once.
    public static class SagaRewards
    {
        // Levels 5 to 7 pay one reward each by default.
        public const string Default = "5:ivaldi_hoe,6:volund_woodaxe,7:sindri_pickaxe";

        // The reason a reward carries ("path:saga:5:ivaldi_hoe").
        public const string ReasonPrefix = "path:saga:";

        // The map text, duplicates flattened. Errors only in the warning list,
        // a partly broken cell keeps its good names.
        public static Dictionary<int, List<string>> Parse(string text, List<string> warnings)
        {
            // Ids for one tier keep their first-seen order, and Describe and Due follow that
            // order.
            var map = new Dictionary<int, List<string>>();
            foreach (string cellRaw in (text ?? "").Split(','))
            {
                string cell = cellRaw.Trim();
                if (cell == "") continue;
                int sep = cell.IndexOf(':'), tier;
                // The separator must not be first, so ":x" and "x" are both rejected.
                // NumberStyles.None refuses signs and inner spaces, so "+5:x" fails, while " 5 :x"
                // passes because of the Trim.
                if (sep <= 0 || !int.TryParse(cell.Substring(0, sep).Trim(),
                                              NumberStyles.None, CultureInfo.InvariantCulture, out tier))
                {
                    if (warnings != null) warnings.Add("SagaFullRewards: «" + cell + "» — нужно уровень:id[+id]");
                    continue;
                }
                // Example: "9:axe" is warned about and skipped because only tiers 1 to Sagas.Count
                // exist.
                if (tier < 1 || tier > Sagas.Count)
                {
                    if (warnings != null) warnings.Add(string.Format(
                        "SagaFullRewards: «{0}» — саги уровня {1} нет (1–{2})", cell, tier, Sagas.Count));
                    continue;
                }
                // Each id is checked on its own, so "5:good+bad id" keeps "good" and warns about
                // "bad id". "5:" yields an empty id and only produces a warning.
                foreach (string idRaw in cell.Substring(sep + 1).Split('+'))
                {
                    string id = idRaw.Trim();
                    if (!ValidId(id))
                    {
                        if (warnings != null) warnings.Add("SagaFullRewards: «" + cell + "» — плохой id награды «" + id + "»");
                        continue;
                    }
                    List<string> list;
                    if (!map.TryGetValue(tier, out list)) map[tier] = list = new List<string>();
                    // Flattening duplicates: "5:a+b,5:b" gives tier 5 the list [a, b].
                    if (!list.Contains(id)) list.Add(id);
                }
            }
            return map;
        }

        // An id that fits the map and the ledger line: 1 to 64 characters,
        // no whitespace or control character, no comma, plus or colon.
        public static bool ValidId(string id)
        {
            // The forbidden separators are the ones the map text and ledger lines use to split
            // fields, so a valid id always survives both round trips.
            return !string.IsNullOrEmpty(id) && id.Length <= 64
                && id.All(ch => ch > ' ' && ch != ',' && ch != '+' && ch != ':' && ch != '\t');
        }

        public static string Reason(int tier, string rewardId)
        {
            // Example: Reason(5, "ivaldi_hoe") gives "path:saga:5:ivaldi_hoe". Give uses this
            // exact string as its per-process key in tried.
            return ReasonPrefix + tier.ToString(CultureInfo.InvariantCulture) + ":" + rewardId;
        }

        // The normalized map for the log: "5:ivaldi_hoe, 6:volund_woodaxe".
        public static string Describe(Dictionary<int, List<string>> map)
        {
            // Tiers are sorted, so the log is the same however the map was built.
            return map.Count == 0 ? "нет"
                : string.Join(", ", map.OrderBy(x => x.Key).Select(x =>
                    x.Key.ToString(CultureInfo.InvariantCulture) + ":" + string.Join("+", x.Value)));
        }

        // Due for a profile: a reward of a full saga that is absent from
        // the ledger, levels in ascending order.
        public static List<SagaRewardDue> Due(Profile p, Dictionary<int, List<string>> map, SagaRewardLedger ledger)
        {
            var due = new List<SagaRewardDue>();
            // Only p and map are checked for null; ledger is used as given.
            if (p == null || map == null) return due;
            foreach (var tierRewards in map.OrderBy(x => x.Key))
            {
                SagaProgress g;
                // Awarded 2 marks a full saga. Tiers the player has not fully finished are skipped
                // even if they appear in the map.
                if (!p.Sagas.TryGetValue(tierRewards.Key, out g) || g.Awarded < 2) continue;
                foreach (string rewardId in tierRewards.Value)
                    if (!ledger.Has(p.Key, tierRewards.Key, rewardId))
                        due.Add(new SagaRewardDue { Tier = tierRewards.Key, RewardId = rewardId, Reason = Reason(tierRewards.Key, rewardId) });
            }
            return due;
        }

        // Enqueues everything that is due, marks what the queue accepted and
        // reports every take. tried holds the reasons already attempted in
        // this process, so each is tried at most once per process.
        public static List<SagaRewardResult> Give(Profile p, Dictionary<int, List<string>> map, SagaRewardLedger ledger,
            Func<SagaRewardDue, string> enqueue, ICollection<string> tried, long now)
        {
            var results = new List<SagaRewardResult>();
            foreach (SagaRewardDue d in Due(p, map, ledger))
            {
                if (tried != null)
                {
                    // The reason is recorded before enqueue runs, so a failed enqueue is not
                    // retried in the same process. It stays owed in the ledger and can be tried in
                    // a later process.
                    if (tried.Contains(d.Reason)) continue;
                    tried.Add(d.Reason);
                }
                // enqueue returns null on success or an error text on failure.
                string err = enqueue(d);
                // Only accepted rewards are marked, and the ledger's Dirty flag then tells the
                // caller it needs saving.
                if (err == null) ledger.Mark(p.Key, d.Tier, d.RewardId, now);
                results.Add(new SagaRewardResult { Due = d, Error = err });
            }
            return results;
        }

        // The report for one profile, given rewards with their queueing time
        // first, then the waiting ones. offsetHours shifts the shown time.
        public static string Report(Profile p, Dictionary<int, List<string>> map, SagaRewardLedger ledger, double offsetHours)
        {
            var sb = new System.Text.StringBuilder(p.Name + ": награды за полные саги");
            var given = ledger.Of(p.Key);
            // Ledger times are Unix seconds. Example: with offsetHours 3, a time of 0 is shown as
            // 1970-01-01 03:00.
            foreach (var e in given.OrderBy(x => x.Tier).ThenBy(x => x.Time))
            {
                string when = DateTimeOffset.FromUnixTimeSeconds(e.Time)
                    .ToOffset(TimeSpan.FromHours(offsetHours)).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                sb.Append('\n').Append(Sagas.Genitive(e.Tier)).Append(": ").Append(e.RewardId)
                  .Append(" — поставлена в очередь ").Append(when);
            }
            // Rewards already given are excluded here, so no reward appears in both lists.
            List<SagaRewardDue> due = Due(p, map, ledger);
            foreach (SagaRewardDue d in due)
                sb.Append('\n').Append(Sagas.Genitive(d.Tier)).Append(": ").Append(d.RewardId)
                  .Append(" — ждёт (сага полная, в очередь ещё не поставлена)");
            // The "none" suffix is attached to the header only when both lists are empty.
            if (given.Count == 0 && due.Count == 0) sb.Append(": нет");
            return sb.ToString();
        }

        // The message to the player when a reward is queued.
        public static string Queued(int tier, string rewardName)
        {
            return "Сага " + Sagas.Genitive(tier) + " завершена: в награду — " + rewardName + ". "
                   + "Награда придёт через Event Rewards.";
        }
    }
}
