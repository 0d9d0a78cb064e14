using System;
using System.Collections.Generic;
using System.Linq;

namespace LanneRix.Core
{
    /// <summary>
    /// One kind of quarry the Hunt road ticks — its saga (name, titles, the rune it pays),
    /// the beasts the wheel counts, where it lives and whether it flies.
    /// </summary>
    public sealed class QuarryKind
    {
        public int Index;
        public string Key = "";
        public string SagaName = "";
        public string[] Prefabs = new string[0];
        public string[] Titles = new string[0];
        public string Rune = "";
        public string One = ""; // the creature itself, nominative: the example text's «1 тролль» half
        public string[] Forms = new string[0]; // 1 / 2–4 / 5+ for «N ___» in labels and texts
        public string HuntName = ""; // the named boss of the chapter next to the final title
        public string Biome = ""; // the biome the creature is summoned in
        public string Where = ""; // its home as a phrase: «на Дальнем Севере», «в море»
        public string HuntRetinue = "";
        public bool Flying;

        public string Title(int tier)
        {
            // Tiers outside 1..4, or beyond the titles given, produce an empty title.
            if (tier < 1 || tier > Quarry.Tiers || tier > Titles.Length)
                return "";
            return Titles[tier - 1];
        }

        public string TitleCode(int tier)
        {
            return Key + ":" + tier.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>«N <noun in its right form>» for the taskbar etc.</summary>
        public string Count(int n)
        {
            // Russian plural rule: 1, 21 and 101 take Forms[0], but 11 does not. Numbers ending 2
            // to 4 take Forms[1], except 12 to 14. Everything else takes Forms[2]. Forms must hold
            // three entries.
            var form = n % 10 == 1 && n % 100 != 11 ? Forms[0]
                : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? Forms[1]
                : Forms[2];
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + form;
        }
    }

    /// <summary>
    /// The hunt table. Four wheels per kind, at the given kill counts; the engine keeps
    /// the counter, this holds the saga that hangs on it.
    /// </summary>
    public static class Quarry
    {
        public const int Tiers = 4;

        // The sea serpent in both forms, one serpent title.
        public const string SerpentPrefab = "Serpent";
        public const string BonemawPrefab = "BonemawSerpent";

        /// <summary>
        /// The four kill counts must ascend for TierOf to read as a wheel.
        /// </summary>
        public static readonly int[] DefaultThresholds = { 10, 20, 50, 100 };
        public static readonly int[] DefaultRenown = { 100, 250, 500, 1000 };

        public static readonly QuarryKind[] Kinds =
        {
            new QuarryKind
            {
                // Index must equal the entry's position, because the kill arrays are indexed by
                // it.
                Index = 0, Key = "serpent",
                SagaName = "Охотник за морским змеем",
                Prefabs = new[] { SerpentPrefab, BonemawPrefab },
                Titles = new[] { "Змеелов", "Истребитель змеев", "Гроза глубин", "Победитель Ёрмунганда" },
                Rune = "thurisaz", One = "змей", Forms = new[] { "змей", "змея", "змеев" },
                HuntName = "Ёрмунганд", Biome = "Ocean", Flying = false, Where = "в море",
                HuntRetinue = "Gjall:2:3"
            },
            new QuarryKind
            {
                Index = 1, Key = "valkyrie",
                SagaName = "Охотник на валькирий",
                Prefabs = new[] { "FallenValkyrie" },
                Titles = new[] { "Ловец валькирий", "Истребитель валькирий", "Гроза небес", "Победитель Хильд" },
                Rune = "dagaz", One = "валькирия", Forms = new[] { "валькирия", "валькирии", "валькирий" },
                HuntName = "Хильд", Biome = "AshLands", Flying = true, Where = "в Пепельных землях"
            },
            new QuarryKind
            {
                Index = 2, Key = "troll",
                SagaName = "Охотник на троллей Севера",
                Prefabs = new[] { "TrollFrost" },
                Titles = new[] { "Охотник на троллей", "Истребитель троллей", "Гроза Севера", "Победитель Хрунгнира" },
                Rune = "hagalaz", One = "тролль", Forms = new[] { "тролль", "тролля", "троллей" },
                HuntName = "Хрунгнир", Biome = "DeepNorth", Flying = false, Where = "на Дальнем Севере"
            },
            new QuarryKind
            {
                Index = 3, Key = "seeker",
                SagaName = "Охотник на искателей",
                Prefabs = new[] { "SeekerBrute" },
                Titles = new[] { "Ловец искателей", "Истребитель искателей", "Гроза тумана", "Победитель Первенца" },
                Rune = "ingwaz", One = "искатель", Forms = new[] { "искатель", "искателя", "искателей" },
                HuntName = "Первенец Королевы", Biome = "Mistlands", Flying = false, Where = "в Туманных землях",
                HuntRetinue = "Gjall:2:3"
            }
        };

        public static int Count => Kinds.Length;

        public static QuarryKind ByKey(string key)
        {
            return Kinds.FirstOrDefault(k => k.Key == key);
        }

        public static QuarryKind ByPrefab(string prefab)
        {
            return Kinds.FirstOrDefault(k => k.Prefabs.Contains(prefab));
        }

        public static IEnumerable<string> AllPrefabs => Kinds.SelectMany(k => k.Prefabs);

        /// <summary>
        /// Title code («kind:tier») → kind + tier, or false when the code is malformed,
        /// the tier is out of range or the kind is unknown.
        /// </summary>
        public static bool TryParseTitle(string code, out QuarryKind kind, out int tier)
        {
            kind = null;
            tier = 0;
            var parts = (code ?? "").Split(':');
            // NumberStyles.None rejects signs and spaces, so a code like "troll:+2" fails.
            if (parts.Length != 2 || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out tier))
                return false;
            if (tier < 1 || tier > Tiers)
                return false;
            kind = ByKey(parts[0]);
            return kind != null;
        }

        /// <summary>
        /// The wheel: the highest tier whose threshold the kill count has reached.
        /// </summary>
        public static int TierOf(int kills, int[] thresholds)
        {
            int tier = 0;
            // Thresholds past four, or a shorter array, cap the tier. For example, 60 kills
            // against {10,20,50,100} gives tier 3.
            for (int i = 0; i < Tiers && i < thresholds.Length; i++)
                if (kills >= thresholds[i])
                    tier = i + 1;
            return tier;
        }

        /// <summary>The kill count of the next wheel; -1 when the saga is done.</summary>
        public static int NextThreshold(int kills, int[] thresholds)
        {
            int tier = TierOf(kills, thresholds);
            // At the top tier, or when no further threshold is configured, the result is -1.
            return tier >= Tiers || tier >= thresholds.Length ? -1 : thresholds[tier];
        }

        /// <summary>
        /// The kind rotation: kind keys in order. Unknown keys and repeats are skipped with
        /// a warning; an empty list takes the whole table.
        /// </summary>
        public static List<QuarryKind> ParseRotation(string text, List<string> warnings)
        {
            var list = new List<QuarryKind>();
            foreach (var raw in (text ?? "").Split(','))
            {
                // Keys are matched in lowercase, but the warning shows the text as it was written.
                var key = raw.Trim().ToLowerInvariant();
                if (key == "")
                    continue;
                var kind = ByKey(key);
                if (kind == null)
                {
                    warnings?.Add("Rotation: неизвестный вид добычи «" + raw.Trim() + "» пропущен");
                    continue;
                }
                if (list.Contains(kind))
                {
                    warnings?.Add("Rotation: вид «" + key + "» повторяется — учтён один раз");
                    continue;
                }
                list.Add(kind);
            }
            if (list.Count == 0)
            {
                warnings?.Add("Rotation: пусто — взяты все виды по порядку таблицы");
                list.AddRange(Kinds);
            }
            return list;
        }

        /// <summary>The next kind after the current one; the first one when the current is off the list / absent.</summary>
        public static QuarryKind NextInRotation(List<QuarryKind> rotation, string current)
        {
            var at = rotation.FindIndex(k => k.Key == current);
            // The list is never empty when ParseRotation built it. The last kind wraps around to
            // the first.
            return rotation[at < 0 ? 0 : (at + 1) % rotation.Count];
        }
    }
}
