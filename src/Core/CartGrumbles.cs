/*
 * Holds the cart's remark table: six remark kinds, each with a list of phrases, built from text of
 * the form 'kind: phrase | phrase; …'. Text supplied by the caller overrides the built-in text one
 * kind at a time. Pick chooses a phrase for a cart, a kind and a time. OnLoad decides which
 * load-change kind applies, Allowed applies a cooldown to some kinds, and Visible limits how long
 * a shown remark stays up. Phrases are split on ';' and '|', so those characters can never appear
 * inside a phrase.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    public static class CartGrumbles
    {
        public const string Ore = "ore";
        public const string Stone = "stone";
        public const string Empty = "empty";
        public const string Flip = "flip";
        public const string Toll = "toll";
        public const string Trial = "trial";

        /// <summary>
        /// This text matches the one parsed into Defaults, but the two are separate literals, so
        /// editing one does not change the other.
        /// </summary>
        public const string Default =
            "ore: Опять руда? Я не мул | Железо. Ну конечно | А полегче ничего не нашлось? | Ещё немного — и колесо отвалится; "
            + "stone: Камни. Конечно. Камни | Ты строишь или коллекционируешь? | Булыжник. Моя мечта; "
            + "empty: Наконец-то | Вот так бы всегда | Легко-то как; "
            + "flip: Я в порядке. Спасибо, что спросил | Это было обязательно? | Колёсами вниз, запомни; "
            + "toll: Портал взял свою долю. Я ни при чём | Половину — духам, половину — тебе | Не смотри на меня, это пошлина; "
            + "trial: Туда я не поеду | Испытание твоё — ты и иди | Подожду здесь";

        public static readonly string[] Kinds =
            { Ore, Stone, Empty, Flip, Toll, Trial };

        private static readonly Dictionary<string, string[]> Defaults = ParseRaw(
            "ore: Опять руда? Я не мул | Железо. Ну конечно | А полегче ничего не нашлось? | Ещё немного — и колесо отвалится; "
            + "stone: Камни. Конечно. Камни | Ты строишь или коллекционируешь? | Булыжник. Моя мечта; "
            + "empty: Наконец-то | Вот так бы всегда | Легко-то как; "
            + "flip: Я в порядке. Спасибо, что спросил | Это было обязательно? | Колёсами вниз, запомни; "
            + "toll: Портал взял свою долю. Я ни при чём | Половину — духам, половину — тебе | Не смотри на меня, это пошлина; "
            + "trial: Туда я не поеду | Испытание твоё — ты и иди | Подожду здесь");

        public const float ShowSeconds = 6f;
        public const float CullMeters = 30f;
        public const int MaxPhraseLength = 80;

        public static Dictionary<string, string[]> Parse(string text, List<string> warnings)
        {
            // Starts from a copy of the built-in table, so kinds missing from text keep their
            // defaults and the shared Defaults dictionary is never modified. Null or empty text
            // gives just the defaults.
            var map = new Dictionary<string, string[]>(Defaults, StringComparer.Ordinal);
            foreach (string raw in (text ?? "").Split(';'))
            {
                string entry = raw.Trim();
                if (entry == "") continue;

                int colon = entry.IndexOf(':');
                // Kind names are matched without regard to case. An entry with no colon, or with
                // the colon first, gets an empty kind, fails the Kinds check, and is reported and
                // skipped; 'ore text' and ': text' both end up here.
                string kind = colon > 0 ? entry.Substring(0, colon).Trim().ToLowerInvariant() : "";
                if (Array.IndexOf(Kinds, kind) < 0)
                {
                    warnings?.Add("CartGrumbles: «" + entry + "» — нужен вид (" + string.Join(", ", Kinds) + "), двоеточие и реплики через |; запись пропущена");
                    continue;
                }
                // A later entry for the same kind replaces an earlier one. An entry whose phrases
                // are all blank leaves that kind with an empty array, which Pick turns into an
                // empty string.
                map[kind] = Phrases(entry.Substring(colon + 1));
            }
            return map;
        }

        /// <summary>
        /// Used only for the built-in text. It takes the text before each colon as the kind without
        /// lowercasing or checking it, and expects every ';' segment to contain a colon.
        /// </summary>
        static Dictionary<string, string[]> ParseRaw(string text)
        {
            var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string raw in text.Split(';'))
            {
                int colon = raw.IndexOf(':');
                map[raw.Substring(0, colon).Trim()] = Phrases(raw.Substring(colon + 1));
            }
            return map;
        }

        static string[] Phrases(string text)
        {
            var list = new List<string>();
            foreach (string raw in text.Split('|'))
            {
                // Tabs and line breaks become spaces, so each phrase stays on one line. After
                // trimming, a phrase is cut to 80 characters and dropped if it is empty.
                string p = raw.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (p.Length > MaxPhraseLength) p = p.Substring(0, MaxPhraseLength);
                if (p != "") list.Add(p);
            }
            return list.ToArray();
        }

        public static string Pick(Dictionary<string, string[]> table, string kind, string cartKey, long at)
        {
            if (table == null || kind == null || !table.TryGetValue(kind, out string[] phrases) || phrases.Length == 0)
                return "";

            // The index comes from RaftTaunts.Index over the cart key joined with the kind, the
            // time and the phrase count. Different carts and kinds therefore pass different keys
            // for the same time.
            return phrases[RaftTaunts.Index(cartKey + "/" + kind, at, phrases.Length)];
        }

        public static string OnLoad(int oreBefore, int oreNow, int stoneBefore, int stoneNow, int totalBefore, int totalNow)
        {
            // Руда раньше камней: когда прибавилось и то и другое, телега ругается на руду.
            // Камни — когда руды не прибавилось.
            if (oreNow > oreBefore) return Ore;
            if (stoneNow > stoneBefore) return Stone;
            // Empty is returned only on the change to zero: totals 5 → 0 give Empty, while 0 → 0
            // give no remark. An empty string means no remark.
            if (totalBefore > 0 && totalNow == 0) return Empty;
            return "";
        }

        public static bool Allowed(string kind, double now, long lastAt, double seconds)
        {
            // !(seconds > 0) also rejects NaN; unknown kinds are never allowed.
            if (!(seconds > 0) || Array.IndexOf(Kinds, kind) < 0) return false;
            // Flip, toll and trial remarks skip the cooldown.
            if (kind == Flip || kind == Toll || kind == Trial) return true;

            // Ore, stone and empty remarks wait out the cooldown after lastAt. With seconds 30 and
            // lastAt 100, now 120 is refused and now 130 is allowed. lastAt ≤ 0 means none has
            // been shown yet, and a negative gap also allows the remark.
            double since = now - lastAt;
            return lastAt <= 0 || since < 0 || since >= seconds;
        }

        public static bool Visible(double now, long at)
        {
            // A remark stamped at 100 is visible from 100 up to, but not including, 106; at ≤ 0
            // means there is nothing to show.
            return at > 0 && now >= at && now - at < ShowSeconds;
        }

        public static bool IsStone(string prefab)
        {
            // An exact, case-sensitive match against a fixed list of five prefab names.
            return prefab == "Stone" || prefab == "Grausten" || prefab == "BlackMarble"
                || prefab == "Flint" || prefab == "Obsidian";
        }
    }
}
