/*
 * Holds the pure rules for the Kell dome reward. Dome turns a right level into a radius, explains
 * why a trial victory was not recorded, and decides which reward mark a shield generator should
 * carry without touching foreign marks. DomeRules tests whether a distance falls under a live
 * dome. DomeFile writes per-profile win counts, dome level, generator key and pending victories as
 * tab-separated lines, then reads them back. Apply checks the whole text before it changes any
 * state. Fields does the invariant-culture number formatting, strict and lenient parsing, and tab
 * and newline cleaning that this format depends on.
 */
using System.Collections.Generic;

namespace LanneRix.Core
{
    // Купол Келла: победа над Келлом даёт право освятить свой щитовой
    // генератор, купол которого успокаивает зверей вокруг. Чистая
    // логика, без движка.
    public static class Dome
    {
        public const string DefaultRight = "Купол Келла";
        public const string DefaultTrial = "kell";
        public const string DefaultPlusTrial = "kell_plus";
        public const string DefaultReward = "kell_dome";
        public const string DefaultPlusReward = "kell_dome_plus";

        /// <summary>
        /// Level 1 defaults to a 60 m dome and level 2 to 100 m. MinRadius and MaxRadius bound a
        /// radius setting to the range 10 to 100.
        /// </summary>
        public const int DefaultRadius = 60;
        public const int DefaultPlusRadius = 100;
        public const int MinRadius = 10;
        public const int MaxRadius = 100;

        public const string TrialKind = "trial";
        public const string Victory = "victory";

        // Радиус купола по уровню права: 0 — нет купола.
        public static int Radius(PathSettings s, int level)
        {
            // Levels 2 and above all get the plus radius; level 1 gets the base radius; 0 and any
            // negative level get 0, which means no dome.
            if (level >= 2) return s.DomePlusRadius;
            return level == 1 ? s.DomeRadius : 0;
        }

        // Почему победа в испытании купола не записана; null — записана
        // или к куполу не относится.
        public static string Ignored(PathSettings s, bool domeOff, string kind, string id, string result)
        {
            // An id counts as a dome trial if it matches either the configured ids or the built-in
            // defaults. This lets a victory in "kell" still be explained after the setting has
            // been renamed.
            bool trial = id == s.DomeTrial || id == s.DomePlusTrial || id == DefaultTrial || id == DefaultPlusTrial;
            // Anything other than a victory in a dome trial is not this method's business, so it
            // returns null and no message is shown.
            if (kind != TrialKind || result != Victory || string.IsNullOrEmpty(id) || !trial) return null;
            if (domeOff) return "файл купола не прочитан — победы не записываются";
            if (!s.Enabled) return "[Server] Enabled = false — победы не записываются";
            // Example: with DomeTrial set to "kell2", a victory in "kell" passes the checks above
            // and gets this message, naming both configured ids.
            if (id != s.DomeTrial && id != s.DomePlusTrial)
                return "испытание «" + id + "» не совпадает ни с DomeTrial «" + s.DomeTrial
                    + "», ни с DomePlusTrial «" + s.DomePlusTrial + "»";
            return null;
        }

        // Метка своя или пустая: чужую награду купол не трогает.
        public static bool OwnMark(PathSettings s, string mark)
        {
            // An empty mark counts as own, so an unmarked generator can be consecrated. A mark
            // from a different reward makes the generator off-limits here.
            return string.IsNullOrEmpty(mark) || mark == s.DomeReward || mark == s.DomePlusReward;
        }

        // Какую метку поставить на генератор; null — ничего менять не нужно.
        public static string WantedMark(PathSettings s, bool on, string reward, string current)
        {
            // Example: on with reward "kell_dome" and current "" gives "kell_dome"; off with
            // current "kell_dome" gives "" to clear the mark; matching marks and foreign marks
            // both give null.
            current = current ?? "";
            if (!OwnMark(s, current)) return null;
            string want = on && reward != null ? reward : "";
            return current == want ? null : want;
        }

        // Пустое слово или слово с пробелами заменяется значением по
        // умолчанию, о чём пишется предупреждение.
        internal static string ValidId(string value, string fallback, string setting,
            List<string> warnings)
        {
            // Example: "  kell " becomes "kell". "kell plus" and an all-space value fail, return
            // the fallback and add a warning, so the warnings list must not be null.
            var cleaned = (value ?? "").Trim();
            bool valid = cleaned.Length > 0;
            foreach (char c in cleaned)
                valid = valid && !char.IsWhiteSpace(c);
            if (valid) return cleaned;
            warnings.Add(setting + ": пусто или с пробелами — взято «" + fallback + "»");
            return fallback;
        }

        public static string RightIssued(string right, int radius)
        {
            return string.Format("Победа над Келлом даёт право «{0}»: освятите один свой щитовой генератор — его купол ({1} м) ", right, radius)
                + "успокаивает зверей вокруг. Подойдите к генератору и откройте окно «Путь» (F8).";
        }

        public static string RightRaised(string right, int radius, bool consecrated)
        {
            return consecrated
                ? string.Format("Победа в «келл+»: ваш «{0}» теперь накрывает {1} м.", right, radius)
                : string.Format("Победа в «келл+»: право «{0}» поднято до {1} м.", right, radius);
        }

        public static string Consecrated(string name, string right)
        {
            return name + ": щитовой генератор освящён — «" + right + "»";
        }

        public static string Lost()
        {
            return "Освящённый генератор разрушен — право освятить новый снова свободно, радиус купола сохранён.";
        }

        public static string Off()
        {
            return "Освящение куполов на сервере выключено.";
        }

        public static string NotGenerator()
        {
            return "Встаньте рядом со своим щитовым генератором.";
        }

        public static string NoRight()
        {
            return "У вас нет права освятить генератор — его даёт победа над Келлом.";
        }

        public static string NotOwnBuild()
        {
            return "Освятить можно только генератор, который вы построили сами.";
        }

        public static string AlreadyHave(string right)
        {
            return "«" + right + "» у вас уже есть. Право вернётся, если генератор будет разрушен.";
        }

        public static string AlreadyHeld()
        {
            return "Этот генератор уже освящён.";
        }

        public static string ForeignMark()
        {
            return "На этом генераторе уже есть другая награда — освятить его нельзя.";
        }
    }

    // Чистая математика гашения: кого купол защищает.
    public static class DomeRules
    {
        public static bool Inside(float distance, float liveRadius)
        {
            // The edge is inclusive: at radius 60, a distance of exactly 60 is protected. A radius
            // of zero or less never protects anything.
            return liveRadius > 0 && distance <= liveRadius;
        }
    }

    // Победа в испытании, ждущая записи.
    public sealed class PendingTrial
    {
        /// <summary>
        /// PlayerId must be non-zero and Id non-empty; Apply rejects a pending line that breaks
        /// either rule.
        /// </summary>
        public long PlayerId;
        public string Id = "";
        public long Time;
        public string Name = "";
    }

    /// <summary>
    /// Line format: the first field names the record, the other fields follow separated by tabs,
    /// and each record ends with a newline. The version record must come first.
    /// </summary>
    public static class DomeFile
    {
        public const int Version = 1;

        public static string Serialize(PathState st)
        {
            var sb = new System.Text.StringBuilder();
            Fields.Line(sb, "version", Fields.I(Version));
            // Profiles whose dome data is all zero or empty are left out, so the file holds only
            // players who have some Kell progress.
            foreach (Profile p in st.Profiles.Values)
                if (p.KellWins != 0 || p.KellPlusWins != 0 || p.DomeLevel != 0 || p.DomeKey != "")
                    Fields.Line(sb, "dome", p.Key, Fields.I(p.KellWins), Fields.I(p.KellPlusWins),
                        Fields.I(p.DomeLevel), p.DomeKey);
            // Every pending victory is written, including its time and name, so it survives a
            // restart until it is recorded.
            foreach (PendingTrial t in st.PendingTrials)
                Fields.Line(sb, "pending", Fields.L(t.PlayerId), t.Id, Fields.L(t.Time), t.Name);
            return sb.ToString();
        }

        public static void Apply(PathState st, string text, List<string> warnings)
        {
            // Parsed dome rows wait here and profiles change only after every line has passed. Any
            // FormatException therefore leaves PathState exactly as it was.
            var rows = new List<KeyValuePair<Profile, string[]>>();
            var pending = new List<PendingTrial>();
            var keys = new HashSet<string>(System.StringComparer.Ordinal);
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            bool seenVersion = false;
            for (int i = 0; i < lines.Length; i++)
            {
                // The numbers in error messages start at 1 and count blank lines, so they match
                // the line numbers a text editor shows.
                int no = i + 1;
                // Blank lines are skipped, including the empty string left after the final
                // newline, and they do not count as the first record.
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                // Версия — всегда первая запись файла.
                if (!seenVersion && f[0] != "version")
                    throw new System.FormatException("строка " + no + ": нет строки version");
                seenVersion = true;
                switch (f[0])
                {
                    case "version":
                        CartFile.Need(f, 2, no);
                        // Only version 1 is accepted; any other integer throws, and so does text
                        // that is not a number.
                        if (Fields.IntAt(f[1], no) != Version) throw new System.FormatException(
                            "строка " + no + ": версия " + f[1] + " не поддерживается");
                        break;
                    case "dome":
                        CartFile.Need(f, 6, no);
                        // The win counts and the level are checked here, but they are stored only
                        // in the second pass below.
                        if (Fields.IntAt(f[2], no) < 0 || Fields.IntAt(f[3], no) < 0)
                            throw new System.FormatException("строка " + no + ": число побед меньше 0");
                        int level = Fields.IntAt(f[4], no);
                        if (level < 0 || level > 2) throw new System.FormatException(
                            "строка " + no + ": уровень купола " + f[4] + " — нужно 0, 1 или 2");
                        // An empty generator key means no generator is consecrated. A non-empty
                        // key must parse, and the same key may appear only once in the whole file,
                        // even on rows whose profile is missing.
                        if (f[5] != "" && !Sea.TryParseShipKey(f[5], out _, out _))
                            throw new System.FormatException(
                                "строка " + no + ": ключ генератора «" + f[5] + "»");
                        if (f[5] != "" && !keys.Add(f[5])) throw new System.FormatException(
                            "строка " + no + ": ключ генератора «" + f[5] + "» записан дважды");
                        Profile owner;
                        // A row for a profile that is unknown here is dropped with a warning
                        // instead of failing the load. The warnings list may be null here.
                        if (!st.Profiles.TryGetValue(f[1], out owner))
                        {
                            if (warnings != null) warnings.Add("строка " + no + ": профиля «" + f[1]
                                + "» нет — запись купола пропущена");
                            break;
                        }
                        rows.Add(new KeyValuePair<Profile, string[]>(owner, f));
                        break;
                    case "pending":
                        CartFile.Need(f, 5, no);
                        long pid = Fields.LongAt(f[1], no);
                        if (pid == 0) throw new System.FormatException("строка " + no + ": ID персонажа 0");
                        if (f[2] == "") throw new System.FormatException("строка " + no + ": пустой id испытания");
                        pending.Add(new PendingTrial
                        {
                            PlayerId = pid, Id = f[2],
                            Time = Fields.LongAt(f[3], no), Name = f[4],
                        });
                        break;
                    default:
                        throw new System.FormatException("строка " + no + ": неизвестная запись «"
                            + f[0] + "»");
                }
            }
            foreach (KeyValuePair<Profile, string[]> r in rows)
            {
                r.Key.KellWins = Fields.IntAt(r.Value[2], 0);
                r.Key.KellPlusWins = Fields.IntAt(r.Value[3], 0);
                r.Key.DomeLevel = Fields.IntAt(r.Value[4], 0);
                r.Key.DomeKey = r.Value[5];
            }
            // Pending victories from the file replace the current list completely; an empty file
            // section leaves the list empty.
            st.PendingTrials.Clear();
            st.PendingTrials.AddRange(pending);
        }
    }

    internal static class Fields
    {
        static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Turns tabs and newlines into spaces and drops carriage returns, so a player name can
        /// never split a field or a record when the file is read back.
        /// </summary>
        public static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace("\r", ""); }
        public static void Line(System.Text.StringBuilder sb, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++) { if (i > 0) sb.Append('\t'); sb.Append(Clean(fields[i])); }
            sb.Append('\n');
        }
        public static string I(int v) { return v.ToString(Inv); }
        public static string L(long v) { return v.ToString(Inv); }
        /// <summary>
        /// The "R" format round-trips floats and doubles so they read back to the same value, and
        /// the invariant culture keeps the decimal point a dot.
        /// </summary>
        public static string F(float v) { return v.ToString("R", Inv); }
        public static string D(double v) { return v.ToString("R", Inv); }
        /// <summary>
        /// These lenient readers return 0 for bad text. The ...At versions below instead throw with
        /// the line number, and the file reader uses those.
        /// </summary>
        public static int Int(string s) { int v; return int.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out v) ? v : 0; }
        public static float Flt(string s) { float v; return float.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out v) ? v : 0f; }
        public static double Dbl(string s) { double v; return double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out v) ? v : 0d; }
        public static int IntAt(string s, int line)
        {
            int v;
            if (!int.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out v))
                throw new System.FormatException("строка " + line + ": «" + s + "» — не целое число");
            return v;
        }
        public static long LongAt(string s, int line)
        {
            long v;
            if (!long.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out v))
                throw new System.FormatException("строка " + line + ": «" + s + "» — не целое число");
            return v;
        }
        public static float FloatAt(string s, int line)
        {
            float v;
            if (!float.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out v))
                throw new System.FormatException("строка " + line + ": «" + s + "» — не число");
            return v;
        }
    }
}
