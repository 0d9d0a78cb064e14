/*
 * Parses and evaluates the table of build unlocks tied to saga progress. Parse turns the comma
 * list into BuildUnlock entries and adds warnings for bad items. Known then drops entries whose
 * prefab the supplied check rejects. IsOpen tests an entry against a profile's saga awards. Views,
 * Closed and NewlyOpen project entries for display and change detection, and Describe and Report
 * format them back to text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanneRix.Core
{
    // Постройки, открываемые прогрессом саг: таблица «префаб:сага:уровень» через запятую;
    // сага — код биома, номер 1–7 или sea; уровень pass — сага пройдена, full — полная.
    // Префаб без записи открыт всем.

    public sealed class BuildUnlock
    {
        public string Prefab = "";      // имя префаба постройки
        public int Tier;                 // номер саги 1–7
        public bool Sea;                 // морская сага
        public bool Full;                // true — полная сага; false — пройдена

        /// <summary>
        /// Rebuilds the prefab:saga:level form used in warnings and Describe. A biome saga always
        /// comes back as its biome code, even if it was written as a number.
        /// </summary>
        public string SagaCode => BuildUnlocks.SagaCode(Tier, Sea);
        public string LevelCode => Full ? BuildUnlocks.LevelFull : BuildUnlocks.LevelPass;
        public string Text => Prefab + ':' + SagaCode + ':' + LevelCode;
    }

    // Запись таблицы с отметкой, открыта ли постройка.
    public sealed class BuildUnlockView
    {
        public string Prefab = "";
        public int Tier;
        public bool Sea;
        public bool Full;
        public bool Open;
    }

    public static class BuildUnlocks
    {
        public const string SeaCode = "sea";                // код морской саги
        public const string LevelPass = "pass";
        public const string LevelFull = "full";
        public const string Setting = "BuildUnlocks";       // ключ настройки

        /// <summary>
        /// The default table has six runestones, each opened once its saga is passed.
        /// </summary>
        public const string Default = "sansara_runestone_comfort:Meadows:pass,sansara_runestone_hearth:BlackForest:pass,sansara_runestone_repair:Swamp:pass,sansara_runestone_calm:sea:pass,sansara_runestone_ward:Plains:pass,sansara_runestone_clarity:Mistlands:pass";

        public static string SagaCode(int tier, bool sea) => sea ? SeaCode : Sagas.BiomeCode(tier);

        // Сага: sea, номер 1–7 или код биома.
        public static bool TryParseSaga(string code, out int tier, out bool sea)
        {
            tier = 0;
            sea = false;
            // Null is treated as empty, and surrounding spaces are trimmed before matching.
            code = (code ?? "").Trim();
            // The sea code matches in any letter case, and tier stays 0 for it.
            if (string.Equals(code, SeaCode, StringComparison.OrdinalIgnoreCase))
            {
                sea = true;
                return true;
            }
            // NumberStyles.None accepts only plain digits, so a signed value fails here and falls
            // through to the biome names. A number outside 1–7 is rejected without trying names.
            if (int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
            {
                tier = n;
                return tier >= 1 && tier <= Sagas.Count;
            }
            // Biome codes for tiers 1 to 7 are compared case-insensitively.
            for (int i = 1; i <= Sagas.Count; i++)
            {
                if (string.Equals(code, Sagas.BiomeCode(i), StringComparison.OrdinalIgnoreCase))
                {
                    tier = i;
                    return true;
                }
            }
            return false;
        }

        public static List<BuildUnlock> Parse(string text, List<string> warnings)
        {
            var list = new List<BuildUnlock>();
            // Null text gives an empty list, and empty items between commas are skipped without a
            // warning.
            foreach (string raw in (text ?? "").Split(','))
            {
                string piece = raw.Trim();
                if (piece == "")
                {
                    continue;
                }
                // A prefab name containing a colon splits into more than three parts and is
                // rejected.
                string[] part = piece.Split(':');
                if (part.Length != 3)
                {
                    warnings?.Add($"BuildUnlocks: «{piece}» — нужно префаб:сага:уровень");
                    continue;
                }
                string prefab = part[0].Trim();
                // The level is lowercased, so PASS and Full are also accepted.
                string level = part[2].Trim().ToLowerInvariant();
                if (!ValidPrefab(prefab))
                {
                    warnings?.Add($"BuildUnlocks: «{piece}» — плохое имя префаба");
                    continue;
                }
                if (!TryParseSaga(part[1], out int tier, out bool sea))
                {
                    warnings?.Add($"BuildUnlocks: «{piece}» — саги «{part[1].Trim()}» нет (Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands или 1–7, sea)");
                    continue;
                }
                if (level != LevelPass && level != LevelFull)
                {
                    warnings?.Add($"BuildUnlocks: «{piece}» — уровень саги pass (пройдена) или full (полная)");
                    continue;
                }
                // Duplicates are detected by exact prefab name; the first entry wins and later
                // ones only add a warning.
                if (list.Any(u => u.Prefab == prefab))
                {
                    warnings?.Add($"BuildUnlocks: «{piece}» — префаб {prefab} уже есть в таблице, действует первая запись");
                    continue;
                }
                list.Add(new BuildUnlock { Prefab = prefab, Tier = tier, Sea = sea, Full = level == LevelFull });
            }
            return list;
        }

        // Имя префаба: непустое, до 100 символов, без пробелов, запятых и двоеточий.
        public static bool ValidPrefab(string name) =>
            !string.IsNullOrEmpty(name) && name.Length <= 100 && name.All(ch => ch > ' ' && ch != ',' && ch != ':');

        // Оставляет только записи с известными постройками.
        public static List<BuildUnlock> Known(List<BuildUnlock> list, Func<string, bool> isPiece, List<string> warnings)
        {
            var kept = new List<BuildUnlock>();
            foreach (BuildUnlock u in list)
            {
                // isPiece decides which prefabs count as known build pieces. Each rejected entry
                // produces a warning that quotes its text.
                if (isPiece(u.Prefab))
                {
                    kept.Add(u);
                }
                else
                {
                    warnings?.Add($"BuildUnlocks: «{u.Text}» — постройки {u.Prefab} на сервере нет, запись пропущена");
                }
            }
            return kept;
        }

        /// <summary>
        /// A null or empty list is described with the word нет. Otherwise the entries are joined
        /// with commas in the same form that Parse reads.
        /// </summary>
        public static string Describe(List<BuildUnlock> list) =>
            list == null || list.Count == 0 ? "нет" : string.Join(",", list.Select(u => u.Text));

        // Открыта ли постройка: сага засчитана на нужном уровне (1 — пройдена, 2 — полная).
        public static bool IsOpen(BuildUnlock u, Profile p)
        {
            // Needs an awarded level of 1 for pass and 2 for full. A higher award also counts, so
            // a full saga opens pass entries too.
            int need = u.Full ? 2 : 1;
            // A biome saga missing from the profile counts as not awarded.
            return u.Sea
                ? p.SeaAwarded >= need
                : p.Sagas.TryGetValue(u.Tier, out SagaProgress sp) && sp.Awarded >= need;
        }

        /// <summary>
        /// A null list yields an empty list. Each view carries Open, computed against this profile.
        /// </summary>
        public static List<BuildUnlockView> Views(List<BuildUnlock> list, Profile p) =>
            (list ?? new List<BuildUnlock>()).Select(u => new BuildUnlockView
            {
                Prefab = u.Prefab,
                Tier = u.Tier,
                Sea = u.Sea,
                Full = u.Full,
                Open = IsOpen(u, p)
            }).ToList();

        // Все записи без отметки открытия.
        public static List<BuildUnlockView> Closed(List<BuildUnlock> list) =>
            (list ?? new List<BuildUnlock>()).Select(u => new BuildUnlockView
            {
                Prefab = u.Prefab,
                Tier = u.Tier,
                Sea = u.Sea,
                Full = u.Full
            }).ToList();

        /// <summary>
        /// A linear search by exact prefab; a null list or empty prefab returns null.
        /// </summary>
        public static BuildUnlockView Find(List<BuildUnlockView> list, string prefab)
        {
            if (list == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            foreach (BuildUnlockView v in list)
            {
                if (v.Prefab == prefab)
                {
                    return v;
                }
            }
            return null;
        }

        // Постройки, открывшиеся между старым и новым профилем.
        public static List<BuildUnlockView> NewlyOpen(ProfileView old, ProfileView fresh)
        {
            // If either profile is missing, nothing is reported as newly opened.
            var list = new List<BuildUnlockView>();
            if (old == null || fresh == null)
            {
                return list;
            }
            foreach (BuildUnlockView v in fresh.Unlocks)
            {
                BuildUnlockView was = Find(old.Unlocks, v.Prefab);
                // Only entries that are open now and were present but closed in the old profile
                // count. An entry that is new to the table is not reported, even if it is open.
                if (!v.Open || was == null || was.Open)
                {
                    continue;
                }
                list.Add(v);
            }
            return list;
        }

        public static string Report(Profile p, List<BuildUnlock> list)
        {
            if (list == null || list.Count == 0)
            {
                // An empty table means every build piece is open, because prefabs without an entry
                // are open to all.
                return "Постройки по сагам: таблица пуста, всё открыто";
            }
            var sb = new System.Text.StringBuilder("Постройки по сагам:");
            foreach (BuildUnlock u in list)
            {
                // Each line names the prefab, the sea saga or the tier's biome, the level, and
                // whether the entry is open for this profile.
                sb.Append('\n').Append(u.Prefab).Append(" (").Append(u.Sea ? "Морская сага" : Tiers.Biome(u.Tier)).Append(", ").Append(u.Full ? "полная" : "пройдена").Append(") — ").Append(IsOpen(u, p) ? "открыта" : "закрыта");
            }
            return sb.ToString();
        }
    }
}
