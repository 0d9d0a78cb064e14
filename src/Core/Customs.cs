/*
 * Records what a portal toll took as a tab-separated text log and summarises it. CustomsFile
 * writes a version header and one 'toll' line per CustomsRecord. Read turns text back into a
 * CustomsLog, counting malformed lines in Bad and stopping at any version it does not know.
 * CustomsSummary filters the log by profile or name and reports totals per prefab and, for the
 * whole log, per character. It then appends notes about skipped lines or an unread version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneRix.Core
{
    public sealed class CustomsRecord
    {
        public string Time = "";
        public string Profile = "";
        public string Name = "";
        public string Prefab = "";
        public int Taken;
        public int Before;
        public int Quality;
        public int X;
        public int Z;
        public string Tag = "";
    }

    public sealed class CustomsLog
    {
        public readonly List<CustomsRecord> Records = new List<CustomsRecord>();
        /// <summary>
        /// Counts skipped lines: malformed version lines, lines with any other first field, and
        /// toll lines that fail Parse.
        /// </summary>
        public int Bad;

        /// <summary>Номер из строки version, если сборка его не читает: дальше файл не разбирается.</summary>
        public string Unsupported;
    }

    public static class CustomsFile
    {
        public const int Version = 1;
        public const string Record = "toll";
        public const int FieldCount = 11;
        /// <summary>
        /// Fixed-width, zero-padded UTC text, so comparing two stamps as strings orders them by
        /// time; Span relies on this.
        /// </summary>
        public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Header
        {
            get { return "version\t" + Fields.I(Version) + "\n"; }
        }

        public static string Stamp(DateTime utc)
        {
            return utc.ToString(TimeFormat, Inv);
        }

        public static string Line(CustomsRecord r)
        {
            var sb = new StringBuilder();
            // Field order must match the indexes Parse reads: record, time, profile, name, prefab,
            // taken, before, quality, X, Z, tag. A quality of 0 or less is written as an empty
            // field.
            Fields.Line(sb, Record, r.Time, r.Profile, r.Name, r.Prefab,
                Fields.I(r.Taken), Fields.I(r.Before), r.Quality > 0 ? Fields.I(r.Quality) : "",
                Fields.I(r.X), Fields.I(r.Z), r.Tag);
            return sb.ToString();
        }

        public static CustomsLog Read(string text)
        {
            var log = new CustomsLog();
            // '\r' is dropped so Windows line endings parse the same way; empty lines are skipped
            // and are not counted as bad.
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (line.Length == 0) continue;

                string[] f = line.Split('\t');
                // A version line is honoured wherever it appears, not only first. A matching
                // version is simply skipped; on an unknown version, records read before it are
                // kept.
                if (f[0] == "version")
                {
                    if (f.Length != 2 || !int.TryParse(f[1], NumberStyles.None, Inv, out int version))
                    {
                        log.Bad++;
                        continue;
                    }
                    if (version == Version) continue;

                    // Версию, которую эта сборка не знает, дальше не разбираем.
                    log.Unsupported = f[1];
                    break;
                }

                // Any other first field is counted as bad, and reading continues.
                CustomsRecord r = f[0] == Record ? Parse(f) : null;
                if (r == null) log.Bad++;
                else log.Records.Add(r);
            }
            return log;
        }

        /// <summary>
        /// Ровно <see cref="FieldCount"/> полей. Время — в формате <see cref="TimeFormat"/>,
        /// профиль и предмет не пусты, изъятое больше нуля и не больше бывшего, качество пусто
        /// или больше нуля, X и Z — целые со знаком. Иначе строка повреждена.
        /// </summary>
        private static CustomsRecord Parse(string[] f)
        {
            var r = new CustomsRecord();
            // Validation stops at the first failing check. NumberStyles.None rejects signs and
            // spaces, so '-3' or ' 3' fail for the counts, while X and Z accept a leading sign.
            // Taken 5 with before 4 is rejected because before < taken. The name and the tag may
            // be empty.
            if (f.Length != FieldCount
                || !DateTime.TryParseExact(f[1], TimeFormat, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _)
                || f[2] == "" || f[4] == ""
                || !int.TryParse(f[5], NumberStyles.None, Inv, out r.Taken) || r.Taken <= 0
                || !int.TryParse(f[6], NumberStyles.None, Inv, out r.Before) || r.Before < r.Taken
                || (f[7] != "" && (!int.TryParse(f[7], NumberStyles.None, Inv, out r.Quality) || r.Quality <= 0))
                || !int.TryParse(f[8], NumberStyles.AllowLeadingSign, Inv, out r.X)
                || !int.TryParse(f[9], NumberStyles.AllowLeadingSign, Inv, out r.Z))
                return null;

            // Time keeps the original validated string, not the parsed DateTime.
            r.Time = f[1]; r.Profile = f[2]; r.Name = f[3]; r.Prefab = f[4]; r.Tag = f[10];
            return r;
        }
    }

    public static class CustomsSummary
    {
        public const int Top = 15;

        /// <summary>
        /// Если <paramref name="who"/> пуст — по всему файлу. Иначе по профилю или по имени
        /// без учёта регистра.
        /// </summary>
        public static string Text(CustomsLog log, string who, int top = Top)
        {
            // Null and whitespace-only who both mean the whole log.
            who = (who ?? "").Trim();
            string note = (log.Bad > 0 ? string.Format("\nПовреждённых строк пропущено: {0}.", log.Bad) : "")
                + (log.Unsupported != null ? string.Format("\nФайл версии {0} — эта сборка читает версию {1}, дальше не прочитано.", log.Unsupported, CustomsFile.Version) : "");

            // Profile matches exactly, while name matches without regard to case, so one name can
            // pull in records from several profiles.
            List<CustomsRecord> rs = who == ""
                ? log.Records
                : log.Records.Where(r => r.Profile == who || string.Equals(r.Name, who, StringComparison.OrdinalIgnoreCase)).ToList();
            if (rs.Count == 0)
                return (who == "" ? "Таможня: записей нет." : string.Format("Таможня: записей о «{0}» нет (всего записей {1}).", who, log.Records.Count)) + note;

            var sb = new StringBuilder();
            sb.Append(who == "" ? "Таможня" : "Таможня, " + Who(rs))
              .Append(string.Format(": записей {0}, изъято {1} шт., {2}.", rs.Count, rs.Sum(r => (long)r.Taken), Span(rs)));

            sb.Append("\nПо предметам:");
            List(sb, rs.GroupBy(r => r.Prefab, StringComparer.Ordinal).Select(g => new KeyValuePair<string, long>(g.Key, g.Sum(r => (long)r.Taken))), top);

            if (who == "")
            {
                // Ключ — профиль; если имя пусто или есть у нескольких профилей, показываем ключ.
                var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                List<IGrouping<string, CustomsRecord>> by = rs.GroupBy(r => r.Profile, StringComparer.Ordinal).ToList();
                foreach (IGrouping<string, CustomsRecord> g in by)
                {
                    // GroupBy keeps file order, so g.Last() gives the name from the profile's last
                    // line in the file. names counts how many profiles share each such name
                    // without regard to case: if two profiles both end as 'ann', both are listed
                    // by profile key.
                    string name = g.Last().Name;
                    names[name] = names.TryGetValue(name, out int c) ? c + 1 : 1;
                }

                sb.Append("\nПо персонажам:");
                List(sb, by.Select(g => new KeyValuePair<string, long>(
                    g.Last().Name == "" || names[g.Last().Name] > 1 ? g.Key : g.Last().Name,
                    g.Sum(r => (long)r.Taken))), top);
            }

            return sb.Append(note).ToString();
        }

        static string Who(List<CustomsRecord> records)
        {
            // The heading uses the last matching record's name, or its profile if the name is
            // empty, and adds a warning when the matches span more than one profile.
            CustomsRecord last = records[records.Count - 1];
            bool same = records.All(r => r.Profile == last.Profile);
            return (last.Name == "" ? last.Profile : last.Name) + (same ? "" : " (несколько профилей с этим именем)");
        }

        static string Span(List<CustomsRecord> records)
        {
            // Every kept Time passed the TimeFormat check, so its first 10 characters are the
            // date, and string Min and Max order those dates by time. A single day gives one date;
            // otherwise a from-to range is shown.
            string min = records.Min(r => r.Time).Substring(0, 10);
            string max = records.Max(r => r.Time).Substring(0, 10);
            return min == max ? min : "с " + min + " по " + max;
        }

        /// <summary>Показывает не меньше одной строки, даже при top ≤ 0; остальное — «и ещё».</summary>
        static void List(StringBuilder sb, IEnumerable<KeyValuePair<string, long>> totals, int top)
        {
            // Ties on the total are ordered by key with ordinal comparison. With 20 entries and
            // top 15, 15 lines are shown, followed by one line for the remaining 5.
            List<KeyValuePair<string, long>> all = totals.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
            foreach (KeyValuePair<string, long> x in all.Take(Math.Max(1, top)))
                sb.Append("\n  ").Append(x.Key).Append(" — ").Append(x.Value.ToString(CultureInfo.InvariantCulture));
            if (all.Count > Math.Max(1, top)) sb.Append(string.Format("\n  и ещё {0}", all.Count - Math.Max(1, top)));
        }
    }
}
