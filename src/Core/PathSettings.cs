/*
 * Holds every tunable value of the mod as public fields with defaults, and checks them after they
 * are loaded from the config. ParseInts and ParseFloats turn comma lists into fixed-length arrays:
 * a list of the wrong length or with a bad entry yields a copy of the fallback plus a warning.
 * Validate then runs once over the filled object, clamping or resetting each out-of-range value
 * and adding a warning to the shared list. Some checks depend on values clamped just before them,
 * so the order of steps in Validate matters. Default arrays are static and shared, so every
 * instance field and every reset takes a clone of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanneRix.Core
{
    /// <summary>Настройки мода. Всё меняется в конфиге, без пересборки.
    /// Проценты и шансы — числа 0–100, чтобы в конфиге было понятно с первого взгляда
    /// («GoodPercent = 5» значит 5%, а не 500%).</summary>
    public sealed class PathSettings
    {
        /// <summary>
        /// Master switch for the mod; nothing in this class reads it.
        /// </summary>
        public bool Enabled = true;

        // --- ранги: пороги очков ---
        public static readonly int[] DefaultRankXp = { 0, 300, 1500, 5000 };
        /// <summary>
        /// Score threshold for each of the four ranks. Validate requires exactly four entries, the
        /// first equal to 0 and each strictly above the one before. Cloning keeps a change to this
        /// array from reaching the shared default.
        /// </summary>
        public int[] RankXp = (int[])DefaultRankXp.Clone();

        // --- очки за стадию предмета ---
        public int CraftXpPerTier = 10;    // создание
        public int UpgradeXpPerTier = 5;   // улучшение на верстаке
        public int WornXpPerTier = 25;     // чинка «Уставшего»

        // --- дневные лимиты очков по типу ---
        public int DailyFullCrafts = 3;
        public int DailyFullUpgrades = 5;
        public int DailyWornBonuses = 5;
        public int MaxCraftsPerPeriod = 200;

        // --- дневной сброс ---
        public double ResetHours = 24d;
        public double ResetOffsetHours = 3d;

        // --- выход улучшенного варианта: шанс по рангу и потолок суммы двух вариантов ---
        public static readonly float[] DefaultGoodChance = { 10f, 20f, 30f, 35f };
        public static readonly float[] DefaultFineChance = { 0f, 3f, 8f, 15f };
        public float[] GoodChance = (float[])DefaultGoodChance.Clone();
        public float[] FineChance = (float[])DefaultFineChance.Clone();
        /// <summary>
        /// Bonus sizes of the two variants, in percent. Validate caps MaxAffixPercent at 25 and
        /// leaves it uncapped from below.
        /// </summary>
        public float GoodPercent = 5f;
        public float FinePercent = 10f;
        public float MaxAffixPercent = 10f;

        // --- выбор пути ---
        public double SwitchCooldownDays = 7d;
        public int SwitchKeepPercent = 50;
        /// <summary>
        /// Cooldown turned into whole seconds, with the fraction truncated. With the default 7
        /// days: 7 × 86400 = 604800.
        /// </summary>
        public long SwitchCooldownSeconds => (long)(SwitchCooldownDays * 86400d);

        // --- слава по главам ---
        public static readonly int[] DefaultChapterRenown = { 100, 250, 500 };
        public int[] ChapterRenown = (int[])DefaultChapterRenown.Clone();

        // --- слава за изношенный предмет ---
        public int WornRenown = 5;

        // --- слава саги ---
        public int SagaChapterRenownPerTier = 10; // за новую главу: tier × 10
        public int SagaPassRenownPerTier = 50;    // пасс: +tier × 50
        public int SagaFullRenownPerTier = 100;   // полная глава: +tier × 100
        public int SagaChaptersToPass = 3;        // сколько глав саги засчитать в пасс (3 из 5)

        // --- исполненные деяния, ждущие пробуждения пути ---
        public int PendingDeedsMax = 1000;

        // --- постройки, открываемые на пути ---
        public List<BuildUnlock> BuildUnlocks = LanneRix.Core.BuildUnlocks.Parse(
            "sansara_runestone_comfort:Meadows:pass,sansara_runestone_hearth:BlackForest:pass,"
            + "sansara_runestone_repair:Swamp:pass,sansara_runestone_calm:sea:pass,"
            + "sansara_runestone_ward:Plains:pass,sansara_runestone_clarity:Mistlands:pass", null);

        // --- Море ---
        public int SeaSagaTier = 5;
        public double SeaVoyageKm = 20d;
        public float SeaLeviathanMeters = 40f;
        /// <summary>
        /// The three named ships. Validate does not check them.
        /// </summary>
        public SeaShipDef SeaShipPass = new SeaShipDef { Id = "himinglaeva_karve", Prefab = "Karve", Name = "Химинглэва" };
        public SeaShipDef SeaShipFull = new SeaShipDef { Id = "skidbladnir_ship", Prefab = "VikingShip", Name = "Скидбладнир" };
        public SeaShipDef SeaShipWidow = new SeaShipDef { Id = "naglfar_drakkar", Prefab = "VikingShip_Ashlands", Name = "Нагльфар" };

        // --- плот Эгира ---
        public SeaShipDef SeaShipRaft = Sea.ParseShip("aegir_tub:Raft:Корыто Эгира", "SeaShipRaft", new List<string>(), Sea.RaftPrefabs);
        /// <summary>
        /// Validate clamps these to: title distance 0–1000000, necks 0–12, idle 0.5–120 minutes,
        /// fishing 0–1440 minutes. The fish chance is a fraction 0–1, not a percent.
        /// </summary>
        public int RaftTitleMeters = 1000;
        public int RaftNecks = 4;
        public double RaftNeckIdleMinutes = 5d;
        public double RaftFishMinutes = 10d;
        public double RaftFishChance = 0.5;
        public bool RaftSerpentTaunts = true;

        // --- тачка Тьяльви ---
        public string CartRight = "Тачка Тьяльви";
        public int CartTitleMeters = 3000;
        public bool CartWeightless = true;
        public bool CartCreak = true;
        public double CartSelfRightSeconds = 3d;
        public bool CartBrake = true;
        public double CartGreedyMeters = 3d;
        public double CartWorkbenchRange = 20d;
        public bool CartSacred = true;
        public double CartGrumbleSeconds = 20d;
        /// <summary>
        /// Groups are separated by "; ", each group is a key and a colon followed by lines split by
        /// " | ". Validate passes this text to CartGrumbles.Parse together with the warnings list
        /// and does not change the text.
        /// </summary>
        public string CartGrumbles = "ore: Опять руда? Я не мул | Железо. Ну конечно | А полегче ничего не нашлось? | Ещё немного — и колесо отвалится; "
            + "stone: Камни. Конечно. Камни | Ты строишь или коллекционируешь? | Булыжник. Моя мечта; "
            + "empty: Наконец-то | Вот так бы всегда | Легко-то как; "
            + "flip: Я в порядке. Спасибо, что спросил | Это было обязательно? | Колёсами вниз, запомни; "
            + "toll: Портал взял свою долю. Я ни при чём | Половину — духам, половину — тебе | Не смотри на меня, это пошлина; "
            + "trial: Туда я не поеду | Испытание твоё — ты и иди | Подожду здесь";
        public bool CartPortal = true;
        /// <summary>
        /// A fraction from 0 to 1, clamped in Validate.
        /// </summary>
        public double CartTollShare = 0.5d;

        // --- купола стражей ---
        public string DomeRight = "Купол Келла";
        public string DomeTrial = "kell";
        public string DomePlusTrial = "kell_plus";
        public int DomeRadius = 60;
        public int DomePlusRadius = 100;
        public string DomeReward = "kell_dome";
        public string DomePlusReward = "kell_dome_plus";
        /// <summary>
        /// Validate clamps this to 1–20.
        /// </summary>
        public int RuneKeeperWins = 3;

        // --- охота ---
        public static readonly int[] DefaultForgeBonusByRank = { 0, 1, 3, 5 };
        /// <summary>
        /// Hunt defaults come from Quarry. The thresholds must be four values in strictly rising
        /// order starting at 1 or more; renown must be four non-negative values.
        /// </summary>
        public int[] HuntThresholds = (int[])Quarry.DefaultThresholds.Clone();
        public int[] HuntRenown = (int[])Quarry.DefaultRenown.Clone();
        public int HuntKillRenown = 5;
        /// <summary>
        /// Both weights are clamped to 1–100.
        /// </summary>
        public int HuntQuarryWeight = 5;
        public int BonemawWeight = 2;

        // --- шедевр мастера ---
        public double MasterpieceCooldownDays = 7d;
        public float MasterpiecePercent = 7.5f;
        // --- кузнечные бонусы по рангу ---
        public int[] ForgeBonusByRank = (int[])DefaultForgeBonusByRank.Clone();

        // --- руны: слоты, смена, множитель ---
        public bool RunesEnabled = true;
        /// <summary>
        /// Validate clamps slots to 1–13 and swap hours to 0–168. A keeper multiplier outside 1–3
        /// is reset to 1.5.
        /// </summary>
        public int RuneSlots = 5;
        public double RuneSwapHours = 24d;
        public float RuneKeeperMultiplier = 1.5f;
        /// <summary>
        /// Each rune percent must be 0–25. A null map or any bad value replaces the whole map with
        /// Runes.DefaultPercents, so no single entry is kept.
        /// </summary>
        public Dictionary<string, float> RunePercents = Runes.DefaultPercents();

        // --- заказы ---
        public bool OrdersEnabled = true;
        /// <summary>
        /// Validate keeps 1 ≤ OrderMinCoins ≤ OrderMaxCoins, at least one open and one taken order,
        /// OrderDays within 1–30 and OrderTakeDays within (0, OrderDays]. Per-tier rewards and the
        /// daily reward count stay non-negative.
        /// </summary>
        public int OrderMinCoins = 50;
        public int OrderMaxCoins = 5000;
        public int OrderMaxOpen = 3;
        public int OrderMaxTaken = 3;
        public double OrderDays = 7d;
        public double OrderTakeDays = 3d;
        public int OrderXpPerTier = 100;
        public int OrderRenownPerTier = 20;
        public int OrderRewardsPerDay = 3;

        // --- промыслы: лучник и травник ---
        public bool FletcherEnabled = true;
        public bool HerbalistEnabled = true;
        /// <summary>
        /// Yield chance in percent for ranks 0–3. Validate resets the whole array if it is not four
        /// values from 0 to 100.
        /// </summary>
        public static readonly float[] DefaultYieldChanceByRank = { 0f, 10f, 20f, 30f };
        public float[] YieldChanceByRank = (float[])DefaultYieldChanceByRank.Clone();
        /// <summary>
        /// A negative value becomes 0.
        /// </summary>
        public int StackXpPerDay = 500;

        /// <summary>Альтов считать другими игроками.</summary>
        public bool AltsAreOthers;
        /// <summary>Промысел включён в конфиге.</summary>
        public bool CraftEnabled(Craft craft)
        {
            // Only the two named crafts follow their switches. Any other value counts as enabled,
            // except the default value of the Craft enum, which never is.
            switch (craft)
            {
                case Craft.Herbalist: return HerbalistEnabled;
                case Craft.Fletcher: return FletcherEnabled;
                default: return craft != default(Craft);
            }
        }

        /// <summary>Доля выхода сырья за одну взятую стопку — по рангу.</summary>
        public float YieldChance(Craft craft, int rank)
        {
            // Gives 0 for a craft without stacks, a disabled craft, a missing table or a rank
            // outside the table, so callers need no bounds check. With the defaults, rank 2 gives
            // 20 and rank 4 gives 0.
            if (!LanneRix.Core.Crafts.HasStacks(craft) || !CraftEnabled(craft) || YieldChanceByRank == null
                || rank < 0 || rank >= YieldChanceByRank.Length)
                return 0f;
            return YieldChanceByRank[rank];
        }

        /// <summary>
        /// The count of items is fixed by fallback.Length. For text "0,300,1500,5000" and a
        /// four-item fallback, the result is {0, 300, 1500, 5000}. For "0,300" the count differs,
        /// so a warning is added and a copy of the fallback comes back.
        /// </summary>
        public static int[] ParseInts(string text, int[] fallback, string key, List<string> warnings)
        {
            // Null text is read as empty. That gives one empty part, which never parses, so null
            // falls back whatever the length.
            var parts = (text ?? "").Split(',');
            var values = new int[fallback.Length];
            if (parts.Length == fallback.Length)
            {
                bool ok = true;
                // Parsing stops at the first bad or negative entry. The partly filled array is
                // then dropped, not returned.
                for (int i = 0; i < parts.Length && ok; i++)
                    ok = int.TryParse(parts[i].Trim(), NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out values[i]) && values[i] >= 0;
                if (ok) return values;
            }
            warnings.Add($"{key}: нужно {fallback.Length} неотрицательных целых через запятую, "
                         + $"«{text}» не подходит — взято по умолчанию");
            // Both this and the warning path need a non-null warnings list, since Add is called on
            // it.
            return (int[])fallback.Clone();
        }

        /// <summary>
        /// Works like ParseInts, but each entry must be a percent from 0 to 100. Invariant culture
        /// makes the decimal point a dot, which is why the comma can separate items:
        /// "10,20.5,30,35" gives four values.
        /// </summary>
        public static float[] ParseFloats(string text, float[] fallback, string key, List<string> warnings)
        {
            var parts = (text ?? "").Split(',');
            var values = new float[fallback.Length];
            if (parts.Length == fallback.Length)
            {
                bool ok = true;
                for (int i = 0; i < parts.Length && ok; i++)
                    ok = float.TryParse(parts[i].Trim(), NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out values[i])
                         && values[i] >= 0f && values[i] <= 100f;
                if (ok) return values;
            }
            warnings.Add($"{key}: нужно {fallback.Length} чисел от 0 до 100 через запятую "
                         + $"(дробь через точку), «{text}» не подходит — взято по умолчанию");
            return (float[])fallback.Clone();
        }

        /// <summary>Приводит значения к допустимым, отмечая предупреждениями.</summary>
        public void Validate(List<string> warnings)
        {
            // This test reads RankXp.Length first, so a null array here would throw rather than
            // reset. Example: {0, 300, 300, 5000} fails Ascending and is replaced.
            if (RankXp.Length != Ranks.Count || RankXp[0] != 0 || !Ascending(RankXp))
            {
                warnings.Add("RankXp: первый порог 0, дальше строго по возрастанию — взято по умолчанию");
                RankXp = (int[])DefaultRankXp.Clone();
            }

            // The length test comes first, so the loop never indexes past a short array.
            bool oddsOk = GoodChance.Length == Ranks.Count && FineChance.Length == Ranks.Count;
            for (int i = 0; oddsOk && i < Ranks.Count; i++)
                oddsOk = GoodChance[i] + FineChance[i] <= 100f;
            if (!oddsOk)
            {
                warnings.Add("GoodChance + FineChance: по рангу в сумме не больше 100 — взято по умолчанию");
                GoodChance = (float[])DefaultGoodChance.Clone();
                FineChance = (float[])DefaultFineChance.Clone();
            }

            if (ChapterRenown.Length != Chapters.Count)
                ChapterRenown = (int[])DefaultChapterRenown.Clone();

            if (MaxAffixPercent > Affixes.HardMaxPercent)
            {
                warnings.Add("MaxAffixPercent: не больше 25 — взято 25");
                MaxAffixPercent = Affixes.HardMaxPercent;
            }
            if (ResetHours < 1d)
            {
                warnings.Add("ResetHours: не меньше 1 — взято 24");
                ResetHours = 24d;
            }
            if (ResetOffsetHours < -14d || ResetOffsetHours > 14d)
            {
                warnings.Add("ResetOffsetHours: от -14 до 14 — значение ограничено");
                // Only values outside the range reach here, so choosing the nearer end is enough.
                ResetOffsetHours = ResetOffsetHours < -14d ? -14 : 14;
            }
            if (MaxCraftsPerPeriod < 1)
            {
                warnings.Add("MaxCraftsPerPeriod: не меньше 1 — взято 1");
                MaxCraftsPerPeriod = 1;
            }
            if (SwitchKeepPercent < 0 || SwitchKeepPercent > 100)
            {
                warnings.Add("SwitchKeepPercent: от 0 до 100 — значение ограничено");
                SwitchKeepPercent = SwitchKeepPercent < 0 ? 0 : 100;
            }
            // Reset to 0 without a warning.
            if (SwitchCooldownDays < 0d) SwitchCooldownDays = 0d;
            if (SagaChaptersToPass < 1 || SagaChaptersToPass > Sagas.Chapters)
            {
                warnings.Add("SagaChaptersToPass: от 1 до 5 — значение ограничено");
                SagaChaptersToPass = SagaChaptersToPass < 1 ? 1 : Sagas.Chapters;
            }
            if (PendingDeedsMax < 0)
            {
                warnings.Add("PendingDeedsMax: не меньше 0 — взято 0");
                PendingDeedsMax = 0;
            }
            // Any([…]) stops at the first value outside 0–50.
            if (ForgeBonusByRank.Length != Ranks.Count || ForgeBonusByRank.Any(b => b < 0 || b > 50))
            {
                warnings.Add("ForgeBonusByRank: 4 числа от 0 до 50 — взято по умолчанию");
                ForgeBonusByRank = (int[])DefaultForgeBonusByRank.Clone();
            }
            if (MasterpieceCooldownDays < 0d) MasterpieceCooldownDays = 0d;
            // The negated form !(x >= 0) is also true for NaN, so NaN is replaced here. The same
            // form is used in the checks below.
            if (!(MasterpiecePercent >= 0f) || MasterpiecePercent > 25f)
            {
                warnings.Add("MasterpiecePercent: от 0 до 25 — взято 7,5");
                MasterpiecePercent = 7.5f;
            }
            if (RuneSlots < 1 || RuneSlots > 13)
            {
                warnings.Add("RuneSlots: от 1 до 13 — значение ограничено");
                RuneSlots = RuneSlots < 1 ? 1 : 13;
            }
            if (!(RuneSwapHours >= 0d) || RuneSwapHours > 168d)
            {
                warnings.Add("RuneSwapHours: от 0 до 168 — значение ограничено");
                // A NaN fails the "> 168" test and so becomes 0.
                RuneSwapHours = RuneSwapHours > 168d ? 168 : 0;
            }
            if (!(RuneKeeperMultiplier >= 1f) || RuneKeeperMultiplier > 3f)
            {
                warnings.Add("RuneKeeperMultiplier: от 1 до 3 — взято 1,5");
                RuneKeeperMultiplier = 1.5f;
            }
            if (RunePercents == null
                || RunePercents.Values.Any(v => !(v >= 0f) || v > Runes.MaxPercent))
            {
                warnings.Add("RunePercents: каждое от 0 до 25 — взято по умолчанию");
                RunePercents = Runes.DefaultPercents();
            }
            if (OrderMinCoins < 1)
            {
                warnings.Add("OrderMinCoins: не меньше 1 — взято 1");
                OrderMinCoins = 1;
            }
            // Runs after OrderMinCoins is clamped, so the maximum is compared with a minimum of at
            // least 1.
            if (OrderMaxCoins < OrderMinCoins)
            {
                warnings.Add("OrderMaxCoins: не меньше OrderMinCoins — взято OrderMinCoins");
                OrderMaxCoins = OrderMinCoins;
            }
            if (OrderMaxOpen < 1)
            {
                warnings.Add("OrderMaxOpen: не меньше 1 — взято 1");
                OrderMaxOpen = 1;
            }
            if (OrderMaxTaken < 1)
            {
                warnings.Add("OrderMaxTaken: не меньше 1 — взято 1");
                OrderMaxTaken = 1;
            }
            if (!(OrderDays >= 1d) || OrderDays > 30d)
            {
                warnings.Add("OrderDays: от 1 до 30 — значение ограничено");
                OrderDays = OrderDays > 30d ? 30 : 1;
            }
            // Runs after OrderDays is clamped to 1–30. A value above OrderDays is cut to
            // OrderDays, while 0, a negative value or NaN becomes 1, which never exceeds the
            // clamped OrderDays.
            if (!(OrderTakeDays > 0d) || OrderTakeDays > OrderDays)
            {
                warnings.Add("OrderTakeDays: больше 0 и не больше OrderDays — значение ограничено");
                OrderTakeDays = OrderTakeDays > OrderDays ? OrderDays : 1d;
            }
            if (OrderXpPerTier < 0)
            {
                warnings.Add("OrderXpPerTier: не меньше 0 — взято 0");
                OrderXpPerTier = 0;
            }
            if (OrderRenownPerTier < 0)
            {
                warnings.Add("OrderRenownPerTier: не меньше 0 — взято 0");
                OrderRenownPerTier = 0;
            }
            if (OrderRewardsPerDay < 0)
            {
                warnings.Add("OrderRewardsPerDay: не меньше 0 — взято 0");
                OrderRewardsPerDay = 0;
            }
            if (YieldChanceByRank == null || YieldChanceByRank.Length != Ranks.Count
                || YieldChanceByRank.Any(c => !(c >= 0f) || c > 100f))
            {
                warnings.Add("YieldChanceByRank: 4 числа от 0 до 100 — взято по умолчанию");
                YieldChanceByRank = (float[])DefaultYieldChanceByRank.Clone();
            }
            if (StackXpPerDay < 0)
            {
                warnings.Add("StackXpPerDay: не меньше 0 — взято 0");
                StackXpPerDay = 0;
            }
            if (SeaSagaTier < 1 || SeaSagaTier > Sagas.Count)
            {
                warnings.Add("SeaSagaTier: от 1 до 7 — значение ограничено");
                SeaSagaTier = SeaSagaTier < 1 ? 1 : Sagas.Count;
            }
            if (!(SeaVoyageKm >= 0d) || SeaVoyageKm > 1000d)
            {
                warnings.Add("SeaVoyageKm: от 0 до 1000 — значение ограничено");
                SeaVoyageKm = SeaVoyageKm > 1000d ? 1000 : 0;
            }
            // HuntThresholds[0] is read only after the null and length tests have passed.
            if (HuntThresholds == null || HuntThresholds.Length != Quarry.Tiers || HuntThresholds[0] < 1
                || !Ascending(HuntThresholds))
            {
                warnings.Add("HuntThresholds: 4 числа строго по возрастанию, первое не меньше 1 — взято по умолчанию");
                HuntThresholds = (int[])Quarry.DefaultThresholds.Clone();
            }
            if (HuntRenown == null || HuntRenown.Length != Quarry.Tiers || HuntRenown.Any(r => r < 0))
            {
                warnings.Add("HuntRenown: 4 неотрицательных числа — взято по умолчанию");
                HuntRenown = (int[])Quarry.DefaultRenown.Clone();
            }
            if (HuntKillRenown < 0)
            {
                warnings.Add("HuntKillRenown: не меньше 0 — взято 0");
                HuntKillRenown = 0;
            }
            if (HuntQuarryWeight < 1 || HuntQuarryWeight > 100)
            {
                warnings.Add("HuntQuarryWeight: от 1 до 100 — значение ограничено");
                HuntQuarryWeight = HuntQuarryWeight < 1 ? 1 : 100;
            }
            if (BonemawWeight < 1 || BonemawWeight > 100)
            {
                warnings.Add("BonemawWeight: от 1 до 100 — значение ограничено");
                BonemawWeight = BonemawWeight < 1 ? 1 : 100;
            }
            if (RaftTitleMeters < 0 || RaftTitleMeters > 1000000)
            {
                warnings.Add("RaftTitleMeters: от 0 до 1000000 — значение ограничено");
                RaftTitleMeters = RaftTitleMeters < 0 ? 0 : 1000000;
            }
            if (RaftNecks < 0 || RaftNecks > RaftRules.MaxNecks)
            {
                warnings.Add("RaftNecks: от 0 до 12 — значение ограничено");
                RaftNecks = RaftNecks < 0 ? 0 : RaftRules.MaxNecks;
            }
            if (!(RaftNeckIdleMinutes >= 0.5d) || RaftNeckIdleMinutes > 120d)
            {
                warnings.Add("RaftNeckIdleMinutes: от 0,5 до 120 — значение ограничено");
                RaftNeckIdleMinutes = RaftNeckIdleMinutes > 120d ? 120d : 0.5d;
            }
            if (!(RaftFishMinutes >= 0d) || RaftFishMinutes > 1440d)
            {
                warnings.Add("RaftFishMinutes: от 0 до 1440 — значение ограничено");
                RaftFishMinutes = RaftFishMinutes > 1440d ? 1440 : 0;
            }
            if (!(RaftFishChance >= 0d) || RaftFishChance > 1d)
            {
                warnings.Add("RaftFishChance: от 0 до 1 — значение ограничено");
                RaftFishChance = RaftFishChance > 1d ? 1 : 0;
            }
            // Run on every Validate call, so the field always holds what RightName returns.
            CartRight = LanneRix.Core.Cart.RightName(CartRight);
            if (CartTitleMeters < 0 || CartTitleMeters > 1000000)
            {
                warnings.Add("CartTitleMeters: от 0 до 1000000 — значение ограничено");
                CartTitleMeters = CartTitleMeters < 0 ? 0 : 1000000;
            }
            if (!(CartSelfRightSeconds >= 0d) || CartSelfRightSeconds > 60d)
            {
                warnings.Add("CartSelfRightSeconds: от 0 до 60 — значение ограничено");
                CartSelfRightSeconds = CartSelfRightSeconds > 60d ? 60 : 0;
            }
            if (!(CartGreedyMeters >= 0d) || CartGreedyMeters > 10d)
            {
                warnings.Add("CartGreedyMeters: от 0 до 10 — значение ограничено");
                CartGreedyMeters = CartGreedyMeters > 10d ? 10 : 0;
            }
            if (!(CartWorkbenchRange >= 0d) || CartWorkbenchRange > 60d)
            {
                warnings.Add("CartWorkbenchRange: от 0 до 60 — значение ограничено");
                CartWorkbenchRange = CartWorkbenchRange > 60d ? 60 : 0;
            }
            if (!(CartGrumbleSeconds >= 0d) || CartGrumbleSeconds > 3600d)
            {
                warnings.Add("CartGrumbleSeconds: от 0 до 3600 — значение ограничено");
                CartGrumbleSeconds = CartGrumbleSeconds > 3600d ? 3600 : 0;
            }
            if (!(CartTollShare >= 0d) || CartTollShare > 1d)
            {
                warnings.Add("CartTollShare: от 0 до 1 — значение ограничено");
                CartTollShare = CartTollShare > 1d ? 1 : 0;
            }
            LanneRix.Core.CartGrumbles.Parse(CartGrumbles, warnings);
            DomeRight = LanneRix.Core.Cart.RightName(DomeRight);
            DomeTrial = LanneRix.Core.Dome.ValidId(DomeTrial, "kell", "DomeTrial", warnings);
            DomePlusTrial = LanneRix.Core.Dome.ValidId(DomePlusTrial, "kell_plus", "DomePlusTrial", warnings);
            // Compared after both ids have passed through Dome.ValidId, so the test sees the final
            // values.
            if (DomeTrial == DomePlusTrial)
            {
                warnings.Add("DomeTrial и DomePlusTrial совпадают — взяты по умолчанию");
                DomeTrial = "kell";
                DomePlusTrial = "kell_plus";
            }
            DomeReward = LanneRix.Core.Dome.ValidId(DomeReward, "kell_dome", "DomeReward", warnings);
            DomePlusReward = LanneRix.Core.Dome.ValidId(DomePlusReward, "kell_dome_plus", "DomePlusReward", warnings);
            if (DomeRadius < Dome.MinRadius || DomeRadius > Dome.MaxRadius)
            {
                warnings.Add("DomeRadius: от 10 до 100 — значение ограничено");
                DomeRadius = DomeRadius < Dome.MinRadius ? Dome.MinRadius : Dome.MaxRadius;
            }
            if (DomePlusRadius < Dome.MinRadius || DomePlusRadius > Dome.MaxRadius)
            {
                warnings.Add("DomePlusRadius: от 10 до 100 — значение ограничено");
                DomePlusRadius = DomePlusRadius < Dome.MinRadius ? Dome.MinRadius : Dome.MaxRadius;
            }
            // Runs after both radii are in 10–100. Example: base 80 and plus 60 give a plus radius
            // of 80.
            if (DomePlusRadius < DomeRadius)
            {
                warnings.Add($"DomePlusRadius меньше DomeRadius — взято {DomeRadius}");
                DomePlusRadius = DomeRadius;
            }
            // Only a warning is added here: both rewards keep their values.
            if (DomePlusReward == DomeReward)
                warnings.Add($"DomePlusReward совпадает с DomeReward («{DomeReward}») — победа в «келл+» не увеличит купол");
            if (RuneKeeperWins < 1 || RuneKeeperWins > 20)
            {
                warnings.Add("RuneKeeperWins: от 1 до 20 — значение ограничено");
                RuneKeeperWins = RuneKeeperWins < 1 ? 1 : 20;
            }
            if (SeaLeviathanMeters < 5f || SeaLeviathanMeters > 60f)
            {
                warnings.Add("SeaLeviathanMeters: от 5 до 60 — значение ограничено");
                SeaLeviathanMeters = SeaLeviathanMeters < 5f ? 5f : 60f;
            }
        }

        /// <summary>
        /// True when each value is strictly greater than the one before. Arrays of zero or one item
        /// pass; {0, 5, 5} fails.
        /// </summary>
        private static bool Ascending(int[] a)
        {
            for (int i = 1; i < a.Length; i++)
                if (a[i] <= a[i - 1]) return false;
            return true;
        }
    }
}
