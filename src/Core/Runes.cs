/*
 * Central rune rules: the fixed catalogue, parsing of per-rune percents from config text, and how
 * much of each rune a player holds. Level reads the profile (trial wins, craft rank, saga chapter
 * mask) to give 0, 1 or 2. Percent and Value read the settings map that ParsePercents builds.
 * Effective combines these with the player's chosen order and slot limit to decide which runes act
 * now. The remaining methods build the Russian texts that describe source, condition and effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core
{
    public static class Runes
    {
        /// <summary>
        /// Equals the number of entries in All below.
        /// </summary>
        public const int Count = 13;

        // Craft ranks: the open rank gives the weak half of a craft rune,
        // the keeper rank the whole rune.
        public const int OpenRank = 2;
        /// <summary>
        /// With these ranks, rank 0–1 gives level 0, rank 2 gives level 1 and rank 3 or higher
        /// gives level 2 in Level.
        /// </summary>
        public const int KeeperRank = 3;

        // 25 percent at most on one rune.
        public const float MaxPercent = 25f;

        // The shipping percents as config text, the same as DefaultPercents.
        public const string DefaultPercentsText =
            "jump:10,stealth:10,dodge:10,swim:15,attack:5,block:10,quiet:15,steady:10,rime:10,winter:15";

        /// <summary>
        /// Saga runes come first, with tiers 1 to 7 in order, followed by four craft runes and two
        /// trial runes. Codes are lowercase, because Find lowercases its input before comparing.
        /// </summary>
        public static readonly RuneDef[] All = new RuneDef[]
        {
            new RuneDef("jump",    "Лёгкий шаг",       1, Craft.None,     RuneStat.JumpStamina),
            new RuneDef("stealth", "Тень",             2, Craft.None,     RuneStat.Stealth),
            new RuneDef("poison",  "Болотная кожа",    3, Craft.None,     RuneStat.Poison),
            new RuneDef("frost",   "Морозная кровь",   4, Craft.None,     RuneStat.Frost),
            new RuneDef("dodge",   "Ветер равнин",     5, Craft.None,     RuneStat.DodgeStamina),
            new RuneDef("swim",    "Глубокий вдох",    6, Craft.None,     RuneStat.SwimStamina),
            new RuneDef("fire",    "Огненная кровь",   7, Craft.None,     RuneStat.Fire),
            new RuneDef("attack",  "Твёрдая рука",     0, Craft.Smith,    RuneStat.AttackStamina),
            new RuneDef("block",   "Стойкость",        0, Craft.Armorer,  RuneStat.BlockStamina),
            new RuneDef("quiet",   "Тихий шаг",        0, Craft.Fletcher, RuneStat.Noise),
            new RuneDef("steady",  "Крепкий дух",      0, Craft.Herbalist,RuneStat.Stagger),
            new RuneDef("rime",    "Иней Келла",       0, Craft.None,     RuneStat.FrostDamage, "kell", "isa"),      // the Kell trial
            new RuneDef("winter",  "Зимний покров",    0, Craft.None,     RuneStat.DomeShelter, "kell_plus", "algiz") // the Kell+ trial
        };

        // By code, case and surrounding spaces ignored
        public static RuneDef Find(string code)
        {
            // A null code becomes "", which matches nothing. " Jump " is trimmed and lowercased to
            // "jump" and so is found.
            string c = (code ?? "").Trim().ToLowerInvariant();
            foreach (RuneDef d in All) if (d.Code == c) return d;
            return null;
        }

        // The shipping percent of every rune; resistance runes have none.
        // Code order like All.
        public static Dictionary<string, float> DefaultPercents()
        {
            return new Dictionary<string, float>(System.StringComparer.Ordinal)
            {
                { "jump", 10f }, { "stealth", 10f }, { "dodge", 10f }, { "swim", 15f },
                { "attack", 5f }, { "block", 10f }, { "quiet", 15f }, { "steady", 10f },
                { "rime", 10f }, { "winter", 15f }
            };
        }

        // "code:value" pairs over the shipping percents. A pair whose code is
        // not a rune or is a resistance rune, or whose value is not a number
        // from 0 to the cap, is skipped with a warning. Locale-free, a decimal
        // comma is not read as a number.
        public static Dictionary<string, float> ParsePercents(string text, List<string> warnings)
        {
            // Every parse starts from the shipping values, so a rune missing from the text, or a
            // skipped pair, keeps its default.
            Dictionary<string, float> all = DefaultPercents();
            // Splitting on commas first means a decimal comma breaks a pair: "dodge:7,5" becomes
            // "dodge:7", which is accepted, and "5", which is warned about and skipped.
            foreach (string part in (text ?? "").Split(','))
            {
                string item = part.Trim();
                if (item == "") continue;
                string[] pieces = item.Split(':');
                // A piece count other than two leaves r null, and the short-circuit below then
                // never reads pieces[1].
                RuneDef r = pieces.Length == 2 ? Find(pieces[0]) : null;
                float value;
                // Writing !(value >= 0f) rather than value < 0f also rejects NaN. Example:
                // "swim:20" exceeds MaxPercent 25? No, but "swim:30" does and is skipped, so swim
                // keeps 15. "jump:7.5" sets jump to 7.5.
                if (r == null || r.IsResistance
                    || !float.TryParse(pieces[1].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value)
                    || !(value >= 0f) || !(value <= MaxPercent))
                {
                    warnings.Add(string.Format("RunePercents: «{0}» не подходит " +
                        "(код:число от 0 до {1}; коды jump, stealth, dodge, swim, attack, " +
                        "block, quiet, steady, rime, winter) — пропущено", item, MaxPercent));
                    continue;
                }
                // A code that appears twice takes its later value.
                all[r.Code] = value;
            }
            return all;
        }

        // The level of a rune in the profile: 0 nothing, 1 the weak half, 2 the
        // whole rune.
        public static int Level(Profile p, RuneDef r, PathSettings s)
        {
            // Trial runes ignore craft and saga state. Example: with RuneKeeperWins 3, two Kell
            // wins give level 1 and three give level 2.
            if (r.Trial != "") // a Kell trial rune: the wins alone
            {
                int wins = r.Trial == "kell_plus" ? p.KellPlusWins : p.KellWins;
                if (wins >= s.RuneKeeperWins) return 2;
                return wins >= 1 ? 1 : 0;
            }
            // The craft rank is read from the Chapters count of that craft in the profile.
            if (r.Craft != Craft.None)
            {
                int rank = p.Of(r.Craft).Chapters;
                if (rank >= KeeperRank) return 2;
                return rank >= OpenRank ? 1 : 0;
            }
            SagaProgress g;
            // A tier with no saga record means nothing has been earned for that rune.
            if (!p.Sagas.TryGetValue(r.Tier, out g)) return 0;
            // Mask 31 (all five chapter bits) gives the whole rune. Otherwise, for example, mask
            // 0b10111 has four chapters, which is level 1 when SagaChaptersToPass is 3 or 4.
            if (g.Mask == Sagas.AllChapters) return 2;
            return Sagas.ChapterCount(g.Mask) >= s.SagaChaptersToPass ? 1 : 0;
        }

        // One share in percent. A resistance rune has no share.
        public static float Percent(PathSettings s, RuneDef r)
        {
            float v;
            // Codes missing from the map, or a null map, count as 0 percent rather than failing.
            return r.IsResistance || s.RunePercents == null || !s.RunePercents.TryGetValue(r.Code, out v)
                ? 0f : v;
        }

        // A rune is worn while it gives something: a rune at 0 percent takes
        // no slot. A resistance rune stays worn.
        public static bool Enabled(PathSettings s, RuneDef r)
        {
            // A non-resistance rune is enabled only with a positive configured percent, so setting
            // a rune to 0 in config effectively removes it from Effective.
            return r.IsResistance || Value(s, r, false) > 0f;
        }

        // The percent a rune gives; a keeper gets it times the keeper
        // multiplier.
        public static float Value(PathSettings s, RuneDef r, bool keeper)
        {
            // Example: 10 percent with a RuneKeeperMultiplier of 1.5 gives 15 for a keeper.
            return keeper ? Percent(s, r) * s.RuneKeeperMultiplier : Percent(s, r);
        }

        // The runes that count now: what you hold and master, in order, at most
        // the stone's slots.
        public static List<RuneDef> Effective(Profile p, PathSettings s)
        {
            var list = new List<RuneDef>();
            // With runes switched off, nothing is effective, whatever the profile holds.
            if (!s.RunesEnabled) return list;
            foreach (string code in p.ActiveRunes)
            {
                // Only accepted runes use up slots. Unknown codes, unearned runes and runes at 0
                // percent are skipped without taking one, and later entries in ActiveRunes can
                // fill the gap.
                if (list.Count >= s.RuneSlots) break;
                RuneDef r = Find(code);
                if (r != null && Level(p, r, s) > 0 && Enabled(s, r)) list.Add(r);
            }
            return list;
        }

        // The Russian plural of «победа» for a count.
        private static string Wins(int n)
        {
            // Russian plural rule: 11–14 take the genitive plural, endings 1 the singular, 2–4 the
            // paucal. Example: 21 → «победа», 12 → «побед», 23 → «победы».
            int m = n % 100, d = n % 10;
            if (m >= 11 && m <= 14) return "побед";
            if (d == 1) return "победа";
            return d >= 2 && d <= 4 ? "победы" : "побед";
        }

        private static string TrialName(RuneDef r) { return r.Trial == "kell_plus" ? "келл+" : "келл"; }

        // Where the rune comes from, for the trader and the inscription reports
        public static string Source(RuneDef r)
        {
            // Trial first, then craft, then saga, the same precedence that Level uses.
            if (r.Trial != "") return "испытание «" + TrialName(r) + "»";
            if (r.Craft != Craft.None)
                return Crafts.Name(r.Craft) + ", ранг «" + Ranks.Name(OpenRank) + "»";
            // For a saga rune the source is the biome of its tier.
            return Tiers.Biome(r.Tier);
        }

        public static string Condition(RuneDef r)
        {
            if (r.Trial != "") return "победите в испытании «" + TrialName(r) + "»";
            if (r.Craft != Craft.None) return Crafts.Name(r.Craft) + ", ранг «" + Ranks.Name(OpenRank) + "»";
            return "пройдите сагу " + Sagas.Genitive(r.Tier);
        }

        // What makes a keeper of the rune: trial wins, the keeper rank or the
        // full saga.
        public static string KeeperCondition(RuneDef r, int trialWins = 3)
        {
            // trialWins only shapes the text, so callers pass the actual keeper win count when it
            // differs from 3.
            if (r.Trial != "") return trialWins + " " + Wins(trialWins) + " в испытании «" + TrialName(r) + "»";
            if (r.Craft != Craft.None)
                return Crafts.Name(r.Craft) + ", ранг «" + Ranks.Name(KeeperRank) + "»";
            return "полная сага " + Sagas.Genitive(r.Tier) + " («" + Sagas.Title(r.Tier, true) + "»)";
        }

        // The effect text; a resistance reads as the weak one unless keeper is true
        public static string Effect(RuneDef r, float value, bool keeper)
        {
            // The value appears only in percent-based texts; resistance texts ignore it and use
            // the keeper flag instead.
            string v = PathTexts.Num(value), w = keeper ? "" : "слабое ";
            switch (r.Stat)
            {
                case RuneStat.JumpStamina:  return "−" + v + " % выносливости на прыжок";
                case RuneStat.Stealth:      return "+" + v + " % скрытности";
                case RuneStat.DodgeStamina: return "−" + v + " % выносливости на перекат";
                case RuneStat.SwimStamina:  return "−" + v + " % выносливости при плавании";
                case RuneStat.AttackStamina:return "−" + v + " % выносливости на атаку";
                case RuneStat.BlockStamina: return "−" + v + " % выносливости на блок";
                case RuneStat.Noise:        return "−" + v + " % шума";
                case RuneStat.Stagger:      return "−" + v + " % к оглушению";
                // This text also states a fixed 25 percent cut in frost damage taken, which does
                // not depend on the value.
                case RuneStat.FrostDamage:  return "+" + v + " % к урону холодом ваших ударов; защита от холода и мороза, −25 % получаемого урона холодом";
                case RuneStat.DomeShelter:  return "под своим освящённым куполом: −" + v + " % получаемого урона, +" + v + " % восстановления выносливости";
                case RuneStat.Poison: return w + "сопротивление яду";
                case RuneStat.Frost:  return w + "сопротивление холоду";
                default:              return w + "сопротивление огню";
            }
        }
    }
}
