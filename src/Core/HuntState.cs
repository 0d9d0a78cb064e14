/*
 * Holds the hunt schedule along with the current quarry, retinue and hunters, and stores them as
 * key-tab-value lines. Serialize writes a fixed set of keys. Parse reads any subset in any order,
 * ignores unknown keys and leaves missing ones at their defaults. Next starts a fresh state for
 * the coming hunt that keeps only the schedule and the latest start time, and UniqueStart keeps
 * start times strictly increasing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneRix.Core
{
    /// <summary>Состояние охоты: расписание, текущая добыча, свита и охотники; хранится текстом.</summary>
    public sealed class HuntState
    {
        public double NextAt;
        public bool Active;
        public double StartedAt;
        public double ExpiresAt;
        public double X;
        public double Z;
        public long QuarryUser;
        public uint QuarryId;
        public double LastStart;
        public string NextKind = "";
        public string Kind = "";
        public string Name = "";
        /// <summary>
        /// Keyed by a nonzero id. Parse drops id 0, and for a repeated id the last line wins.
        /// </summary>
        public readonly Dictionary<long, string> Hunters = new Dictionary<long, string>();
        public readonly List<string> RetinuePrefabs = new List<string>();

        /// <summary>
        /// Everything else resets: Active is false and there is no quarry, hunter or retinue.
        /// LastStart keeps the later of the old floor and this hunt's start.
        /// </summary>
        public HuntState Next(double nextAt, string nextKind)
        {
            return new HuntState
            {
                NextAt = nextAt,
                NextKind = nextKind ?? "",
                LastStart = Math.Max(LastStart, StartedAt)
            };
        }

        /// <summary>
        /// Example: now 100 with lastStart 100 gives 101, while now 150 gives 150.
        /// </summary>
        public static double UniqueStart(double now, double lastStart) => now > lastStart ? now : lastStart + 1d;

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("next\t").Append(D(NextAt)).Append('\n');
            // Text fields go through Fields.Clean, so a stray tab or newline cannot split or merge
            // lines.
            sb.Append("nextkind\t").Append(Fields.Clean(NextKind)).Append('\n');
            sb.Append("active\t").Append(Active ? "1" : "0").Append('\n');
            sb.Append("kind\t").Append(Fields.Clean(Kind)).Append('\n');
            sb.Append("name\t").Append(Fields.Clean(Name)).Append('\n');
            sb.Append("started\t").Append(D(StartedAt)).Append('\n');
            sb.Append("expires\t").Append(D(ExpiresAt)).Append('\n');
            sb.Append("place\t").Append(D(X)).Append('\t').Append(D(Z)).Append('\n');
            sb.Append("quarry\t").Append(QuarryUser.ToString(CultureInfo.InvariantCulture))
                .Append('\t').Append(QuarryId.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("laststart\t").Append(D(LastStart)).Append('\n');
            // The retinue line is written only when there is a retinue, with its entries joined by
            // commas.
            if (RetinuePrefabs.Count > 0)
                sb.Append("retinue\t").Append(string.Join(",", RetinuePrefabs.Select(Fields.Clean))).Append('\n');
            // Sorting by id makes the text identical for the same set of hunters.
            foreach (KeyValuePair<long, string> hunter in Hunters.OrderBy(x => x.Key))
                sb.Append("hunter\t").Append(hunter.Key.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(Fields.Clean(hunter.Value)).Append('\n');
            return sb.ToString();
        }

        public static HuntState Parse(string text)
        {
            var state = new HuntState();
            // CR is stripped first, so CRLF text parses the same as LF text.
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string[] parts = line.Split('\t');
                // Blank lines and keys without a value are skipped.
                if (parts.Length < 2) continue;
                switch (parts[0])
                {
                    case "next":
                        state.NextAt = Dbl(parts[1]);
                        break;
                    case "nextkind":
                        state.NextKind = parts[1];
                        break;
                    case "active":
                        state.Active = parts[1] == "1";
                        break;
                    case "kind":
                        state.Kind = parts[1];
                        break;
                    case "name":
                        state.Name = parts[1];
                        break;
                    case "started":
                        state.StartedAt = Dbl(parts[1]);
                        break;
                    case "expires":
                        state.ExpiresAt = Dbl(parts[1]);
                        break;
                    case "place":
                        if (parts.Length < 3) break;
                        state.X = Dbl(parts[1]);
                        state.Z = Dbl(parts[2]);
                        break;
                    case "quarry":
                    // A serpent line is read the same way as quarry. It also sets Kind to
                    // "serpent", but only if no kind line came before it.
                    case "serpent":
                        if (parts.Length < 3) break;
                        // A failed parse leaves 0 in the field, because TryParse writes its out
                        // value either way.
                        long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out state.QuarryUser);
                        // NumberStyles.None allows digits only, with no sign, spaces or
                        // separators.
                        uint.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out state.QuarryId);
                        if (parts[0] == "serpent" && state.Kind == "") state.Kind = "serpent";
                        break;
                    case "laststart":
                        state.LastStart = Dbl(parts[1]);
                        break;
                    case "retinue":
                        // Several retinue lines add up. Blanks and duplicates are dropped, and the
                        // order of first appearance is kept.
                        foreach (string entry in parts[1].Split(','))
                        {
                            string prefab = entry.Trim();
                            if (prefab != "" && !state.RetinuePrefabs.Contains(prefab)) state.RetinuePrefabs.Add(prefab);
                        }
                        break;
                    case "hunter":
                        if (parts.Length >= 3 &&
                            long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id != 0L)
                            state.Hunters[id] = parts[2];
                        break;
                }
            }
            return state;
        }

        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Bad or empty text gives 0.
        /// </summary>
        private static double Dbl(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0d;
    }
}
