using System;
using System.Collections.Generic;

namespace LanneRix.Core
{
    /// <summary>Progress in one craft.</summary>
    public sealed class CraftProgress
    {
        public int Xp;
        public int Chapters;
    }

    /// <summary>One player's progress across crafts, sagas, runes, the sea and the quarry.</summary>
    public sealed class Profile
    {
        /// <summary>
        /// Built by KeyOf as platform id and name joined by '/'.
        /// </summary>
        public string Key = "";
        public string Name = "";
        public string Title = "";
        public Craft Craft;
        public long SwitchedAt;
        public int Renown;
        public int StackXp;
        public int Upgrades;
        public int Worn;
        public long PlayerId;
        public long LastMasterpiece;

        public readonly CraftProgress Smith = new CraftProgress();
        public readonly CraftProgress Armorer = new CraftProgress();
        public readonly CraftProgress Fletcher = new CraftProgress();
        public readonly CraftProgress Herbalist = new CraftProgress();

        /// <summary>
        /// Ordinal comparers make these dictionary keys case-sensitive and independent of culture.
        /// </summary>
        public readonly Dictionary<string, int> Recipes = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// A PeriodId of -1 means no period has been recorded yet.
        /// </summary>
        public long PeriodId = -1;
        public readonly Dictionary<string, int> Made = new Dictionary<string, int>(StringComparer.Ordinal);

        public readonly Dictionary<int, SagaProgress> Sagas = new Dictionary<int, SagaProgress>();

        public string MasterpieceName = "";

        public readonly List<string> ActiveRunes = new List<string>();
        public readonly Dictionary<string, int> RunesSeen = new Dictionary<string, int>(StringComparer.Ordinal);

        public readonly List<SeaRight> SeaRights = new List<SeaRight>();
        public int SeaMask;
        /// <summary>
        /// 0 means no sea award, 1 earns the pass title and 2 earns the full one.
        /// </summary>
        public int SeaAwarded;
        public long SeaMeters;

        /// <summary>
        /// Sized by the quarry count and indexed by QuarryKind.Index.
        /// </summary>
        public readonly int[] QuarryKills = new int[Quarry.Count];
        public readonly int[] QuarryAwarded = new int[Quarry.Count];
        public long RuneRemovedAt;
        public int OrderRewards;

        /// <summary>The mask and the award count for a tier, created on first play.</summary>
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
        /// Any craft not listed, Craft.None included, maps to Smith.
        /// </summary>
        public CraftProgress Of(Craft craft)
        {
            switch (craft)
            {
                case Craft.Armorer: return Armorer;
                case Craft.Fletcher: return Fletcher;
                case Craft.Herbalist: return Herbalist;
                default: return Smith;
            }
        }

        /// <summary>A profile key: the platform id and the name, joined by '/'.</summary>
        public static string KeyOf(string platformId, string name)
        {
            // A name that itself contains '/' still joins; PlatformOf splits at the first slash,
            // so the platform part stays intact.
            return platformId + "/" + name;
        }

        /// <summary>The part of a key that is the platform's — everything before '/', or the whole
        /// key when it has none.</summary>
        public static string PlatformOf(string key)
        {
            key = key ?? "";
            int slash = key.IndexOf('/');
            // For example "123/Ragnar" gives "123", and a key with no slash is returned whole.
            return slash < 0 ? key : key.Substring(0, slash);
        }

        /// <summary>Who a key belongs to: the platform when alts are the same player, and the key
        /// itself when they are separate players.</summary>
        public static string PlayerOf(string key, bool altsAreOthers)
        {
            // With alts as separate players the full key identifies the player; otherwise every
            // name on one platform id counts as the same player.
            return altsAreOthers ? (key ?? "") : PlatformOf(key);
        }
    }

    /// <summary>One sea right held by a player: its id, ship prefab and name, and sail.</summary>
    public sealed class SeaRight
    {
        public long Since;
        public string Id = "";
        public string Prefab = "";
        public string Name = "";
        public string Ship = "";
        public string Sail = "";
    }

    /// <summary>A crafted item, recorded by its Uid.</summary>
    public sealed class ItemRecord
    {
        public string Uid = "";
        public Craft Craft;
        public string Crafter = "";
        public string Prefab = "";
        public string MasterpieceName = "";
        public Grade Grade;
        public int Tier = 1;
        public string Wearer = "";
        public Affix Affix;
        public float Value;
        public Affix Affix2;
        public float Value2;
        public long Created;
    }

    /// <summary>An item uid seen with a player, and when.</summary>
    public sealed class SuspectRecord
    {
        public string Uid = "";
        public string Key = "";
        public string Name = "";
        public long Seen;
    }

    /// <summary>A craft chapter reached by a player.</summary>
    public sealed class ChapterEvent
    {
        public string Key = "";
        public string Name = "";
        public Craft Craft;
        public int Chapter;
        public int Renown;
    }

    /// <summary>The recorded outcome of an action.</summary>
    public sealed class Outcome
    {
        public bool Accepted;
        public string Message = "";
        public int Xp;

        public Grade Grade;
        public Affix Affix;
        public float Value;
        public Affix Affix2;
        public float Value2;
        public string Stamp = "";
        public string CrafterKey = "";
        public string SealUsed = "";

        public readonly List<ChapterEvent> Events = new List<ChapterEvent>();
        public readonly List<string> Announcements = new List<string>();
        public readonly List<MasterpieceChronicle> Masterpieces = new List<MasterpieceChronicle>();

        public OrderRecord Order;
        public int OrderDeedTier;

        public string MasterpieceName = "";
        public string Trophy = "";

        public readonly List<KeyValuePair<string, string>> Notes = new List<KeyValuePair<string, string>>();
    }

    /// <summary>One masterpiece for the chronicle: its prefab, its name and who crafted it.</summary>
    public sealed class MasterpieceChronicle
    {
        public string Prefab = "";
        public string Name = "";
        public string CrafterKey = "";
        public string CrafterName = "";
    }
}
