/*
 * Holds the per-player progression record and the plain data carriers that the rules and engine
 * code read and fill. Profile keeps craft experience, saga and hunt counters, sea and raft
 * distances and award flags, and the chosen title code, and it maps a craft or saga tier to its
 * progress object. ItemRecord and SuspectRecord describe crafted items and flagged items, Outcome
 * gathers everything a single craft attempt produces, and RuneGlyph pairs a rune name with its
 * stroke coordinates. Profile keys combine a platform id and a character name, so one platform
 * account can hold several profiles.
 */
using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    // ---------------------------------------------------------------- profile

    public sealed class Profile
    {
        public string Key = "";   // platformId/name
        public string Name = "";
        public string Title = "";

        /// <summary>
        /// One progress object per craft, created with the profile and never replaced, so callers
        /// may keep a reference returned by Of.
        /// </summary>
        public readonly CraftProgress Smith = new CraftProgress();
        public readonly CraftProgress Armorer = new CraftProgress();
        public readonly CraftProgress Fletcher = new CraftProgress();
        public readonly CraftProgress Herbalist = new CraftProgress();

        public readonly Dictionary<string, int> Recipes =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public long PeriodId = -1;
        public readonly Dictionary<string, int> Made =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<int, SagaProgress> Sagas =
            new Dictionary<int, SagaProgress>();
        public string MasterpieceName = "";

        public readonly List<string> ActiveRunes = new List<string>();
        public readonly Dictionary<string, int> RunesSeen = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<SeaRight> SeaRights = new List<SeaRight>();
        /// <summary>
        /// Both arrays have one slot per quarry kind and are indexed by QuarryKind.Index, which
        /// runs 0..3 in table order; QuarryAwarded holds the highest tier already granted for that
        /// kind.
        /// </summary>
        public readonly int[] QuarryKills = new int[Quarry.Count];
        public readonly int[] QuarryAwarded = new int[Quarry.Count];
        public string CartKey = "";
        public string DomeKey = "";
        public Craft Craft;
        public long SwitchedAt;
        public int Renown;
        public int StackXp;
        public int Upgrades;
        public int Worn;
        public long PlayerId;
        public long LastMasterpiece;
        public long RuneRemovedAt;
        public int OrderRewards;
        public int SeaMask;
        public int SeaAwarded;
        public long SeaMeters;
        public int SeaDragonWins;
        public long RaftMeters;
        public bool RaftGranted;
        public bool RaftAwarded;
        public long CartMeters;
        public bool CartGranted;
        public bool CartAwarded;
        public int KellWins;
        public int KellPlusWins;
        public int DomeLevel;

        /// <summary>
        /// Creates and stores an empty SagaProgress on first request, so repeated calls for the
        /// same tier return the same object; Titles reads Sagas directly instead, so it never adds
        /// entries.
        /// </summary>
        public SagaProgress SagaOf(int tier)
        {
            SagaProgress progress;
            if (!Sagas.TryGetValue(tier, out progress))
            {
                progress = new SagaProgress();
                Sagas[tier] = progress;
            }
            return progress;
        }

        /// <summary>
        /// Any craft other than Armorer, Fletcher or Herbalist falls through to Smith, so progress
        /// for an unexpected value lands on the smith counters.
        /// </summary>
        public CraftProgress Of(Craft craft)
        {
            if (craft == Core.Craft.Armorer) return Armorer;
            if (craft == Core.Craft.Fletcher) return Fletcher;
            if (craft == Core.Craft.Herbalist) return Herbalist;
            return Smith;   // Craft.None returns this too
        }

        public static string KeyOf(string platformId, string name)
        {
            return platformId + "/" + name;
        }

        /// <summary>
        /// Everything before the first slash is the platform: "abc/Erik" gives "abc", a key with no
        /// slash is returned whole, and null gives an empty string.
        /// </summary>
        public static string PlatformOf(string key)
        {
            key = key ?? "";
            int slash = key.IndexOf('/');
            return slash < 0 ? key : key.Substring(0, slash);
        }

        /// <summary>
        /// With altsAreOthers each full key counts as its own player; otherwise every character on
        /// one platform id collapses to the same player.
        /// </summary>
        public static string PlayerOf(string key, bool altsAreOthers)
        {
            return altsAreOthers ? (key ?? "") : PlatformOf(key);
        }
    }

    /// <summary>
    /// Xp is the raw experience for one craft, and Chapters is what title ranks are checked
    /// against, capped at rank 3 when turned into a title.
    /// </summary>
    public sealed class CraftProgress
    {
        public int Xp;
        public int Chapters;
    }

    public sealed class SeaRight
    {
        public long Since;
        public string Id = "";
        public string Prefab = "";
        public string Name = "";
        public string Ship = "";
        public string Sail = "";
    }

    // --------------------------------------------------------------- registry

    public sealed class ItemRecord
    {
        public string Uid = "";
        public string Crafter = "";
        public Craft Craft;
        public string Prefab = "";
        public Grade Grade;
        public Affix Affix;
        public float Value;
        public Affix Affix2;
        public float Value2;
        public string MasterpieceName = "";
        /// <summary>
        /// Items start at tier 1 unless the creator sets a higher tier.
        /// </summary>
        public int Tier = 1;
        public long Created;
        public string Wearer = "";
    }

    public sealed class SuspectRecord
    {
        public string Uid = "";
        public string Key = "";
        public string Name = "";
        public long Seen;
    }

    // ----------------------------------------------------------------- engine

    public sealed class ChapterEvent
    {
        public string Key = "";
        public string Name = "";
        public Craft Craft;
        public int Chapter;
        public int Renown;
    }

    /// <summary>
    /// Result of one craft attempt, carrying the grade and up to two affixes with their values,
    /// plus the events, announcements and notes for the caller to publish.
    /// </summary>
    public sealed class Outcome
    {
        public bool Accepted;
        public int Xp;
        public Grade Grade;
        public Affix Affix;
        public float Value;
        public Affix Affix2;
        public float Value2;
        public string Message = "";

        public readonly List<ChapterEvent> Events = new List<ChapterEvent>();
        public readonly List<string> Announcements = new List<string>();
        public readonly List<MasterpieceChronicle> Masterpieces = new List<MasterpieceChronicle>();
        public OrderRecord Order;
        public int OrderDeedTier;
        public readonly List<KeyValuePair<string, string>> Notes =
            new List<KeyValuePair<string, string>>();

        public string Stamp = "";
        public string CrafterKey = "";

        public string SealUsed = "";

        public string MasterpieceName = "";

        public string Trophy = "";
    }

    public sealed class MasterpieceChronicle
    {
        public string Prefab = "";
        public string Name = "";
        public string CrafterKey = "";
        public string CrafterName = "";
    }

    /// <summary>
    /// Strokes is stored as given, so a glyph built from RaftRune.Strokes shares that array.
    /// </summary>
    public sealed class RuneGlyph
    {
        public readonly string Name;
        public readonly float[] Strokes;   // pairs, 2 per point
        public RuneGlyph(string name, params float[] strokes) { Name = name; Strokes = strokes; }
    }
}
