/*
 * Tests the pure game rules with no game world, using a fixed clock that is passed into every
 * call. Each test builds validated settings and, for the order tests, a market of four profiles.
 * It then drives orders, payments, takes, expiry and payouts, worn-item fulfilment, craft
 * switching, titles, rune slots and their effect key, the forge bonus and the renown list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The rules under the window's requests: orders and payouts, craft choice, titles, runes, the exports.</summary>
    public class WindowRuleTests
    {
        /// <summary>
        /// Fixed seconds so every deadline below is an exact offset. Day converts the settings' day
        /// counts into seconds.
        /// </summary>
        private const long Now = 1_800_000_000L;
        private const long Day = 86400L;
        /// <summary>
        /// C is the customer in every order test; the other keys are the masters.
        /// </summary>
        private static readonly string C = Profile.KeyOf("Steam_1", "Кари"), M = Profile.KeyOf("Steam_2", "Мар"),
            X = Profile.KeyOf("Steam_3", "Ивар"), A = Profile.KeyOf("Steam_4", "Арн");

        private static PathSettings Settings()
        {
            var s = new PathSettings();
            // Settings pass through the same Validate call as in use; any messages it adds to the
            // list are not checked.
            s.Validate(new List<string>());
            return s;
        }

        /// <summary>A state with a customer (a smith too), two other smiths and an armorer.</summary>
        private static PathState Market(PathSettings s)
        {
            var st = new PathState();
            // C also chooses Smith, so the tests can show that a smith cannot take their own
            // order.
            st.Choose(s, C, "Кари", Craft.Smith, Now);
            st.Choose(s, M, "Мар", Craft.Smith, Now);
            st.Choose(s, X, "Ивар", Craft.Smith, Now);
            st.Choose(s, A, "Арн", Craft.Armorer, Now);
            return st;
        }

        private static OrderRecord Order(PathState st, PathSettings s, string master, int coins = 100, long at = Now)
        {
            // An empty message means the order was created. An empty master leaves the order open
            // to any smith, as the take by M on an unaddressed order below shows.
            Assert.Equal("", st.OrderNew(s, C, "Кари", "KnifeFlint", Craft.Smith, 1, Grade.Good, coins, master, at, out var o));
            return o;
        }

        [Fact]
        public void OrderArgumentsReadBack_AndAPayoutIsCountedOnce()
        {
            // The master field comes back trimmed of the spaces and tab around it.
            Assert.True(MasterOrders.TryParseNew(MasterOrders.NewArg("KnifeFlint", Grade.Good, 120, " Мар\t "), out var prefab, out var grade, out var coins, out var master));
            Assert.Equal(("KnifeFlint", Grade.Good, 120, "Мар"), (prefab, grade, coins, master));
            Assert.False(MasterOrders.TryParseNew("KnifeFlint\t4\t100\t", out _, out _, out _, out _)); // no such grade
            // Only three fields are rejected: the master field must be present even when it is
            // empty.
            Assert.False(MasterOrders.TryParseNew("KnifeFlint\t1\t100", out _, out _, out _, out _));
            Assert.False(MasterOrders.TryParseNew("\t1\t100\t", out _, out _, out _, out _));

            // The token keeps its own colon, so only the first colon separates the id from the
            // token.
            Assert.True(MasterOrders.TryParsePaid(MasterOrders.PaidArg(7, "ab:c"), out int id, out string token));
            Assert.Equal((7, "ab:c"), (id, token));
            // An empty, zero, non-numeric or colon-free id is refused.
            foreach (string bad in new[] { ":x", "0:x", "x:y", "12" }) Assert.False(MasterOrders.TryParsePaid(bad, out _, out _));

            // Matches whole comma-separated entries only: "ab" does not match "abc".
            Assert.False(MasterOrders.HasReceived("abc,de", "ab"));
            Assert.True(MasterOrders.HasReceived("abc,de", "de"));
            // With a cap of 3, an entry that is already present moves to the end. A new entry
            // pushes out the oldest, so a,b,c plus d gives b,c,d.
            Assert.Equal("a,c,b", MasterOrders.AddReceived("a,b,c", "b", 3));
            Assert.Equal("b,c,d", MasterOrders.AddReceived("a,b,c", "d", 3));
        }

        [Fact]
        public void OrderIsPaidOnce_TakenOnlyByItsMaster_CancelledWithRefundOnlyWhenFree()
        {
            var s = Settings();
            var st = Market(s);
            // An offer one coin under OrderMinCoins gets a message and no record.
            Assert.NotEqual("", st.OrderNew(s, C, "Кари", "KnifeFlint", Craft.Smith, 1, Grade.Common, s.OrderMinCoins - 1, "", Now, out var none));
            Assert.Null(none);
            // Арн exists but is an armorer, so no smith of that name is found.
            Assert.Contains("не найден", st.OrderNew(s, C, "Кари", "KnifeFlint", Craft.Smith, 1, Grade.Common, 100, "Арн", Now, out none));
            Assert.Null(none);

            // The lowercase name still resolves to Мар's key.
            OrderRecord o = Order(st, s, "мар");
            Assert.Equal((OrderState.Unpaid, M), (o.State, o.Master));
            // A wrong token is ignored. The right token moves the order from Unpaid to Open, and a
            // repeat payment reports NotAwaiting.
            st.OrderPaid(s, C, o.Id, "other", Now, out var paid);
            Assert.Equal(OrderPayment.Ignored, paid);
            st.OrderPaid(s, C, o.Id, o.Token, Now, out paid);
            Assert.Equal((OrderPayment.Paid, OrderState.Open), (paid, o.State));
            st.OrderPaid(s, C, o.Id, o.Token, Now, out paid);
            Assert.Equal(OrderPayment.NotAwaiting, paid);

            // The take checks run in this order: own order, then wrong craft, then a master other
            // than the addressed one.
            Assert.Equal("Свой заказ взять нельзя.", st.OrderTake(s, C, "Кари", o.Id, Now));
            Assert.Contains("для ремесла", st.OrderTake(s, A, "Арн", o.Id, Now));
            Assert.Contains("адресован другому", st.OrderTake(s, X, "Ивар", o.Id, Now));
            st.OrderTake(s, M, "Мар", o.Id, Now);
            Assert.Equal(M, MasterOrders.TakerOf(s, o, Now));
            // Cancelling is refused while a master holds the order, and only the holder can drop
            // it.
            Assert.Contains("взят мастером", st.OrderCancel(s, C, o.Id, Now));
            Assert.Contains("не взят вами", st.OrderDrop(s, X, o.Id, Now));
            st.OrderDrop(s, M, o.Id, Now);
            Assert.Equal("", MasterOrders.TakerOf(s, o, Now));
            st.OrderCancel(s, C, o.Id, Now);
            Assert.Equal(OrderState.Cancelled, o.State);
            // The cancel refunds the full 100 coins as one refund payout. TakePayout hands it out
            // once and then returns null.
            PayoutRecord refund = Assert.Single(st.PayoutsFor(C));
            Assert.Equal((100, true), (refund.Coins, refund.Refund));
            Assert.Same(refund, st.TakePayout(refund.Uid, C));
            Assert.Null(st.TakePayout(refund.Uid, C));
        }

        [Fact]
        public void UnpaidOrdersCloseAfterTenMinutes_OpenOnesBurnWithRefund_TakesRunOut()
        {
            var s = Settings();
            var st = Market(s);
            OrderRecord unpaid = Order(st, s, "");
            // An unpaid order lapses at exactly 600 seconds. It creates no payout, since nothing
            // was paid.
            st.ExpireOrders(s, Now + 599);
            Assert.Equal(OrderState.Unpaid, unpaid.State);
            st.ExpireOrders(s, Now + 600);
            Assert.Equal(OrderState.UnpaidExpired, unpaid.State);
            Assert.Empty(st.PayoutsFor(C));
            // A payment that arrives after the lapse is turned into a refund: the order is
            // cancelled and C gets one payout.
            st.OrderPaid(s, C, unpaid.Id, unpaid.Token, Now + 700, out var late); // the coins were taken after all
            Assert.Equal((OrderPayment.Refunded, OrderState.Cancelled), (late, unpaid.State));
            Assert.Single(st.PayoutsFor(C));

            OrderRecord taken = Order(st, s, "");
            st.OrderPaid(s, C, taken.Id, taken.Token, Now, out _);
            st.OrderTake(s, M, "Мар", taken.Id, Now);
            // At OrderTakeDays after the take, the take lapses: the order stays Open, TakenBy is
            // cleared and M gets a note.
            var notes = st.ExpireOrders(s, Now + (long)(s.OrderTakeDays * Day));
            Assert.Equal((OrderState.Open, ""), (taken.State, taken.TakenBy));
            Assert.Contains(notes, n => n.Key == M);
            // At OrderDays the open order burns: C is told and refunded. C's second payout joins
            // the late-payment refund.
            notes = st.ExpireOrders(s, Now + (long)(s.OrderDays * Day));
            Assert.Equal(OrderState.Expired, taken.State);
            Assert.Contains(notes, n => n.Key == C && n.Value.Contains("сгорел"));
            Assert.Equal(2, st.PayoutsFor(C).Count);
        }

        [Fact]
        public void WornItemFulfilsOnlyAMatchingOrder_ByItsMaster_MadeAfterIt_AndPaysTheMaster()
        {
            var s = Settings();
            // With these index-0 chances the crafts roll Good, which the order asks for.
            // GoodChance[0] is zeroed below only for "plain", so that item misses the grade.
            s.GoodChance[0] = 100f;
            s.FineChance[0] = 0f;
            var st = Market(s);
            long period = Period.Of(Now, s.ResetOffsetHours, s.ResetHours);
            // "early" is made at Now-10, before the order exists at Now, so it cannot fulfil it.
            st.OnCraft(s, M, "Мар", "early", "KnifeFlint", ItemKind.Weapon, 1, period, Now - 10, new Random(1));
            OrderRecord o = Order(st, s, "Мар");
            st.OrderPaid(s, C, o.Id, o.Token, Now, out _);
            s.GoodChance[0] = 0f;
            st.OnCraft(s, M, "Мар", "plain", "KnifeFlint", ItemKind.Weapon, 1, period, Now + 1, new Random(1));
            s.GoodChance[0] = 100f;
            st.OnCraft(s, X, "Ивар", "other", "KnifeFlint", ItemKind.Weapon, 1, period, Now + 1, new Random(1));
            st.OnCraft(s, M, "Мар", "good", "KnifeFlint", ItemKind.Weapon, 1, period, Now + 1, new Random(1));

            // The early item, the plain one and Ивар's item each fail; only Мар's good item made
            // after the order counts.
            foreach (string uid in new[] { "early", "plain", "other" })
                Assert.Null(st.OnWorn(s, uid, C, "Кари", period, Now + 2).Order);
            Outcome done = st.OnWorn(s, "good", C, "Кари", period, Now + 2);
            Assert.Same(o, done.Order);
            Assert.Equal((OrderState.Done, M), (o.State, o.DoneBy));
            // The master receives the order's 100 coins as a single payout.
            Assert.Equal(100, Assert.Single(st.PayoutsFor(M)).Coins);
        }

        [Fact]
        public void CraftSwitchWaitsItsCooldown_AndKeepsTheGreaterExperience()
        {
            var s = Settings();
            var st = new PathState();
            Assert.StartsWith("Неизвестное ремесло", st.Choose(s, C, "Кари", Craft.None, Now));
            st.Choose(s, C, "Кари", Craft.Smith, Now);
            Assert.StartsWith("Ваше ремесло уже", st.Choose(s, C, "Кари", Craft.Smith, Now));
            // One second before SwitchCooldownSeconds is refused.
            Assert.StartsWith("Сменить ремесло можно после", st.Choose(s, C, "Кари", Craft.Armorer, Now + s.SwitchCooldownSeconds - 1));
            Profile p = st.For(C, "Кари");
            p.Of(Craft.Smith).Xp = 1000;
            p.Of(Craft.Armorer).Xp = 100;
            // On a switch the old craft drops to 0 and the new craft keeps the greater of its own
            // experience and SwitchKeepPercent of the old. The Fletcher step keeps its own 900
            // because that is greater.
            st.Choose(s, C, "Кари", Craft.Armorer, Now + s.SwitchCooldownSeconds);
            Assert.Equal((Craft.Armorer, 0, 1000 * s.SwitchKeepPercent / 100), (p.Craft, p.Of(Craft.Smith).Xp, p.Of(Craft.Armorer).Xp));
            p.Of(Craft.Armorer).Xp = 10;
            p.Of(Craft.Fletcher).Xp = 900;
            st.Choose(s, C, "Кари", Craft.Fletcher, Now + 2 * s.SwitchCooldownSeconds);
            Assert.Equal(900, p.Of(Craft.Fletcher).Xp);
        }

        [Fact]
        public void OnlyTheHighestEarnedTitleIsTaken_AndTheButtonsMarkIt()
        {
            var st = new PathState();
            Profile p = st.For(C, "Кари");
            Assert.Equal("Этот титул ещё не получен.", st.SetTitle(C, Sea.TitleCode(false)));
            p.SeaAwarded = 2;
            // With SeaAwarded at 2 the lower code is refused and only the higher one can be
            // chosen.
            Assert.StartsWith("Доступна только высшая ступень", st.SetTitle(C, Sea.TitleCode(false)));
            st.SetTitle(C, Sea.TitleCode(true));
            Assert.Equal(Sea.TitleCode(true), p.Title);

            var v = ProfileView.Build(st, Settings(), C, "Кари", 0, Now);
            List<TitleButton> buttons = PathTexts.TitleButtons(v);
            // The chosen title's button is marked "[x] " and flagged Current, followed by the
            // no-title button. An empty code clears the title.
            Assert.Equal(new[] { "[x] " + v.Title, "Без титула" }, buttons.Select(b => b.Text));
            Assert.Equal(new[] { true, false }, buttons.Select(b => b.Current));
            st.SetTitle(C, "");
            Assert.Equal("", p.Title);
        }

        [Fact]
        public void RunesTakeSlotsOnlyWhenEarned_ComeOffOnceASwap_AndTheEffectKeyFollowsThem()
        {
            var s = Settings();
            s.RuneSlots = 1;
            var st = new PathState();
            Profile p = st.For(C, "Кари");
            Assert.Contains("ещё закрыта", st.RuneOn(s, C, "Кари", "winter", Now));
            // These two win counters earn the runes used below. With RuneSlots at 1 a second rune
            // is refused.
            p.KellPlusWins = 1;
            p.KellWins = s.RuneKeeperWins;
            st.RuneOn(s, C, "Кари", "winter", Now);
            Assert.StartsWith("Все места заняты", st.RuneOn(s, C, "Кари", "rime", Now));
            // A rune put into the list without being earned takes no slot and is left out of
            // Effective.
            p.ActiveRunes.Add("jump"); // not earned: takes no slot
            Assert.Equal(new[] { "winter" }, Runes.Effective(p, s).Select(r => r.Code));
            var v = ProfileView.Build(st, s, C, "Кари", 0, Now);
            // The key lists each effective rune as code:1:value; with the value written round-trip
            // in the invariant culture.
            Assert.Equal("winter:1:" + Runes.Value(s, Runes.Find("winter"), false).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";", RunesEffect.KeyOf(v));

            // A rune that is not in effect comes off freely.
            Assert.Equal("Руна «Лёгкий шаг» снята.", st.RuneOff(s, C, "jump", Now)); // not in effect: free
            // Winter comes off at once. After the swap to rime, rime can only come off
            // RuneSwapHours later, and one second short is refused.
            st.RuneOff(s, C, "winter", Now);
            st.RuneOn(s, C, "Кари", "rime", Now);
            Assert.StartsWith("Снять руну можно после", st.RuneOff(s, C, "rime", Now + (long)(s.RuneSwapHours * 3600) - 1));
            Assert.Contains("снята", st.RuneOff(s, C, "rime", Now + (long)(s.RuneSwapHours * 3600)));
            Assert.Equal("", RunesEffect.KeyOf(ProfileView.Build(st, s, C, "Кари", 0, Now)));

            // True when the first value does not exceed the second, false at 0.1 over, and false
            // for 0 and 0.
            Assert.True(DomeRules.Inside(20f, 20f));
            Assert.False(DomeRules.Inside(20.1f, 20f));
            Assert.False(DomeRules.Inside(0f, 0f));
        }

        [Fact]
        public void ForgeBonusIsForOwnCraftAndRank_RenownListsTheTopFive()
        {
            int[] byRank = { 0, 1, 3, 5 };
            // byRank is indexed by rank, so a smith's weapon at rank 2 gets 3. Armor for a smith,
            // a rank past the table and Craft.None each give 0.
            Assert.Equal(3f, Masterpieces.ForgeBonus(Craft.Smith, 2, ItemKind.Weapon, byRank));
            Assert.Equal(0f, Masterpieces.ForgeBonus(Craft.Smith, 2, ItemKind.Armor, byRank));
            Assert.Equal(0f, Masterpieces.ForgeBonus(Craft.Smith, 4, ItemKind.Weapon, byRank));
            Assert.Equal(0f, Masterpieces.ForgeBonus(Craft.None, 2, ItemKind.None, byRank));

            var st = new PathState();
            string[] names = { "Бьёрн", "Аса", "Вали", "Гейр", "Дагни", "Ёрмун", "Ноль" };
            int[] renown = { 50, 300, 300, 10, 70, 20, 0 };
            // Гейр (10) and Ноль (0) fall outside the top five. Both 300 entries are listed, with
            // Аса ahead of Вали.
            for (int i = 0; i < names.Length; i++) st.For(Profile.KeyOf("Steam_" + i, names[i]), names[i]).Renown = renown[i];
            // The same key returns Аса's existing profile, and the title is appended to that entry
            // after " · ".
            st.For(Profile.KeyOf("Steam_1", "Аса"), "Аса").Title = Sea.TitleCode(true);
            Assert.Equal(new[] { "Аса · 300 · " + Titles.Name(Sea.TitleCode(true)), "Вали · 300", "Дагни · 70", "Бьёрн · 50", "Ёрмун · 20" },
                st.TopRenown(5));
        }
    }
}
