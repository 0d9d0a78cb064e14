/*
 * Maps craft and title codes to cape rune keys, merges a default key table with configured
 * overrides, and combines glow values. TryKey turns a title code into a table key plus a tier.
 * Merge builds the key-to-rune map that such keys are looked up in. Glow picks the strongest of
 * three intensity sources after discarding invalid values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core
{
    // Ключи рун для плаща по кодам ремёсел и титулов.
    public static class CapeRuneKeys
    {
        /// <summary>
        /// Comma-separated name=rune pairs in the format Merge expects, used as the defaults that
        /// configuration entries override.
        /// </summary>
        public const string DefaultTable = "smith=kenaz,armorer=algiz,fletcher=tiwaz,herbalist=berkana,"
            + "saga:1=fehu,saga:2=eihwaz,saga:3=nauthiz,saga:4=isa,saga:5=jera,saga:6=perthro,saga:7=sowilo,"
            + "sea=laguz,serpent=thurisaz,valkyrie=dagaz,troll=hagalaz,seeker=ingwaz,"
            + "seadragon=seadragon,raft=raft,cart=cart";

        // «saga:N:уровень» даёт ключ «saga:N», «sea:уровень» — ключ «sea»; «full» значит
        // уровень 3, иное — 1. «код:число» даёт ключ «код» и уровень числом.
        // False — код не распознан.
        public static bool TryKey(string code, out string key, out int tier)
        {
            key = "";
            tier = 0;
            // A null code is treated as empty. That splits into a single empty part, matches no
            // branch, and returns false.
            var parts = (code ?? "").Split(':');
            if (parts[0] == "saga" && parts.Length == 3)
            {
                key = "saga:" + parts[1];
                // Example: "saga:3:full" gives key "saga:3" with tier 3, while "saga:3:x" gives
                // tier 1. A two-part "saga:2" does not match here and falls through to the numeric
                // branch, giving key "saga" with tier 2.
                tier = parts[2] == "full" ? 3 : 1;
                return true;
            }
            if (parts[0] == "sea" && parts.Length == 2)
            {
                key = "sea";
                tier = parts[1] == "full" ? 3 : 1;
                return true;
            }
            // Example: "cart:1" gives key "cart" with tier 1. A failed parse leaves tier at 0, and
            // it is reset below before returning false.
            if (parts.Length == 2 && parts[0] != "" && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out tier))
            {
                key = parts[0];
                return true;
            }
            tier = 0;
            return false;
        }

        // Наибольшее из трёх значений; NaN, бесконечность и отрицательные считаются нулём.
        public static float Glow(float client, float title, float untextured)
        {
            // Example: client NaN, title -1, untextured 0.4 gives 0.4. If all three are invalid
            // the result is 0.
            return Math.Max(Clean(client), Math.Max(Clean(title), Clean(untextured)));
        }

        private static float Clean(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
        }

        // Табличная запись перекрывает набор с одним именем; пары без имени пропускаются.
        public static Dictionary<string, string> Merge(string defaults, string cfg)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Config pairs come after the defaults, so a config entry with the same name wins. For
            // example, "smith=fehu" replaces kenaz. Names and values are trimmed and keys compare
            // ordinally.
            foreach (var pair in (defaults + "," + cfg).Split(','))
            {
                var eq = pair.IndexOf('=');
                // eq > 0 skips pairs with no '=' and pairs starting with '='. This includes the
                // empty pair left by an empty cfg. A pair such as "smith=" is kept with an empty
                // value.
                if (eq > 0)
                {
                    map[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                }
            }
            return map;
        }
    }
}
