/*
 * Declares the mod's BepInEx configuration entries, binds them with defaults, ranges and Russian
 * descriptions, and turns the server-side ones into a PathSettings snapshot. Bind must run first
 * with the plugin's ConfigFile, because until then every static entry is null and Settings,
 * SailColors, CraftEnabled and Describe would throw a NullReferenceException. Settings reads the
 * current entry values and sends the list-like strings through the PathSettings, Sea and Runes
 * parsers with fallback arrays. It then has the resulting object validate itself, collecting all
 * messages in one caller-supplied warnings list. Entries created through Admin carry an
 * IsAdminOnly marker, while most client look-and-feel and Hunt entries are bound without it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LanneRix.Core;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Only static members, so one set of entries exists per process, and calling Bind again with
    /// another ConfigFile replaces every reference held here.
    /// </summary>
    internal static class PluginConfig
    {
        /// <summary>
        /// Default for SealPrefab, so the seal item is the mod's own prefab unless an admin names
        /// another one.
        /// </summary>
        internal const string SealDefault = "LanneRixSeal";
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Kept as raw text. Parsing happens only in Settings, where the key name, the warnings
        /// list and PathSettings.DefaultRankXp go along with it.
        /// </summary>
        public static ConfigEntry<string> RankXp;
        /// <summary>
        /// Each is multiplied by item tier, per the bound descriptions. The bound ranges cap each
        /// one at 1000.
        /// </summary>
        public static ConfigEntry<int> CraftXpPerTier, UpgradeXpPerTier, WornXpPerTier;
        /// <summary>
        /// Per-period limits. The period's length and boundary come from ResetHours and
        /// ResetOffsetHours.
        /// </summary>
        public static ConfigEntry<int> DailyFullCrafts, DailyFullUpgrades, DailyWornBonuses, MaxCraftsPerPeriod;
        public static ConfigEntry<bool> AltsAreOthers;
        public static ConfigEntry<int> SagaChapterRenownPerTier, SagaPassRenownPerTier, SagaFullRenownPerTier;
        public static ConfigEntry<int> SagaChaptersToPass, PendingDeedsMax;
        /// <summary>
        /// PlayerScanSeconds, SeaScanSeconds, SealPrefab and SaveSeconds are bound in Bind but are
        /// not copied into PathSettings by Settings.
        /// </summary>
        public static ConfigEntry<float> PlayerScanSeconds;
        public static ConfigEntry<string> SealPrefab;
        public static ConfigEntry<int> SeaSagaTier;
        public static ConfigEntry<float> SeaScanSeconds, SeaVoyageKm, SeaLeviathanMeters;
        public static ConfigEntry<string> SeaShipPass, SeaShipFull;
        public static ConfigEntry<float> ResetHours, ResetOffsetHours;
        /// <summary>
        /// Per-rank percent lists stored as text and parsed as floats in Settings. The FineChance
        /// description asks that, together with GoodChance, the sum stay at or below 100.
        /// </summary>
        public static ConfigEntry<string> GoodChance, FineChance;
        public static ConfigEntry<float> GoodPercent, FinePercent, MaxAffixPercent, SwitchCooldownDays;
        public static ConfigEntry<int> SwitchKeepPercent;
        public static ConfigEntry<string> ChapterRenown;
        public static ConfigEntry<int> WornRenown;
        public static ConfigEntry<int> SaveSeconds;
        public static ConfigEntry<float> MasterpieceCooldownDays, MasterpiecePercent;
        /// <summary>
        /// Per-rank text list parsed as integers in Settings, with
        /// PathSettings.DefaultForgeBonusByRank as the fallback.
        /// </summary>
        public static ConfigEntry<string> ForgeBonusByRank;
        public static ConfigEntry<bool> RunesEnabled;
        public static ConfigEntry<int> RuneSlots;
        public static ConfigEntry<float> RuneSwapHours, RuneKeeperMultiplier;
        /// <summary>
        /// Pairs of code:number separated by commas, handed whole to Runes.ParsePercents in
        /// Settings.
        /// </summary>
        public static ConfigEntry<string> RunePercents;
        public static ConfigEntry<bool> OrdersEnabled;
        public static ConfigEntry<int> OrderMinCoins, OrderMaxCoins, OrderMaxOpen, OrderMaxTaken;
        public static ConfigEntry<float> OrderDays, OrderTakeDays;
        public static ConfigEntry<int> OrderXpPerTier, OrderRenownPerTier, OrderRewardsPerDay;
        public static ConfigEntry<string> YieldChanceByRank;
        public static ConfigEntry<int> StackXpPerDay;
        public static ConfigEntry<bool> FletcherEnabled, HerbalistEnabled;
        /// <summary>
        /// The client look-and-feel entries below are bound with plain descriptions, without the
        /// admin marker.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> Hotkey;
        public static ConfigEntry<float> Scale;
        public static ConfigEntry<int> FontSize;
        public static ConfigEntry<bool> CapeRune;
        public static ConfigEntry<string> CapeRuneCapes, CapeRuneExclude;
        public static ConfigEntry<string> CapeRuneGlyph, CapeRuneByTitle;
        /// <summary>
        /// Comma-separated key=glyph pairs. The keys are the four craft names, saga:1 to saga:7 for
        /// biome tiers, sea, and the four hunt kinds. This constant is also the default of
        /// CapeRuneByTitle, whose description says keys missing there come from the mod's defaults.
        /// </summary>
        public const string CapeRuneByTitleDefault = "smith=kenaz,armorer=algiz,fletcher=tiwaz,herbalist=berkana,saga:1=fehu,saga:2=eihwaz,saga:3=nauthiz,saga:4=isa,saga:5=jera,saga:6=perthro,saga:7=sowilo,sea=laguz,serpent=thurisaz,valkyrie=dagaz,troll=hagalaz,seeker=ingwaz";
        public static ConfigEntry<string> CapeRuneColors;
        /// <summary>
        /// Four entries, one per title tier from 1 to 4, in the order the CapeRuneColors
        /// description gives.
        /// </summary>
        public const string CapeRuneColorsDefault = "6D8BA3,A88A44,A45645,3A7D6E";
        public static ConfigEntry<string> CapeRuneTierMark;
        public static ConfigEntry<float> CapeRuneTierMarkGap, CapeRuneTierMarkStep;
        public static ConfigEntry<string> CapeRuneColor;
        public static ConfigEntry<float> CapeRuneOpacity, CapeRuneHeight, CapeRuneWidth, CapeRuneDrop;
        public static ConfigEntry<string> CapeRuneDropByCape, CapeRuneRelayout;
        public static ConfigEntry<bool> CapeRuneMosaic;
        public static ConfigEntry<float> CapeRuneDepth, CapeRuneGlow, CapeRuneUntexturedGlow;
        public static ConfigEntry<string> CapeRunePlacement;
        public static ConfigEntry<int> CapeRuneTexture;
        public static ConfigEntry<string> SailRuneColors;
        /// <summary>
        /// Five fallback colors. SailColors uses them position by position and as the whole palette
        /// when nothing usable is configured.
        /// </summary>
        public const string SailRuneColorsDefault = "8B3A2F,2F4F6F,3A6B4A,A88A44,2B2B2B";
        /// <summary>
        /// Builds the sail palette from SailRuneColors. A bad entry keeps its slot by taking the
        /// default at the same position, while blank entries are dropped. The list it returns is
        /// never empty.
        /// </summary>
        public static List<Color> SailColors()
        {
            // The ?? guards a null Value. Splitting an empty string yields one empty element,
            // which the loop then skips.
            var vals = (SailRuneColors.Value ?? "").Split(',');
            var fall = SailRuneColorsDefault.Split(',');
            var list = new List<Color>();
            for (int i = 0; i < vals.Length; i++)
            {
                var hex = vals[i].Trim();
                // Blank entries are dropped, so later colors move down one place in the result
                // while i keeps counting raw positions.
                if (hex == "") continue;
                Color c;
                // A failed entry falls back to the default at the same raw index, wrapping with
                // modulo. For "FF0000,zz,,00FF00", i=1 fails and takes fall[1], i=2 is blank, and
                // the result has three colors. When both parses fail, nothing is added for that
                // entry.
                if (ColorUtility.TryParseHtmlString("#" + hex, out c) || ColorUtility.TryParseHtmlString("#" + fall[i % fall.Length], out c))
                    list.Add(c);
            }
            // Runs only when no entry survived, for example on empty or all-blank text, so the
            // whole five-color default palette is returned. The parse result is ignored because
            // the defaults are fixed hex strings.
            if (list.Count == 0)
                foreach (var h in fall) { Color c; ColorUtility.TryParseHtmlString("#" + h, out c); list.Add(c); }
            return list;
        }
        public static ConfigEntry<bool> SailRune;
        public static ConfigEntry<float> SailRuneHeight, SailRuneWidth, SailRuneOpacity, SailRuneGlow, SailRuneField;
        public static ConfigEntry<int> SailRuneTexture;
        public static ConfigEntry<string> SailRunePlacement;
        public static ConfigEntry<string> SailRuneTest;
        public static ConfigEntry<bool> SailRuneFieldRing;
        /// <summary>
        /// Hunt thresholds and renown are stored as text and parsed as integers in Settings, with
        /// Quarry.DefaultThresholds and Quarry.DefaultRenown as fallbacks.
        /// </summary>
        public static ConfigEntry<string> HuntThresholds, HuntRenown;
        public static ConfigEntry<int> HuntKillRenown, HuntQuarryWeight, BonemawWeight;
        public static ConfigEntry<bool> HuntEnabled, HuntRetinueLoot;
        public static ConfigEntry<string> HuntRotation;
        public static ConfigEntry<float> HuntIntervalHours, HuntLifetimeHours, HuntMinDistance, HuntMaxDistance;
        public static ConfigEntry<float> HuntMinDepth, HuntPingSeconds;
        public static ConfigEntry<int> HuntRewardCount;
        /// <summary>
        /// Bound in its own SagaRewards section and not copied into PathSettings by Settings.
        /// </summary>
        public static ConfigEntry<string> SagaFullRewards;

        /// <summary>
        /// One group of entries per hunt kind, all bound under that kind's own section. Name and
        /// Retinue take their defaults from the kind, while Level, Health, Damage and Rewards share
        /// fixed defaults.
        /// </summary>
        public sealed class HuntKindConfig
        {
            public ConfigEntry<string> Name, Rewards, Retinue;
            public ConfigEntry<int> Level;
            public ConfigEntry<float> Health, Damage;
        }

        /// <summary>
        /// Sized to Quarry.Count and filled by each kind's Index. Any index that Quarry.Kinds does
        /// not produce stays null.
        /// </summary>
        public static HuntKindConfig[] HuntKinds;

        /// <summary>
        /// Binds every entry on the given ConfigFile, and values already stored in the file replace
        /// the defaults given here. The sections used are Server, Client, Hunt, SagaRewards and one
        /// Hunt.&lt;Kind&gt; section per quarry kind. This must run before any other member here
        /// reads an entry.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Server entries go through Admin, which attaches IsAdminOnly and, where one is
            // passed, a value range.
            Enabled = cfg.Bind("Server", "Enabled", true, Admin("false — изделия обычные (свойства не действуют), опыт не идёт."));
            // The description asks for four ascending numbers starting at 0. Binding itself does
            // not check this; the text is only parsed and validated later in Settings.
            RankXp = cfg.Bind("Server", "RankXp", "0,300,1500,5000", Admin("Опыт рангов Подмастерье, Умелец, Мастер, Великий мастер: 4 числа строго по возрастанию, первое 0."));
            // With the defaults, crafting a tier 3 item is worth 10 × 3 = 30 XP, and each upgrade
            // level on it is worth 5 × 3 = 15, per the descriptions.
            CraftXpPerTier = cfg.Bind("Server", "CraftXpPerTier", 10, Admin("Опыт за создание изделия своего ремесла, умножается на уровень изделия (1–7).", Range(0, 1000)));
            UpgradeXpPerTier = cfg.Bind("Server", "UpgradeXpPerTier", 5, Admin("Опыт за каждый уровень улучшения изделия своего ремесла, умножается на уровень изделия.", Range(0, 1000)));
            WornXpPerTier = cfg.Bind("Server", "WornXpPerTier", 25, Admin("Опыт создателю, когда его изделие впервые надел другой игрок, умножается на уровень изделия.", Range(0, 1000)));
            // The range starts at 0, so an admin can turn off craft XP entirely, while
            // MaxCraftsPerPeriod still limits accepted crafts to between 1 and 10000.
            DailyFullCrafts = cfg.Bind("Server", "DailyFullCrafts", 3, Admin("Сколько одинаковых изделий за период дают опыт; дальше — 0.", Range(0, 100)));
            DailyFullUpgrades = cfg.Bind("Server", "DailyFullUpgrades", 5, Admin("Сколько улучшений за период дают опыт.", Range(0, 100)));
            DailyWornBonuses = cfg.Bind("Server", "DailyWornBonuses", 5, Admin("Сколько бонусов опыта за надевание другими за период (Слава — без предела).", Range(0, 100)));
            MaxCraftsPerPeriod = cfg.Bind("Server", "MaxCraftsPerPeriod", 200, Admin("Сколько изделий за период сервер принимает от одного персонажа (защита от спама; опыт ограничивают DailyFullCrafts).", Range(1, 10000)));
            AltsAreOthers = cfg.Bind("Server", "AltsAreOthers", false, Admin("Только для тестов: true — персонажи одного аккаунта считаются разными игроками (бонус за надевание, условия глав). На боевом сервере — false, иначе изделия можно «надевать» своим вторым персонажем."));
            SagaChapterRenownPerTier = cfg.Bind("Server", "SagaChapterRenownPerTier", 10, Admin("Слава за главу саги биома × уровень биома (1–7).", Range(0, 1000)));
            SagaPassRenownPerTier = cfg.Bind("Server", "SagaPassRenownPerTier", 50, Admin("Слава за пройденную сагу × уровень.", Range(0, 10000)));
            SagaFullRenownPerTier = cfg.Bind("Server", "SagaFullRenownPerTier", 100, Admin("Слава за полную сагу × уровень.", Range(0, 10000)));
            // The range 1–5 matches the five chapters that the description counts per biome saga.
            SagaChaptersToPass = cfg.Bind("Server", "SagaChaptersToPass", 3, Admin("Сколько глав из пяти нужно, чтобы сага биома считалась пройденной.", Range(1, 5)));
            PendingDeedsMax = cfg.Bind("Server", "PendingDeedsMax", 1000, Admin("Сколько подвигов незнакомых персонажей держать до их входа.", Range(0, 100000)));
            PlayerScanSeconds = cfg.Bind("Server", "PlayerScanSeconds", 5f, Admin("Как часто сервер связывает персонажей в сети с профилями, выдаёт печати и титулы.", Range(1f, 60f)));
            SealPrefab = cfg.Bind("Server", "SealPrefab", SealDefault, Admin("Предмет «Печати саги»: по умолчанию свой предмет мода LanneRixSeal (нестакающийся)."));
            // With the defaults, tier 5 makes each sea chapter worth 10 × 5 = 50 renown, the same
            // as a tier-5 biome chapter.
            SeaSagaTier = cfg.Bind("Server", "SeaSagaTier", 5, Admin("Морская сага: Слава за главы и пороги — как у саги биома этого уровня.", Range(1, 7)));
            SeaScanSeconds = cfg.Bind("Server", "SeaScanSeconds", 5f, Admin("Как часто сервер смотрит, кто на борту: путь, левиафан, Пепельные земли, Глубокий север.", Range(1f, 30f)));
            SeaVoyageKm = cfg.Bind("Server", "SeaVoyageKm", 20f, Admin("Глава «Дальний поход»: сколько километров пройти на борту корабля.", Range(0f, 1000f)));
            SeaLeviathanMeters = cfg.Bind("Server", "SeaLeviathanMeters", 40f, Admin("Глава «Левиафан»: на каком расстоянии от левиафана быть на борту.", Range(5f, 60f)));
            // Format is reward id:ship prefab:name, split by Sea.ParseShip in Settings. Per the
            // description, an empty value grants no right.
            SeaShipPass = cfg.Bind("Server", "SeaShipPass", "himinglaeva_karve:Karve:Химинглэва", Admin("Право за пройденную Морскую сагу: id награды Event Rewards:префаб корабля:имя. Пусто — права нет."));
            SeaShipFull = cfg.Bind("Server", "SeaShipFull", "skidbladnir_ship:VikingShip:Скидбладнир", Admin("Право за полную Морскую сагу: id награды Event Rewards:префаб корабля:имя. Пусто — права нет."));
            ResetHours = cfg.Bind("Server", "ResetHours", 24f, Admin("Длина периода лимитов в часах реального времени.", Range(1f, 720f)));
            // The range −14..14 spans every UTC offset. The offset shifts period boundaries and
            // the dates shown in messages.
            ResetOffsetHours = cfg.Bind("Server", "ResetOffsetHours", 3f, Admin("Пояс сервера относительно UTC: границы периодов и даты в сообщениях.", Range(-14f, 14f)));
            GoodChance = cfg.Bind("Server", "GoodChance", "10,20,30,35", Admin("Шанс Добротного изделия по рангам, %: 4 числа (дробь через точку)."));
            FineChance = cfg.Bind("Server", "FineChance", "0,3,8,15", Admin("Шанс Отменного изделия по рангам, %; с GoodChance в сумме не больше 100."));
            GoodPercent = cfg.Bind("Server", "GoodPercent", 5f, Admin("Величина свойства Добротного изделия p, %.", Range(0f, 25f)));
            FinePercent = cfg.Bind("Server", "FinePercent", 10f, Admin("Величина свойства Отменного изделия p, %.", Range(0f, 25f)));
            // Per the description, p = 10 means +10 % for sharpness and sturdiness, +30 %
            // durability and −20 % weight.
            MaxAffixPercent = cfg.Bind("Server", "MaxAffixPercent", 10f, Admin("Предел p на всех клиентах: Острота и Крепость +p %, Закалка +3p % прочности, Лёгкость −2p % веса.", Range(0f, 25f)));
            SwitchCooldownDays = cfg.Bind("Server", "SwitchCooldownDays", 7f, Admin("Ремесло можно сменить не чаще, чем раз в столько реальных дней.", Range(0f, 365f)));
            SwitchKeepPercent = cfg.Bind("Server", "SwitchKeepPercent", 50, Admin("Какая доля опыта прежнего ремесла переходит в новое, %.", Range(0, 100)));
            ChapterRenown = cfg.Bind("Server", "ChapterRenown", "100,250,500", Admin("Слава за главы I, II, III саги «Путь мастера»: 3 числа."));
            WornRenown = cfg.Bind("Server", "WornRenown", 5, Admin("Слава создателю за каждое изделие, впервые надетое другим.", Range(0, 1000)));
            SaveSeconds = cfg.Bind("Server", "SaveSeconds", 5, Admin("Состояние пишется на диск не чаще раза в столько секунд после изменения.", Range(1, 600)));
            MasterpieceCooldownDays = cfg.Bind("Server", "MasterpieceCooldownDays", 7f, Admin("Великий мастер создаёт Шедевр не чаще, чем раз в столько реальных дней.", Range(0f, 365f)));
            // The default of 7.5 stays under the default MaxAffixPercent of 10, as its description
            // requires.
            MasterpiecePercent = cfg.Bind("Server", "MasterpiecePercent", 7.5f, Admin("Величина каждого из двух свойств Шедевра p, % (не больше MaxAffixPercent).", Range(0f, 25f)));
            ForgeBonusByRank = cfg.Bind("Server", "ForgeBonusByRank", "0,1,3,5", Admin("Бонус «Кузницы потенциала» (Forge Odds) к шансу улучшения изделия своего ремесла по рангам, процентные пункты: 4 числа от 0 до 50."));
            RunesEnabled = cfg.Bind("Server", "RunesEnabled", true, Admin("Руны судьбы: false — руны не действуют, поставить их нельзя."));
            RuneSlots = cfg.Bind("Server", "RuneSlots", 5, Admin("Сколько рун судьбы действует одновременно.", Range(1, 11)));
            RuneSwapHours = cfg.Bind("Server", "RuneSwapHours", 24f, Admin("Снять или заменить действующую руну можно не чаще, чем раз в столько реальных часов (от прошлого снятия).", Range(0f, 168f)));
            RuneKeeperMultiplier = cfg.Bind("Server", "RuneKeeperMultiplier", 1.5f, Admin("Усиленная руна (полная сага «Хранитель» или ранг «Великий мастер»): проценты × это число; сопротивления — на уровень выше.", Range(1f, 3f)));
            RunePercents = cfg.Bind("Server", "RunePercents", "jump:10,stealth:10,dodge:10,swim:15,attack:5,block:10,quiet:15,steady:10", Admin("Сила рун, %: код:число через запятую, каждое 0–25 (дробь через точку), 0 выключает руну. jump — прыжок, stealth — скрытность, dodge — перекат, swim — плавание, attack — атака, block — блок, quiet — шум, steady — оглушение. Сопротивления poison, frost, fire фиксированы."));
            OrdersEnabled = cfg.Bind("Server", "OrdersEnabled", true, Admin("Заказы мастерам: false — новые заказы и взятие закрыты; открытые заказы по-прежнему выполняются, отменяются и сгорают с возвратом монет."));
            OrderMinCoins = cfg.Bind("Server", "OrderMinCoins", 50, Admin("Наименьшая плата за заказ, монет.", Range(1, 100000)));
            // The two coin ranges are independent, so binding alone does not guarantee that
            // OrderMinCoins ≤ OrderMaxCoins.
            OrderMaxCoins = cfg.Bind("Server", "OrderMaxCoins", 5000, Admin("Наибольшая плата за заказ, монет (не меньше OrderMinCoins).", Range(1, 100000)));
            OrderMaxOpen = cfg.Bind("Server", "OrderMaxOpen", 3, Admin("Сколько незакрытых заказов может быть у одного заказчика.", Range(1, 20)));
            OrderMaxTaken = cfg.Bind("Server", "OrderMaxTaken", 3, Admin("Сколько заказов мастер держит взятыми одновременно.", Range(1, 20)));
            OrderDays = cfg.Bind("Server", "OrderDays", 7f, Admin("Срок заказа в реальных днях от оформления; потом заказ сгорает, монеты возвращаются заказчику.", Range(1f, 30f)));
            // Likewise, the range does not tie this value to OrderDays; the description asks that
            // it not exceed OrderDays.
            OrderTakeDays = cfg.Bind("Server", "OrderTakeDays", 3f, Admin("Сколько реальных дней взятый заказ закреплён за мастером (не больше OrderDays); потом он снова открыт для всех.", Range(0.1f, 30f)));
            OrderXpPerTier = cfg.Bind("Server", "OrderXpPerTier", 100, Admin("Опыт мастеру за выполненный заказ × уровень изделия (если ремесло изделия — его нынешнее ремесло).", Range(0, 10000)));
            OrderRenownPerTier = cfg.Bind("Server", "OrderRenownPerTier", 20, Admin("Слава мастеру за выполненный заказ × уровень изделия.", Range(0, 10000)));
            OrderRewardsPerDay = cfg.Bind("Server", "OrderRewardsPerDay", 3, Admin("Сколько выполненных заказов за период дают мастеру опыт, Славу и главу саги; плата из залога — всегда.", Range(0, 100)));
            // Per the description, this does not add to the Event Rewards craftYield; whichever
            // chance is larger applies.
            YieldChanceByRank = cfg.Bind("Server", "YieldChanceByRank", "0,10,20,30", Admin("Шанс лишней партии стопок своего ремесла (стрелы и болты — Оружейник, котёл и котёл для медовух — Знахарь) по рангам, %: 4 числа от 0 до 100 (дробь через точку), бросок на каждую созданную партию. С craftYield Event Rewards не складывается — действует больший."));
            StackXpPerDay = cfg.Bind("Server", "StackXpPerDay", 500, Admin("Опыт за стопки (уровень рецепта × число партий) за период на персонажа, не больше.", Range(0, 100000)));
            FletcherEnabled = cfg.Bind("Server", "FletcherEnabled", true, Admin("Ремесло Оружейник: false — выбрать нельзя, луки, стрелы и болты обычные, опыта, лишних партий и заказов луков нет."));
            HerbalistEnabled = cfg.Bind("Server", "HerbalistEnabled", true, Admin("Ремесло Знахарь: false — выбрать нельзя, лишних партий и опыта за котёл нет."));
            // The Client section starts here with F8 as the default key. These entries use plain
            // strings or a ConfigDescription with no admin marker.
            Hotkey = cfg.Bind("Client", "Hotkey", new KeyboardShortcut(KeyCode.F8), "Клавиша окна «Путь».");
            // At the upper bound 1.75, the 760×620 panel from the description becomes 1330×1085.
            Scale = cfg.Bind("Client", "Scale", 1f, new ConfigDescription("Масштаб окна (панель 760×620 при 1).", Range(0.75f, 1.75f)));
            // The file key is TextSize, not FontSize. A value of 0 means the size and font are
            // taken from the game's crafting UI.
            FontSize = cfg.Bind("Client", "TextSize", 0, new ConfigDescription("Размер шрифта окна: 0 — как в окне ремесла игры (шрифт и размер берутся из её интерфейса), иначе свой размер.", Range(0, 40)));
            CapeRune = cfg.Bind("Client", "CapeRune", true, "Руна на плаще (опыт): false — не рисовать. Команда консоли pathcape [reload|off|dump].");
            CapeRuneCapes = cfg.Bind("Client", "CapeRuneCapes", "*", "Префабы плащей через запятую, на которых рисуется руна; * — все предметы на плечи.");
            CapeRuneExclude = cfg.Bind("Client", "CapeRuneExclude", "CapeDeerHide,CapeTrollHide", "Префабы плащей через запятую, на которых руну не рисовать.");
            CapeRuneRelayout = cfg.Bind("Client", "CapeRuneRelayout", "CapeFeather", "Плащи, у которых мелкие части (перья) делят один кусок текстуры: каждому перу у спины даётся свой остров в удвоенной текстуре, меш подменяется копией с новой развёрткой.");
            CapeRuneMosaic = cfg.Bind("Client", "CapeRuneMosaic", false, "Для плащей из CapeRuneRelayout: true — перо целиком белое, если его центр лежит на штрихе руны (мозаика); false — руна рисуется поперёк перьев.");
            // Bound in the Server section with the admin marker, even though it sits among client
            // entries. Per the description, clients receive it on login.
            CapeRuneByTitle = cfg.Bind("Server", "CapeRuneByTitle", CapeRuneByTitleDefault, Admin("Руна титула на плаще: ремесло (smith, armorer, fletcher, herbalist), сага биома (saga:1 Луга … saga:7 Пепельные земли), море (sea) или сага охотника (serpent, valkyrie, troll, seeker) = глиф. Глифы: algiz, tiwaz, sowilo, othala, raido, gebo, kenaz, berkana, fehu, eihwaz, nauthiz, isa, jera, perthro, laguz, hagalaz, thurisaz, ingwaz, dagaz, ehwaz. Ключи, которых здесь нет, берутся из умолчаний мода. Клиенты получают при входе."));
            CapeRuneColors = cfg.Bind("Server", "CapeRuneColors", CapeRuneColorsDefault, Admin("Цвета ступеней титула на плаще, hex RRGGBB через запятую: 1 — Умелец, Покоритель, Мореход, первая ступень саг охотника; 2 — Мастер, вторая ступень; 3 — Великий мастер, Хранитель, Хозяин морей, третья ступень; 4 — четвёртая ступень (Победитель Ёрмунганда…). Недостающие — из умолчаний мода. Клиенты получают при входе."));
            // Tier 1 gets no mark, and each higher tier adds one, so tier 4 shows three dots or
            // bars.
            CapeRuneTierMark = cfg.Bind("Server", "CapeRuneTierMark", "dots", Admin("Знак ступени титула под руной на плаще: dots — точки, bars — чёрточки, none — только цвет. Ступень 1 без знака, каждая следующая добавляет один. Клиенты получают при входе."));
            // Both values are fractions of half the rune height. With a 0.3 m rune, 0.3 × 0.15 =
            // 0.045 m and 0.35 × 0.15 ≈ 0.05 m.
            CapeRuneTierMarkGap = cfg.Bind("Server", "CapeRuneTierMarkGap", 0.3f, Admin("Отступ знаков ступени от нижнего края руны в долях половины высоты руны (0,3 ≈ 4,5 см при руне 30 см).", Range(0f, 2f)));
            CapeRuneTierMarkStep = cfg.Bind("Server", "CapeRuneTierMarkStep", 0.35f, Admin("Шаг между знаками ступени в долях половины высоты руны (0,35 ≈ 5 см при руне 30 см).", Range(0.05f, 2f)));
            // SailColors reads this entry. The description warns that saved patterns store a color
            // index, so reordering or shrinking the list changes what existing ships show.
            SailRuneColors = cfg.Bind("Server", "SailRuneColors", SailRuneColorsDefault, Admin("Палитра рун на парусах освящённых кораблей: цвета hex RRGGBB через запятую. Узор (руна × цвет) выбирается сервером при освящении из незанятых; менять порядок и число цветов после освящений не стоит — узоры хранят номер цвета."));
            HuntThresholds = cfg.Bind("Server", "HuntThresholds", "10,20,50,100", Admin("Саги охотника (змей, валькирия, тролль Севера, искатель-солдат): сколько убитых нужно для четырёх ступеней титула — 4 числа по возрастанию, общие для всех видов."));
            HuntRenown = cfg.Bind("Server", "HuntRenown", "100,250,500,1000", Admin("Слава за каждую ступень саги охотника: 4 числа."));
            HuntKillRenown = cfg.Bind("Server", "HuntKillRenown", 5, Admin("Слава за каждого убитого в счёт (× вес).", Range(0, 1000)));
            HuntQuarryWeight = cfg.Bind("Server", "HuntQuarryWeight", 5, Admin("Главарь Охоты («Ёрмунганд», «Хильд», «Хрунгнир», «Первенец Королевы») идёт в счёт как столько обычных.", Range(1, 100)));
            BonemawWeight = cfg.Bind("Server", "BonemawWeight", 2, Admin("Змей Пепельных земель (BonemawSerpent, Костепасть) идёт в счёт саги змея как столько змеев.", Range(1, 100)));
            // The Hunt section entries are bound without the admin marker.
            HuntEnabled = cfg.Bind("Hunt", "Enabled", true, "Охота: сервер по кругу поднимает усиленного именного главаря — змея в море, валькирию в Пепельных землях, тролля на Дальнем Севере, искателя-солдата в Туманных землях.");
            HuntRotation = cfg.Bind("Hunt", "Rotation", "serpent,seeker,valkyrie,troll", "Круг видов через запятую (serpent, valkyrie, troll, seeker): одна охота за раз, после неё — следующий вид. Вид не в списке не охотится.");
            HuntIntervalHours = cfg.Bind("Hunt", "IntervalHours", 8f, new ConfigDescription("Через сколько часов работы сервера после прошлой охоты появляется следующий главарь.", Range(0.05f, 720f)));
            HuntLifetimeHours = cfg.Bind("Hunt", "LifetimeHours", 2f, new ConfigDescription("Сколько часов главарь ждёт охотников; потом уходит (если с ним не идёт бой).", Range(0.05f, 48f)));
            // The distance ranges are independent, so binding does not ensure MinDistance ≤
            // MaxDistance.
            HuntMinDistance = cfg.Bind("Hunt", "MinDistance", 300f, new ConfigDescription("Ближе всего к выбранному игроку, м; другие игроки не ближе половины.", Range(50f, 5000f)));
            HuntMaxDistance = cfg.Bind("Hunt", "MaxDistance", 900f, new ConfigDescription("Дальше всего от выбранного игрока, м.", Range(100f, 10000f)));
            HuntMinDepth = cfg.Bind("Hunt", "MinDepth", 15f, new ConfigDescription("Змей: глубина воды в месте появления не меньше, м (дно по генератору мира).", Range(2f, 200f)));
            HuntPingSeconds = cfg.Bind("Hunt", "PingSeconds", 4f, new ConfigDescription("Как часто сервер ставит пинг на карте в точке главаря, с (пинг живёт 5 с).", Range(1f, 60f)));
            HuntRewardCount = cfg.Bind("Hunt", "RewardCount", 1, new ConfigDescription("Наград Event Rewards каждому охотнику.", Range(1, 10)));
            HuntRetinueLoot = cfg.Bind("Hunt", "RetinueLoot", false, "Свита главаря ([Hunt.<Вид>] Retinue): false — убитое существо свиты не запускает правила Expand World Prefabs (добыча со звёздных мобов, ткань с гьяллов), остаётся только обычная добыча игры; true — как любой моб своего уровня. Свита, убранная сервером по окончании охоты, добычи не даёт никогда.");
            SagaFullRewards = cfg.Bind("SagaRewards", "SagaFullRewards", "5:ivaldi_hoe,6:volund_woodaxe,7:sindri_pickaxe", "Награды Event Rewards за полную сагу биома (все пять глав): уровень:id через запятую, несколько наград одной саги — через +, например 5:ivaldi_hoe,6:volund_woodaxe,7:sindri_pickaxe (5 — Равнины, 6 — Туманные земли, 7 — Пепельные земли). Пусто — без наград. Каждая награда выдаётся персонажу один раз (журнал elralix.Path.sagarewards.txt): убранная из списка не отбирается, добавленная выдаётся и тем, у кого сага уже полная, при их входе. Читает только сервер.");
            // The array is rebuilt on every Bind call, then filled by iterating Quarry.Kinds.
            HuntKinds = new HuntKindConfig[Quarry.Count];
            foreach (var k in Quarry.Kinds)
            {
                var h = new HuntKindConfig();
                // The section is "Hunt." plus the key with its first letter uppercased, so key
                // "troll" becomes "Hunt.Troll". This needs a non-empty Key and at least one entry
                // in Prefabs.
                h.Name = cfg.Bind("Hunt." + char.ToUpperInvariant(k.Key[0]) + k.Key.Substring(1), "Name", k.HuntName, "Имя главаря (" + k.Prefabs[0] + ", " + k.Where + ") над головой, в сообщениях и под меткой на карте.");
                // Per the description, level 3 gives health × 3 and damage × (1 + 0.5 × 2) = 2,
                // before HealthMultiplier and DamageMultiplier apply.
                h.Level = cfg.Bind("Hunt." + char.ToUpperInvariant(k.Key[0]) + k.Key.Substring(1), "Level", 3, new ConfigDescription("Уровень (1 — без звёзд, 3 — две звезды): здоровье × уровень, урон × (1 + 0,5 × (уровень − 1)).", Range(1, 10)));
                h.Health = cfg.Bind("Hunt." + char.ToUpperInvariant(k.Key[0]) + k.Key.Substring(1), "HealthMultiplier", 2f, new ConfigDescription("Множитель здоровья сверх уровня (применяет клиент-владелец).", Range(0.1f, 50f)));
                h.Damage = cfg.Bind("Hunt." + char.ToUpperInvariant(k.Key[0]) + k.Key.Substring(1), "DamageMultiplier", 1f, new ConfigDescription("Множитель урона сверх уровня (применяет клиент-владелец).", Range(0.1f, 20f)));
                h.Rewards = cfg.Bind("Hunt." + char.ToUpperInvariant(k.Key[0]) + k.Key.Substring(1), "Rewards", "", "Награды Event Rewards за убитого главаря через запятую (каждому ударившему игроку в сети — случайная); пусто — без награды.");
                // Example from the description: Gjall:2:3 means two level-3 gjalls, and a retinue
                // is capped at 20 creatures.
                h.Retinue = cfg.Bind("Hunt." + char.ToUpperInvariant(k.Key[0]) + k.Key.Substring(1), "Retinue", k.HuntRetinue, "Свита главаря: Префаб:Число:Уровень[:МножительЗдоровья] через запятую (Gjall:2:3 — два гьялла с двумя звёздами; уровень 1 — без звёзд). Появляется вокруг главаря, исчезает с концом охоты; не больше 20 существ. Пусто — без свиты.");
                // The slot is chosen by the kind's Index rather than by iteration order.
                HuntKinds[k.Index] = h;
            }
            // Back in the Client section: a test glyph for players without a title. When empty,
            // the cape stays plain.
            CapeRuneGlyph = cfg.Bind("Client", "CapeRuneGlyph", "", "Пробный глиф для всех, у кого нет титула (пусто — без титула плащ чистый).");
            CapeRuneColor = cfg.Bind("Client", "CapeRuneColor", "FFFFFF", "Цвет пробного глифа, hex RRGGBB.");
            CapeRuneOpacity = cfg.Bind("Client", "CapeRuneOpacity", 0.85f, new ConfigDescription("Непрозрачность руны: 1 — сплошная краска, меньше — сквозь руну читается фактура ткани (0,85 — как нанесённая краска).", Range(0f, 1f)));
            CapeRuneHeight = cfg.Bind("Client", "CapeRuneHeight", 0.3f, new ConfigDescription("Высота руны, метры.", Range(0.05f, 1f)));
            CapeRuneWidth = cfg.Bind("Client", "CapeRuneWidth", 0.035f, new ConfigDescription("Толщина штриха, метры.", Range(0.005f, 0.2f)));
            CapeRuneDrop = cfg.Bind("Client", "CapeRuneDrop", 0.35f, new ConfigDescription("Центр руны ниже верха плаща на столько метров.", Range(0f, 1.5f)));
            CapeRuneDropByCape = cfg.Bind("Client", "CapeRuneDropByCape", "CapeLox:0.6", "Свой отступ для отдельных плащей: префаб:метры через запятую (у локсового плаща меховой воротник закрывает обычное место).");
            // Zero paints every layer. A positive tolerance paints only the outer layer of layered
            // capes.
            CapeRuneDepth = cfg.Bind("Client", "CapeRuneDepth", 0f, new ConfigDescription("Слоистые плащи (перья): красить только внешний слой, глубже этого допуска в метрах — не красить; 0 — красить все слои (на перьях 0,008 оставляло от руны одни обрывки).", Range(0f, 0.2f)));
            CapeRuneUntexturedGlow = cfg.Bind("Client", "CapeRuneUntexturedGlow", 0.2f, new ConfigDescription("Плащи с материалом без текстуры (льняной): шейдер не берёт подставленную карту цвета, руна видна только через карту свечения — её сила в цвете руны (1 — ярко, как было).", Range(0f, 2f)));
            CapeRuneGlow = cfg.Bind("Client", "CapeRuneGlow", 0f, new ConfigDescription("Свечение руны (карта _EmissionMap): 0 — нет, 1 — ярко.", Range(0f, 5f)));
            // Width in pixels of the painted texture copy. Per the description, it is never
            // smaller than the source texture.
            CapeRuneTexture = cfg.Bind("Client", "CapeRuneTexture", 1024, new ConfigDescription("Ширина копии текстуры плаща с руной, px (текстуры игры мелкие, у плаща из пеплозавра 128×128; меньше исходной не бывает).", Range(128, 4096)));
            // Manual placement as u,v,degrees,height in texture fractions. Empty means placement
            // is fitted from vertices.
            CapeRunePlacement = cfg.Bind("Client", "CapeRunePlacement", "", "Ручное размещение вместо подбора по вершинам: «u,v,градусы,высота» в долях текстуры (пусто — подбор).");
            SailRune = cfg.Bind("Client", "SailRune", true, "Руна на парусе освящённого корабля: false — не рисовать. Команда консоли pathsail [reload|off|dump].");
            SailRuneHeight = cfg.Bind("Client", "SailRuneHeight", 0.45f, new ConfigDescription("Высота руны в долях высоты паруса.", Range(0.1f, 0.95f)));
            SailRuneWidth = cfg.Bind("Client", "SailRuneWidth", 0.1f, new ConfigDescription("Толщина штриха в долях высоты руны.", Range(0.02f, 0.3f)));
            SailRuneOpacity = cfg.Bind("Client", "SailRuneOpacity", 0.9f, new ConfigDescription("Непрозрачность руны: 1 — сплошная краска, меньше — сквозь руну читается ткань.", Range(0f, 1f)));
            SailRuneGlow = cfg.Bind("Client", "SailRuneGlow", 0f, new ConfigDescription("Свечение руны (карта _EmissionMap): 0 — нет.", Range(0f, 5f)));
            SailRuneTexture = cfg.Bind("Client", "SailRuneTexture", 1024, new ConfigDescription("Ширина копии текстуры паруса с руной, px (меньше исходной не бывает).", Range(128, 4096)));
            // Like CapeRunePlacement, but with one prefab=u,v,degrees,height group per ship,
            // separated by semicolons.
            SailRunePlacement = cfg.Bind("Client", "SailRunePlacement", "", "Ручное размещение по префабам вместо подбора по вершинам: «Karve=u,v,градусы,высота;VikingShip=…» в долях текстуры (пусто — подбор).");
            // The diameter is measured in rune heights. With the default rune at 0.45 of the sail,
            // 1.5 gives a field 0.675 of the sail height across.
            SailRuneField = cfg.Bind("Client", "SailRuneField", 1.5f, new ConfigDescription("Круглое поле цвета светлой ткани паруса под руной, диаметр в высотах руны (на полосатом парусе руна иначе теряется); 0 — без поля.", Range(0f, 3f)));
            SailRuneFieldRing = cfg.Bind("Client", "SailRuneFieldRing", true, "Тонкое кольцо цвета руны по краю поля.");
            // Pattern syntax is glyph[+glyph]/color index, for example fehu/0. Empty means only
            // consecrated ships get a rune.
            SailRuneTest = cfg.Bind("Client", "SailRuneTest", "", "Пробный узор для всех кораблей без метки (например fehu/0 или laguz+tiwaz/2); пусто — только освящённые.");
        }

        /// <summary>
        /// Builds a fresh PathSettings from the current entry values each time it is called, so
        /// changes to the entries show up on the next call. The caller supplies the warnings list
        /// and receives the validated object.
        /// </summary>
        public static PathSettings Settings(List<string> warnings)
        {
            // Plain numbers and booleans are copied as they are. List-like strings go to parsers
            // that also receive a fallback array or the key name plus the shared warnings list.
            var s = new PathSettings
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
                SeaSagaTier = SeaSagaTier.Value,
                SeaVoyageKm = SeaVoyageKm.Value,
                SeaLeviathanMeters = SeaLeviathanMeters.Value,
                SeaShipPass = Sea.ParseShip(SeaShipPass.Value, "SeaShipPass", warnings),
                SeaShipFull = Sea.ParseShip(SeaShipFull.Value, "SeaShipFull", warnings),
                HuntThresholds = PathSettings.ParseInts(HuntThresholds.Value, Quarry.DefaultThresholds, "HuntThresholds", warnings),
                HuntRenown = PathSettings.ParseInts(HuntRenown.Value, Quarry.DefaultRenown, "HuntRenown", warnings),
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
            // Runs only after every field is set, so any check that compares fields sees the whole
            // object. Its warnings go into the same list as the parsers' warnings.
            s.Validate(warnings);
            return s;
        }

        /// <summary>
        /// Herbalist and Fletcher follow their own toggles, None is never enabled, and every other
        /// craft value counts as enabled.
        /// </summary>
        internal static bool CraftEnabled(Craft craft)
        {
            switch (craft)
            {
                case Craft.Herbalist: return HerbalistEnabled.Value;
                case Craft.Fletcher: return FletcherEnabled.Value;
            }
            // Reached for any craft other than Herbalist and Fletcher, so the result is false only
            // for None.
            return craft != Craft.None;
        }

        /// <summary>
        /// One-line summary in Russian built from raw entry text, so lists appear exactly as typed
        /// rather than as parsed. With the defaults it reads "…ранги 0,300,1500,5000, шансы
        /// 10,20,30,35 / 0,3,8,15, свойство 5/10 % (предел 10), период 24 ч".
        /// </summary>
        public static string Describe()
        {
            return "включён: " + (Enabled.Value ? "да" : "нет") + ", ранги " + RankXp.Value + ", шансы " + GoodChance.Value + " / " + FineChance.Value + ", "
                + string.Format("свойство {0}/{1} % (предел {2}), период {3} ч", GoodPercent.Value, FinePercent.Value, MaxAffixPercent.Value, ResetHours.Value);
        }

        /// <summary>
        /// Short helper for an AcceptableValueRange. BepInEx uses the range to clamp entry values
        /// and to show the bounds in config tools.
        /// </summary>
        static AcceptableValueRange<T> Range<T>(T min, T max) where T : IComparable
        {
            return new AcceptableValueRange<T>(min, max);
        }

        /// <summary>
        /// Wraps a description and an optional range with a ConfigurationManagerAttributes whose
        /// IsAdminOnly is true. With no range passed, the description carries none.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
