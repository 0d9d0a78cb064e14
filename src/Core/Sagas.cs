/*
 * Saga rules and the records built around them. Each tier from 1 to 7 has one saga with five
 * chapters stored as bits in SagaProgress.Mask. ChapterOf maps a deed kind and result to the bit
 * it sets, and ChapterCount turns a mask into a count, which Runes.Level compares with settings.
 * Title codes of the form "saga:tier:pass|full" round-trip through TitleCode and TryParseTitle.
 * DeedOutcome gathers everything one or more applied deeds produced, so batches can be merged with
 * Add.
 */
using System;
using System.Globalization;

namespace LanneRix.Core
{
    // The sagas: one per level, five chapters each.
    public static class Sagas
    {
        public const int Count = 7;
        public const int Chapters = 5;
        /// <summary>
        /// Chapter i is bit 1 &lt;&lt; i, so a mask equals 31 only when chapters 0 to 4 are all
        /// set.
        /// </summary>
        public const int AllChapters = (1 << Chapters) - 1; // 31: all five at once

        // The deed kind of the sea dragon; it counts as the hunt chapter.
        public const string SeaDragonKind = "seadragon";

        // Chapter of a deed: -1 when it does not count.
        public static int ChapterOf(string kind, int tier, string result)
        {
            // Out-of-range tiers and results other than "victory" or "found" never count.
            if (tier < 1 || tier > Count) return -1;
            if (result != "victory" && result != "found") return -1;
            // Several kinds share the hunt chapter (bit 0): hunt, the sea dragon, and siege but
            // only at tier 5. Unknown kinds return -1.
            switch (kind)
            {
                case "hunt": return 0;
                case "siege": return tier == 5 ? 0 : -1; // counts only at level 5
                case SeaDragonKind: return 0; // Hunt
                case "trial": return 1;
                case "treasure": return 2;
                case "order": return 3;
                case "raid": return 4;
                default: return -1;
            }
        }
        public static string DeedTitle(string kind) { return kind == SeaDragonKind ? "Месть отражена" : ""; }

        /// <summary>
        /// Index 0 is an empty placeholder, so the tier indexes these arrays directly. The range
        /// checks below return "" for any other tier.
        /// </summary>
        private static readonly string[] GenitiveNames = { "", "Лугов", "Чёрного леса", "Болот", "Гор", "Равнин",
            "Туманных земель", "Пепельных земель" };
        // The biome codes per level.
        private static readonly string[] Codes = { "", "Meadows", "BlackForest", "Swamp", "Mountain", "Plains",
            "Mistlands", "AshLands" };
        private static readonly string[] ChapterNames = { "Охота", "Испытание", "Клад", "Заказ", "Набег" };

        /// <summary>
        /// Out-of-range inputs return "" rather than throwing.
        /// </summary>
        public static string Genitive(int tier) { return tier >= 1 && tier <= Count ? GenitiveNames[tier] : ""; }
        public static string BiomeCode(int tier) { return tier >= 1 && tier <= Count ? Codes[tier] : ""; }
        public static string ChapterName(int chapter) { return chapter >= 0 && chapter < Chapters ? ChapterNames[chapter] : ""; }

        public static string Title(int tier, bool full)
        {
            // The full saga gives the keeper form and a passed saga the conqueror form, both
            // followed by the biome genitive.
            return (full ? "Хранитель " : "Покоритель ") + Genitive(tier);
        }
        public static string SealName(int tier) { return "Печать " + Genitive(tier); }

        public static int ChapterCount(int mask)
        {
            int n = 0;
            // Only the low five bits are counted; higher bits in a mask are ignored. Example: mask
            // 0b01011 (11) gives 3.
            for (int i = 0; i < Chapters; i++) if ((mask & (1 << i)) != 0) n++;
            return n;
        }
        /// <summary>
        /// Example: TitleCode(3, true) is "saga:3:full", which TryParseTitle reads back as tier 3,
        /// full true.
        /// </summary>
        public static string TitleCode(int tier, bool full) { return "saga:" + tier.ToString(CultureInfo.InvariantCulture) + (full ? ":full" : ":pass"); }
        public static bool TryParseTitle(string code, out int tier, out bool full)
        {
            // The outputs are reset first, so a failed parse always leaves tier 0 and full false.
            tier = 0; full = false;
            string[] p = (code ?? "").Split(':');
            // NumberStyles.None rejects "saga:+3:full" and "saga: 3:pass". Tiers outside 1 to
            // Count also fail.
            if (p.Length != 3 || p[0] != "saga" || (p[2] != "pass" && p[2] != "full")
                || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out tier)
                || tier < 1 || tier > Count) return false;
            full = p[2] == "full";
            return true;
        }
    }

    // The saga progress record.
    public sealed class SagaProgress
    {
        /// <summary>
        /// Bit i set means chapter i is done, with the same numbering as ChapterOf.
        /// </summary>
        public int Mask;     // completed chapters
        /// <summary>
        /// SagaRewards.Due pays full-saga rewards only when this is at least 2.
        /// </summary>
        public int Awarded;  // what the player has been awarded for the saga; 2 = full
    }

    // A deed waiting for the player. Tier is the level of the saga the chapter belongs to.
    public sealed class PendingDeed
    {
        public long PlayerId;
        public int Tier;
        public string Kind = "";
        public string Name = "";
        public long Time;
    }

    // An issued seal and who used it.
    public sealed class SealRecord
    {
        public string Uid = "";
        public string Owner = "";    // the issuing player's name
        public long Issued;
        public int Tier;
        public bool Delivered;
        /// <summary>
        /// Empty text here means the seal is still unused.
        /// </summary>
        public string UsedBy = "";   // who spent the seal, "" while unused
        public long UsedAt;
    }

    // A saga entry for the chronicle, written when a deed is accepted.
    public sealed class SagaChronicle
    {
        public long PlayerId;
        public int Tier;
        public bool Full;
        public bool Sea;
        public int Quarry = -1;
        public string Name = "";
    }

    // What applying a deed did: messages, announcements and the changes to
    // pass on.
    public sealed class DeedOutcome
    {
        public bool Applied;
        public bool Queued;
        public int Dropped;
        public string Conflict = "";

        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> Messages
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        public readonly System.Collections.Generic.List<string> Announcements = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<SagaChronicle> Chronicle = new System.Collections.Generic.List<SagaChronicle>();
        public readonly System.Collections.Generic.List<SealRecord> Seals = new System.Collections.Generic.List<SealRecord>();

        // Keys of the profiles this batch may have changed.
        public readonly System.Collections.Generic.List<string> ProfileChanged = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Keeps each profile key once, so callers can save every changed profile exactly once.
        /// </summary>
        public void MarkProfile(string key) { if (!ProfileChanged.Contains(key)) ProfileChanged.Add(key); }

        /// <summary>
        /// Merging: the flags are ORed, Dropped is summed, the first non-empty Conflict is kept,
        /// the lists are appended in order and profile keys stay unique.
        /// </summary>
        public void Add(DeedOutcome other)
        {
            Applied = Applied || other.Applied;
            Queued = Queued || other.Queued;
            Dropped += other.Dropped;
            if (Conflict == "") Conflict = other.Conflict;
            Messages.AddRange(other.Messages);
            Announcements.AddRange(other.Announcements);
            Chronicle.AddRange(other.Chronicle);
            Seals.AddRange(other.Seals);
            foreach (string key in other.ProfileChanged) MarkProfile(key);
        }
    }
}
