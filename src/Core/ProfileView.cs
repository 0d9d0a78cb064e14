using System;
using System.Collections.Generic;
using System.Linq;

namespace LanneRix.Core
{
    /// <summary>
    /// A period id: whole periods of the given length since the epoch, shifted by an offset
    /// in hours. The length is at least one hour.
    /// </summary>
    public static class Period
    {
        public static long Of(long unixSeconds, double offsetHours, double lengthHours)
        {
            // Clamping the length to one hour keeps the divisor away from zero and below-hour
            // periods. With 24 hours and offset 3, a time is shifted by 10800 seconds and divided
            // by 86400.
            var length = Math.Max(1d, lengthHours) * 3600d;
            // Math.Floor, not a plain cast, keeps periods before the epoch counting downward. A
            // shifted value of -1 second lands in period -1, not 0.
            return (long)Math.Floor((unixSeconds + offsetHours * 3600d) / length);
        }
    }

    /// <summary>One chapter of The Saga: its name, whether it is resolved, the reasons.</summary>
    public sealed class ChapterView
    {
        public int Number;
        public string Name = "";
        public bool Done;
        public readonly List<Condition> Conditions = new List<Condition>();
    }

    /// <summary>The player's standing on one biome saga tier.</summary>
    public sealed class BiomeSagaView
    {
        public int Tier;
        public int Mask;
        public int Awarded;
    }

    /// <summary>One sea right: whether it is already taken, and under which sail.</summary>
    public sealed class SeaRightView
    {
        public string Id = "";
        public string Prefab = "";
        public string Name = "";
        public bool Taken;
        public string Sail = "";
    }

    /// <summary>
    /// One rune on the board, fully resolved. Value is the one for the rune's current
    /// level; KeeperValue is always the mastery one.
    /// </summary>
    public sealed class RuneView
    {
        public string Code = "";
        public RuneDef Def => Runes.Find(Code);
        public bool Open;
        public bool Keeper;
        public bool Enabled = true;
        public bool Active;
        public bool Effective;
        public float Value;
        public float KeeperValue;
        public string Condition = ""; // why this rune opens / how it is earned
    }

    /// <summary>
    /// One master order as a player sees it: as the customer who asked, or as a master who
    /// can take it. State folds in a live take — «taken» while someone holds it — so the
    /// boards show what is actually going on, not just the row's status. Strings are
    /// ready for the screen: player names, not keys.
    /// </summary>
    public sealed class OrderView
    {
        public int Id;
        public string Role = "";     // "mine" | "forme"
        public string State = "";
        public string Prefab = "";
        public int Tier;
        public Craft Craft;
        public Grade MinGrade;
        public int Coins;
        public string Customer = "";
        public string Master = "";
        public string TakenBy = "";
        public bool TakenByMe;
        public string DoneBy = "";
        public string When = "";     // the deadline date while it lasts, the closing date after
    }

    /// <summary>
    /// The character sheet, resolved and display-ready. Everything «until reset» is already
    /// folded in: a stale day shows as a full pocket, because that is what the next crafting
    /// session will do. Flat fields, written and read back by Serialize and Parse.
    /// </summary>
    public sealed class ProfileView
    {
        public string Name = "";
        public int Renown;
        public Craft Craft;
        public string Title = "";
        public int Rank;              // the craft title's rank, 0..3
        public int Xp;                // the craft's card balance
        public int NextXp = -1;       // floor of the next rank, -1 at the top
        public float GoodChance;
        public float FineChance;

        // Until reset: the daily pocket and the switch accounting.
        public int FullCrafts;        // daily pocket
        public int UpgradesLeft;      // rank-up chances left today
        public int WornLeft;          // worn-tool chances left today
        public string NextSwitch = ""; // when a profession switch costs nothing, "" if it already does
        public double SwitchDays;     // the full cooldown in days
        public int KeepPercent;       // XP share a switch keeps

        // Lucky Yield and the stack-XP day cap.
        public float YieldChance;     // the chance the crafted stack comes out X1..orange
        public int StackXpLeft;       // orange/white bonus drops still worth XP today, until reset
        public int StackXpPerDay;     // the daily cap itself (0 = off)
        public string MasterpieceReady = ""; // this craft's Masterpiece waiting on the shelf, "" if none
        public string MasterpieceNext = "";  // when the shelf is craftable again, "" if it is
        public bool GrandMaster;      // the highest rank + the master's items: the shelf is even open to be filled

        public int Recipes;           // by-hand recipes earned by levelling up

        // The Saga: the three chapters with their reasons.
        public readonly List<ChapterView> Saga = new List<ChapterView>();

        // The biome sagas: standing per pillar, in pillar order.
        public readonly List<BiomeSagaView> BiomeSagas = new List<BiomeSagaView>();

        // Sea path: the book's second bookmark.
        public int SeaMask;             // visited water biomes, one bit per tier
        public int SeaAwarded;          // coast rewards already paid, bit per tier
        public long SeaMeters;          // ticked metres
        public long SeaVoyageMeters;    // the whole-voyage mark, from km
        public readonly List<SeaRightView> SeaRights = new List<SeaRightView>();

        // Hunt path: the book's third bookmark — the quarry's progress, and the current hunt.
        public readonly int[] QuarryKills = new int[Quarry.Count];
        public readonly int[] QuarryAwarded = new int[Quarry.Count];
        public int[] HuntThresholds = new int[0];
        public string HuntKind = "";
        public string HuntName = "";
        public static string CurrentHuntKind = "";
        public static string CurrentHuntName = "";
        public static int CurrentHuntMinutes;
        public int HuntMinutes;

        // The Order's Runes: what stands on the board, and what is working now.
        public bool RunesOn;
        public int RuneSlots;
        public int RuneWaitHours;
        public readonly List<RuneView> RuneList = new List<RuneView>(); // every rune in measure order, both levels
        public bool OrdersOn;
        public readonly List<OrderView> Orders = new List<OrderView>(); // own orders newest first, then this craft's notices
        public readonly List<KeyValuePair<string, string>> TitleOptions = new List<KeyValuePair<string, string>>();

        // Build unlocks: every listed piece with whether this player's sagas open it.
        public List<BuildUnlockView> Unlocks = new List<BuildUnlockView>();

        // Kell's dome: the right, the consecrated generator and the trial wins.
        public bool DomeKnown;          // domes are on at the server
        public bool DomeTaken;          // a generator is consecrated
        public string DomeKey = "";     // the consecrated generator's key
        public string DomeRight = "";   // the right's name, "" when off
        public int DomeRadius;          // metres, 0 without a right
        public int DomeLevel;
        public int KellWins;
        public int KellPlusWins;

        // The raft: metres sailed and the title.
        public bool RaftKnown;
        public bool RaftAwarded;
        public long RaftMeters;
        public long RaftTitleMeters;

        // The cart: the right, the consecrated cart, metres and the title.
        public bool CartKnown;
        public bool CartGranted;
        public bool CartAwarded;
        public bool CartTaken;
        public string CartRight = "";
        public long CartMeters;
        public long CartTitleMeters;

        public ProfileView()
        {
        }

        /// <summary>
        /// Resolve self's profile under the season's settings. Reads only: residue left in a
        /// stale document is display-folded, not written.
        /// </summary>
        public static ProfileView Build(PathState data, PathSettings cfg, string key, string name,
            long period, long now)
        {
            // Peek reads the stored profile. Build never writes it back, so stale daily counters
            // are folded in below instead of reset.
            var p = data.Peek(key, name);
            // A profile whose stored period differs from the current one counts as a new day. Its
            // used counts are treated as zero, so the pocket shows full.
            var fresh = p.PeriodId != period;
            var v = new ProfileView
            {
                Name = p.Name,
                Renown = p.Renown,
                Craft = p.Craft,
                Title = Titles.Name(p.Title),
                FullCrafts = cfg.DailyFullCrafts,
                UpgradesLeft = Math.Max(0, cfg.DailyFullUpgrades - (fresh ? 0 : p.Upgrades)),
                WornLeft = Math.Max(0, cfg.DailyWornBonuses - (fresh ? 0 : p.Worn)),
                SwitchDays = cfg.SwitchCooldownDays,
                KeepPercent = cfg.SwitchKeepPercent
            };
            foreach (var o in Titles.Available(p))
                v.TitleOptions.Add(new KeyValuePair<string, string>(o, Titles.Name(o)));
            // Biome tiers run 1 to 7. A tier with no stored entry shows as empty mask and nothing
            // awarded.
            for (int t = 1; t <= Sagas.Count; t++)
            {
                // TryGetValue leaves sp null for a missing tier, and the null checks below rely on
                // that.
                p.Sagas.TryGetValue(t, out var sp);
                v.BiomeSagas.Add(new BiomeSagaView
                {
                    Tier = t,
                    Mask = sp != null ? sp.Mask : 0,
                    Awarded = sp != null ? sp.Awarded : 0
                });
            }
            v.SeaMask = p.SeaMask;
            v.SeaAwarded = p.SeaAwarded;
            v.SeaMeters = p.SeaMeters;
            // Kilometres from the settings become whole metres, truncated. For example, 12.5 km
            // gives 12500.
            v.SeaVoyageMeters = (long)(cfg.SeaVoyageKm * 1000.0);
            foreach (var r in p.SeaRights)
                v.SeaRights.Add(new SeaRightView
                {
                    Id = r.Id, Prefab = r.Prefab, Name = r.Name,
                    Taken = r.Ship != "", Sail = r.Ship != "" ? r.Sail : ""
                });
            // Both arrays are sized Quarry.Count, so the copy assumes the profile's arrays hold at
            // least that many entries.
            Array.Copy(p.QuarryKills, v.QuarryKills, Quarry.Count);
            Array.Copy(p.QuarryAwarded, v.QuarryAwarded, Quarry.Count);
            // Cloned so the view never shares the settings' array. Changes to one do not reach the
            // other.
            v.HuntThresholds = (int[])cfg.HuntThresholds.Clone();
            v.HuntKind = CurrentHuntKind ?? "";
            v.HuntName = CurrentHuntName ?? "";
            v.HuntMinutes = CurrentHuntMinutes;
            v.RunesOn = cfg.RunesEnabled;
            v.RuneSlots = cfg.RuneSlots;
            var removalAt = PathState.NextRuneRemovalAt(cfg, p, now);
            // Whole hours are rounded up, so any wait shorter than an hour still shows as 1. For
            // example, 3601 seconds left gives 2.
            v.RuneWaitHours = now < removalAt ? (int)((removalAt - now + 3599) / 3600) : 0;
            var effective = Runes.Effective(p, cfg);
            foreach (var d in Runes.All)
            {
                // Level 0 is closed, 1 is open and 2 is keeper. A closed rune shows how it opens;
                // an open one shows the keeper condition.
                var level = Runes.Level(p, d, cfg);
                v.RuneList.Add(new RuneView
                {
                    Code = d.Code,
                    Open = level >= 1,
                    Keeper = level >= 2,
                    Active = p.ActiveRunes.Contains(d.Code),
                    Effective = effective.Contains(d),
                    Enabled = Runes.Enabled(cfg, d),
                    Value = Runes.Value(cfg, d, level >= 2),
                    KeeperValue = Runes.Value(cfg, d, true),
                    Condition = level >= 1 ? Runes.KeeperCondition(d) : Runes.Condition(d)
                });
            }
            v.OrdersOn = cfg.OrdersEnabled;
            v.Unlocks = BuildUnlocks.Views(cfg.BuildUnlocks, p);
            v.DomeKnown = !data.DomeOff;
            v.DomeTaken = p.DomeKey != "";
            v.DomeKey = p.DomeKey;
            v.DomeRight = cfg.DomeRight;
            v.DomeRadius = Dome.Radius(cfg, p.DomeLevel);
            v.DomeLevel = p.DomeLevel;
            v.KellWins = p.KellWins;
            v.KellPlusWins = p.KellPlusWins;
            v.RaftKnown = !data.RaftOff;
            v.RaftAwarded = p.RaftAwarded;
            v.RaftMeters = p.RaftMeters;
            v.RaftTitleMeters = cfg.RaftTitleMeters;
            v.CartKnown = !data.CartOff;
            v.CartGranted = p.CartGranted;
            v.CartAwarded = p.CartAwarded;
            v.CartTaken = p.CartKey != "";
            v.CartRight = cfg.CartRight;
            v.CartMeters = p.CartMeters;
            v.CartTitleMeters = cfg.CartTitleMeters;
            // Orders are added before the no-craft return, so a player without a craft still sees
            // their own orders.
            AddOrders(data, cfg, p, key, now, v);
            if (p.Craft == Craft.None)
                return v;
            var prog = p.Of(p.Craft);
            // The rank is the number of chapters resolved for the current craft.
            var rank = prog.Chapters;
            v.Rank = rank;
            // Grand master needs the top rank and items defined for the craft. The Masterpiece
            // only shows when the percentage is above zero.
            v.GrandMaster = rank >= Masterpieces.Rank && Crafts.HasItems(p.Craft);
            v.MasterpieceReady = v.GrandMaster && cfg.MasterpiecePercent > 0f
                ? p.MasterpieceName : "";
            var mpShelf = PathState.NextMasterpieceAt(cfg, p);
            if (now < mpShelf)
                v.MasterpieceNext = PathTexts.Date(mpShelf, cfg.ResetOffsetHours);
            v.Xp = prog.Xp;
            v.NextXp = Ranks.NextXp(rank, cfg.RankXp);
            // GoodChance and FineChance are indexed by rank, so both arrays must cover ranks 0 to
            // 3.
            v.GoodChance = cfg.GoodChance[rank];
            v.FineChance = cfg.FineChance[rank];
            v.YieldChance = cfg.YieldChance(p.Craft, rank);
            v.StackXpPerDay = cfg.StackXpPerDay;
            v.StackXpLeft = Math.Max(0, cfg.StackXpPerDay - (fresh ? 0 : p.StackXp));
            // NextSwitch stays empty once the cooldown has passed, which means a switch costs
            // nothing.
            var switchAt = p.SwitchedAt + cfg.SwitchCooldownSeconds;
            if (now < switchAt)
                v.NextSwitch = PathTexts.Date(switchAt, cfg.ResetOffsetHours);
            v.Recipes = p.Recipes.Count;

            var herbalist = p.Craft == Craft.Herbalist;
            // Herbalists progress through recipes, everyone else through crafted-item evidence.
            // Only the branch that is used gets computed.
            var evidence = herbalist ? null : Chapters.Collect(data.Items.Values, p.Key, p.Craft, cfg.AltsAreOthers);
            var recipes = herbalist ? Chapters.CollectRecipes(p.Recipes) : null;
            // Chapters 1 to Ranks.Count-1, so three chapters, each tied to the XP floor of rank n.
            for (int n = 1; n <= Ranks.Count - 1; n++)
            {
                var ch = new ChapterView { Number = n, Name = Chapters.Name(n), Done = rank >= n };
                ch.Conditions.AddRange(herbalist
                    ? Chapters.RecipeConditions(n, recipes, prog.Xp, cfg.RankXp[n])
                    : Chapters.Conditions(n, evidence, prog.Xp, cfg.RankXp[n]));
                // A chapter already reached is shown as fully met, whatever the current evidence
                // says.
                if (ch.Done)
                    foreach (var c in ch.Conditions)
                        c.Met = true;
                v.Saga.Add(ch);
            }
            return v;
        }

        /// <summary>
        /// Every master order this player has a say in: one's own notices, newest first,
        /// then the open contracts of one's craft from other players that one may take.
        /// </summary>
        private static void AddOrders(PathState data, PathSettings cfg, Profile p,
            string key, long now, ProfileView v)
        {
            // At most the 30 newest own orders, by descending id.
            foreach (var o in data.Orders.Values.Where(x => x.Customer == key)
                .OrderByDescending(x => x.Id)
                .Take(MasterOrders.MaxListed))
                v.Orders.Add(OrderViewOf(data, cfg, o, "mine", key, now));
            // The craft's open notices from other players, for its masters.
            if (p.Craft == Craft.None) return;
            // The player identity may merge alt characters, depending on AltsAreOthers. A player's
            // own orders, even from an alt, are never offered back to them.
            var me = Profile.PlayerOf(key, cfg.AltsAreOthers);
            var forMe = 0;
            var wanted = data.Orders.Values
                .Where(x => x.State == OrderState.Open
                    && x.Craft == p.Craft
                    && Profile.PlayerOf(x.Customer, cfg.AltsAreOthers) != me
                    && (x.Master == "" || x.Master == key))
                .OrderBy(x => x.Id);
            foreach (var o in wanted)
            {
                var taker = MasterOrders.TakerOf(cfg, o, now);
                // An order held by another player is skipped and does not use up the limit of 30.
                if (taker != "" && taker != key) continue;
                // The post-increment checks the count before adding, so at most 30 notices are
                // listed.
                if (forMe++ >= MasterOrders.MaxListed) break;
                v.Orders.Add(OrderViewOf(data, cfg, o, "forme", key, now));
            }
        }

        /// <summary>
        /// One order, folded with reality for the boards: «taken» while the clock's on, and
        /// the right date — the take's end while it is held, the deadline while it is open,
        /// the closing one once it is over.
        /// </summary>
        private static OrderView OrderViewOf(PathState data, PathSettings cfg, OrderRecord o,
            string role, string key, long now)
        {
            var taker = MasterOrders.TakerOf(cfg, o, now);
            // A live take overrides the stored state, so the boards show "taken" while the clock
            // runs.
            var state = taker != "" ? "taken" : MasterOrders.StateCode(o.State);
            var when = taker != "" ? MasterOrders.TakeEndsAt(cfg, o)
                : o.State == OrderState.Open ? MasterOrders.ExpiresAt(cfg, o)
                : o.IsClosed ? o.ClosedAt : 0L;
            return new OrderView
            {
                Id = o.Id,
                Role = role,
                State = state,
                Prefab = o.Prefab,
                Tier = o.Tier,
                Craft = o.Craft,
                MinGrade = o.MinGrade,
                Coins = o.Coins,
                Customer = data.NameOf(o.Customer),
                Master = data.NameOf(o.Master),
                TakenBy = data.NameOf(taker),
                TakenByMe = taker != "" && taker == key,
                DoneBy = data.NameOf(o.DoneBy),
                When = when > 0 ? PathTexts.Date(when, cfg.ResetOffsetHours) : ""
            };
        }

        /// <summary>
        /// The sheet, flattened to tab-separated key+value lines — the panel reads it
        /// line by line, no serializer needed on its side.
        /// </summary>
        public string Serialize()
        {
            var b = new System.Text.StringBuilder();
            Fields.Line(b, "name", Name);
            Fields.Line(b, "title", Title);
            Fields.Line(b, "renown", Fields.I(Renown));
            Fields.Line(b, "craft", Crafts.Code(Craft));
            Fields.Line(b, "rank", Fields.I(Rank));
            Fields.Line(b, "xp", Fields.I(Xp));
            Fields.Line(b, "next", Fields.I(NextXp));
            Fields.Line(b, "good", Fields.F(GoodChance));
            Fields.Line(b, "fine", Fields.F(FineChance));
            Fields.Line(b, "fullcrafts", Fields.I(FullCrafts));
            Fields.Line(b, "upgradesleft", Fields.I(UpgradesLeft));
            Fields.Line(b, "wornleft", Fields.I(WornLeft));
            Fields.Line(b, "nextswitch", NextSwitch);
            Fields.Line(b, "switchdays", Fields.D(SwitchDays));
            Fields.Line(b, "keep", Fields.I(KeepPercent));
            Fields.Line(b, "yield", Fields.F(YieldChance));
            Fields.Line(b, "stackxpleft", Fields.I(StackXpLeft));
            Fields.Line(b, "stackxpday", Fields.I(StackXpPerDay));
            Fields.Line(b, "recipes", Fields.I(Recipes));
            Fields.Line(b, "mpgrand", GrandMaster ? "1" : "0");
            Fields.Line(b, "mpready", MasterpieceReady);
            Fields.Line(b, "mpnext", MasterpieceNext);
            Fields.Line(b, "runeson", B(RunesOn));
            Fields.Line(b, "runeslots", Fields.I(RuneSlots));
            Fields.Line(b, "runewait", Fields.I(RuneWaitHours));
            foreach (var r in RuneList)
                Fields.Line(b, "rune", r.Code, B(r.Open), B(r.Keeper), B(r.Active), B(r.Effective),
                    B(r.Enabled), Fields.F(r.Value), Fields.F(r.KeeperValue), r.Condition);
            Fields.Line(b, "orderson", B(OrdersOn));
            foreach (var o in Orders)
                Fields.Line(b, "order", Fields.I(o.Id), o.Role, o.State, o.Prefab, Fields.I(o.Tier),
                    Crafts.Code(o.Craft), Fields.I((int)o.MinGrade), Fields.I(o.Coins),
                    o.Customer, o.Master, o.TakenBy, B(o.TakenByMe), o.DoneBy, o.When);
            foreach (var t in TitleOptions)
                Fields.Line(b, "titleopt", t.Key, t.Value);
            foreach (var c in Saga)
            {
                // Each cond line follows its chapter line, and Parse attaches conditions to the
                // last chapter it saw.
                Fields.Line(b, "chapter", Fields.I(c.Number), c.Done ? "1" : "0", c.Name);
                foreach (var cond in c.Conditions)
                    Fields.Line(b, "cond", Fields.I(c.Number), cond.Met ? "1" : "0", cond.Text);
            }
            foreach (var s in BiomeSagas)
                Fields.Line(b, "biome", Fields.I(s.Tier), Fields.I(s.Mask), Fields.I(s.Awarded));
            Fields.Line(b, "sea", Fields.I(SeaMask), Fields.I(SeaAwarded), Fields.L(SeaMeters),
                Fields.L(SeaVoyageMeters));
            foreach (var r in SeaRights)
                Fields.Line(b, "searight", r.Id, r.Prefab, r.Name, B(r.Taken), r.Sail);
            foreach (var k in Quarry.Kinds)
                Fields.Line(b, "quarry", k.Key, Fields.I(QuarryKills[k.Index]),
                    Fields.I(QuarryAwarded[k.Index]));
            Fields.Line(b, "huntthresholds",
                string.Join(",", HuntThresholds.Select(Fields.I).ToArray()));
            // The hunt line is only written during a hunt. Otherwise Parse keeps the empty
            // defaults.
            if (HuntKind != "")
                Fields.Line(b, "hunt", HuntKind, HuntName, Fields.I(HuntMinutes));
            foreach (var u in Unlocks)
                Fields.Line(b, "unlock", u.Prefab, Fields.I(u.Tier), B(u.Sea), B(u.Full), B(u.Open));
            Fields.Line(b, "dome", B(DomeKnown), B(DomeTaken), DomeKey, Fields.I(DomeRadius),
                Fields.I(DomeLevel), Fields.I(KellWins), Fields.I(KellPlusWins), DomeRight);
            Fields.Line(b, "raft", B(RaftKnown), B(RaftAwarded), Fields.L(RaftMeters), Fields.L(RaftTitleMeters));
            Fields.Line(b, "cart", B(CartKnown), B(CartGranted), B(CartAwarded), B(CartTaken),
                Fields.L(CartMeters), Fields.L(CartTitleMeters), CartRight);
            return b.ToString();
        }

        /// <summary>Inverse of Serialize: lines it does not know are skipped, missing ones stay default.</summary>
        public static ProfileView Parse(string text)
        {
            var v = new ProfileView();
            // Carriage returns are stripped so text with CRLF line endings splits the same way as
            // LF.
            var lines = (text ?? "").Replace("\r", "").Split('\n');
            foreach (var line in lines)
            {
                var f = line.Split('\t');
                // Blank lines and lines without a value are skipped.
                if (f.Length < 2)
                    continue;
                switch (f[0])
                {
                    case "name": v.Name = f[1]; break;
                    case "title": v.Title = f[1]; break;
                    case "renown": v.Renown = Fields.Int(f[1]); break;
                    case "craft": v.Craft = Crafts.Parse(f[1]); break;
                    case "rank": v.Rank = Fields.Int(f[1]); break;
                    case "xp": v.Xp = Fields.Int(f[1]); break;
                    case "next": v.NextXp = Fields.Int(f[1]); break;
                    case "good": v.GoodChance = Fields.Flt(f[1]); break;
                    case "fine": v.FineChance = Fields.Flt(f[1]); break;
                    case "fullcrafts": v.FullCrafts = Fields.Int(f[1]); break;
                    case "upgradesleft": v.UpgradesLeft = Fields.Int(f[1]); break;
                    case "wornleft": v.WornLeft = Fields.Int(f[1]); break;
                    case "nextswitch": v.NextSwitch = f[1]; break;
                    case "switchdays": v.SwitchDays = Fields.Dbl(f[1]); break;
                    case "keep": v.KeepPercent = Fields.Int(f[1]); break;
                    case "yield": v.YieldChance = Fields.Flt(f[1]); break;
                    case "stackxpleft": v.StackXpLeft = Fields.Int(f[1]); break;
                    case "stackxpday": v.StackXpPerDay = Fields.Int(f[1]); break;
                    case "recipes": v.Recipes = Fields.Int(f[1]); break;
                    case "mpgrand": v.GrandMaster = f[1] == "1"; break;
                    case "mpready": v.MasterpieceReady = f[1]; break;
                    case "mpnext": v.MasterpieceNext = f[1]; break;
                    case "runeson": v.RunesOn = f[1] == "1"; break;
                    case "runeslots": v.RuneSlots = Fields.Int(f[1]); break;
                    case "runewait": v.RuneWaitHours = Fields.Int(f[1]); break;
                    case "rune":
                        if (f.Length < 10) break;
                        v.RuneList.Add(new RuneView
                        {
                            Code = f[1], Open = f[2] == "1", Keeper = f[3] == "1",
                            Active = f[4] == "1", Effective = f[5] == "1", Enabled = f[6] == "1",
                            Value = Fields.Flt(f[7]), KeeperValue = Fields.Flt(f[8]), Condition = f[9]
                        });
                        break;
                    case "orderson": v.OrdersOn = f[1] == "1"; break;
                    case "order":
                        if (f.Length < 15) break;
                        v.Orders.Add(new OrderView
                        {
                            Id = Fields.Int(f[1]), Role = f[2], State = f[3], Prefab = f[4],
                            Tier = Fields.Int(f[5]), Craft = Crafts.Parse(f[6]),
                            MinGrade = (Grade)Fields.Int(f[7]), Coins = Fields.Int(f[8]),
                            Customer = f[9], Master = f[10], TakenBy = f[11],
                            TakenByMe = f[12] == "1", DoneBy = f[13], When = f[14]
                        });
                        break;
                    case "titleopt":
                        if (f.Length >= 3)
                            v.TitleOptions.Add(new KeyValuePair<string, string>(f[1], f[2]));
                        break;
                    case "chapter":
                        if (f.Length < 4) break;
                        v.Saga.Add(new ChapterView
                        {
                            Number = Fields.Int(f[1]), Done = f[2] == "1", Name = f[3]
                        });
                        break;
                    case "cond":
                        // A cond line that arrives before any chapter is dropped.
                        if (f.Length < 4 || v.Saga.Count == 0) break;
                        v.Saga[v.Saga.Count - 1].Conditions.Add(new Condition
                        {
                            Met = f[2] == "1", Text = f[3]
                        });
                        break;
                    case "biome":
                        if (f.Length < 4) break;
                        v.BiomeSagas.Add(new BiomeSagaView
                        {
                            Tier = Fields.Int(f[1]), Mask = Fields.Int(f[2]),
                            Awarded = Fields.Int(f[3])
                        });
                        break;
                    case "sea":
                        if (f.Length < 5) break;
                        v.SeaMask = Fields.Int(f[1]);
                        v.SeaAwarded = Fields.Int(f[2]);
                        // A failed parse sets the out value to zero.
                        long.TryParse(f[3], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out v.SeaMeters);
                        long.TryParse(f[4], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out v.SeaVoyageMeters);
                        break;
                    case "searight":
                        if (f.Length < 5) break;
                        v.SeaRights.Add(new SeaRightView
                        {
                            Id = f[1], Prefab = f[2], Name = f[3], Taken = f[4] == "1",
                            Sail = f.Length >= 6 ? f[5] : ""
                        });
                        break;
                    case "quarry":
                        // Unknown quarry keys are skipped, so the arrays keep their fixed size.
                        var qk = f.Length >= 4 ? Quarry.ByKey(f[1]) : null;
                        if (qk == null) break;
                        v.QuarryKills[qk.Index] = Fields.Int(f[2]);
                        v.QuarryAwarded[qk.Index] = Fields.Int(f[3]);
                        break;
                    case "huntthresholds":
                        v.HuntThresholds = f[1].Split(new[] { ',' },
                            StringSplitOptions.RemoveEmptyEntries).Select(Fields.Int).ToArray();
                        break;
                    case "hunt":
                        if (f.Length >= 4)
                        {
                            v.HuntKind = f[1];
                            v.HuntName = f[2];
                            v.HuntMinutes = Fields.Int(f[3]);
                        }
                        break;
                    case "unlock":
                        if (f.Length < 6) break;
                        v.Unlocks.Add(new BuildUnlockView
                        {
                            Prefab = f[1], Tier = Fields.Int(f[2]), Sea = f[3] == "1",
                            Full = f[4] == "1", Open = f[5] == "1"
                        });
                        break;
                    case "dome":
                        if (f.Length < 9) break;
                        v.DomeKnown = f[1] == "1";
                        v.DomeTaken = f[2] == "1";
                        v.DomeKey = f[3];
                        v.DomeRadius = Fields.Int(f[4]);
                        v.DomeLevel = Fields.Int(f[5]);
                        v.KellWins = Fields.Int(f[6]);
                        v.KellPlusWins = Fields.Int(f[7]);
                        v.DomeRight = f[8];
                        break;
                    case "raft":
                        if (f.Length < 5) break;
                        v.RaftKnown = f[1] == "1";
                        v.RaftAwarded = f[2] == "1";
                        v.RaftMeters = Lng(f[3]);
                        v.RaftTitleMeters = Lng(f[4]);
                        break;
                    case "cart":
                        if (f.Length < 8) break;
                        v.CartKnown = f[1] == "1";
                        v.CartGranted = f[2] == "1";
                        v.CartAwarded = f[3] == "1";
                        v.CartTaken = f[4] == "1";
                        v.CartMeters = Lng(f[5]);
                        v.CartTitleMeters = Lng(f[6]);
                        v.CartRight = f[7];
                        break;
                }
            }
            return v;
        }

        private static string B(bool b) => b ? "1" : "0";

        // A failed parse gives zero, as on the sea line.
        private static long Lng(string s)
        {
            long.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v);
            return v;
        }
    }
}
