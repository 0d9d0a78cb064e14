/*
 * Declares every setting of the add-on as a BepInEx ConfigEntry and turns the server-side ones
 * into a settings object. Bind must run once with the plugin's ConfigFile before anything reads
 * these static fields, because they stay null until then. Every Server-section entry is made
 * admin-only through Admin; the Hunt, per-kind and SagaRewards sections and the client entries are
 * not. Each hunted boss kind gets its own section, built from the Quarry list. Settings later
 * copies the current server values into a new PathSettings, parsing comma lists and collecting
 * problems in a warnings list from the caller, and SailColors parses the sail palette when asked.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Настройки мода: серверные (ремёсла, саги, охота, телега, купол, руны, заказы) и клиентские (окно, руны на плаще и парусе).
    /// </summary>
    internal static class PluginConfig
    {
        /// <summary>
        /// Default item for SealPrefab. It is a constant so that Bind can pass it as the entry's
        /// default value.
        /// </summary>
        internal const string SealDefault = "LanneRixSeal";

        // ---- Server -----------------------------------------------------------
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Four comma-separated XP thresholds, one per rank, strictly ascending with the first one
        /// 0. Settings parses the text with PathSettings.ParseInts, passing
        /// PathSettings.DefaultRankXp as the default and the key name for warnings.
        /// </summary>
        public static ConfigEntry<string> RankXp;
        /// <summary>
        /// XP for crafting an item of the player's own craft, multiplied by the item tier 1–7. At
        /// 10, a tier-4 item gives 40.
        /// </summary>
        public static ConfigEntry<int> CraftXpPerTier;
        /// <summary>
        /// XP per upgrade level of an own-craft item, also multiplied by its tier. At 5, one level
        /// on a tier-3 item gives 15.
        /// </summary>
        public static ConfigEntry<int> UpgradeXpPerTier;
        /// <summary>
        /// XP to the maker when another player first puts the item on, multiplied by tier. At 25, a
        /// tier-2 item gives 50.
        /// </summary>
        public static ConfigEntry<int> WornXpPerTier;
        /// <summary>
        /// How many identical items per period still give XP. At the default 3, the fourth
        /// identical craft in a period gives 0.
        /// </summary>
        public static ConfigEntry<int> DailyFullCrafts;
        /// <summary>
        /// Upgrades per period that give XP; further upgrades in the same period give none.
        /// </summary>
        public static ConfigEntry<int> DailyFullUpgrades;
        /// <summary>
        /// Worn bonuses per period that give XP. The renown for being worn has no such cap.
        /// </summary>
        public static ConfigEntry<int> DailyWornBonuses;
        /// <summary>
        /// Hard cap, 1–10000, on items the server accepts from one character per period. It is
        /// separate from the XP caps above.
        /// </summary>
        public static ConfigEntry<int> MaxCraftsPerPeriod;
        /// <summary>
        /// true counts characters of one account as different players for the worn bonus and for
        /// chapter conditions. The description limits true to testing.
        /// </summary>
        public static ConfigEntry<bool> AltsAreOthers;
        /// <summary>
        /// Renown for one biome saga chapter is this value times the biome tier. At 10, a chapter
        /// of a tier-5 biome gives 50.
        /// </summary>
        public static ConfigEntry<int> SagaChapterRenownPerTier;
        /// <summary>
        /// Renown for passing a biome saga, multiplied by tier. A tier-5 saga at 50 gives 250.
        /// </summary>
        public static ConfigEntry<int> SagaPassRenownPerTier;
        /// <summary>
        /// Renown for a full biome saga, multiplied by tier. A tier-7 saga at 100 gives 700.
        /// </summary>
        public static ConfigEntry<int> SagaFullRenownPerTier;
        /// <summary>
        /// Chapters out of five needed for a biome saga to count as passed, 1–5. At 3, the third
        /// chapter passes it, and all five make it full.
        /// </summary>
        public static ConfigEntry<int> SagaChaptersToPass;
        /// <summary>
        /// How many deeds of characters the server doesn't know yet are held until they log in,
        /// 0–100000.
        /// </summary>
        public static ConfigEntry<int> PendingDeedsMax;
        /// <summary>
        /// Interval of 1–60 seconds at which the server links online characters to profiles and
        /// hands out seals and titles. Settings does not copy it.
        /// </summary>
        public static ConfigEntry<float> PlayerScanSeconds;
        /// <summary>
        /// Item prefab used as the saga seal, defaulting to SealDefault.
        /// </summary>
        public static ConfigEntry<string> SealPrefab;

        // Морская сага: путь корабля и левиафана на воде.
        public static ConfigEntry<int> SeaSagaTier;
        /// <summary>
        /// How often the server checks who is aboard, 1–30 seconds. Settings does not copy it.
        /// </summary>
        public static ConfigEntry<float> SeaScanSeconds;
        /// <summary>
        /// Kilometres travelled aboard a ship for the long-voyage chapter. Metres on the blessed
        /// raft don't count toward it.
        /// </summary>
        public static ConfigEntry<float> SeaVoyageKm;
        /// <summary>
        /// How close to the leviathan a player aboard must be for that chapter, 5–60 metres.
        /// </summary>
        public static ConfigEntry<float> SeaLeviathanMeters;
        /// <summary>
        /// Ship right for a passed sea saga, written as rewardId:shipPrefab:name. Settings parses
        /// it with Sea.ParseShip under its key name; empty text means no right.
        /// </summary>
        public static ConfigEntry<string> SeaShipPass;
        /// <summary>
        /// Same three-part format, granted for a full sea saga.
        /// </summary>
        public static ConfigEntry<string> SeaShipFull;
        /// <summary>
        /// Same format, granted for a full sea saga together with the widow title. It is granted
        /// once per profile, only while no right with that id exists.
        /// </summary>
        public static ConfigEntry<string> SeaShipWidow;

        // Освящённая лодчонка Эгира.
        public static ConfigEntry<string> SeaShipRaft;
        /// <summary>
        /// Metres travelled on the blessed raft needed for its title; 0 disables the title.
        /// </summary>
        public static ConfigEntry<int> RaftTitleMeters;
        /// <summary>
        /// Number of peaceful necks that follow the blessed raft while a player is on it, 0–12.
        /// </summary>
        public static ConfigEntry<int> RaftNecks;
        /// <summary>
        /// Minutes with nobody aboard after which the raft's necks vanish, 0.5–120.
        /// </summary>
        public static ConfigEntry<float> RaftNeckIdleMinutes;
        /// <summary>
        /// With a player aboard over deep water, one RaftFishChance roll happens every this many
        /// minutes; 0 stops fish.
        /// </summary>
        public static ConfigEntry<float> RaftFishMinutes;
        /// <summary>
        /// Chance per roll, 0–1. With 10 minutes and 0.5, that averages one fish every 20 minutes.
        /// </summary>
        public static ConfigEntry<float> RaftFishChance;
        /// <summary>
        /// true makes the serpent come close to the raft, speak a line and leave, without harming
        /// the raft or its riders and without being harmed by them.
        /// </summary>
        public static ConfigEntry<bool> RaftSerpentTaunts;

        // Освящённая телега Тьяльви.
        public static ConfigEntry<string> CartRight;
        /// <summary>
        /// Metres a player must drag their own blessed cart for its title; 0 disables the title.
        /// </summary>
        public static ConfigEntry<int> CartTitleMeters;
        /// <summary>
        /// When true, the cart's load doesn't add to its mass, so it doesn't slow the puller.
        /// </summary>
        public static ConfigEntry<bool> CartWeightless;
        /// <summary>
        /// When true, the creak gets louder and higher as the load gets heavier.
        /// </summary>
        public static ConfigEntry<bool> CartCreak;
        /// <summary>
        /// Seconds before an overturned blessed cart rights itself, 0–60; 0 means it never does.
        /// </summary>
        public static ConfigEntry<float> CartSelfRightSeconds;
        /// <summary>
        /// When true, an unhitched blessed cart doesn't roll down slopes or move when pushed.
        /// </summary>
        public static ConfigEntry<bool> CartBrake;
        /// <summary>
        /// Radius of 0–10 m in which lying items enter the cart if there is space. Items a player
        /// dropped are left alone, as with autopickup.
        /// </summary>
        public static ConfigEntry<float> CartGreedyMeters;
        /// <summary>
        /// Build radius in metres when the cart acts as a level-one workbench without a roof; 0
        /// means the cart is no workbench.
        /// </summary>
        public static ConfigEntry<float> CartWorkbenchRange;
        /// <summary>
        /// When true, creatures deal no damage to the blessed cart, but players still can.
        /// </summary>
        public static ConfigEntry<bool> CartSacred;
        /// <summary>
        /// Minimum seconds between load grumbles. Flip, toll and trial lines ignore this gap, and 0
        /// silences the cart.
        /// </summary>
        public static ConfigEntry<float> CartGrumbleSeconds;
        /// <summary>
        /// Lines in the form kind: line | line; kind: ..., with the kinds ore, stone, empty, flip,
        /// toll and trial. A kind missing from the text uses built-in lines, and a kind listed with
        /// no lines stays silent.
        /// </summary>
        public static ConfigEntry<string> CartGrumbles;
        /// <summary>
        /// Lets the blessed cart follow its owner through a portal when the owner enters it while
        /// hitched.
        /// </summary>
        public static ConfigEntry<bool> CartPortal;
        /// <summary>
        /// Share of each teleport-forbidden item kind removed per portal passage, counted over all
        /// stacks of that kind and rounded up. At 0.5, 3 items lose 2 and 7 items lose 4.
        /// </summary>
        public static ConfigEntry<float> CartTollShare;

        // Святой щит Келла: право и испытания, открывающие освящение генератора.
        public static ConfigEntry<string> DomeRight;
        /// <summary>
        /// Trial id whose win grants the dome right at DomeRadius.
        /// </summary>
        public static ConfigEntry<string> DomeTrial;
        /// <summary>
        /// Id of the harder trial, whose win raises the right to DomePlusRadius. The description
        /// requires it to differ from DomeTrial.
        /// </summary>
        public static ConfigEntry<string> DomePlusTrial;
        /// <summary>
        /// Dome radius for a normal win, used only in texts. The dome itself takes its radius from
        /// the DomeReward reward, so the two must be kept equal.
        /// </summary>
        public static ConfigEntry<int> DomeRadius;
        /// <summary>
        /// Radius after the harder win, also used only in texts; it must not be below DomeRadius.
        /// </summary>
        public static ConfigEntry<int> DomePlusRadius;
        /// <summary>
        /// Reward id for the blessed generator after a normal win. If the reward is missing, a
        /// warning is logged at startup and no dome appears.
        /// </summary>
        public static ConfigEntry<string> DomeReward;
        /// <summary>
        /// Reward id after the harder win, carrying the larger calm radius.
        /// </summary>
        public static ConfigEntry<string> DomePlusReward;

        // Руны испытаний: побед в своём испытании, чтобы руна стала усиленной («Хранитель»).
        public static ConfigEntry<int> RuneKeeperWins;
        /// <summary>
        /// Length of the limit period in real hours, 1–720. The per-period caps above reset at its
        /// boundaries.
        /// </summary>
        public static ConfigEntry<float> ResetHours;
        /// <summary>
        /// Server offset from UTC, −14 to 14 hours, used for period boundaries and for dates in
        /// messages.
        /// </summary>
        public static ConfigEntry<float> ResetOffsetHours;
        /// <summary>
        /// Chance of a good-quality item per rank, in percent: four numbers, with a dot for
        /// fractions. Parsed with PathSettings.ParseFloats.
        /// </summary>
        public static ConfigEntry<string> GoodChance;
        /// <summary>
        /// Chance of a fine-quality item per rank. Its sum with GoodChance must stay within 100; at
        /// the top rank the defaults give 35 + 15 = 50.
        /// </summary>
        public static ConfigEntry<string> FineChance;
        /// <summary>
        /// Affix size p of a good item, in percent.
        /// </summary>
        public static ConfigEntry<float> GoodPercent;
        /// <summary>
        /// Affix size p of a fine item, in percent.
        /// </summary>
        public static ConfigEntry<float> FinePercent;
        /// <summary>
        /// Upper bound of p on every client. At 10, sharpness and sturdiness get +10 %, tempering
        /// +30 % durability and lightness −20 % weight.
        /// </summary>
        public static ConfigEntry<float> MaxAffixPercent;
        /// <summary>
        /// Minimum number of real days between craft switches.
        /// </summary>
        public static ConfigEntry<float> SwitchCooldownDays;
        /// <summary>
        /// Percentage of the old craft's XP carried into the new one. At 50, 1000 XP becomes 500.
        /// </summary>
        public static ConfigEntry<int> SwitchKeepPercent;
        /// <summary>
        /// Renown for chapters I, II and III of the master saga, given as three numbers.
        /// </summary>
        public static ConfigEntry<string> ChapterRenown;
        /// <summary>
        /// Renown per item first worn by someone else. Unlike the XP bonus, it has no per-period
        /// cap.
        /// </summary>
        public static ConfigEntry<int> WornRenown;
        /// <summary>
        /// Minimum seconds between disk writes after a change. Settings does not copy it.
        /// </summary>
        public static ConfigEntry<int> SaveSeconds;
        /// <summary>
        /// Minimum real days between two masterpieces by a grand master.
        /// </summary>
        public static ConfigEntry<float> MasterpieceCooldownDays;
        /// <summary>
        /// Size of each of a masterpiece's two affixes; it must not exceed MaxAffixPercent.
        /// </summary>
        public static ConfigEntry<float> MasterpiecePercent;
        /// <summary>
        /// Bonus in percentage points to the upgrade chance of own-craft items, per rank: four
        /// numbers from 0 to 50.
        /// </summary>
        public static ConfigEntry<string> ForgeBonusByRank;
        /// <summary>
        /// false disables fate runes and prevents placing them.
        /// </summary>
        public static ConfigEntry<bool> RunesEnabled;
        /// <summary>
        /// How many fate runes act at once, 1–13.
        /// </summary>
        public static ConfigEntry<int> RuneSlots;
        /// <summary>
        /// Real hours since the last removal before an active rune can be removed or replaced
        /// again.
        /// </summary>
        public static ConfigEntry<float> RuneSwapHours;
        /// <summary>
        /// Multiplier for strengthened runes. At 1.5, a 10 % jump rune gives 15 %; resistances go
        /// up one level instead.
        /// </summary>
        public static ConfigEntry<float> RuneKeeperMultiplier;
        /// <summary>
        /// code:percent pairs, each 0–25, where 0 disables that rune. Settings parses them with
        /// Runes.ParsePercents, and codes absent from the text keep the mod's values.
        /// </summary>
        public static ConfigEntry<string> RunePercents;
        // Постройки молота, которые открывает сага (BuildUnlocks).
        public static ConfigEntry<string> BuildUnlocks;
        /// <summary>
        /// false closes new orders and taking orders. Orders already open still complete, cancel
        /// and expire with their coins returned.
        /// </summary>
        public static ConfigEntry<bool> OrdersEnabled;
        /// <summary>
        /// Lowest order fee in coins.
        /// </summary>
        public static ConfigEntry<int> OrderMinCoins;
        /// <summary>
        /// Highest order fee in coins; it must not be below OrderMinCoins.
        /// </summary>
        public static ConfigEntry<int> OrderMaxCoins;
        /// <summary>
        /// Number of unclosed orders one customer may have.
        /// </summary>
        public static ConfigEntry<int> OrderMaxOpen;
        /// <summary>
        /// Number of orders a master may hold taken at the same time.
        /// </summary>
        public static ConfigEntry<int> OrderMaxTaken;
        /// <summary>
        /// Real days from placing until an order expires and its coins go back to the customer.
        /// </summary>
        public static ConfigEntry<float> OrderDays;
        /// <summary>
        /// Real days a taken order stays reserved for its master, not above OrderDays. After that
        /// it is open to everyone again.
        /// </summary>
        public static ConfigEntry<float> OrderTakeDays;
        /// <summary>
        /// XP for a completed order times the item tier, given only when the item's craft is the
        /// master's current one. Tier 3 at 100 gives 300.
        /// </summary>
        public static ConfigEntry<int> OrderXpPerTier;
        /// <summary>
        /// Renown per completed order times the item tier. Tier 3 at 20 gives 60.
        /// </summary>
        public static ConfigEntry<int> OrderRenownPerTier;
        /// <summary>
        /// Completed orders per period that still give XP, renown and a chapter. Payment from the
        /// deposit always goes through.
        /// </summary>
        public static ConfigEntry<int> OrderRewardsPerDay;
        /// <summary>
        /// Chance per rank, 0–100 %, of an extra batch of stacked own-craft output, rolled for each
        /// crafted batch. Against a reward's craft yield, only the larger chance applies.
        /// </summary>
        public static ConfigEntry<string> YieldChanceByRank;
        /// <summary>
        /// Cap per character per period on stack XP, counted as recipe tier times batches. Ten
        /// batches of a tier-3 recipe add 30 toward it.
        /// </summary>
        public static ConfigEntry<int> StackXpPerDay;
        /// <summary>
        /// false makes the fletcher craft unselectable and its items ordinary. CraftEnabled reads
        /// it.
        /// </summary>
        public static ConfigEntry<bool> FletcherEnabled;
        /// <summary>
        /// false makes the herbalist craft unselectable. CraftEnabled reads it.
        /// </summary>
        public static ConfigEntry<bool> HerbalistEnabled;

        // Саги охотника: пороги убитых четырёх видов, слава за ступень, вес убийств.
        public static ConfigEntry<string> HuntThresholds;
        /// <summary>
        /// Renown for each of the four hunter saga steps, given as four numbers.
        /// </summary>
        public static ConfigEntry<string> HuntRenown;
        /// <summary>
        /// Renown per counted kill, multiplied by its weight. A hunt boss at weight 5 gives 5 × 5 =
        /// 25.
        /// </summary>
        public static ConfigEntry<int> HuntKillRenown;
        /// <summary>
        /// How many ordinary kills one hunt boss counts as toward the thresholds.
        /// </summary>
        public static ConfigEntry<int> HuntQuarryWeight;
        /// <summary>
        /// How many serpents one ash-land serpent counts as in the serpent saga.
        /// </summary>
        public static ConfigEntry<int> BonemawWeight;

        // ---- Охота (Hunt) -----------------------------------------------------
        public static ConfigEntry<bool> HuntEnabled;
        /// <summary>
        /// Comma list of kinds taken in turn, one hunt at a time. A kind left out of the list never
        /// hunts.
        /// </summary>
        public static ConfigEntry<string> HuntRotation;
        /// <summary>
        /// Hours of server uptime after the last hunt before the next boss spawns.
        /// </summary>
        public static ConfigEntry<float> HuntIntervalHours;
        /// <summary>
        /// Hours a boss waits before leaving, unless it is in combat.
        /// </summary>
        public static ConfigEntry<float> HuntLifetimeHours;
        /// <summary>
        /// Nearest spawn distance to the chosen player. Other players must be at least half of it
        /// away, which is 150 m at the default 300.
        /// </summary>
        public static ConfigEntry<float> HuntMinDistance;
        /// <summary>
        /// Farthest spawn distance from the chosen player.
        /// </summary>
        public static ConfigEntry<float> HuntMaxDistance;
        /// <summary>
        /// Minimum water depth at a serpent spawn, taken from the world generator.
        /// </summary>
        public static ConfigEntry<float> HuntMinDepth;
        /// <summary>
        /// Map ping interval. At 4 s with a 5 s ping life, the pings overlap so the marker stays
        /// shown; values above 5 leave gaps.
        /// </summary>
        public static ConfigEntry<float> HuntPingSeconds;
        /// <summary>
        /// Number of rewards given to each hunter, 1–10.
        /// </summary>
        public static ConfigEntry<int> HuntRewardCount;
        /// <summary>
        /// Whether killed retinue members trigger the extra loot rules. Retinue the server removes
        /// when a hunt ends never drops loot.
        /// </summary>
        public static ConfigEntry<bool> HuntRetinueLoot;

        /// <summary>Настройки одного вида главаря из [Hunt.Serpent], [Hunt.Valkyrie], [Hunt.Troll] или [Hunt.Seeker].</summary>
        public sealed class HuntKindConfig
        {
            /// <summary>
            /// Boss name shown overhead, in messages and under the map marker. Its default is the
            /// kind's HuntName.
            /// </summary>
            public ConfigEntry<string> Name;
            /// <summary>
            /// Boss level 1–10. Health is multiplied by the level and damage by 1 + 0.5 × (level −
            /// 1), so level 3 gives triple health and double damage.
            /// </summary>
            public ConfigEntry<int> Level;
            /// <summary>
            /// Extra health factor that the owning client applies on top of the level. Level 3 with
            /// factor 2 gives six times base health.
            /// </summary>
            public ConfigEntry<float> Health;
            /// <summary>
            /// Extra damage factor that the owning client applies on top of the level.
            /// </summary>
            public ConfigEntry<float> Damage;
            /// <summary>
            /// Reward ids; each online player who hit the boss gets one at random. Empty text gives
            /// no reward.
            /// </summary>
            public ConfigEntry<string> Rewards;
            /// <summary>
            /// Retinue as Prefab:Count:Level[:HealthFactor] entries, at most 20 creatures; level 1
            /// means no stars. Its default is the kind's HuntRetinue.
            /// </summary>
            public ConfigEntry<string> Retinue;
        }

        /// <summary>
        /// One HuntKindConfig per boss kind, indexed by the kind's Index. It stays null until Bind
        /// fills it.
        /// </summary>
        public static HuntKindConfig[] HuntKinds;

        // Саги биомов: награды предметом за полную сагу (SagaFullRewards).
        public static ConfigEntry<string> SagaFullRewards;

        // ---- Client -----------------------------------------------------------
        public static ConfigEntry<KeyboardShortcut> Hotkey;
        /// <summary>
        /// Window scale, 0.75–1.75, applied to a 760×620 panel. At 1.5 the panel is 1140×930.
        /// </summary>
        public static ConfigEntry<float> Scale;
        /// <summary>
        /// Bound under the key TextSize. 0 takes the font and size from the game's crafting window;
        /// any other value sets the size.
        /// </summary>
        public static ConfigEntry<int> FontSize;

        // ---- Руна на плаще (клиент; сервер присылает правила) -----------------
        public static ConfigEntry<bool> CapeRune;
        /// <summary>
        /// Cape prefabs that get the rune, as a comma list; * means every shoulder item.
        /// </summary>
        public static ConfigEntry<string> CapeRuneCapes;
        /// <summary>
        /// Cape prefabs that are never painted, checked in addition to CapeRuneCapes.
        /// </summary>
        public static ConfigEntry<string> CapeRuneExclude;
        /// <summary>
        /// Test glyph for everyone without a title; empty text leaves untitled capes plain.
        /// </summary>
        public static ConfigEntry<string> CapeRuneGlyph;
        /// <summary>
        /// Default title-to-glyph map as key=glyph pairs. Keys missing from the admin's value are
        /// taken from here.
        /// </summary>
        public const string CapeRuneByTitleDefault = "smith=kenaz,armorer=algiz,fletcher=tiwaz,herbalist=berkana,saga:1=fehu,saga:2=eihwaz,saga:3=nauthiz,saga:4=isa,saga:5=jera,saga:6=perthro,saga:7=sowilo,sea=laguz,serpent=thurisaz,valkyrie=dagaz,troll=hagalaz,seeker=ingwaz,seadragon=seadragon,raft=raft,cart=cart";
        /// <summary>
        /// Admin-set title-to-glyph map. It is bound in the Server section even though it shapes
        /// client drawing; its description says clients receive it on login.
        /// </summary>
        public static ConfigEntry<string> CapeRuneByTitle;
        /// <summary>
        /// Default tier colours in RRGGBB, one each for tiers 1 to 4.
        /// </summary>
        public const string CapeRuneColorsDefault = "6D8BA3,A88A44,A45645,3A7D6E";
        /// <summary>
        /// Tier colours; missing entries are taken from CapeRuneColorsDefault.
        /// </summary>
        public static ConfigEntry<string> CapeRuneColors;
        /// <summary>
        /// Default colour of the widow title rune, kept apart from the tier colours.
        /// </summary>
        public const string CapeRuneSeaDragonColorDefault = "4A0A0A";
        /// <summary>
        /// Colour of the widow title rune; empty text uses CapeRuneSeaDragonColorDefault.
        /// </summary>
        public static ConfigEntry<string> CapeRuneSeaDragonColor;
        /// <summary>
        /// Default glow of the widow title rune.
        /// </summary>
        public const float CapeRuneSeaDragonGlowDefault = 0.45f;
        /// <summary>
        /// Glow of the widow title rune only. The larger of this value and the player's
        /// CapeRuneGlow is used.
        /// </summary>
        public static ConfigEntry<float> CapeRuneSeaDragonGlow;
        /// <summary>
        /// Tier mark drawn under the rune: dots, bars or none. Tier 1 has no mark and each higher
        /// tier adds one, so tier 4 shows three.
        /// </summary>
        public static ConfigEntry<string> CapeRuneTierMark;
        /// <summary>
        /// Gap between the marks and the rune, in halves of the rune height. 0.3 of a 0.15 m
        /// half-height is 4.5 cm.
        /// </summary>
        public static ConfigEntry<float> CapeRuneTierMarkGap;
        /// <summary>
        /// Spacing between marks in the same unit. 0.35 × 0.15 m is about 5 cm.
        /// </summary>
        public static ConfigEntry<float> CapeRuneTierMarkStep;
        /// <summary>
        /// Colour of the test glyph, in RRGGBB.
        /// </summary>
        public static ConfigEntry<string> CapeRuneColor;
        /// <summary>
        /// Rune opacity, 0–1; below 1 the cloth texture shows through the rune.
        /// </summary>
        public static ConfigEntry<float> CapeRuneOpacity;
        /// <summary>
        /// Rune height in metres, 0.05–1.
        /// </summary>
        public static ConfigEntry<float> CapeRuneHeight;
        /// <summary>
        /// Stroke width in metres.
        /// </summary>
        public static ConfigEntry<float> CapeRuneWidth;
        /// <summary>
        /// Distance in metres from the top of the cape down to the rune centre.
        /// </summary>
        public static ConfigEntry<float> CapeRuneDrop;
        /// <summary>
        /// Per-cape override of CapeRuneDrop, as prefab:metres pairs.
        /// </summary>
        public static ConfigEntry<string> CapeRuneDropByCape;
        /// <summary>
        /// Capes whose small parts share one texture piece. Each part near the back gets its own
        /// island in a doubled texture, and the mesh is swapped for a copy with the new mapping.
        /// </summary>
        public static ConfigEntry<string> CapeRuneRelayout;
        /// <summary>
        /// For relayout capes, true paints a whole feather white when its centre lies on a rune
        /// stroke.
        /// </summary>
        public static ConfigEntry<bool> CapeRuneMosaic;
        /// <summary>
        /// Depth tolerance in metres for layered capes; 0 paints every layer.
        /// </summary>
        public static ConfigEntry<float> CapeRuneDepth;
        /// <summary>
        /// Emission strength of the cape rune; 0 means no glow.
        /// </summary>
        public static ConfigEntry<float> CapeRuneGlow;
        /// <summary>
        /// Emission strength for capes whose material has no texture, where the rune shows only
        /// through the emission map.
        /// </summary>
        public static ConfigEntry<float> CapeRuneUntexturedGlow;
        /// <summary>
        /// Manual placement as u,v,degrees,height in texture fractions; empty text uses
        /// vertex-based fitting.
        /// </summary>
        public static ConfigEntry<string> CapeRunePlacement;
        /// <summary>
        /// Width in pixels of the painted copy of the cape texture, 128–4096; it is never smaller
        /// than the source.
        /// </summary>
        public static ConfigEntry<int> CapeRuneTexture;

        // ---- Руна на парусе --------------------------------------------------
        public static ConfigEntry<string> SailRuneColors;
        /// <summary>
        /// Default sail palette. SailColors also uses it, entry by entry, to replace unreadable
        /// colours.
        /// </summary>
        public const string SailRuneColorsDefault = "8B3A2F,2F4F6F,3A6B4A,A88A44,2B2B2B";

        /// <summary>
        /// Parses SailRuneColors into Unity colours, one per non-blank entry. An unreadable entry
        /// takes the default colour at the same position modulo the default count, so a seventh
        /// entry falls back to default index 1. If nothing is added, the whole default palette is
        /// returned, so the list is never empty. Example: 8B3A2F,zz,,2B2B2B gives three colours:
        /// the first one, default 2F4F6F in place of zz, and the last one.
        /// </summary>
        public static List<UnityEngine.Color> SailColors()
        {
            // A null value is treated as empty text, which ends in the full default palette.
            string[] parts = (SailRuneColors.Value ?? "")
                .Split(new char[] {','});
            string[] defParts = SailRuneColorsDefault.Split(new char[] {','});
            List<Color> list = new List<Color>();
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                // Skips blank entries, such as the one a trailing or doubled comma produces.
                if (p == "")
                    continue;
                Color value;
                // The leading # is added because ColorUtility.TryParseHtmlString expects HTML
                // colour notation.
                if (ColorUtility.TryParseHtmlString("#" + p, out value)
                    || ColorUtility.TryParseHtmlString("#" + defParts[i % defParts.Length],
                        out value))
                    list.Add(value);
            }

            // Only blank or null text leaves the list empty at this point, because unreadable
            // entries were already replaced by defaults.
            if (list.Count == 0)
                foreach (string d in defParts)
                {
                    Color value;
                    ColorUtility.TryParseHtmlString("#" + d, out value);
                    list.Add(value);
                }

            return list;
        }

        /// <summary>
        /// Switches sail runes on or off for this client.
        /// </summary>
        public static ConfigEntry<bool> SailRune;
        /// <summary>
        /// Rune height as a share of sail height, 0.1–0.95.
        /// </summary>
        public static ConfigEntry<float> SailRuneHeight;
        /// <summary>
        /// Stroke width as a share of rune height. At 0.1 on a 0.45 rune, that is 0.045 of the sail
        /// height.
        /// </summary>
        public static ConfigEntry<float> SailRuneWidth;
        /// <summary>
        /// Rune opacity, 0–1; below 1 the sail cloth shows through.
        /// </summary>
        public static ConfigEntry<float> SailRuneOpacity;
        /// <summary>
        /// Emission strength of the sail rune; 0 means no glow.
        /// </summary>
        public static ConfigEntry<float> SailRuneGlow;
        /// <summary>
        /// Width in pixels of the painted copy of the sail texture, never smaller than the source.
        /// </summary>
        public static ConfigEntry<int> SailRuneTexture;
        /// <summary>
        /// Manual placement per prefab, written as Prefab=u,v,degrees,height entries separated by
        /// semicolons.
        /// </summary>
        public static ConfigEntry<string> SailRunePlacement;
        /// <summary>
        /// Test pattern for unmarked ships, written as glyph[+glyph]/colourIndex. Empty text shows
        /// runes only on blessed ships.
        /// </summary>
        public static ConfigEntry<string> SailRuneTest;
        /// <summary>
        /// Diameter of the plain cloth disc under the rune, in rune heights. 1.5 with a 0.45 rune
        /// spans 0.675 of the sail height; 0 removes the disc.
        /// </summary>
        public static ConfigEntry<float> SailRuneField;
        /// <summary>
        /// Draws a thin rune-coloured ring around that disc.
        /// </summary>
        public static ConfigEntry<bool> SailRuneFieldRing;

        /// <summary>
        /// Creates every entry in the given ConfigFile and stores it in the static fields. It must
        /// run before Settings, CraftEnabled, Describe or SailColors, which all read .Value.
        /// BepInEx loads a key's saved value instead of the default, so a changed default here only
        /// reaches files that lack the key.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // When false, items behave as ordinary ones and no XP is granted.
            Enabled = cfg.Bind("Server", "Enabled", true,
                Admin("false — изделия обычные (свойства не действуют), опыт не идёт."));
            RankXp = cfg.Bind("Server", "RankXp", "0,300,1500,5000",
                Admin("Опыт рангов Подмастерье, Умелец, Мастер, Великий мастер: 4 числа строго по возрастанию, первое 0."));
            CraftXpPerTier = cfg.Bind("Server", "CraftXpPerTier", 10,
                Admin("Опыт за создание изделия своего ремесла, умножается на уровень изделия (1–7).", Range(0, 1000)));
            UpgradeXpPerTier = cfg.Bind("Server", "UpgradeXpPerTier", 5,
                Admin("Опыт за каждый уровень улучшения изделия своего ремесла, умножается на уровень изделия.", Range(0, 1000)));
            WornXpPerTier = cfg.Bind("Server", "WornXpPerTier", 25,
                Admin("Опыт создателю, когда его изделие впервые надел другой игрок, умножается на уровень изделия.", Range(0, 1000)));
            DailyFullCrafts = cfg.Bind("Server", "DailyFullCrafts", 3,
                Admin("Сколько одинаковых изделий за период дают опыт; дальше — 0.", Range(0, 100)));
            DailyFullUpgrades = cfg.Bind("Server", "DailyFullUpgrades", 5,
                Admin("Сколько улучшений за период дают опыт.", Range(0, 100)));
            DailyWornBonuses = cfg.Bind("Server", "DailyWornBonuses", 5,
                Admin("Сколько бонусов опыта за надевание другими за период (Слава — без предела).", Range(0, 100)));
            MaxCraftsPerPeriod = cfg.Bind("Server", "MaxCraftsPerPeriod", 200,
                Admin("Сколько изделий за период сервер принимает от одного персонажа (защита от спама; опыт ограничивают DailyFullCrafts).", Range(1, 10000)));
            AltsAreOthers = cfg.Bind("Server", "AltsAreOthers", false,
                Admin("Только для тестов: true — персонажи одного аккаунта считаются разными игроками (бонус за надевание, условия глав). На боевом сервере — false, иначе изделия можно «надевать» своим вторым персонажем."));
            SagaChapterRenownPerTier = cfg.Bind("Server", "SagaChapterRenownPerTier", 10,
                Admin("Слава за главу саги биома × уровень биома (1–7).", Range(0, 1000)));
            SagaPassRenownPerTier = cfg.Bind("Server", "SagaPassRenownPerTier", 50,
                Admin("Слава за пройденную сагу × уровень.", Range(0, 10000)));
            SagaFullRenownPerTier = cfg.Bind("Server", "SagaFullRenownPerTier", 100,
                Admin("Слава за полную сагу × уровень.", Range(0, 10000)));
            SagaChaptersToPass = cfg.Bind("Server", "SagaChaptersToPass", 3,
                Admin("Сколько глав из пяти нужно, чтобы сага биома считалась пройденной.", Range(1, Sagas.Chapters)));
            // Each entry is prefab:saga:level. The saga is a biome name, a number 1–7 or sea; the
            // level is pass or full. Empty text leaves every building open, and entries with an
            // unknown saga or building are skipped with a warning. Settings does not copy it.
            BuildUnlocks = cfg.Bind("Server", "BuildUnlocks",
                "sansara_runestone_comfort:Meadows:pass,"
                    + "sansara_runestone_hearth:BlackForest:pass,"
                    + "sansara_runestone_repair:Swamp:pass,"
                    + "sansara_runestone_calm:sea:pass,"
                    + "sansara_runestone_ward:Plains:pass,"
                    + "sansara_runestone_clarity:Mistlands:pass",
                Admin("Постройки молота, которые открывает сага: префаб:сага:уровень через запятую. "
                    + "Сага — Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands "
                    + "(или 1–7) либо sea (Морская сага); уровень — pass (сага пройдена) или full "
                    + "(полная). Игрок без нужной саги не может поставить постройку; стоящие "
                    + "постройки действуют, чинятся и разбираются у всех. Пусто — всё открыто. "
                    + "Запись с неизвестной сагой или постройкой пропускается с предупреждением в "
                    + "журнале. По умолчанию — шесть камней мода Rune Stones. Клиенты получают при входе."));
            PendingDeedsMax = cfg.Bind("Server", "PendingDeedsMax", 1000,
                Admin("Сколько подвигов незнакомых персонажей держать до их входа.", Range(0, 100000)));
            PlayerScanSeconds = cfg.Bind("Server", "PlayerScanSeconds", 5f,
                Admin("Как часто сервер связывает персонажей в сети с профилями, выдаёт печати и титулы.", Range(1f, 60f)));
            SealPrefab = cfg.Bind("Server", "SealPrefab", SealDefault,
                Admin("Предмет «Печати саги»: по умолчанию свой предмет мода LanneRixSeal (нестакающийся)."));

            SeaSagaTier = cfg.Bind("Server", "SeaSagaTier", 5,
                Admin("Морская сага: Слава за главы и пороги — как у саги биома этого уровня.", Range(1, Sagas.Count)));
            SeaScanSeconds = cfg.Bind("Server", "SeaScanSeconds", 5f,
                Admin("Как часто сервер смотрит, кто на борту: путь, левиафан, Пепельные земли, Глубокий север.", Range(1f, 30f)));
            SeaVoyageKm = cfg.Bind("Server", "SeaVoyageKm", 20f,
                Admin("Глава «Дальний поход»: сколько километров пройти на борту корабля.", Range(0f, 1000f)));
            SeaLeviathanMeters = cfg.Bind("Server", "SeaLeviathanMeters", 40f,
                Admin("Глава «Левиафан»: на каком расстоянии от левиафана быть на борту.", Range(5f, 60f)));
            SeaShipPass = cfg.Bind("Server", "SeaShipPass", "himinglaeva_karve:Karve:Химинглэва",
                Admin("Право за пройденную Морскую сагу: id награды Event Rewards:префаб корабля:имя. Пусто — права нет."));
            SeaShipFull = cfg.Bind("Server", "SeaShipFull", "skidbladnir_ship:VikingShip:Скидбладнир",
                Admin("Право за полную Морскую сагу: id награды Event Rewards:префаб корабля:имя. Пусто — права нет."));
            SeaShipWidow = cfg.Bind("Server", "SeaShipWidow", "naglfar_drakkar:VikingShip_Ashlands:Нагльфар",
                Admin("Право за полную Морскую сагу вместе с титулом «Укротивший вдову» (отражённая месть Ледяной вдовы): id награды Event Rewards:префаб корабля:имя. Выдаётся один раз — пока у профиля нет права с этим id. Пусто — права нет."));
            SeaShipRaft = cfg.Bind("Server", "SeaShipRaft", "aegir_tub:Raft:Корыто Эгира",
                Admin("Право освятить плот — каждому персонажу один раз, с начала «Пути» (старым — при входе): id награды Event Rewards:Raft:имя. Пусто — право не выдаётся (уже выданные остаются)."));
            RaftTitleMeters = cfg.Bind("Server", "RaftTitleMeters", 1000,
                Admin("Сколько метров пройти на освящённом плоту ради титула «Покоритель лужи» (метры плота не идут в главу «Дальний поход»). 0 — титул не выдаётся.", Range(0, 1000000)));
            RaftNecks = cfg.Bind("Server", "RaftNecks", 4,
                Admin("Свита освящённого плота: сколько мирных шей плывёт следом, пока на плоту есть игрок. 0 — без свиты.", Range(0, RaftRules.MaxNecks)));
            RaftNeckIdleMinutes = cfg.Bind("Server", "RaftNeckIdleMinutes", 5f,
                Admin("Через сколько минут без игрока на плоту его шеи пропадают.", Range(0.5f, 120f)));
            RaftFishMinutes = cfg.Bind("Server", "RaftFishMinutes", 10f,
                Admin("Рыба на палубу освящённого плота: раз в столько минут с игроком на борту — один бросок RaftFishChance (только над глубокой водой). 0 — рыба не запрыгивает.", Range(0f, 1440f)));
            RaftFishChance = cfg.Bind("Server", "RaftFishChance", 0.5f,
                Admin("Шанс рыбы за один бросок, от 0 до 1.", Range(0f, 1f)));
            RaftSerpentTaunts = cfg.Bind("Server", "RaftSerpentTaunts", true,
                Admin("Морской змей и освящённый плот: true — змей не трогает плот и стоящих на нём (и они не могут ранить его), подплывает, говорит реплику и уходит; false — змей ведёт себя как обычно. Клиенты получают при входе."));
            // An empty right name turns off every Cart* property and makes already blessed carts
            // ordinary until a name is set again. Each character has one blessed cart, and the
            // right is freed when that cart breaks.
            CartRight = cfg.Bind("Server", "CartRight", "Тачка Тьяльви",
                Admin("Освящённая телега: имя права, которое каждый персонаж получает один раз с начала «Пути» (старые — при входе). Одна освящённая телега на персонажа; разбита — право свободно. Пусто — освящённых телег нет: право не выдаётся, все свойства Cart* выключены (уже освящённые телеги становятся обычными, пока имя не вернут). Клиенты получают при входе."));
            CartTitleMeters = cfg.Bind("Server", "CartTitleMeters", 3000,
                Admin("Сколько метров протащить свою освящённую телегу ради титула «Тягловый ярл». 0 — титул не выдаётся.", Range(0, 1000000)));
            CartWeightless = cfg.Bind("Server", "CartWeightless", true,
                Admin("«Своя ноша не тянет»: вес груза освящённой телеги не замедляет того, кто её тянет (масса телеги не растёт от груза). false — как обычная телега. Клиенты получают при входе."));
            CartCreak = cfg.Bind("Server", "CartCreak", true,
                Admin("Чем тяжелее груз освящённой телеги, тем громче и выше скрип колёс. false — обычный звук. Клиенты получают при входе."));
            CartSelfRightSeconds = cfg.Bind("Server", "CartSelfRightSeconds", 3f,
                Admin("Ванька-встанька: через сколько секунд перевернувшаяся освящённая телега сама встаёт на колёса. 0 — не встаёт. Клиенты получают при входе.", Range(0f, 60f)));
            CartBrake = cfg.Bind("Server", "CartBrake", true,
                Admin("Отцеплённая освящённая телега не скатывается со склона и не сдвигается толчками (стояночный тормоз). false — катится как обычная. Клиенты получают при входе."));
            CartGreedyMeters = cfg.Bind("Server", "CartGreedyMeters", 3f,
                Admin("Жадная телега: предметы, лежащие не дальше стольких метров от освящённой телеги, сами попадают в кузов, если есть место (выброшенные игроком — нет, как у автоподбора). 0 — не подбирает. Клиенты получают при входе.", Range(0f, 10f)));
            CartWorkbenchRange = cfg.Bind("Server", "CartWorkbenchRange", 20f,
                Admin("Походная мастерская: освящённая телега служит верстаком первого уровня без крыши — радиус строительства в метрах; Shift+E на телеге открывает верстак (создание и починка). 0 — телега не верстак. Клиенты получают при входе.", Range(0f, 60f)));
            CartSacred = cfg.Bind("Server", "CartSacred", true,
                Admin("Святыня на колёсах: существа не наносят освящённой телеге урона; игроки ломают её как обычно. false — урон обычный. Клиенты получают при входе."));
            CartGrumbleSeconds = cfg.Bind("Server", "CartGrumbleSeconds", 20f,
                Admin("Ворчание освящённой телеги: не чаще раза в столько секунд о грузе (переворот, пошлина и портал-испытание — всегда). 0 — телега молчит. Клиенты получают при входе.", Range(0f, 3600f)));
            // The default text is split by kind across joined literals; ; separates kinds and |
            // separates lines within a kind.
            CartGrumbles = cfg.Bind("Server", "CartGrumbles",
                "ore: Опять руда? Я не мул | Железо. Ну конечно | А полегче ничего не нашлось? | Ещё немного — и колесо отвалится; "
                + "stone: Камни. Конечно. Камни | Ты строишь или коллекционируешь? | Булыжник. Моя мечта; "
                + "empty: Наконец-то | Вот так бы всегда | Легко-то как; "
                + "flip: Я в порядке. Спасибо, что спросил | Это было обязательно? | Колёсами вниз, запомни; "
                + "toll: Портал взял свою долю. Я ни при чём | Половину — духам, половину — тебе | Не смотри на меня, это пошлина; "
                + "trial: Туда я не поеду | Испытание твоё — ты и иди | Подожду здесь",
                Admin("Реплики освящённой телеги: «вид: реплика | реплика; вид: …». Виды: ore — в кузов положили запрещённое к телепортации (руда, металл), stone — камень, empty — кузов опустел, flip — перевернулась, toll — портал взял пошлину, trial — не пошла в портал-испытание. Вид, которого нет в строке, берёт встроенные реплики; вид без реплик молчит. Клиенты получают при входе."));
            CartPortal = cfg.Bind("Server", "CartPortal", true,
                Admin("Освящённая телега проходит портал вслед за хозяином, если он вошёл в портал запряжённым. false — телега остаётся у входа, как обычная. Клиенты получают при входе."));
            // No toll is taken if the portal lets everything through or the TeleportAll world key
            // is on.
            CartTollShare = cfg.Bind("Server", "CartTollShare", 0.5f,
                Admin("Пошлина портала: какая доля каждого запрещённого к телепортации вида предметов исчезает из кузова освящённой телеги за проход (счёт по виду по всем стопкам, округление вверх: из 7 при 0.5 уходит 4). 0 — без пошлины, 1 — всё запрещённое. Пошлины нет, если портал пропускает всё или включён мировой ключ TeleportAll.", Range(0f, 1f)));

            // An empty name switches blessing off and removes domes from blessed generators, while
            // wins are still counted. A destroyed generator frees the right and keeps its radius.
            DomeRight = cfg.Bind("Server", "DomeRight", "Купол Келла",
                Admin("«Купол Келла»: имя права, которое даёт победа над Келлом в испытании Mine Portal, — освятить один щитовой генератор, построенный самим персонажем; его купол успокаивает зверей вокруг (calmDome награды Event Rewards DomeReward / DomePlusReward). Генератор разрушен или разобран — право свободно, радиус сохраняется. Пусто — освящение выключено (победы считаются, купола уже освящённых генераторов снимаются). Клиенты получают при входе."));
            DomeTrial = cfg.Bind("Server", "DomeTrial", "kell",
                Admin("Id испытания Mine Portal, победа в котором даёт право купола (радиус DomeRadius) и открывает руну «Иней Келла»."));
            DomePlusTrial = cfg.Bind("Server", "DomePlusTrial", "kell_plus",
                Admin("Id усиленного испытания Mine Portal: победа поднимает право до радиуса DomePlusRadius (и уже освящённый купол) и открывает руну «Зимний покров». Не равен DomeTrial."));
            DomeRadius = cfg.Bind("Server", "DomeRadius", 60,
                Admin("Радиус купола за обычную победу, м, — для текстов; сам купол берёт радиус из награды DomeReward в Event Rewards, держите их равными.", Range(10, 100)));
            DomePlusRadius = cfg.Bind("Server", "DomePlusRadius", 100,
                Admin("Радиус купола после победы в усиленном испытании, м, — для текстов (сам купол — из награды DomePlusReward); не меньше DomeRadius.", Range(10, 100)));
            DomeReward = cfg.Bind("Server", "DomeReward", "kell_dome",
                Admin("Служебная награда Event Rewards (shield generator, calmDome) освящённого генератора за обычную победу. Нет в наборе — предупреждение в журнале при запуске, купола не будет."));
            DomePlusReward = cfg.Bind("Server", "DomePlusReward", "kell_dome_plus",
                Admin("Служебная награда Event Rewards освящённого генератора после победы в усиленном испытании (больший радиус calmDome)."));
            RuneKeeperWins = cfg.Bind("Server", "RuneKeeperWins", 3,
                Admin("Руны испытаний («Иней Келла», «Зимний покров»): сколько побед в своём испытании делают руну усиленной («Хранитель»).", Range(1, 20)));

            ResetHours = cfg.Bind("Server", "ResetHours", 24f,
                Admin("Длина периода лимитов в часах реального времени.", Range(1f, 720f)));
            ResetOffsetHours = cfg.Bind("Server", "ResetOffsetHours", 3f,
                Admin("Пояс сервера относительно UTC: границы периодов и даты в сообщениях.", Range(-14f, 14f)));
            GoodChance = cfg.Bind("Server", "GoodChance", "10,20,30,35",
                Admin("Шанс Добротного изделия по рангам, %: 4 числа (дробь через точку)."));
            FineChance = cfg.Bind("Server", "FineChance", "0,3,8,15",
                Admin("Шанс Отменного изделия по рангам, %; с GoodChance в сумме не больше 100."));
            GoodPercent = cfg.Bind("Server", "GoodPercent", 5f,
                Admin("Величина свойства Добротного изделия p, %.", Range(0f, 25f)));
            FinePercent = cfg.Bind("Server", "FinePercent", 10f,
                Admin("Величина свойства Отменного изделия p, %.", Range(0f, 25f)));
            MaxAffixPercent = cfg.Bind("Server", "MaxAffixPercent", 10f,
                Admin("Предел p на всех клиентах: Острота и Крепость +p %, Закалка +3p % прочности, Лёгкость −2p % веса.", Range(0f, 25f)));
            SwitchCooldownDays = cfg.Bind("Server", "SwitchCooldownDays", 7f,
                Admin("Ремесло можно сменить не чаще, чем раз в столько реальных дней.", Range(0f, 365f)));
            SwitchKeepPercent = cfg.Bind("Server", "SwitchKeepPercent", 50,
                Admin("Какая доля опыта прежнего ремесла переходит в новое, %.", Range(0, 100)));
            ChapterRenown = cfg.Bind("Server", "ChapterRenown", "100,250,500",
                Admin("Слава за главы I, II, III саги «Путь мастера»: 3 числа."));
            WornRenown = cfg.Bind("Server", "WornRenown", 5,
                Admin("Слава создателю за каждое изделие, впервые надетое другим.", Range(0, 1000)));
            SaveSeconds = cfg.Bind("Server", "SaveSeconds", 5,
                Admin("Состояние пишется на диск не чаще раза в столько секунд после изменения.", Range(1, 600)));
            MasterpieceCooldownDays = cfg.Bind("Server", "MasterpieceCooldownDays", 7f,
                Admin("Великий мастер создаёт Шедевр не чаще, чем раз в столько реальных дней.", Range(0f, 365f)));
            MasterpiecePercent = cfg.Bind("Server", "MasterpiecePercent", 7.5f,
                Admin("Величина каждого из двух свойств Шедевра p, % (не больше MaxAffixPercent).", Range(0f, 25f)));
            ForgeBonusByRank = cfg.Bind("Server", "ForgeBonusByRank", "0,1,3,5",
                Admin("Бонус «Кузницы потенциала» (Forge Odds) к шансу улучшения изделия своего ремесла по рангам, процентные пункты: 4 числа от 0 до 50."));
            RunesEnabled = cfg.Bind("Server", "RunesEnabled", true,
                Admin("Руны судьбы: false — руны не действуют, поставить их нельзя."));
            RuneSlots = cfg.Bind("Server", "RuneSlots", 5,
                Admin("Сколько рун судьбы действует одновременно.", Range(1, Runes.Count)));
            RuneSwapHours = cfg.Bind("Server", "RuneSwapHours", 24f,
                Admin("Снять или заменить действующую руну можно не чаще, чем раз в столько реальных часов (от прошлого снятия).", Range(0f, 168f)));
            RuneKeeperMultiplier = cfg.Bind("Server", "RuneKeeperMultiplier", 1.5f,
                Admin("Усиленная руна (полная сага «Хранитель» или ранг «Великий мастер»): проценты × это число; сопротивления — на уровень выше.", Range(1f, 3f)));
            // Codes are jump, stealth, dodge, swim, attack, block, quiet, steady, rime and winter.
            // Poison, frost and fire resistances are fixed and can't be set here.
            RunePercents = cfg.Bind("Server", "RunePercents",
                "jump:10,stealth:10,dodge:10,swim:15,attack:5,block:10,quiet:15,steady:10,rime:10,winter:15",
                Admin("Сила рун, %: код:число через запятую, каждое 0–25 (дробь через точку), 0 выключает руну. jump — прыжок, stealth — скрытность, dodge — перекат, swim — плавание, attack — атака, block — блок, quiet — шум, steady — оглушение, rime — урон холодом («Иней Келла»), winter — защита под своим куполом («Зимний покров»). Сопротивления poison, frost, fire фиксированы. Коды, которых нет в строке, берут значения мода."));
            OrdersEnabled = cfg.Bind("Server", "OrdersEnabled", true,
                Admin("Заказы мастерам: false — новые заказы и взятие закрыты; открытые заказы по-прежнему выполняются, отменяются и сгорают с возвратом монет."));
            OrderMinCoins = cfg.Bind("Server", "OrderMinCoins", 50,
                Admin("Наименьшая плата за заказ, монет.", Range(1, 100000)));
            OrderMaxCoins = cfg.Bind("Server", "OrderMaxCoins", 5000,
                Admin("Наибольшая плата за заказ, монет (не меньше OrderMinCoins).", Range(1, 100000)));
            OrderMaxOpen = cfg.Bind("Server", "OrderMaxOpen", 3,
                Admin("Сколько незакрытых заказов может быть у одного заказчика.", Range(1, 20)));
            OrderMaxTaken = cfg.Bind("Server", "OrderMaxTaken", 3,
                Admin("Сколько заказов мастер держит взятыми одновременно.", Range(1, 20)));
            OrderDays = cfg.Bind("Server", "OrderDays", 7f,
                Admin("Срок заказа в реальных днях от оформления; потом заказ сгорает, монеты возвращаются заказчику.", Range(1f, 30f)));
            OrderTakeDays = cfg.Bind("Server", "OrderTakeDays", 3f,
                Admin("Сколько реальных дней взятый заказ закреплён за мастером (не больше OrderDays); потом он снова открыт для всех.", Range(0.1f, 30f)));
            OrderXpPerTier = cfg.Bind("Server", "OrderXpPerTier", 100,
                Admin("Опыт мастеру за выполненный заказ × уровень изделия (если ремесло изделия — его нынешнее ремесло).", Range(0, 10000)));
            OrderRenownPerTier = cfg.Bind("Server", "OrderRenownPerTier", 20,
                Admin("Слава мастеру за выполненный заказ × уровень изделия.", Range(0, 10000)));
            OrderRewardsPerDay = cfg.Bind("Server", "OrderRewardsPerDay", 3,
                Admin("Сколько выполненных заказов за период дают мастеру опыт, Славу и главу саги; плата из залога — всегда.", Range(0, 100)));
            YieldChanceByRank = cfg.Bind("Server", "YieldChanceByRank", "0,10,20,30",
                Admin("Шанс лишней партии стопок своего ремесла (стрелы и болты — Оружейник, котёл и котёл для медовух — Знахарь) по рангам, %: 4 числа от 0 до 100 (дробь через точку), бросок на каждую созданную партию. С craftYield Event Rewards не складывается — действует больший."));
            StackXpPerDay = cfg.Bind("Server", "StackXpPerDay", 500,
                Admin("Опыт за стопки (уровень рецепта × число партий) за период на персонажа, не больше.", Range(0, 100000)));
            FletcherEnabled = cfg.Bind("Server", "FletcherEnabled", true,
                Admin("Ремесло Оружейник: false — выбрать нельзя, луки, стрелы и болты обычные, опыта, лишних партий и заказов луков нет."));
            HerbalistEnabled = cfg.Bind("Server", "HerbalistEnabled", true,
                Admin("Ремесло Знахарь: false — выбрать нельзя, лишних партий и опыта за котёл нет."));

            // Client entries from here on use plain descriptions without the admin-only attribute.
            Hotkey = cfg.Bind("Client", "Hotkey", new KeyboardShortcut(KeyCode.F8),
                "Клавиша окна «Путь».");
            Scale = cfg.Bind("Client", "Scale", 1f,
                new ConfigDescription("Масштаб окна (панель 760×620 при 1).", Range(0.75f, 1.75f)));
            // The field is called FontSize, but the key in the file is TextSize.
            FontSize = cfg.Bind("Client", "TextSize", 0,
                new ConfigDescription("Размер шрифта окна: 0 — как в окне ремесла игры (шрифт и размер берутся из её интерфейса), иначе свой размер.", Range(0, 40)));
            // The console command pathcape takes reload, off or dump.
            CapeRune = cfg.Bind("Client", "CapeRune", true,
                "Руна на плаще (опыт): false — не рисовать. Команда консоли pathcape [reload|off|dump].");
            CapeRuneCapes = cfg.Bind("Client", "CapeRuneCapes", "*",
                "Префабы плащей через запятую, на которых рисуется руна; * — все предметы на плечи.");
            CapeRuneExclude = cfg.Bind("Client", "CapeRuneExclude", "CapeDeerHide,CapeTrollHide",
                "Префабы плащей через запятую, на которых руну не рисовать.");

            // One set of thresholds shared by all four kinds. At 10,20,50,100, the 50th counted
            // kill reaches the third step.
            HuntThresholds = cfg.Bind("Server", "HuntThresholds", "10,20,50,100",
                Admin("Саги охотника (змей, валькирия, тролль Севера, искатель-солдат): сколько убитых нужно для четырёх ступеней титула — 4 числа по возрастанию, общие для всех видов."));
            HuntRenown = cfg.Bind("Server", "HuntRenown", "100,250,500,1000",
                Admin("Слава за каждую ступень саги охотника: 4 числа."));
            HuntKillRenown = cfg.Bind("Server", "HuntKillRenown", 5,
                Admin("Слава за каждого убитого в счёт (× вес).", Range(0, 1000)));
            HuntQuarryWeight = cfg.Bind("Server", "HuntQuarryWeight", 5,
                Admin("Главарь Охоты («Ёрмунганд», «Хильд», «Хрунгнир», «Первенец Королевы») идёт в счёт как столько обычных.", Range(1, 100)));
            BonemawWeight = cfg.Bind("Server", "BonemawWeight", 2,
                Admin("Змей Пепельных земель (BonemawSerpent, Костепасть) идёт в счёт саги змея как столько змеев.", Range(1, 100)));

            // The Hunt section starts here; its entries are bound without Admin descriptions.
            HuntEnabled = cfg.Bind("Hunt", "Enabled", true,
                "Охота: сервер по кругу поднимает усиленного именного главаря — змея в море, валькирию в Пепельных землях, тролля на Дальнем Севере, искателя-солдата в Туманных землях.");
            HuntRotation = cfg.Bind("Hunt", "Rotation", "serpent,seeker,valkyrie,troll",
                "Круг видов через запятую (serpent, valkyrie, troll, seeker): одна охота за раз, после неё — следующий вид. Вид не в списке не охотится.");
            HuntIntervalHours = cfg.Bind("Hunt", "IntervalHours", 8f, new ConfigDescription(
                "Через сколько часов работы сервера после прошлой охоты появляется следующий главарь.", Range(0.05f, 720f)));
            HuntLifetimeHours = cfg.Bind("Hunt", "LifetimeHours", 2f, new ConfigDescription(
                "Сколько часов главарь ждёт охотников; потом уходит (если с ним не идёт бой).", Range(0.05f, 48f)));
            HuntMinDistance = cfg.Bind("Hunt", "MinDistance", 300f, new ConfigDescription(
                "Ближе всего к выбранному игроку, м; другие игроки не ближе половины.", Range(50f, 5000f)));
            HuntMaxDistance = cfg.Bind("Hunt", "MaxDistance", 900f, new ConfigDescription(
                "Дальше всего от выбранного игрока, м.", Range(100f, 10000f)));
            HuntMinDepth = cfg.Bind("Hunt", "MinDepth", 15f, new ConfigDescription(
                "Змей: глубина воды в месте появления не меньше, м (дно по генератору мира).", Range(2f, 200f)));
            HuntPingSeconds = cfg.Bind("Hunt", "PingSeconds", 4f, new ConfigDescription(
                "Как часто сервер ставит пинг на карте в точке главаря, с (пинг живёт 5 с).", Range(1f, 60f)));
            HuntRewardCount = cfg.Bind("Hunt", "RewardCount", 1, new ConfigDescription(
                "Наград Event Rewards каждому охотнику.", Range(1, 10)));
            HuntRetinueLoot = cfg.Bind("Hunt", "RetinueLoot", false,
                "Свита главаря ([Hunt.<Вид>] Retinue): false — убитое существо свиты не запускает правила Expand World Prefabs (добыча со звёздных мобов, ткань с гьяллов), остаётся только обычная добыча игры; true — как любой моб своего уровня. Свита, убранная сервером по окончании охоты, добычи не даёт никогда.");

            // Entries are tier:id, and several ids for one tier are joined by +. Each reward is
            // given once per character; removed rewards are not taken back, and added ones reach
            // players whose saga is already full when they log in.
            SagaFullRewards = cfg.Bind("SagaRewards", "SagaFullRewards",
                "5:ivaldi_hoe,6:volund_woodaxe,7:sindri_pickaxe",
                "Награды Event Rewards за полную сагу биома (все пять глав): уровень:id через запятую, несколько наград одной саги — через +, например 5:ivaldi_hoe,6:volund_woodaxe,7:sindri_pickaxe (5 — Равнины, 6 — Туманные земли, 7 — Пепельные земли). Пусто — без наград. Каждая награда выдаётся персонажу один раз (журнал elralix.Path.sagarewards.txt): убранная из списка не отбирается, добавленная выдаётся и тем, у кого сага уже полная, при их входе. Читает только сервер.");

            // The array is sized by Quarry.Count and filled at each kind's Index. A slot that no
            // kind fills stays null.
            var kinds = new HuntKindConfig[Quarry.Count];
            foreach (var kind in Quarry.Kinds)
            {
                // The section name is the kind key with its first letter upper-cased, so serpent
                // becomes Hunt.Serpent. The key must not be empty.
                string sec = "Hunt." + char.ToUpperInvariant(kind.Key[0]) + kind.Key.Substring(1);
                // The description for Name uses the kind's first prefab and its Where text, so
                // Prefabs must hold at least one entry.
                kinds[kind.Index] = new HuntKindConfig
                {
                    Name = cfg.Bind(sec, "Name", kind.HuntName,
                        "Имя главаря (" + kind.Prefabs[0] + ", " + kind.Where
                        + ") над головой, в сообщениях и под меткой на карте."),
                    Level = cfg.Bind(sec, "Level", 3, new ConfigDescription(
                        "Уровень (1 — без звёзд, 3 — две звезды): здоровье × уровень, урон × (1 + 0,5 × (уровень − 1)).",
                        Range(1, 10))),
                    Health = cfg.Bind(sec, "HealthMultiplier", 2f, new ConfigDescription(
                        "Множитель здоровья сверх уровня (применяет клиент-владелец).", Range(0.1f, 50f))),
                    Damage = cfg.Bind(sec, "DamageMultiplier", 1f, new ConfigDescription(
                        "Множитель урона сверх уровня (применяет клиент-владелец).", Range(0.1f, 20f))),
                    Rewards = cfg.Bind(sec, "Rewards", "",
                        "Награды Event Rewards за убитого главаря через запятую (каждому ударившему игроку в сети — случайная); пусто — без награды."),
                    Retinue = cfg.Bind(sec, "Retinue", kind.HuntRetinue,
                        "Свита главаря: Префаб:Число:Уровень[:МножительЗдоровья] через запятую (Gjall:2:3 — два гьялла с двумя звёздами; уровень 1 — без звёзд). Появляется вокруг главаря, исчезает с концом охоты; не больше 20 существ. Пусто — без свиты.")
                };
            }
            // The array is stored in HuntKinds only after every kind has been bound.
            HuntKinds = kinds;

            CapeRuneGlyph = cfg.Bind("Client", "CapeRuneGlyph", "",
                "Пробный глиф для всех, у кого нет титула (пусто — без титула плащ чистый).");
            CapeRuneColor = cfg.Bind("Client", "CapeRuneColor", "FFFFFF",
                "Цвет пробного глифа, hex RRGGBB.");
            CapeRuneOpacity = cfg.Bind("Client", "CapeRuneOpacity", 0.85f,
                new ConfigDescription("Непрозрачность руны: 1 — сплошная краска, меньше — сквозь руну читается фактура ткани (0,85 — как нанесённая краска).", Range(0f, 1f)));
            CapeRuneHeight = cfg.Bind("Client", "CapeRuneHeight", 0.3f,
                new ConfigDescription("Высота руны, метры.", Range(0.05f, 1f)));
            CapeRuneWidth = cfg.Bind("Client", "CapeRuneWidth", 0.035f,
                new ConfigDescription("Толщина штриха, метры.", Range(0.005f, 0.2f)));
            CapeRuneDrop = cfg.Bind("Client", "CapeRuneDrop", 0.35f,
                new ConfigDescription("Центр руны ниже верха плаща на столько метров.", Range(0f, 1.5f)));
            CapeRuneDropByCape = cfg.Bind("Client", "CapeRuneDropByCape", "CapeLox:0.6",
                "Свой отступ для отдельных плащей: префаб:метры через запятую (у локсового плаща меховой воротник закрывает обычное место).");
            // The cape-rune entries from here sit in the Server section with Admin descriptions,
            // even though they are declared among the client settings. Their descriptions say
            // clients receive them on login.
            CapeRuneByTitle = cfg.Bind("Server", "CapeRuneByTitle", CapeRuneByTitleDefault,
                Admin("Руна титула на плаще: ремесло (smith, armorer, fletcher, herbalist), сага биома (saga:1 Луга … saga:7 Пепельные земли), море (sea), сага охотника (serpent, valkyrie, troll, seeker), «Укротивший вдову» (seadragon) или «Покоритель лужи» (raft) = глиф. Глифы: algiz, tiwaz, sowilo, othala, raido, gebo, kenaz, berkana, fehu, eihwaz, nauthiz, isa, jera, perthro, laguz, hagalaz, thurisaz, ingwaz, dagaz, ehwaz, seadragon, raft. Ключи, которых здесь нет, берутся из умолчаний мода. Клиенты получают при входе."));
            CapeRuneColors = cfg.Bind("Server", "CapeRuneColors", CapeRuneColorsDefault,
                Admin("Цвета ступеней титула на плаще, hex RRGGBB через запятую: 1 — Умелец, Покоритель, Мореход, первая ступень саг охотника; 2 — Мастер, вторая ступень; 3 — Великий мастер, Хранитель, Хозяин морей, третья ступень; 4 — четвёртая ступень (Победитель Ёрмунганда…). Недостающие — из умолчаний мода. Клиенты получают при входе."));
            CapeRuneSeaDragonColor = cfg.Bind("Server", "CapeRuneSeaDragonColor", CapeRuneSeaDragonColorDefault,
                Admin("Цвет руны титула «Укротивший вдову» (месть Ледяной вдовы отражена, мод Sea Dragon), hex RRGGBB: свой, вне цветов ступеней; пусто — по умолчанию мода. Клиенты получают при входе."));
            CapeRuneSeaDragonGlow = cfg.Bind("Server", "CapeRuneSeaDragonGlow", CapeRuneSeaDragonGlowDefault,
                Admin("Свечение руны титула «Укротивший вдову» (карта _EmissionMap в цвете руны): 0 — нет; 0,6 — слабое, руна тлеет в тени и ночью, днём остаётся тёмной; 1,5 и больше — ярко. Только эта руна, остальные не светятся; берётся наибольшее из этого значения и [Client] CapeRuneGlow игрока. Клиенты получают при входе.", Range(0f, 5f)));
            CapeRuneTierMark = cfg.Bind("Server", "CapeRuneTierMark", "dots",
                Admin("Знак ступени титула под руной на плаще: dots — точки, bars — чёрточки, none — только цвет. Ступень 1 без знака, каждая следующая добавляет один. Клиенты получают при входе."));
            CapeRuneTierMarkGap = cfg.Bind("Server", "CapeRuneTierMarkGap", 0.3f,
                Admin("Отступ знаков ступени от нижнего края руны в долях половины высоты руны (0,3 ≈ 4,5 см при руне 30 см).", Range(0f, 2f)));
            CapeRuneTierMarkStep = cfg.Bind("Server", "CapeRuneTierMarkStep", 0.35f,
                Admin("Шаг между знаками ступени в долях половины высоты руны (0,35 ≈ 5 см при руне 30 см).", Range(0.05f, 2f)));
            // The server picks a rune×colour pattern from unused ones and stores the colour index.
            // Reordering or shrinking the palette after blessings therefore changes which colour a
            // stored index picks.
            SailRuneColors = cfg.Bind("Server", "SailRuneColors", SailRuneColorsDefault,
                Admin("Палитра рун на парусах освящённых кораблей: цвета hex RRGGBB через запятую. Узор (руна × цвет) выбирается сервером при освящении из незанятых; менять порядок и число цветов после освящений не стоит — узоры хранят номер цвета."));
            CapeRuneMosaic = cfg.Bind("Client", "CapeRuneMosaic", false,
                "Для плащей из CapeRuneRelayout: true — перо целиком белое, если его центр лежит на штрихе руны (мозаика); false — руна рисуется поперёк перьев.");
            CapeRuneRelayout = cfg.Bind("Client", "CapeRuneRelayout", "CapeFeather",
                "Плащи, у которых мелкие части (перья) делят один кусок текстуры: каждому перу у спины даётся свой остров в удвоенной текстуре, меш подменяется копией с новой развёрткой.");
            CapeRuneDepth = cfg.Bind("Client", "CapeRuneDepth", 0f,
                new ConfigDescription("Слоистые плащи (перья): красить только внешний слой, глубже этого допуска в метрах — не красить; 0 — красить все слои (на перьях 0,008 оставляло от руны одни обрывки).", Range(0f, 0.2f)));
            CapeRuneUntexturedGlow = cfg.Bind("Client", "CapeRuneUntexturedGlow", 0.2f,
                new ConfigDescription("Плащи с материалом без текстуры (льняной): шейдер не берёт подставленную карту цвета, руна видна только через карту свечения — её сила в цвете руны (1 — ярко, как было).", Range(0f, 2f)));
            CapeRuneGlow = cfg.Bind("Client", "CapeRuneGlow", 0f,
                new ConfigDescription("Свечение руны (карта _EmissionMap): 0 — нет, 1 — ярко.", Range(0f, 5f)));
            CapeRuneTexture = cfg.Bind("Client", "CapeRuneTexture", 1024,
                new ConfigDescription("Ширина копии текстуры плаща с руной, px (текстуры игры мелкие, у плаща из пеплозавра 128×128; меньше исходной не бывает).", Range(128, 4096)));
            CapeRunePlacement = cfg.Bind("Client", "CapeRunePlacement", "",
                "Ручное размещение вместо подбора по вершинам: «u,v,градусы,высота» в долях текстуры (пусто — подбор).");
            SailRune = cfg.Bind("Client", "SailRune", true,
                "Руна на парусе освящённого корабля: false — не рисовать. Команда консоли pathsail [reload|off|dump].");
            SailRuneHeight = cfg.Bind("Client", "SailRuneHeight", 0.45f,
                new ConfigDescription("Высота руны в долях высоты паруса.", Range(0.1f, 0.95f)));
            SailRuneWidth = cfg.Bind("Client", "SailRuneWidth", 0.1f,
                new ConfigDescription("Толщина штриха в долях высоты руны.", Range(0.02f, 0.3f)));
            SailRuneOpacity = cfg.Bind("Client", "SailRuneOpacity", 0.9f,
                new ConfigDescription("Непрозрачность руны: 1 — сплошная краска, меньше — сквозь руну читается ткань.", Range(0f, 1f)));
            SailRuneGlow = cfg.Bind("Client", "SailRuneGlow", 0f,
                new ConfigDescription("Свечение руны (карта _EmissionMap): 0 — нет.", Range(0f, 5f)));
            SailRuneTexture = cfg.Bind("Client", "SailRuneTexture", 1024,
                new ConfigDescription("Ширина копии текстуры паруса с руной, px (меньше исходной не бывает).", Range(128, 4096)));
            SailRunePlacement = cfg.Bind("Client", "SailRunePlacement", "",
                "Ручное размещение по префабам вместо подбора по вершинам: «Karve=u,v,градусы,высота;VikingShip=…» в долях текстуры (пусто — подбор).");
            SailRuneField = cfg.Bind("Client", "SailRuneField", 1.5f,
                new ConfigDescription("Круглое поле цвета светлой ткани паруса под руной, диаметр в высотах руны (на полосатом парусе руна иначе теряется); 0 — без поля.", Range(0f, 3f)));
            SailRuneFieldRing = cfg.Bind("Client", "SailRuneFieldRing", true,
                "Тонкое кольцо цвета руны по краю поля.");
            SailRuneTest = cfg.Bind("Client", "SailRuneTest", "",
                "Пробный узор для всех кораблей без метки (например fehu/0 или laguz+tiwaz/2); пусто — только освящённые.");
        }

        /// <summary>
        /// Builds a new PathSettings from the current server values on every call. Plain values are
        /// copied as they are. List texts go through PathSettings.ParseInts or ParseFloats with a
        /// default array and the key name, ship rights through Sea.ParseShip, and rune strengths
        /// through Runes.ParsePercents, all sharing the caller's warnings list. Scan intervals, the
        /// seal prefab, the save delay, BuildUnlocks, SagaFullRewards, the Hunt sections and the
        /// client entries are not copied.
        /// </summary>
        public static PathSettings Settings(List<string> warnings)
        {
            var settings = new PathSettings
            {
                Enabled = Enabled.Value,
                RankXp = PathSettings.ParseInts(RankXp.Value, PathSettings.DefaultRankXp, "RankXp", warnings),
                CraftXpPerTier = CraftXpPerTier.Value,
                UpgradeXpPerTier = UpgradeXpPerTier.Value,
                WornXpPerTier = WornXpPerTier.Value,
                DailyFullCrafts = DailyFullCrafts.Value,
                DailyFullUpgrades = DailyFullUpgrades.Value,
                DailyWornBonuses = DailyWornBonuses.Value,
                MaxCraftsPerPeriod = MaxCraftsPerPeriod.Value,
                AltsAreOthers = AltsAreOthers.Value,
                SagaChapterRenownPerTier = SagaChapterRenownPerTier.Value,
                SagaPassRenownPerTier = SagaPassRenownPerTier.Value,
                SagaFullRenownPerTier = SagaFullRenownPerTier.Value,
                SagaChaptersToPass = SagaChaptersToPass.Value,
                PendingDeedsMax = PendingDeedsMax.Value,
                // Морская сага.
                SeaSagaTier = SeaSagaTier.Value,
                SeaVoyageKm = SeaVoyageKm.Value,
                SeaLeviathanMeters = SeaLeviathanMeters.Value,
                SeaShipPass = Sea.ParseShip(SeaShipPass.Value, "SeaShipPass", warnings),
                SeaShipFull = Sea.ParseShip(SeaShipFull.Value, "SeaShipFull", warnings),
                SeaShipWidow = Sea.ParseShip(SeaShipWidow.Value, "SeaShipWidow", warnings),
                SeaShipRaft = Sea.ParseShip(SeaShipRaft.Value, "SeaShipRaft", warnings,
                    Sea.RaftPrefabs),
                RaftTitleMeters = RaftTitleMeters.Value,
                RaftNecks = RaftNecks.Value,
                RaftNeckIdleMinutes = RaftNeckIdleMinutes.Value,
                RaftFishMinutes = RaftFishMinutes.Value,
                RaftFishChance = RaftFishChance.Value,
                RaftSerpentTaunts = RaftSerpentTaunts.Value,
                CartRight = CartRight.Value,
                CartTitleMeters = CartTitleMeters.Value,
                CartWeightless = CartWeightless.Value,
                CartCreak = CartCreak.Value,
                CartSelfRightSeconds = CartSelfRightSeconds.Value,
                CartBrake = CartBrake.Value,
                CartGreedyMeters = CartGreedyMeters.Value,
                CartWorkbenchRange = CartWorkbenchRange.Value,
                CartSacred = CartSacred.Value,
                CartGrumbleSeconds = CartGrumbleSeconds.Value,
                CartGrumbles = CartGrumbles.Value,
                CartPortal = CartPortal.Value,
                CartTollShare = CartTollShare.Value,
                DomeRight = DomeRight.Value,
                DomeTrial = DomeTrial.Value,
                DomePlusTrial = DomePlusTrial.Value,
                DomeRadius = DomeRadius.Value,
                DomePlusRadius = DomePlusRadius.Value,
                DomeReward = DomeReward.Value,
                DomePlusReward = DomePlusReward.Value,
                RuneKeeperWins = RuneKeeperWins.Value,
                // Сага охотника: слава за ступень, пороги общие, вес.
                HuntThresholds = PathSettings.ParseInts(
                    HuntThresholds.Value, Quarry.DefaultThresholds, "HuntThresholds", warnings),
                HuntRenown = PathSettings.ParseInts(
                    HuntRenown.Value, Quarry.DefaultRenown, "HuntRenown", warnings),
                HuntKillRenown = HuntKillRenown.Value,
                HuntQuarryWeight = HuntQuarryWeight.Value,
                BonemawWeight = BonemawWeight.Value,
                ResetHours = ResetHours.Value,
                ResetOffsetHours = ResetOffsetHours.Value,
                GoodChance = PathSettings.ParseFloats(GoodChance.Value, PathSettings.DefaultGoodChance, "GoodChance", warnings),
                FineChance = PathSettings.ParseFloats(FineChance.Value, PathSettings.DefaultFineChance, "FineChance", warnings),
                GoodPercent = GoodPercent.Value,
                FinePercent = FinePercent.Value,
                MaxAffixPercent = MaxAffixPercent.Value,
                SwitchCooldownDays = SwitchCooldownDays.Value,
                SwitchKeepPercent = SwitchKeepPercent.Value,
                ChapterRenown = PathSettings.ParseInts(ChapterRenown.Value, PathSettings.DefaultChapterRenown, "ChapterRenown", warnings),
                WornRenown = WornRenown.Value,
                MasterpieceCooldownDays = MasterpieceCooldownDays.Value,
                MasterpiecePercent = MasterpiecePercent.Value,
                ForgeBonusByRank = PathSettings.ParseInts(ForgeBonusByRank.Value, PathSettings.DefaultForgeBonusByRank, "ForgeBonusByRank", warnings),
                RunesEnabled = RunesEnabled.Value,
                RuneSlots = RuneSlots.Value,
                RuneSwapHours = RuneSwapHours.Value,
                RuneKeeperMultiplier = RuneKeeperMultiplier.Value,
                RunePercents = Runes.ParsePercents(RunePercents.Value, warnings),
                OrdersEnabled = OrdersEnabled.Value,
                OrderMinCoins = OrderMinCoins.Value,
                OrderMaxCoins = OrderMaxCoins.Value,
                OrderMaxOpen = OrderMaxOpen.Value,
                OrderMaxTaken = OrderMaxTaken.Value,
                OrderDays = OrderDays.Value,
                OrderTakeDays = OrderTakeDays.Value,
                OrderXpPerTier = OrderXpPerTier.Value,
                OrderRenownPerTier = OrderRenownPerTier.Value,
                OrderRewardsPerDay = OrderRewardsPerDay.Value,
                YieldChanceByRank = PathSettings.ParseFloats(YieldChanceByRank.Value, PathSettings.DefaultYieldChanceByRank, "YieldChanceByRank", warnings),
                StackXpPerDay = StackXpPerDay.Value,
                FletcherEnabled = FletcherEnabled.Value,
                HerbalistEnabled = HerbalistEnabled.Value
            };
            // Validate runs last, on the fully filled object, so checks that span several fields
            // see every value; it adds to the same warnings list.
            settings.Validate(warnings);
            return settings;
        }

        /// <summary>Доступно ли ремесло: оружейника и знахаря сервер может выключить; без ремесла — false.</summary>
        internal static bool CraftEnabled(Craft craft)
        {
            // Example: Craft.None gives false, Craft.Herbalist gives HerbalistEnabled.Value, and
            // any other craft gives true.
            switch (craft)
            {
                case Craft.Herbalist: return HerbalistEnabled.Value;
                case Craft.Fletcher: return FletcherEnabled.Value;
                default: return craft != Craft.None;
            }
        }

        /// <summary>
        /// Builds a one-line Russian summary from the raw entry texts, not from parsed values.
        /// string.Format uses the current culture, so 7.5 may print as 7,5. With the defaults the
        /// result is: включён: да, ранги 0,300,1500,5000, шансы 10,20,30,35 / 0,3,8,15, свойство
        /// 5/10 % (предел 10), период 24 ч.
        /// </summary>
        public static string Describe()
        {
            return "включён: " + (Enabled.Value ? "да" : "нет")
                + ", ранги " + RankXp.Value
                + ", шансы " + GoodChance.Value + " / " + FineChance.Value
                + ", " + string.Format("свойство {0}/{1} % (предел {2}), период {3} ч",
                    GoodPercent.Value, FinePercent.Value, MaxAffixPercent.Value, ResetHours.Value);
        }

        /// <summary>
        /// Short form for a BepInEx value range. BepInEx keeps the entry within the range, and the
        /// range constructor rejects a min above max.
        /// </summary>
        private static AcceptableValueRange<T> Range<T>(T min, T max) where T : System.IComparable
        {
            return new AcceptableValueRange<T>(min, max);
        }

        /// <summary>Описание настройки, которую меняет только администратор.</summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            // Wraps the text and the optional range together with ConfigurationManagerAttributes
            // set to IsAdminOnly = true. Every Server-section entry goes through this method.
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
