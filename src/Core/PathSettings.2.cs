/*
 * Holds the tunable settings for a rank-and-experience system: per-rank tables, daily limits,
 * reset timing, and the saga, hunt, sea, rune, order and yield numbers. Every field starts from a
 * default, and array defaults are cloned so an instance can change its arrays without touching the
 * shared static tables. ParseInts and ParseFloats turn comma-separated text into fixed-length
 * per-rank arrays, falling back to the defaults and adding one warning on bad input. Validate then
 * clamps or resets out-of-range fields, adding a message for most corrections. The checks read
 * like a pass to run once all fields are assigned, before anything reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace LanneRix.Core
{
    public sealed class PathSettings
    {
        /// <summary>
        /// Each per-rank table here has four entries, ranks 0 to 3. For RankXp the first threshold
        /// must be 0 and the rest must rise strictly, which Validate enforces.
        /// </summary>
        public static readonly int[] DefaultRankXp = { 0, 300, 1500, 5000 };
        /// <summary>
        /// Good and Fine chances are percentages per rank. Validate requires Good plus Fine at the
        /// same rank to be at most 100.
        /// </summary>
        public static readonly float[] DefaultGoodChance = { 10f, 20f, 30f, 35f };
        public static readonly float[] DefaultFineChance = { 0f, 3f, 8f, 15f };
        public static readonly int[] DefaultChapterRenown = { 100, 250, 500 };
        public static readonly int[] DefaultForgeBonusByRank = { 0, 1, 3, 5 };
        // В процентах за ранг.
        public static readonly float[] DefaultYieldChanceByRank = { 0f, 10f, 20f, 30f };

        public bool Enabled = true;
        /// <summary>
        /// readonly only fixes the static reference, not the array contents. Cloning keeps writes
        /// to this instance's array out of DefaultRankXp.
        /// </summary>
        public int[] RankXp = (int[])DefaultRankXp.Clone();
        public int CraftXpPerTier = 10;
        public int UpgradeXpPerTier = 5;
        public int WornXpPerTier = 25;
        public int DailyFullCrafts = 3;
        public int DailyFullUpgrades = 5;
        public int DailyWornBonuses = 5;
        public int MaxCraftsPerPeriod = 200;
        public double ResetHours = 24.0;
        /// <summary>
        /// Validate requires ResetHours to be at least 1 and clamps this offset to the range -14 to
        /// 14.
        /// </summary>
        public double ResetOffsetHours = 3.0;
        public float[] GoodChance = (float[])DefaultGoodChance.Clone();
        public float[] FineChance = (float[])DefaultFineChance.Clone();
        public float GoodPercent = 5f;
        public float FinePercent = 10f;
        public float MaxAffixPercent = 10f;
        public double SwitchCooldownDays = 7.0;
        public int SwitchKeepPercent = 50;
        public int[] ChapterRenown = (int[])DefaultChapterRenown.Clone();
        public int WornRenown = 5;
        public int SagaChapterRenownPerTier = 10;
        public int SagaPassRenownPerTier = 50;
        public int SagaFullRenownPerTier = 100;
        public int SagaChaptersToPass = 3;
        public int PendingDeedsMax = 1000;
        public int SeaSagaTier = 5;
        public double SeaVoyageKm = 20.0;
        public float SeaLeviathanMeters = 40f;
        public SeaShipDef SeaShipPass = new SeaShipDef { Id = "himinglaeva_karve", Prefab = "Karve", Name = "Химинглэва" };
        public SeaShipDef SeaShipFull = new SeaShipDef { Id = "skidbladnir_ship", Prefab = "VikingShip", Name = "Скидбладнир" };
        public int[] HuntThresholds = (int[])Quarry.DefaultThresholds.Clone();
        public int[] HuntRenown = (int[])Quarry.DefaultRenown.Clone();
        public int HuntKillRenown = 5;
        public int HuntQuarryWeight = 5;
        public int BonemawWeight = 2;
        public double MasterpieceCooldownDays = 7.0;
        public float MasterpiecePercent = 7.5f;
        public int[] ForgeBonusByRank = (int[])DefaultForgeBonusByRank.Clone();

        public bool RunesEnabled = true;
        public int RuneSlots = 5;
        public double RuneSwapHours = 24.0;
        public float RuneKeeperMultiplier = 1.5f;
        public Dictionary<string, float> RunePercents = Runes.DefaultPercents();

        public bool OrdersEnabled = true;
        public int OrderMinCoins = 50;
        public int OrderMaxCoins = 5000;
        public int OrderMaxOpen = 3;
        public int OrderMaxTaken = 3;
        public double OrderDays = 7.0;
        public double OrderTakeDays = 3.0;
        public int OrderXpPerTier = 100;
        public int OrderRenownPerTier = 20;
        public int OrderRewardsPerDay = 3;

        public bool FletcherEnabled = true;
        public bool HerbalistEnabled = true;
        public float[] YieldChanceByRank = (float[])DefaultYieldChanceByRank.Clone();
        public int StackXpPerDay = 500;

        public bool AltsAreOthers;

        /// <summary>
        /// Herbalist and Fletcher have their own switches. Any other craft counts as enabled unless
        /// it is Craft.None. The Enabled field is not consulted here.
        /// </summary>
        public bool CraftEnabled(Craft craft)
        {
            switch (craft)
            {
                case Craft.Herbalist: return HerbalistEnabled;
                case Craft.Fletcher: return FletcherEnabled;
                default: return craft != Craft.None;
            }
        }

        /// <summary>
        /// Returns 0 for a craft without stacks, a disabled craft, a null table or an out-of-range
        /// rank. Otherwise it reads the table directly: with the defaults, rank 2 gives 20 and rank
        /// 4 gives 0.
        /// </summary>
        public float YieldChance(Craft craft, int rank)
        {
            if (!Crafts.HasStacks(craft) || !CraftEnabled(craft) || YieldChanceByRank == null
                || rank < 0 || rank >= YieldChanceByRank.Length) return 0f;
            return YieldChanceByRank[rank];
        }

        /// <summary>
        /// Days are converted at 86400 seconds each and truncated to a long. For example, 7.0 gives
        /// 604800 and 1.5 gives 129600.
        /// </summary>
        public long SwitchCooldownSeconds => (long)(SwitchCooldownDays * 86400.0);

        // Числа через запятую, по одному на ранг, кривой ввод — стандартный набор и одно предупреждение.
        public static int[] ParseInts(string text, int[] fallback, string key, List<string> warnings)
        {
            // Null text is treated as empty, which splits into a single empty part. That part then
            // fails parsing, so the fallback is used.
            var parts = (text ?? "").Split(',');
            var value = new int[fallback.Length];
            // The count of parts must equal the fallback's length exactly, so "0,300,1500" against
            // the four-entry default gives a warning and the defaults. Ascending order is not
            // checked here; Validate does that.
            if (parts.Length == fallback.Length)
            {
                var ok = true;
                for (var i = 0; i < parts.Length && ok; i++)
                    ok = int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value[i]) && value[i] >= 0;
                if (ok) return value;
            }
            warnings.Add(string.Format("{0}: нужно {1} неотрицательных целых через запятую, «{2}» не подходит — взято по умолчанию", key, fallback.Length, text));
            // A clone is returned so that the caller can modify the result without altering the
            // fallback array.
            return (int[])fallback.Clone();
        }

        // Проценты через запятую, по одному на ранг, от 0 до 100.
        public static float[] ParseFloats(string text, float[] fallback, string key, List<string> warnings)
        {
            // The comma is the list separator, so decimals must use a dot. "10,5" is read as two
            // entries, while "10.5,20,30,35" parses to four.
            var parts = (text ?? "").Split(',');
            var value = new float[fallback.Length];
            if (parts.Length == fallback.Length)
            {
                var ok = true;
                for (var i = 0; i < parts.Length && ok; i++)
                    ok = float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value[i]) && value[i] >= 0f && value[i] <= 100f;
                if (ok) return value;
            }
            warnings.Add(string.Format("{0}: нужно {1} чисел от 0 до 100 через запятую (дробь через точку), «{2}» не подходит — взято по умолчанию", key, fallback.Length, text));
            return (float[])fallback.Clone();
        }


        /// <summary>
        /// Each check runs independently and corrects only its own field, except where noted. Order
        /// matters in two places: OrderMinCoins is fixed before OrderMaxCoins is compared to it,
        /// and OrderDays is clamped before OrderTakeDays is checked against it.
        /// </summary>
        public void Validate(List<string> warnings)
        {
            // The order must be strictly ascending, so {0,300,300,5000} fails and the whole table
            // is reset to the defaults.
            if (RankXp.Length != 4 || RankXp[0] != 0 || !Ascending(RankXp))
            {
                warnings.Add("RankXp: первый порог 0, дальше строго по возрастанию — взято по умолчанию");
                RankXp = (int[])DefaultRankXp.Clone();
            }
            // Both tables must have four entries, and at every rank Good plus Fine must be at most
            // 100. For example, 60 plus 50 at one rank gives 110, so both tables are reset
            // together and stay paired.
            var culmSorted = GoodChance.Length == 4 && FineChance.Length == 4;
            for (var i = 0; culmSorted && i < 4; i++) culmSorted = GoodChance[i] + FineChance[i] <= 100f;
            if (!culmSorted)
            {
                warnings.Add("GoodChance + FineChance: по рангу в сумме не больше 100 — взято по умолчанию");
                GoodChance = (float[])DefaultGoodChance.Clone();
                FineChance = (float[])DefaultFineChance.Clone();
            }
            // A wrong-length ChapterRenown is replaced with the defaults without adding a warning.
            if (ChapterRenown.Length != 3) ChapterRenown = (int[])DefaultChapterRenown.Clone();
            // Only the upper bound of 25 is enforced here; lower values are left as they are.
            if (MaxAffixPercent > 25f)
            {
                warnings.Add(string.Format("MaxAffixPercent: не больше {0} — взято {1}", 25f, 25f));
                MaxAffixPercent = 25f;
            }
            if (ResetHours < 1.0)
            {
                warnings.Add("ResetHours: не меньше 1 — взято 24");
                ResetHours = 24.0;
            }
            if (ResetOffsetHours < -14.0 || ResetOffsetHours > 14.0)
            {
                warnings.Add("ResetOffsetHours: от -14 до 14 — значение ограничено");
                // An out-of-range value goes to the nearer bound. For example, -20 becomes -14 and
                // 20 becomes 14.
                ResetOffsetHours = ResetOffsetHours < -14.0 ? -14 : 14;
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

            // A negative cooldown silently becomes 0, which makes SwitchCooldownSeconds 0.
            if (SwitchCooldownDays < 0.0) SwitchCooldownDays = 0.0;
            if (SagaChaptersToPass < 1 || SagaChaptersToPass > 5)
            {
                warnings.Add(string.Format("SagaChaptersToPass: от 1 до {0} — значение ограничено", 5));
                SagaChaptersToPass = SagaChaptersToPass < 1 ? 1 : 5;
            }
            if (PendingDeedsMax < 0)
            {
                warnings.Add("PendingDeedsMax: не меньше 0 — взято 0");
                PendingDeedsMax = 0;
            }
            if (ForgeBonusByRank.Length != 4 || ForgeBonusByRank.Any(b => b < 0 || b > 50))
            {
                warnings.Add("ForgeBonusByRank: 4 числа от 0 до 50 — взято по умолчанию");
                ForgeBonusByRank = (int[])DefaultForgeBonusByRank.Clone();
            }
            if (MasterpieceCooldownDays < 0.0) MasterpieceCooldownDays = 0.0;
            // The negated comparison also catches NaN. Unlike most checks, an out-of-range value
            // is reset to 7.5 rather than clamped.
            if (!(MasterpiecePercent >= 0f) || MasterpiecePercent > 25f)
            {
                warnings.Add(string.Format("MasterpiecePercent: от 0 до {0} — взято 7,5", 25f));
                MasterpiecePercent = 7.5f;
            }
            if (RuneSlots < 1 || RuneSlots > 11)
            {
                warnings.Add(string.Format("RuneSlots: от 1 до {0} — значение ограничено", 11));
                RuneSlots = RuneSlots < 1 ? 1 : 11;
            }
            // A NaN fails the lower test and then goes to 0, because NaN > 168 is false.
            if (!(RuneSwapHours >= 0.0) || RuneSwapHours > 168.0)
            {
                warnings.Add("RuneSwapHours: от 0 до 168 — значение ограничено");
                RuneSwapHours = RuneSwapHours > 168.0 ? 168 : 0;
            }
            if (!(RuneKeeperMultiplier >= 1f) || RuneKeeperMultiplier > 3f)
            {
                warnings.Add("RuneKeeperMultiplier: от 1 до 3 — взято 1,5");
                RuneKeeperMultiplier = 1.5f;
            }
            // A null dictionary, or any single value outside 0 to 25 (including NaN), replaces the
            // whole dictionary. Keys are not checked.
            if (RunePercents == null || RunePercents.Values.Any(v => !(v >= 0f) || !(v <= 25f)))
            {
                warnings.Add(string.Format("RunePercents: каждое от 0 до {0} — взято по умолчанию", 25f));
                RunePercents = Runes.DefaultPercents();
            }
            if (OrderMinCoins < 1)
            {
                warnings.Add("OrderMinCoins: не меньше 1 — взято 1");
                OrderMinCoins = 1;
            }
            // This runs after OrderMinCoins has been raised to at least 1, so the maximum also
            // ends up at least 1.
            if (OrderMaxCoins < OrderMinCoins)
            {
                warnings.Add("OrderMaxCoins: не меньше OrderMinCoins — взято OrderMinCoins");
                OrderMaxCoins = OrderMinCoins;
            }
            if (OrderMaxOpen < 1) { warnings.Add("OrderMaxOpen: не меньше 1 — взято 1"); OrderMaxOpen = 1; }
            if (OrderMaxTaken < 1) { warnings.Add("OrderMaxTaken: не меньше 1 — взято 1"); OrderMaxTaken = 1; }
            if (!(OrderDays >= 1.0) || OrderDays > 30.0)
            {
                warnings.Add("OrderDays: от 1 до 30 — значение ограничено");
                OrderDays = OrderDays > 30.0 ? 30 : 1;
            }
            // OrderTakeDays is compared against the already clamped OrderDays. For example, with
            // OrderDays 40 clamped to 30, an OrderTakeDays of 35 becomes 30. A zero, negative or
            // NaN value becomes 1.0.
            if (!(OrderTakeDays > 0.0) || OrderTakeDays > OrderDays)
            {
                warnings.Add("OrderTakeDays: больше 0 и не больше OrderDays — значение ограничено");
                OrderTakeDays = OrderTakeDays > OrderDays ? OrderDays : 1.0;
            }
            if (OrderXpPerTier < 0) { warnings.Add("OrderXpPerTier: не меньше 0 — взято 0"); OrderXpPerTier = 0; }
            if (OrderRenownPerTier < 0) { warnings.Add("OrderRenownPerTier: не меньше 0 — взято 0"); OrderRenownPerTier = 0; }
            if (OrderRewardsPerDay < 0) { warnings.Add("OrderRewardsPerDay: не меньше 0 — взято 0"); OrderRewardsPerDay = 0; }
            // The table needs exactly four entries, each from 0 to 100. Any failure restores the
            // whole default table, which keeps YieldChance's indexing by rank 0 to 3 valid.
            if (YieldChanceByRank == null || YieldChanceByRank.Length != 4
                || YieldChanceByRank.Any(c => !(c >= 0f) || !(c <= 100f)))
            {
                warnings.Add("YieldChanceByRank: 4 числа от 0 до 100 — взято по умолчанию");
                YieldChanceByRank = (float[])DefaultYieldChanceByRank.Clone();
            }
            if (StackXpPerDay < 0) { warnings.Add("StackXpPerDay: не меньше 0 — взято 0"); StackXpPerDay = 0; }
            if (SeaSagaTier < 1 || SeaSagaTier > 7)
            {
                warnings.Add(string.Format("SeaSagaTier: от 1 до {0} — значение ограничено", 7));
                SeaSagaTier = SeaSagaTier < 1 ? 1 : 7;
            }
            // A NaN or negative distance becomes 0; anything above 1000 becomes 1000.
            if (!(SeaVoyageKm >= 0.0) || !(SeaVoyageKm <= 1000.0))
            {
                warnings.Add("SeaVoyageKm: от 0 до 1000 — значение ограничено");
                SeaVoyageKm = SeaVoyageKm > 1000.0 ? 1000 : 0;
            }
            // The thresholds must be four strictly rising numbers starting at 1 or more. For
            // example, {0,5,10,20} fails on its first entry and {3,5,5,9} fails on order.
            if (HuntThresholds == null || HuntThresholds.Length != 4 || HuntThresholds[0] < 1 || !Ascending(HuntThresholds))
            {
                warnings.Add("HuntThresholds: 4 числа строго по возрастанию, первое не меньше 1 — взято по умолчанию");
                HuntThresholds = (int[])Quarry.DefaultThresholds.Clone();
            }
            if (HuntRenown == null || HuntRenown.Length != 4 || HuntRenown.Any(r => r < 0))
            {
                warnings.Add("HuntRenown: 4 неотрицательных числа — взято по умолчанию");
                HuntRenown = (int[])Quarry.DefaultRenown.Clone();
            }
            if (HuntKillRenown < 0) { warnings.Add("HuntKillRenown: не меньше 0 — взято 0"); HuntKillRenown = 0; }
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
            if (SeaLeviathanMeters < 5f || SeaLeviathanMeters > 60f)
            {
                warnings.Add("SeaLeviathanMeters: от 5 до 60 — значение ограничено");
                SeaLeviathanMeters = SeaLeviathanMeters < 5f ? 5f : 60f;
            }
        }

        /// <summary>
        /// The check is strictly increasing, so equal neighbours fail. An empty or one-element
        /// array passes.
        /// </summary>
        private static bool Ascending(int[] a)
        {
            for (var i = 1; i < a.Length; i++) if (a[i] <= a[i - 1]) return false;
            return true;
        }
    }
}
