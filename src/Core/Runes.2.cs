/*
 * Defines the path runes and works out which of them a profile has in effect under given settings.
 * A rune is either a saga rune, earned from one biome tier's saga chapter mask, or a craft rune,
 * earned from chapters in one craft; Level reads the profile for either kind and returns 0, 1 or
 * 2. Percent and Value read the configured percentages, which ParsePercents builds on top of
 * DefaultPercents. Effective combines earning, enablement and the slot limit over the player's
 * active list, and the text helpers describe sources, conditions and effects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core
{
    /// <summary>
    /// A Rune of the Path: a small percentage change to a stat, earned through a biome saga or a
    /// craft rank.
    /// </summary>
    public sealed class RuneDef
    {
        /// <summary>
        /// Lowercase lookup key; Find compares it exactly after lowercasing the query.
        /// </summary>
        public readonly string Code;
        public readonly string Name;
        /// <summary>
        /// Biome tier for saga runes (1 to 7 in All); 0 for craft runes, which Level never looks up
        /// in Sagas.
        /// </summary>
        public readonly int Tier;
        /// <summary>
        /// Craft.None marks a saga rune; any other craft makes Level, Source and the condition
        /// texts use that craft's chapters instead of a tier.
        /// </summary>
        public readonly Craft Craft;
        public readonly RuneStat Stat;

        public RuneDef(string code, string name, int tier, Craft craft, RuneStat stat)
        {
            Code = code;
            Name = name;
            Tier = tier;
            Craft = craft;
            Stat = stat;
        }

        /// <summary>
        /// Poison, frost and fire runes carry no percentage: Percent returns 0 for them,
        /// ParsePercents refuses their codes, and Enabled treats them as always on.
        /// </summary>
        public bool IsResistance
        {
            get
            {
                return Stat == RuneStat.Poison || Stat == RuneStat.Frost || Stat == RuneStat.Fire;
            }
        }
    }

    public static class Runes
    {
        /// <summary>
        /// Matches the eleven entries of All.
        /// </summary>
        public const int Count = 11;
        /// <summary>
        /// Upper bound ParsePercents accepts for a configured value; keeper values multiplied by
        /// RuneKeeperMultiplier are not held to it.
        /// </summary>
        public const float MaxPercent = 25f;

        /// <summary>
        /// The same eight pairs as DefaultPercents, in the text form ParsePercents reads.
        /// </summary>
        public const string DefaultPercentsText =
            "jump:10,stealth:10,dodge:10,swim:15,attack:5,block:10,quiet:15,steady:10";

        public static RuneDef Find(string code)
        {
            // Null becomes empty and the code is trimmed and lowercased, so " Jump " finds the
            // jump rune; a code not in All gives null.
            string wanted = (code ?? "").Trim().ToLowerInvariant();
            foreach (RuneDef rune in All)
            {
                if (rune.Code == wanted)
                {
                    return rune;
                }
            }
            return null;
        }

        public static Dictionary<string, float> DefaultPercents()
        {
            // A fresh dictionary each call, so ParsePercents can overwrite entries without
            // touching another caller's copy; it holds no resistance codes.
            return new Dictionary<string, float>(StringComparer.Ordinal)
            {
                { "jump", 10f }, { "stealth", 10f }, { "dodge", 10f }, { "swim", 15f },
                { "attack", 5f }, { "block", 10f }, { "quiet", 15f }, { "steady", 10f }
            };
        }

        /// <summary>"code:12" pairs → percentages.  Unknown or resistance codes are refused
        /// against <paramref name="warnings"/>; a refused code keeps its default value.</summary>
        public static Dictionary<string, float> ParsePercents(string text, List<string> warnings)
        {
            // Starting from the defaults means a code not given, or given badly, keeps its default
            // value; a later pair for the same code overwrites an earlier one.
            Dictionary<string, float> percents = DefaultPercents();
            string[] pairs = (text ?? "").Split(',');
            foreach (string raw in pairs)
            {
                string pair = raw.Trim();
                if (pair == "")
                {
                    continue;
                }
                string[] kv = pair.Split(':');
                // Only a pair with exactly one colon is looked up; otherwise rune stays null and
                // the short-circuit below keeps kv[1] from being read.
                RuneDef rune = kv.Length == 2 ? Find(kv[0]) : null;
                float value;
                // The range test is written negated so that NaN, which fails both comparisons, is
                // refused too. Example: "jump:12,swim:30,fire:5" sets jump to 12, keeps swim at 15
                // because 30 exceeds 25, and refuses fire as a resistance.
                if (rune == null || rune.IsResistance ||
                    !float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                    !(value >= 0) || !(value <= MaxPercent))
                {
                    // warnings is used without a null check, so callers pass a list whenever the
                    // text may hold a refused pair.
                    warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "RunePercents: «{0}» не подходит (код:число от 0 до {1}; коды jump, stealth, dodge, swim, attack, block, quiet, steady) — пропущено",
                        pair, MaxPercent));
                    continue;
                }
                percents[rune.Code] = value;
            }
            return percents;
        }

        /// <summary>0 — not acquired, 1 — the ordinary rune, 2 — the Keeper's rune.</summary>
        public static int Level(Profile p, RuneDef r, PathSettings s)
        {
            // Craft runes: three or more chapters give the keeper level (the literal 3 rather than
            // KeeperRank), two or more the ordinary level, fewer none.
            if (r.Craft != Craft.None)
            {
                int chapters = p.Of(r.Craft).Chapters;
                if (chapters >= 3)
                {
                    return 2;
                }
                return chapters >= OpenRank ? 1 : 0;
            }
            SagaProgress progress;
            // A tier never played has no SagaProgress, so it counts as not acquired without
            // creating an entry as SagaOf would.
            if (!p.Sagas.TryGetValue(r.Tier, out progress))
            {
                return 0;
            }
            // All five chapter bits set (mask 31) is the full saga; otherwise the bits are
            // counted, so mask 0b01011 has three chapters and passes when SagaChaptersToPass is 3
            // or less.
            if (progress.Mask == Sagas.AllChapters)
            {
                return 2;
            }
            return Sagas.ChapterCount(progress.Mask) >= s.SagaChaptersToPass ? 1 : 0;
        }

        public static float Percent(PathSettings s, RuneDef r)
        {
            float value;
            // A missing map, a missing code or a resistance rune all give 0.
            if (r.IsResistance || s.RunePercents == null || !s.RunePercents.TryGetValue(r.Code, out value))
            {
                return 0f;
            }
            return value;
        }

        /// <summary>Resistance runes are always enabled; the others when their value is above
        /// zero.</summary>
        public static bool Enabled(PathSettings s, RuneDef r)
        {
            // Because only the ordinary value is checked, a code configured as 0 disables its rune
            // for keepers as well.
            return r.IsResistance || Value(s, r, false) > 0f;
        }

        public static float Value(PathSettings s, RuneDef r, bool keeper)
        {
            if (!keeper)
            {
                return Percent(s, r);
            }
            // Example: swim at 15 with a multiplier of 2 gives 30 for the keeper rune.
            return Percent(s, r) * s.RuneKeeperMultiplier;
        }

        /// <summary>The worn runes that are earned and enabled, up to the slot count.</summary>
        public static List<RuneDef> Effective(Profile p, PathSettings s)
        {
            // Runes are taken in the order the player set them; unknown, unearned or disabled
            // codes are skipped without using a slot, and the loop stops once RuneSlots runes are
            // kept.
            List<RuneDef> worn = new List<RuneDef>();
            // With runes switched off nothing is in effect, whatever the profile holds.
            if (!s.RunesEnabled)
            {
                return worn;
            }
            foreach (string code in p.ActiveRunes)
            {
                if (worn.Count >= s.RuneSlots)
                {
                    break;
                }
                RuneDef r = Find(code);
                if (r != null && Level(p, r, s) > 0 && Enabled(s, r))
                {
                    worn.Add(r);
                }
            }
            return worn;
        }

        /// <summary>Where the rune comes from: a craft rank or a biome.</summary>
        public static string Source(RuneDef r)
        {
            if (r.Craft != Craft.None)
            {
                // Craft runes always name OpenRank in their craft, whatever chapter the player has
                // reached.
                return Crafts.Name(r.Craft) + ", ранг «" + Ranks.Name(OpenRank) + "»";
            }
            return Tiers.Biome(r.Tier);
        }

        /// <summary>What is needed to earn the rune.</summary>
        public static string Condition(RuneDef r)
        {
            // Same text as Source for craft runes; saga runes name the saga to pass rather than
            // the biome.
            if (r.Craft != Craft.None)
            {
                return Crafts.Name(r.Craft) + ", ранг «" + Ranks.Name(OpenRank) + "»";
            }
            return "пройдите сагу " + Sagas.Genitive(r.Tier);
        }

        public static string KeeperCondition(RuneDef r)
        {
            if (r.Craft != Craft.None)
            {
                // The keeper rune needs KeeperRank in its craft, or the full saga together with
                // its keeper title.
                return Crafts.Name(r.Craft) + ", ранг «" + Ranks.Name(KeeperRank) + "»";
            }
            return "полная сага " + Sagas.Genitive(r.Tier) +
                " («" + Sagas.Title(r.Tier, true) + "»)";
        }

        public static string Effect(RuneDef r, float value, bool keeper)
        {
            // PathTexts.Num formats the number; the resistance texts ignore it and only add the
            // weak prefix when keeper is false.
            string num = PathTexts.Num(value);
            string weak = keeper ? "" : "слабое ";
            switch (r.Stat)
            {
                case RuneStat.JumpStamina: return "−" + num + " % выносливости на прыжок";
                case RuneStat.Stealth: return "+" + num + " % скрытности";
                case RuneStat.DodgeStamina: return "−" + num + " % выносливости на перекат";
                case RuneStat.SwimStamina: return "−" + num + " % выносливости при плавании";
                case RuneStat.AttackStamina: return "−" + num + " % выносливости на атаку";
                case RuneStat.BlockStamina: return "−" + num + " % выносливости на блок";
                case RuneStat.Noise: return "−" + num + " % шума";
                case RuneStat.Stagger: return "−" + num + " % к оглушению";
                case RuneStat.Poison: return weak + "сопротивление яду";
                case RuneStat.Frost: return weak + "сопротивление холоду";
                // Default covers RuneStat.Fire, the one stat used in All that has no case above.
                default: return weak + "сопротивление огню";
            }
        }

        /// <summary>
        /// Chapters in a craft needed for the ordinary rune; Level and the text helpers read it.
        /// </summary>
        public const int OpenRank = 2;
        /// <summary>
        /// Chapters in a craft for the keeper rune as the texts show it; Level uses the literal 3
        /// rather than this constant.
        /// </summary>
        public const int KeeperRank = 3;

        /// <summary>
        /// Seven saga runes, one per tier 1 to 7, then four craft runes with tier 0; Find searches
        /// this array in order.
        /// </summary>
        public static readonly RuneDef[] All =
        {
            new RuneDef("jump", "Лёгкий шаг", 1, Craft.None, RuneStat.JumpStamina),
            new RuneDef("stealth", "Тень", 2, Craft.None, RuneStat.Stealth),
            new RuneDef("poison", "Болотная кожа", 3, Craft.None, RuneStat.Poison),
            new RuneDef("frost", "Морозная кровь", 4, Craft.None, RuneStat.Frost),
            new RuneDef("dodge", "Ветер равнин", 5, Craft.None, RuneStat.DodgeStamina),
            new RuneDef("swim", "Глубокий вдох", 6, Craft.None, RuneStat.SwimStamina),
            new RuneDef("fire", "Огненная кровь", 7, Craft.None, RuneStat.Fire),
            new RuneDef("attack", "Твёрдая рука", 0, Craft.Smith, RuneStat.AttackStamina),
            new RuneDef("block", "Стойкость", 0, Craft.Armorer, RuneStat.BlockStamina),
            new RuneDef("quiet", "Тихий шаг", 0, Craft.Fletcher, RuneStat.Noise),
            new RuneDef("steady", "Крепкий дух", 0, Craft.Herbalist, RuneStat.Stagger)
        };
    }
}
