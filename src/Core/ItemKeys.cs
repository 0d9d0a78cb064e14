/*
 * Stores and reads an item's crafting marks as string entries in a dictionary the caller supplies.
 * Every key but the event-reward marker shares one prefix, so CopyTo and Snapshot can carry these
 * entries over and leave foreign keys alone. Write and WriteMasterpiece set the stamp, grade and
 * first affix, and for a masterpiece also the second affix and name. The Get, Has and Try readers
 * return null, zero or false when the dictionary is null or an entry is missing or unparsable.
 * TooltipBlock builds its text from the same entries, so any change to a key name or value format
 * must reach writers and readers together.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanneRix.Core
{
    //  ключи данных предмета: клеймо, грань, аффиксы, имя шедевра и печать.
    //  Чистый слой: только словари, запись и чтение наших ключей с общим префиксом.
    public static class ItemKeys
    {
        /// <summary>
        /// CopyTo and Snapshot match keys against this prefix, so a key without it is never copied.
        /// </summary>
        public const string Prefix = "elralix.Path.";
        public const string UidKey = "elralix.Path.uid";
        public const string StampKey = "elralix.Path.stamp";
        public const string GradeKey = "elralix.Path.grade";
        public const string AffixKey = "elralix.Path.affix";
        public const string ValueKey = "elralix.Path.value";
        public const string Affix2Key = "elralix.Path.affix2";     // шедевр ─ второй аффикс и его значение
        public const string Value2Key = "elralix.Path.value2";
        public const string NameKey = "elralix.Path.name";
        public const string SealKey = "elralix.Path.seal";         // печать ─ id цели и её уровень
        public const string SealTierKey = "elralix.Path.sealTier";
        /// <summary>
        /// This key lacks the shared prefix, so CopyTo and Snapshot do not carry it.
        /// </summary>
        public const string EventRewardsId = "elralix.EventRewards.id";  // метка награды события

        public static bool IsEventReward(IDictionary<string, string> data)
        {
            // Only the key's presence counts; its value is never read.
            return data != null && data.ContainsKey(EventRewardsId);
        }

        //  uid предмета или null, если его нет.
        public static string GetUid(IDictionary<string, string> data)
        {
            string uid;
            return data != null && data.TryGetValue(UidKey, out uid) && !string.IsNullOrEmpty(uid) ? uid : null;
        }

        public static string GetSeal(IDictionary<string, string> data)
        {
            string id;
            return data != null && data.TryGetValue(SealKey, out id) && !string.IsNullOrEmpty(id) ? id : null;
        }

        public static int GetSealTier(IDictionary<string, string> data)
        {
            string raw;
            int tier;
            // A missing or non-integer tier reads as 0; NumberStyles.Integer accepts surrounding
            // whitespace and a leading sign, so "-1" parses as -1.
            return data != null && data.TryGetValue(SealTierKey, out raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out tier)
                    ? tier : 0;
        }

        public static bool HasStamp(IDictionary<string, string> data)
        {
            string stamp;
            return data != null && data.TryGetValue(StampKey, out stamp) && !string.IsNullOrEmpty(stamp);
        }

        //  клеймо пишется всегда; без грани или аффикса ключи грани снимаются. Аффикс шедевра и имя
        //  снимаются при каждой записи.
        public static void Write(IDictionary<string, string> data, string stamp,
            Grade grade, Affix affix, float value)
        {
            // The masterpiece extras are cleared first so that a plain Write over a masterpiece
            // leaves no stale second affix or name; WriteMasterpiece adds them back after calling
            // this.
            data.Remove(Affix2Key);
            data.Remove(Value2Key);
            data.Remove(NameKey);
            data[StampKey] = stamp ?? "";
            // Common grade or no affix writes no effect keys at all, so TryAffix later reports
            // false for such an item and TooltipBlock shows only the stamp.
            if (grade == Grade.Common || affix == Affix.None)
            {
                data.Remove(GradeKey);
                data.Remove(AffixKey);
                data.Remove(ValueKey);
            }
            else
            {
                data[GradeKey] = Grades.Code(grade);
                data[AffixKey] = Affixes.Code(affix);
                // "0.##" keeps at most two decimals with an invariant dot, e.g. 7.5f becomes "7.5"
                // and 3f becomes "3", which TryAffix reads back with the same culture.
                data[ValueKey] = value.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        //  шедевр ─ первый аффикс плюс второй и имя
        public static void WriteMasterpiece(IDictionary<string, string> data, string stamp,
            Affix first, float firstValue, Affix second, float secondValue, string name)
        {
            // Write must run first, because it removes Affix2Key, Value2Key and NameKey and would
            // erase values written before it.
            Write(data, stamp, Grade.Masterpiece, first, firstValue);
            data[Affix2Key] = Affixes.Code(second);
            data[Value2Key] = secondValue.ToString("0.##", CultureInfo.InvariantCulture);
            data[NameKey] = name ?? "";
        }

        public static bool TryAffix2(IDictionary<string, string> data, out Affix affix, out float value)
        {
            affix = Affix.None;
            value = 0f;
            string code, raw;
            // Both the code and the value must be present; either half missing counts as no second
            // affix.
            if (data == null || !data.TryGetValue(Affix2Key, out code) || !data.TryGetValue(Value2Key, out raw))
            {
                return false;
            }
            // A code that Affixes.Parse maps to Affix.None, or a value that does not parse, also
            // yields false, with the outputs left at None and 0.
            Affix parsed = Affixes.Parse(code);
            float parsedValue;
            if (parsed == Affix.None || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue))
            {
                return false;
            }
            affix = parsed;
            value = parsedValue;
            return true;
        }

        /// <summary>
        /// Reads the first affix from AffixKey and ValueKey under the same rules as TryAffix2;
        /// TooltipBlock uses it to decide whether an effect line appears.
        /// </summary>
        public static bool TryAffix(IDictionary<string, string> data, out Affix affix, out float value)
        {
            affix = Affix.None;
            value = 0f;
            string code;
            string raw;
            if (data == null || !data.TryGetValue(AffixKey, out code) || !data.TryGetValue(ValueKey, out raw))
            {
                return false;
            }
            Affix parsed = Affixes.Parse(code);
            float parsedValue;
            if (parsed == Affix.None || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue))
            {
                value = 0f;
                return false;
            }
            affix = parsed;
            value = parsedValue;
            return true;
        }

        //  копируются только ключи с нашим префиксом
        public static void CopyTo(IDictionary<string, string> from, IDictionary<string, string> to)
        {
            // A null source or target makes the copy a no-op.
            if (from == null || to == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> pair in from)
            {
                // The ordinal prefix test is case-sensitive; matching keys overwrite those in the
                // target, and prefixed keys already in the target but absent from the source stay.
                if (pair.Key.StartsWith(Prefix, System.StringComparison.Ordinal))
                {
                    to[pair.Key] = pair.Value;
                }
            }
        }

        //  снимок ─ только наша часть словаря, чужие ключи в него не попадают.
        public static Dictionary<string, string> Snapshot(IDictionary<string, string> from)
        {
            // An ordinal comparer keeps key matching exact and independent of culture.
            var snapshot = new Dictionary<string, string>(System.StringComparer.Ordinal);
            CopyTo(from, snapshot);
            return snapshot;
        }

        //  блок подсказки предмета: грань и эффект аффикса, у шедевра ─ ещё имя и второй аффикс,
        //  потом строка «Клеймо».
        public static string TooltipBlock(IDictionary<string, string> data, float maxPercent, bool showEffect = true)
        {
            string stamp;
            // Without a non-empty stamp the item gets no block at all, not even the leading
            // newline.
            if (data == null || !data.TryGetValue(StampKey, out stamp) || string.IsNullOrEmpty(stamp))
            {
                return "";
            }
            StringBuilder text = new StringBuilder("\n");
            Affix affix;
            float value;
            string gradeCode;
            // The effect line needs showEffect, a parsable first affix and a grade entry; if any
            // is missing, only the stamp line follows the newline.
            if (showEffect && TryAffix(data, out affix, out value) && data.TryGetValue(GradeKey, out gradeCode))
            {
                Grade grade = Grades.Parse(gradeCode);
                if (grade == Grade.Masterpiece)
                {
                    //  имя выводится, только если оно есть
                    string name;
                    if (data.TryGetValue(NameKey, out name) && !string.IsNullOrEmpty(name))
                    {
                        text.Append("\n<color=#ffd24a>«").Append(name).Append("»</color>");
                    }
                    // Values go through Affixes.Clamp with maxPercent before display, so the
                    // effect shown is the clamped one while the stored value is unchanged.
                    text.Append("\n<color=#e8c070>").Append(Grades.Name(grade)).Append(" · ")
                        .Append(Affixes.Effect(affix, Affixes.Clamp(value, maxPercent)));
                    Affix affix2;
                    float value2;
                    // The second effect is appended only for a masterpiece and only if it parses;
                    // otherwise the line ends after the first effect.
                    if (TryAffix2(data, out affix2, out value2))
                    {
                        text.Append(" · ").Append(Affixes.Effect(affix2, Affixes.Clamp(value2, maxPercent)));
                    }
                    text.Append("</color>");
                }
                else
                {
                    text.Append("\n<color=#e8c070>").Append(Grades.Name(grade)).Append(" · ")
                        .Append(Affixes.Effect(affix, Affixes.Clamp(value, maxPercent))).Append("</color>");
                }
            }
            // The stamp line closes every non-empty block.
            return text.Append("\nКлеймо: ").Append(stamp).ToString();
        }
    }
}
