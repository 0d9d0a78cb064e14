/*
 * Saves and restores per-profile cart progress (distance, two flags and a cart key) as
 * tab-separated lines under a version header. Serialize writes only profiles that have some cart
 * state. Apply reads such text back into an existing PathState in two passes. First it checks
 * every line and throws FormatException with a 1-based line number on any error; only when the
 * whole text passes does it write the values into the profiles.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    public static class CartFile
    {
        public const int Version = 1;

        /// <summary>
        /// Пишет строку version и по строке cart на каждый профиль, у которого есть путь телеги,
        /// флаги или ключ телеги.
        /// </summary>
        public static string Serialize(PathState st)
        {
            var sb = new System.Text.StringBuilder();
            Fields.Line(sb, "version", Fields.I(Version));
            foreach (Profile p in st.Profiles.Values)
            {
                // Profiles with zero meters, both flags off and an empty key are left out, so on
                // reading back they keep whatever values they already hold.
                if (p.CartMeters == 0 && !p.CartGranted && !p.CartAwarded && p.CartKey == "") continue;
                Fields.Line(sb, "cart", p.Key, Fields.L(p.CartMeters), p.CartGranted ? "1" : "0", p.CartAwarded ? "1" : "0", p.CartKey);
            }
            return sb.ToString();
        }

        public static void Apply(PathState st, string text, List<string> warnings)
        {
            var parsed = new List<KeyValuePair<Profile, string[]>>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // n counts empty lines too, so it matches the line's position in the text.
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            bool header = false;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;

                int n = i + 1;
                string[] f = lines[i].Split('\t');

                // The first non-empty line must be 'version'; later version lines are also
                // accepted if they carry the same version.
                if (!header)
                {
                    if (f[0] != "version")
                        throw new FormatException("строка " + n + ": нет строки version");
                    header = true;
                }

                switch (f[0])
                {
                    case "version":
                        Need(f, 2, n);
                        if (Fields.IntAt(f[1], n) != Version)
                            throw new FormatException("строка " + n + ": версия " + f[1] + " не поддерживается");
                        continue;

                    case "cart":
                        Need(f, 6, n);
                        if (Fields.LongAt(f[2], n) < 0)
                            throw new FormatException("строка " + n + ": путь " + f[2] + " меньше 0");
                        break;

                    default:
                        throw new FormatException("строка " + n + ": неизвестная запись «" + f[0] + "»");
                }

                // The results are discarded: this only validates, and the flags are read again in
                // the second pass.
                Flag(f[3], n);
                Flag(f[4], n);
                // Keys are checked for format and uniqueness before the profile lookup, so a key
                // on a line for an unknown profile still counts as used.
                if (f[5] != "" && !Sea.TryParseShipKey(f[5], out _, out _))
                    throw new FormatException("строка " + n + ": ключ телеги «" + f[5] + "»");
                if (f[5] != "" && !keys.Add(f[5]))
                    throw new FormatException("строка " + n + ": ключ телеги «" + f[5] + "» записан дважды");

                // A missing profile is a warning, not an error: that line is skipped and the rest
                // still applies.
                if (!st.Profiles.TryGetValue(f[1], out Profile p))
                {
                    warnings?.Add("строка " + n + ": профиля «" + f[1] + "» нет — запись телеги пропущена");
                    continue;
                }
                parsed.Add(new KeyValuePair<Profile, string[]>(p, f));
            }

            // Nothing is assigned until every line has passed, so a throw leaves all profiles
            // unchanged. Profiles not named in the text keep their current values. If a profile
            // appears on two lines, the later line wins.
            foreach (KeyValuePair<Profile, string[]> x in parsed)
            {
                // LongAt already read this text successfully in the first pass; 0 is passed as the
                // position argument.
                x.Key.CartMeters = Fields.LongAt(x.Value[2], 0);
                x.Key.CartGranted = x.Value[3] == "1";
                x.Key.CartAwarded = x.Value[4] == "1";
                x.Key.CartKey = x.Value[5];
            }
        }

        static bool Flag(string s, int line)
        {
            if (s == "1") return true;
            if (s == "0") return false;
            throw new FormatException("строка " + line + ": «" + s + "» — нужно 0 или 1");
        }

        internal static void Need(string[] f, int count, int line)
        {
            // The field count must be exact, so a trailing tab adds an empty field and fails the
            // check.
            if (f.Length != count)
                throw new FormatException("строка " + line + ": «" + f[0] + "» — нужно полей " + count + ", есть " + f.Length);
        }
    }
}
