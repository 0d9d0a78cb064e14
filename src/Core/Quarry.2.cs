/*
 * The second copy of Quarry, moved out of Rules.cs: Quarry.cs holds the same members plus QuarryKind.
 * Kept out of the build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneRix.Core
{
    public static class Quarry
    {
        public const int Tiers = 4;
        public const string SerpentPrefab = "Serpent";
        public const string BonemawPrefab = "BonemawSerpent";

        /// <summary>
        /// Kill counts for tiers 1 to 4, and the renown paid for reaching each tier, by position.
        /// </summary>
        public static readonly int[] DefaultThresholds = { 10, 20, 50, 100 };
        public static readonly int[] DefaultRenown = { 100, 250, 500, 1000 };

        public static readonly QuarryKind[] Kinds =
        {
            new QuarryKind
            {
                // Index must equal the position in this array, because profile arrays are read by
                // Index.
                Index = 0,
                Key = "serpent",
                SagaName = "Охотник за морским змеем",
                Prefabs = new[] { SerpentPrefab, BonemawPrefab },
                Titles = new[] { "Змеелов", "Истребитель змеев", "Гроза глубин", "Победитель Ёрмунганда" },
                Rune = "thurisaz",
                One = "змей",
                Forms = new[] { "змей", "змея", "змеев" },
                HuntName = "Ёрмунганд",
                Biome = "Ocean",
                Flying = false,
                Where = "в море",
                HuntRetinue = "Gjall:2:3",
            },
            new QuarryKind
            {
                Index = 1,
                Key = "valkyrie",
                SagaName = "Охотник на валькирий",
                Prefabs = new[] { "FallenValkyrie" },
                Titles = new[] { "Ловец валькирий", "Истребитель валькирий", "Гроза небес", "Победитель Хильд" },
                Rune = "dagaz",
                One = "валькирия",
                Forms = new[] { "валькирия", "валькирии", "валькирий" },
                HuntName = "Хильд",
                Biome = "AshLands",
                Flying = true,
                Where = "в Пепельных землях",
            },
            new QuarryKind
            {
                Index = 2,
                Key = "troll",
                SagaName = "Охотник на троллей Севера",
                Prefabs = new[] { "TrollFrost" },
                Titles = new[] { "Охотник на троллей", "Истребитель троллей", "Гроза Севера", "Победитель Хрунгнира" },
                Rune = "hagalaz",
                One = "тролль",
                Forms = new[] { "тролль", "тролля", "троллей" },
                HuntName = "Хрунгнир",
                Biome = "DeepNorth",
                Flying = false,
                Where = "на Дальнем Севере",
            },
            new QuarryKind
            {
                Index = 3,
                Key = "seeker",
                SagaName = "Охотник на искателей",
                Prefabs = new[] { "SeekerBrute" },
                Titles = new[] { "Ловец искателей", "Истребитель искателей", "Гроза тумана", "Победитель Первенца" },
                Rune = "ingwaz",
                One = "искатель",
                Forms = new[] { "искатель", "искателя", "искателей" },
                HuntName = "Первенец Королевы",
                Biome = "Mistlands",
                Flying = false,
                Where = "в Туманных землях",
                HuntRetinue = "Gjall:2:3",
            },
        };

        public static int Count
        {
            get { return Kinds.Length; }
        }

        public static QuarryKind ByKey(string key)
        {
            // Keys compare with ordinal equality and are lowercase, so callers must lowercase
            // input first, as ParseRotation does; an unknown key gives null.
            return Kinds.FirstOrDefault(k => k.Key == key);
        }

        public static QuarryKind ByPrefab(string prefab)
        {
            // Both serpent prefabs map to the serpent kind; matching is exact and case-sensitive,
            // and an unlisted prefab gives null.
            return Kinds.FirstOrDefault(k => k.Prefabs.Contains(prefab));
        }

        public static IEnumerable<string> AllPrefabs
        {
            get { return Kinds.SelectMany(k => k.Prefabs); }
        }

        public static bool TryParseTitle(string code, out QuarryKind kind, out int tier)
        {
            kind = null;
            tier = 0;
            // NumberStyles.None rejects signs and spaces, so "troll:+2" or "troll: 2" fail, and
            // the tier must be 1..4 before the key is looked up.
            string[] parts = (code ?? "").Split(':');
            if (parts.Length != 2
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out tier)
                || tier < 1 || tier > Tiers)
                return false;
            kind = ByKey(parts[0]);
            return kind != null;
        }

        /// <summary>
        /// Keeps the last threshold passed: with 10, 20, 50, 100 and 35 kills, 10 and 20 pass and
        /// 50 does not, giving tier 2; a shorter thresholds array caps the tier at its length.
        /// </summary>
        public static int TierOf(int kills, int[] thresholds)
        {
            int tier = 0;
            for (int i = 0; i < Tiers && i < thresholds.Length; i++)
            {
                if (kills >= thresholds[i]) tier = i + 1;
            }
            return tier;
        }

        /// <summary>
        /// With 35 kills the next goal is 50; at 100 kills, or once the thresholds array runs out,
        /// it returns -1.
        /// </summary>
        public static int NextThreshold(int kills, int[] thresholds)
        {
            int tier = TierOf(kills, thresholds);
            if (tier >= Tiers || tier >= thresholds.Length) return -1;
            return thresholds[tier];
        }

        /// <summary>
        /// Reads a comma-separated list such as "Troll, serpent,troll,foo" into troll then serpent,
        /// warning once for the repeated troll and once for foo; blank pieces are skipped without a
        /// warning and warnings may be null.
        /// </summary>
        public static List<QuarryKind> ParseRotation(string text, List<string> warnings)
        {
            List<QuarryKind> rotation = new List<QuarryKind>();
            foreach (string raw in (text ?? "").Split(','))
            {
                string key = raw.Trim().ToLowerInvariant();
                if (key == "") continue;
                QuarryKind kind = ByKey(key);
                if (kind == null)
                {
                    if (warnings != null) warnings.Add("Rotation: неизвестный вид добычи «" + raw.Trim() + "» пропущен");
                }
                else if (rotation.Contains(kind))
                {
                    if (warnings != null) warnings.Add("Rotation: вид «" + key + "» повторяется — учтён один раз");
                }
                else
                {
                    rotation.Add(kind);
                }
            }
            // The result is never empty, which NextInRotation depends on.
            if (rotation.Count == 0)
            {
                if (warnings != null) warnings.Add("Rotation: пусто — взяты все виды по порядку таблицы");
                rotation.AddRange(Kinds);
            }
            return rotation;
        }

        /// <summary>
        /// Advances to the kind after the current key and wraps from the last back to the first; an
        /// unknown or empty current key starts at the first kind. The rotation must not be empty.
        /// </summary>
        public static QuarryKind NextInRotation(List<QuarryKind> rotation, string current)
        {
            int index = rotation.FindIndex(k => k.Key == current);
            return rotation[index < 0 ? 0 : (index + 1) % rotation.Count];
        }
    }
}
