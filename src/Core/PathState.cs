/*
 * Keeps every profile, crafted item, order, payout, seal and suspect record in one mutable object.
 * Each player action is a method that checks settings and preconditions, changes the records,
 * raises Dirty and returns either a text reply or an outcome object with private messages,
 * announcements and chronicle entries. Crafting, upgrading, wearing and stacking feed craft
 * experience into Advance, which turns experience into chapters and renown; deeds, hunts, voyages
 * and pulls feed one-time thresholds that grant renown, titles and consecration rights. Deeds for
 * a player id not yet bound to a profile wait in queues until BindPlayer drains them and rechecks
 * every threshold. Period counters reset lazily through Roll, so handlers call For and Roll before
 * they read those counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanneRix.Core
{
    /// <summary>
    /// The CartOff, DomeOff and RaftOff switches turn every method of their feature into a no-op
    /// that returns an empty outcome, false, null or an empty list.
    /// </summary>
    public sealed class PathState
    {
        /// <summary>
        /// Caps the Suspects table: once it holds this many entries, OnWorn records no new unknown
        /// item uids, and nothing here evicts existing entries.
        /// </summary>
        public const int MaxSuspects = 1000;
        /// <summary>
        /// Same cap for SealSuspects, applied in AddSealSuspect; seal uids and "id:" player-id
        /// clashes share this one budget.
        /// </summary>
        public const int MaxSealSuspects = 1000;

        /// <summary>
        /// Profiles by character key, compared ordinally and case-sensitively; For creates entries,
        /// and the admin Find falls back to a case-insensitive name match when the key does not hit
        /// exactly.
        /// </summary>
        public readonly Dictionary<string, Profile> Profiles =
            new Dictionary<string, Profile>(StringComparer.Ordinal);
        /// <summary>
        /// Crafted items by uid; OnCraft refuses a uid already present, so each uid is rewarded
        /// once, and OnWorn, FulfilOrder and Chapters.MetFor read these records later.
        /// </summary>
        public readonly Dictionary<string, ItemRecord> Items =
            new Dictionary<string, ItemRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Uids seen worn that OnCraft never recorded, with the first wearer and time; only one
        /// entry is kept per uid.
        /// </summary>
        public readonly Dictionary<string, SuspectRecord> Suspects =
            new Dictionary<string, SuspectRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Dome trial wins for player ids without a bound profile, oldest first; TrialDeed trims
        /// from the front when PendingDeedsMax is exceeded, and DomeBind drains one player's
        /// entries.
        /// </summary>
        public readonly List<PendingTrial> PendingTrials = new List<PendingTrial>();
        /// <summary>
        /// Orders by numeric id; closed orders stay until ExpireOrders purges them, and their
        /// ItemUid keeps one item from fulfilling two orders.
        /// </summary>
        public readonly Dictionary<int, OrderRecord> Orders = new Dictionary<int, OrderRecord>();
        /// <summary>
        /// Coins owed to players, keyed by a NewUid value; AddPayout creates them on refund or
        /// completion, and TakePayout deletes them when they are collected.
        /// </summary>
        public readonly Dictionary<string, PayoutRecord> Payouts =
            new Dictionary<string, PayoutRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Only OrderNew advances this counter, so ids keep rising and are not reused after
        /// ExpireOrders removes old orders.
        /// </summary>
        public int NextOrderId = 1;
        /// <summary>
        /// Maps a prefab to the display name used in order texts; by default it shows the prefab
        /// itself, and it can be replaced.
        /// </summary>
        public System.Func<string, string> ItemName = prefab => prefab;
        /// <summary>
        /// Saga deeds for unbound player ids, bounded and drained like PendingTrials, but by OnDeed
        /// and BindPlayer.
        /// </summary>
        public readonly List<PendingDeed> Pending = new List<PendingDeed>();
        /// <summary>
        /// Seals issued for full sagas, keyed by uid; TakeSeal marks one as used when a crafter
        /// spends it on a Fine item.
        /// </summary>
        public readonly Dictionary<string, SealRecord> Seals =
            new Dictionary<string, SealRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Seal uids that were unknown or already used by someone else, plus player-id clashes;
        /// only the first sighting is kept, up to MaxSealSuspects.
        /// </summary>
        public readonly Dictionary<string, SuspectRecord> SealSuspects =
            new Dictionary<string, SuspectRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Produces uids for seals, order tokens and payouts; the default is a 32-character hex
        /// Guid, and the delegate can be swapped.
        /// </summary>
        public System.Func<string> NewUid = () => Guid.NewGuid().ToString("N");
        /// <summary>
        /// Makes every cart method return an empty outcome, false, null or an empty list; DomeOff
        /// and RaftOff do the same for domes and rafts.
        /// </summary>
        public bool CartOff;
        /// <summary>
        /// Every mutation in this class sets it, and none of its members clears it.
        /// </summary>
        public bool Dirty;
        public bool DomeOff;
        public bool RaftOff;

        /// <summary>
        /// Grants the cart right once per profile: later calls see CartGranted and stop, and the
        /// right stays granted after the cart is consecrated or lost. It only messages the player
        /// and does not set Applied, so AdminCartGrant sets Applied itself.
        /// </summary>
        internal void CartGrant(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            if (CartOff || s.CartRight == "" || !s.Enabled || p.CartGranted) return;
            p.CartGranted = true;
            Dirty = true;
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.CartRightIssued(s.CartRight)));
            o.MarkProfile(p.Key);
        }

        /// <summary>
        /// True when the player holds the cart right but has not yet bound it to a cart.
        /// </summary>
        public bool CartFree(Profile p) { return !CartOff && p.CartGranted && p.CartKey == ""; }

        // человеческое объяснение отказа, null — сервер может связать
        public string CartCanConsecrate(PathSettings s, Profile p, bool isCart, string existingKey)
        {
            // Checks run in the order of the replies the player should see: the feature, standing
            // at a cart, the right, a cart already bound by this player, and finally the cart
            // being held by someone. Null means the server may bind.
            if (CartOff || s.CartRight == "" || !s.Enabled) return "Освящение телег на сервере выключено.";
            if (!isCart) return "Встаньте рядом со своей телегой или впрягитесь в неё.";
            if (!p.CartGranted) return "У вас нет права освятить телегу.";
            if (p.CartKey != "") return "«" + s.CartRight + "» у вас уже есть. Право вернётся, если телега будет разбита.";
            if (CartHeld(existingKey)) return "Эта телега уже освящена.";
            return null;
        }

        /// <summary>
        /// Binds the cart key after rechecking the right and ownership itself instead of relying on
        /// an earlier CartCanConsecrate call. Cart keys must parse with the same
        /// Sea.TryParseShipKey format as ships. Any failed check returns an empty outcome with
        /// Applied false.
        /// </summary>
        public DeedOutcome CartConsecrated(PathSettings s, Profile p, string key)
        {
            var o = new DeedOutcome(); if (CartOff || string.IsNullOrEmpty(key)) return o;
            if (!Sea.TryParseShipKey(key, out _, out _) || !p.CartGranted || p.CartKey != "" || CartHeld(key)) return o;
            p.CartKey = key; Dirty = true; o.Applied = true;
            o.Announcements.Add(PathTexts.CartConsecrated(p.Name, s.CartRight));
            o.MarkProfile(p.Key);
            return o;
        }

        /// <summary>
        /// Clears the key from every profile holding it, so the right becomes free again; a key
        /// held by nobody yields an empty outcome. ToList takes a snapshot of the matches before
        /// the loop changes CartKey.
        /// </summary>
        public DeedOutcome CartLost(string key)
        {
            var o = new DeedOutcome(); if (CartOff || string.IsNullOrEmpty(key)) return o;
            foreach (var p in Profiles.Values.Where(p => p.CartKey == key).ToList())
            {
                p.CartKey = ""; Dirty = true; o.Applied = true;
                o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.CartLost()));
                o.MarkProfile(p.Key);
            }
            return o;
        }

        public bool CartHeld(string key)
        {
            return !CartOff && !string.IsNullOrEmpty(key) && Profiles.Values.Any(p => p.CartKey == key);
        }

        /// <summary>
        /// Returns the first holder; CartConsecrated refuses a key that is already held, so there
        /// is at most one.
        /// </summary>
        public Profile CartHolder(string key)
        {
            return CartOff || string.IsNullOrEmpty(key) ? null : Profiles.Values.FirstOrDefault(p => p.CartKey == key);
        }

        /// <summary>
        /// Distinct cart keys that are currently bound.
        /// </summary>
        public List<string> CartKeys()
        {
            return CartOff ? new List<string>()
                : Profiles.Values.Where(p => p.CartKey != "").Select(p => p.CartKey).Distinct().ToList();
        }

        /// <summary>
        /// Meters are rounded before they are added: 0.4 m rounds to 0 and is ignored, and 2.6 m
        /// adds 3. Math.Round rounds halves to even, so 2.5 adds 2. NaN and negative values fail
        /// the meters &gt; 0 test. Distance accumulates even before the right is granted; only the
        /// title check follows.
        /// </summary>
        public DeedOutcome CartPull(PathSettings s, Profile p, float meters, long now)
        {
            var o = new DeedOutcome();
            long m = (long)Math.Round(meters);
            if (CartOff || !s.Enabled || s.CartRight == "" || !(meters > 0f) || m <= 0) return o;
            p.CartMeters += m; Dirty = true;
            CartThreshold(s, p, now, o);
            return o;
        }

        /// <summary>
        /// One-time title: it fires the first time CartMeters reaches CartTitleMeters and sets
        /// CartAwarded, so later pulls never announce it again; a threshold of zero or less
        /// disables it. Example: with a threshold of 100000 and 99990 m stored, a pull of 15 m
        /// makes 100005 and awards the title.
        /// </summary>
        internal void CartThreshold(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            if (CartOff || !s.Enabled || p.CartAwarded || s.CartTitleMeters <= 0 || p.CartMeters < s.CartTitleMeters) return;
            p.CartAwarded = true; Dirty = true; o.Applied = true;
            o.Announcements.Add(PathTexts.CartTitle(p.Name, p.CartMeters));
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.CartTitleHint()));
            o.MarkProfile(p.Key);
        }

        /// <summary>
        /// Applied reports whether CartGrant actually granted, which is false when settings disable
        /// the right.
        /// </summary>
        public DeedOutcome AdminCartGrant(PathSettings s, Profile p, long now)
        {
            var o = new DeedOutcome(); if (CartOff || s.CartRight == "" || p.CartGranted) return o;
            CartGrant(s, p, now, o); o.Applied = p.CartGranted;
            return o;
        }

        /// <summary>
        /// Frees a bound cart without touching CartGranted, so the player can consecrate another
        /// cart.
        /// </summary>
        public bool AdminCartFree(Profile p)
        {
            if (CartOff || p.CartKey == "") return false;
            p.CartKey = ""; Dirty = true; return true;
        }

        /// <summary>
        /// Adds or removes meters and clamps the total at zero. Lowering the total never takes back
        /// an awarded title; raising it can award one through CartThreshold.
        /// </summary>
        public DeedOutcome AdminCartMeters(PathSettings s, Profile p, long delta, long now)
        {
            var o = new DeedOutcome(); if (CartOff) return o;
            p.CartMeters = Math.Max(0, p.CartMeters + delta); Dirty = true;
            CartThreshold(s, p, now, o);
            return o;
        }

        /// <summary>
        /// Awards the title whatever the meter count, and the announcement shows the current total.
        /// </summary>
        public DeedOutcome AdminCartTitle(Profile p)
        {
            var o = new DeedOutcome(); if (CartOff || p.CartAwarded) return o;
            p.CartAwarded = true; Dirty = true; o.Applied = true;
            o.Announcements.Add(PathTexts.CartTitle(p.Name, p.CartMeters));
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.CartTitleHint()));
            o.MarkProfile(p.Key);
            return o;
        }

        /// <summary>
        /// Returns the stored profile and creates it on first sight. A non-empty name replaces a
        /// stored name that differs; a null or empty name keeps the old one. Player-facing handlers
        /// go through here, so names stay current.
        /// </summary>
        public Profile For(string key, string name)
        {
            if (!Profiles.TryGetValue(key, out var p))
            {
                p = new Profile { Key = key, Name = name ?? "" };
                Profiles[key] = p;
                Dirty = true;
            }
            else if (!string.IsNullOrEmpty(name) && p.Name != name)
            {
                p.Name = name;
                Dirty = true;
            }
            return p;
        }

        // профиль без создания
        public Profile Peek(string key, string name)
        {
            // An unknown key gets a fresh profile that is not stored in Profiles, so changes made
            // to it are lost and Dirty is not touched.
            return Profiles.TryGetValue(key, out Profile p) ? p : new Profile { Key = key, Name = name ?? "" };
        }

        // счётчики периода сбрасывает первое действие персонажа в новом периоде
        public void Roll(Profile p, long period)
        {
            // Compares the whole period id, so any change, forward or back, clears the per-period
            // craft counts and the upgrade, worn, order-reward and stack counters. Craft
            // experience, renown and chapters are not period counters and stay.
            if (p.PeriodId == period) return;
            p.PeriodId = period;
            p.Made.Clear();
            p.Upgrades = 0;
            p.Worn = 0;
            p.OrderRewards = 0;
            p.StackXp = 0;
            Dirty = true;
        }

        public Outcome OnCraft(PathSettings s, string key, string name, string uid,
            string prefab, ItemKind kind, int tier, long period, long now, Random rng,
            string sealUid = null, bool masterpiece = false)
        {
            // Accepted stays false on every early return. A duplicate uid, a disabled craft or a
            // stack kind returns before For, so no profile is created; an item outside the
            // player's chosen craft is ignored after the period roll.
            var o = new Outcome();
            var craft = Crafts.Of(kind);
            if (!s.Enabled || !s.CraftEnabled(craft) || ItemClass.IsStack(kind)
                || string.IsNullOrEmpty(uid) || Items.ContainsKey(uid)) return o;
            var p = For(key, name);
            Roll(p, period);
            if (p.Craft != craft) return o;
            // The cap counts all crafts this period, summed over prefabs, and is checked before
            // the current craft is counted. A capped craft gets only a message and no item record,
            // so a later wear of it lands in Suspects.
            if (p.Made.Values.Sum() >= s.MaxCraftsPerPeriod)
            {
                o.Message = PathTexts.CraftCap(s.MaxCraftsPerPeriod);
                return o;
            }
            var prog = p.Of(craft);
            var chapter = prog.Chapters;
            // Full experience goes to the first DailyFullCrafts copies of each prefab per period.
            // Example: with DailyFullCrafts 2, CraftXpPerTier 10 and tier 4, the first two crafts
            // of one prefab give 40 each and the third gives 0, but it is still recorded and can
            // still roll a grade.
            p.Made.TryGetValue(prefab, out int made);
            p.Made[prefab] = made + 1;
            o.Xp = made < s.DailyFullCrafts ? s.CraftXpPerTier * tier : 0;

            // A masterpiece needs the caller's masterpiece flag, a prepared name, the third
            // chapter, a passed cooldown, a positive clamped percent and at least two affixes for
            // the kind. Both affixes get the full clamped value, the prepared name is consumed and
            // the cooldown restarts from now.
            float maxAffix = Affixes.Clamp(s.MasterpiecePercent, s.MaxAffixPercent);
            if (masterpiece && p.MasterpieceName != "" && chapter >= Masterpieces.Rank
                && now >= NextMasterpieceAt(s, p) && maxAffix > 0f && Affixes.Available(kind).Length >= 2)
            {
                var pair = Affixes.PickTwo(kind, rng);
                o.Grade = Grade.Masterpiece;
                o.Affix = pair[0]; o.Affix2 = pair[1]; o.Value = maxAffix; o.Value2 = maxAffix;
                o.MasterpieceName = p.MasterpieceName;
                o.Trophy = Masterpieces.TrophyFor(tier);
                p.LastMasterpiece = now;
                p.MasterpieceName = "";
                o.Announcements.Add(PathTexts.Masterpiece(p.Name, o.MasterpieceName));
                o.Masterpieces.Add(new MasterpieceChronicle
                    { Prefab = prefab, Name = o.MasterpieceName, CrafterKey = key, CrafterName = p.Name });
            }
            else
            {
                // A seal is looked at only when the Fine percent stays above zero after clamping.
                // TakeSeal consumes it only when its tier matches, and a spent seal forces Fine
                // instead of a random roll.
                bool sealed_ = Affixes.Clamp(s.FinePercent, s.MaxAffixPercent) > 0f && TakeSeal(sealUid, tier, key, now);
                o.Grade = sealed_ ? Grade.Fine : QualityRoll.Roll(chapter, s, rng);
                if (sealed_) o.SealUsed = sealUid;
                // Any grade above Common picks one random affix. If the clamped percent for that
                // grade is zero, the item falls back to Common with no affix, even when a seal was
                // spent.
                if (o.Grade != Grade.Common)
                {
                    var pool = Affixes.Available(kind);
                    o.Affix = pool[rng.Next(pool.Length)];
                    o.Value = Affixes.Clamp(o.Grade == Grade.Fine ? s.FinePercent : s.GoodPercent, s.MaxAffixPercent);
                    if (o.Value <= 0f)
                    {
                        o.Grade = Grade.Common;
                        o.Affix = Affix.None;
                    }
                }
            }
            o.Stamp = Ranks.Stamp(craft, chapter, p.Name);
            o.Accepted = true;

            // The record is stored even for a Common grade or zero experience; OnWorn needs it to
            // pay the crafter later.
            Items[uid] = new ItemRecord
            {
                Uid = uid, Crafter = key, Prefab = prefab, Craft = craft,
                Grade = o.Grade, Affix = o.Affix, Value = o.Value,
                Affix2 = o.Affix2, Value2 = o.Value2, MasterpieceName = o.MasterpieceName,
                Tier = tier, Created = now
            };
            prog.Xp += o.Xp;
            // Experience is added before Advance, so a craft that crosses a rank can complete one
            // or more chapters in the same call.
            o.Events.AddRange(Advance(s, p, craft));
            o.Message = PathTexts.Crafted(o, craft, prog, s);
            Dirty = true;
            return o;
        }

        /// <summary>
        /// Upgrades have no per-prefab count: the first DailyFullUpgrades upgrades in a period give
        /// UpgradeXpPerTier × tier × levels, and later ones give nothing but are still accepted.
        /// Example: 5 per tier, tier 3 and two levels give 30.
        /// </summary>
        public Outcome OnUpgrade(PathSettings s, string key, string name, ItemKind kind, int tier, int levels, long period)
        {
            var o = new Outcome();
            var craft = Crafts.Of(kind);
            if (!s.Enabled || !s.CraftEnabled(craft) || ItemClass.IsStack(kind) || levels < 1) return o;
            var p = For(key, name);
            Roll(p, period);
            if (p.Craft != craft) return o;
            var prog = p.Of(craft);
            bool full = p.Upgrades < s.DailyFullUpgrades;
            p.Upgrades++;
            o.Accepted = true;
            o.Xp = full ? s.UpgradeXpPerTier * tier * levels : 0;
            prog.Xp += o.Xp;
            o.Events.AddRange(Advance(s, p, craft));
            o.Message = o.Xp > 0
                ? $"Ремесло: +{o.Xp} опыта за улучшение ({PathTexts.Progress(craft, prog, s)})"
                : $"Ремесло: опыт за улучшения на этот период исчерпан ({s.DailyFullUpgrades})";
            Dirty = true;
            return o;
        }

        /// <summary>
        /// Unknown uids are only logged as suspects. For known items, order fulfilment is tried
        /// first. The crafter is then paid once per item: only for the first wearer, only when that
        /// wearer is a different player from the crafter, and only while the crafter still has a
        /// profile.
        /// </summary>
        public Outcome OnWorn(PathSettings s, string uid, string wearerKey, string wearerName, long period, long now)
        {
            var o = new Outcome();
            if (!s.Enabled || string.IsNullOrEmpty(uid)) return o;
            if (!Items.TryGetValue(uid, out ItemRecord rec))
            {
                if (!Suspects.ContainsKey(uid) && Suspects.Count < MaxSuspects)
                {
                    Suspects[uid] = new SuspectRecord { Uid = uid, Key = wearerKey, Name = wearerName ?? "", Seen = now };
                    Dirty = true;
                }
                return o;
            }
            FulfilOrder(s, rec, wearerKey, period, now, o);
            // PlayerOf with AltsAreOthers decides whether two character keys count as one player;
            // wearing your own item, or an item someone has already worn, earns nothing here.
            if (rec.Wearer != "" || Profile.PlayerOf(rec.Crafter, s.AltsAreOthers) == Profile.PlayerOf(wearerKey, s.AltsAreOthers)
                || !Profiles.TryGetValue(rec.Crafter, out var crafter)) return o;
            rec.Wearer = wearerKey;
            Roll(crafter, period);
            // Renown is paid even when the crafter has since switched craft. Experience needs the
            // crafter to still practise the item's craft and to be under DailyWornBonuses, counted
            // in the crafter's own period after Roll.
            crafter.Renown += s.WornRenown;
            if (crafter.Craft == rec.Craft && s.CraftEnabled(rec.Craft))
            {
                var prog = crafter.Of(rec.Craft);
                if (crafter.Worn < s.DailyWornBonuses)
                {
                    crafter.Worn++;
                    o.Xp = s.WornXpPerTier * rec.Tier;
                    prog.Xp += o.Xp;
                }
                o.Events.AddRange(Advance(s, crafter, rec.Craft));
            }
            o.Accepted = true;
            o.CrafterKey = crafter.Key;
            o.Message = $"{wearerName} носит ваше изделие: +{s.WornRenown} Славы" + (o.Xp > 0 ? $", +{o.Xp} опыта" : "");
            Dirty = true;
            return o;
        }

        /// <summary>
        /// Same as the overload below, with the chapter events discarded.
        /// </summary>
        public string Choose(PathSettings s, string key, string name, Craft craft, long now) =>
            Choose(s, key, name, craft, now, out _);

        /// <summary>
        /// A first choice has no cooldown; a switch waits SwitchCooldownSeconds from the last
        /// choice, and choosing the current craft changes nothing.
        /// </summary>
        public string Choose(PathSettings s, string key, string name, Craft craft, long now, out List<ChapterEvent> events)
        {
            events = new List<ChapterEvent>();
            if (craft == Craft.None) return "Неизвестное ремесло: " + Crafts.CodeList() + ".";
            if (!s.CraftEnabled(craft)) return "Ремесло «" + Crafts.Name(craft) + "» на сервере выключено.";
            var p = For(key, name);
            if (p.Craft == craft) return "Ваше ремесло уже — " + Crafts.Name(craft) + ".";
            if (p.Craft != Craft.None)
            {
                long until = p.SwitchedAt + s.SwitchCooldownSeconds;
                if (now < until) return "Сменить ремесло можно после " + PathTexts.Date(until, s.ResetOffsetHours) + ".";
                var old = p.Of(p.Craft);
                var next = p.Of(craft);
                // The new craft keeps the greater of its own experience and SwitchKeepPercent of
                // the old craft's; the old craft drops to zero but keeps its chapters. Example:
                // old 5000 and keep 40 carry 2000, but a new craft already at 2500 keeps 2500. The
                // long cast keeps the product from overflowing int.
                next.Xp = Math.Max(next.Xp, (int)((long)old.Xp * s.SwitchKeepPercent / 100));
                old.Xp = 0;
            }
            p.Craft = craft;
            p.MasterpieceName = ""; // готовился под старое ремесло
            p.SwitchedAt = now;
            Dirty = true;
            // Advance runs for the new craft, so carried experience can complete chapters at once.
            events = Advance(s, p, craft);
            return "Ваше ремесло — " + Crafts.Name(craft) + ". Сменить можно будет после "
                + PathTexts.Date(now + s.SwitchCooldownSeconds, s.ResetOffsetHours) + ".";
        }

        // выбрать можно только высшую полученную ступень титула
        public string SetTitle(string key, string code)
        {
            // An empty code clears the title. Titles.Earned and Titles.Highest decide eligibility,
            // and a lower step of an earned title is refused with the highest step's name.
            if (!Profiles.TryGetValue(key, out var p)) return "Титулов пока нет.";
            if (string.IsNullOrEmpty(code))
            {
                p.Title = "";
                Dirty = true;
                return "Титул снят.";
            }
            if (!Titles.Earned(p, code)) return "Этот титул ещё не получен.";
            string best = Titles.Highest(p, code);
            if (Titles.Normalize(code) != best) return "Доступна только высшая ступень этого титула — " + Titles.Name(best) + ".";
            p.Title = best;
            Dirty = true;
            return "Ваш титул — " + Titles.Name(p.Title) + ".";
        }

        // персонаж для админ-команд: платформенный ключ целиком, иначе по имени; тёзка — отказ
        public Profile Find(string query, out string error)
        {
            // Lookup order is the exact key, then a case-insensitive name. Two profiles with the
            // same name are refused, and their keys are listed so the admin can pick one.
            error = null;
            query = (query ?? "").Trim();
            if (query == "") { error = "укажите персонажа: имя или ключ <platform id>/<имя>"; return null; }
            if (Profiles.TryGetValue(query, out var p)) return p;
            var hits = Profiles.Values.Where(m => string.Equals(m.Name, query, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 1) return hits[0];
            error = hits.Count == 0
                ? $"персонаж «{query}» не найден"
                : "несколько персонажей с таким именем, укажите ключ: " + string.Join(", ", hits.Select(m => m.Key));
            return null;
        }

        /// <summary>
        /// Experience is clamped at zero, and lowering it never removes chapters. Chapters advance
        /// only for the profile's current craft, so experience added to another craft takes effect
        /// in Advance only after the player switches to it.
        /// </summary>
        public string AdminXp(PathSettings s, Profile p, Craft craft, int delta, out List<ChapterEvent> events)
        {
            events = new List<ChapterEvent>();
            if (craft == Craft.None) return "ремесло: smith, armorer, fletcher или herbalist";
            var prog = p.Of(craft);
            prog.Xp = Math.Max(0, prog.Xp + delta);
            Dirty = true;
            if (craft == p.Craft) events = Advance(s, p, craft);
            return $"{p.Name}: {Crafts.Name(craft)} — {prog.Xp} опыта"
                + (events.Count > 0 ? $", завершено глав: {events.Count}" : "");
        }

        // опыт, главы, Слава и титул остаются
        public string AdminReset(Profile p)
        {
            // SwitchedAt set to zero makes the next Choose skip the cooldown; per-craft progress
            // stays in the profile.
            p.Craft = Craft.None;
            p.MasterpieceName = "";
            p.SwitchedAt = 0;
            Dirty = true;
            return p.Name + ": ремесло снято, выбрать можно сразу; опыт, главы, Слава и титул сохранены";
        }

        // опыта может хватить сразу на несколько глав: каждая объявляется и получает награду
        internal List<ChapterEvent> Advance(PathSettings s, Profile p, Craft craft)
        {
            // Completes chapters one at a time, up to three. The next chapter n needs experience
            // of at least RankXp[n] and the Chapters.MetFor conditions on this player's items; the
            // first failure stops the loop. Renown comes from ChapterRenown[n - 1]. Example: at
            // chapter 0, with experience above RankXp[1] and RankXp[2] and both conditions met,
            // one call yields two events and both rewards.
            var done = new List<ChapterEvent>();
            var prog = p.Of(craft);
            while (prog.Chapters < Chapters.Count)
            {
                int n = prog.Chapters + 1;
                if (prog.Xp < s.RankXp[n]) break;
                if (!Chapters.MetFor(p, craft, n, Items.Values, s.AltsAreOthers)) break;
                prog.Chapters = n;
                int reward = s.ChapterRenown[n - 1];
                p.Renown += reward;
                done.Add(new ChapterEvent
                {
                    Key = p.Key, Name = p.Name, Craft = craft, Chapter = n, Renown = reward
                });
            }
            // Titles are recomputed only when at least one chapter was completed.
            if (done.Count > 0 && Titles.Upgrade(p)) Dirty = true;
            return done;
        }

        /// <summary>
        /// Only victories in the two configured dome trials count. For a player id with no bound
        /// profile the win is queued; it is dropped instead when PendingDeedsMax is zero or less,
        /// and when the queue overflows the oldest entries go, each counted in Dropped.
        /// </summary>
        public DeedOutcome TrialDeed(PathSettings s, string kind, string id, string result,
            long playerId, string name, long now)
        {
            var o = new DeedOutcome();
            if (DomeOff || !s.Enabled || playerId == 0 || kind != "trial" || result != "victory"
                || string.IsNullOrEmpty(id) || (id != s.DomeTrial && id != s.DomePlusTrial)) return o;
            var p = ByPlayerId(playerId);
            if (p == null)
            {
                if (s.PendingDeedsMax <= 0) { o.Dropped = 1; return o; }
                PendingTrials.Add(new PendingTrial { PlayerId = playerId, Id = id, Time = now, Name = Fields.Clean(name) });
                while (PendingTrials.Count > s.PendingDeedsMax) { PendingTrials.RemoveAt(0); o.Dropped++; }
                o.Queued = true;
                Dirty = true;
                return o;
            }
            DomeWin(s, p, id == s.DomePlusTrial, o);
            return o;
        }

        /// <summary>
        /// Queued entries are removed before they are replayed; entries whose id no longer matches
        /// either configured trial are discarded without effect.
        /// </summary>
        internal void DomeBind(PathSettings s, Profile p, long playerId, DeedOutcome o)
        {
            if (DomeOff) return;
            var mine = PendingTrials.Where(t => t.PlayerId == playerId).ToList();
            if (mine.Count == 0) return;
            PendingTrials.RemoveAll(t => t.PlayerId == playerId);
            Dirty = true;
            foreach (var t in mine)
                if (t.Id == s.DomePlusTrial || t.Id == s.DomeTrial)
                    DomeWin(s, p, t.Id == s.DomePlusTrial, o);
        }

        /// <summary>
        /// Counts the win and raises the dome level to 1 for the normal trial or 2 for the plus
        /// trial.
        /// </summary>
        private void DomeWin(PathSettings s, Profile p, bool plus, DeedOutcome o)
        {
            if (plus) p.KellPlusWins++; else p.KellWins++;
            Dirty = true;
            o.Applied = true;
            o.MarkProfile(p.Key);
            DomeRaise(s, p, plus ? 2 : 1, o);
        }

        /// <summary>
        /// Levels only rise: a normal win after a plus win leaves level 2, and a repeat at the same
        /// level returns false with no message. The first level sends the issued text and a later
        /// rise sends the raised text, which also takes into account whether a dome is already
        /// bound.
        /// </summary>
        private bool DomeRaise(PathSettings s, Profile p, int level, DeedOutcome o)
        {
            if (p.DomeLevel >= level) return false;
            int from = p.DomeLevel;
            p.DomeLevel = level;
            Dirty = true;
            o.MarkProfile(p.Key);
            if (s.DomeRight != "")
            {
                int r = Dome.Radius(s, level);
                o.Messages.Add(new KeyValuePair<string, string>(p.Key, from == 0
                    ? Dome.RightIssued(s.DomeRight, r)
                    : Dome.RightRaised(s.DomeRight, r, p.DomeKey != "")));
            }
            return true;
        }

        /// <summary>
        /// Null means the generator may be bound; otherwise the reply of the first failing check
        /// comes back: feature, generator, right, own build, one dome per player, or held by
        /// someone.
        /// </summary>
        public string DomeCanConsecrate(PathSettings s, Profile p, bool isGenerator, bool ownBuild, string existingKey)
        {
            if (DomeOff || s.DomeRight == "" || !s.Enabled) return Dome.Off();
            if (!isGenerator) return Dome.NotGenerator();
            if (p.DomeLevel <= 0) return Dome.NoRight();
            if (!ownBuild) return Dome.NotOwnBuild();
            if (p.DomeKey != "") return Dome.AlreadyHave(s.DomeRight);
            if (DomeHeld(existingKey)) return Dome.AlreadyHeld();
            return null;
        }

        /// <summary>
        /// Rechecks level, free slot, key format and holder before binding, and returns an empty
        /// outcome on any failure.
        /// </summary>
        public DeedOutcome DomeConsecrated(PathSettings s, Profile p, string key)
        {
            var o = new DeedOutcome();
            if (DomeOff || s.DomeRight == "" || string.IsNullOrEmpty(key)
                || !Sea.TryParseShipKey(key, out _, out _) || p.DomeLevel <= 0 || p.DomeKey != "" || DomeHeld(key)) return o;
            p.DomeKey = key;
            Dirty = true;
            o.Applied = true;
            o.Announcements.Add(Dome.Consecrated(p.Name, s.DomeRight));
            o.MarkProfile(p.Key);
            return o;
        }

        /// <summary>
        /// Unbinds the dome from every profile holding the key, so each holder may consecrate
        /// again; ToList takes a snapshot first.
        /// </summary>
        public DeedOutcome DomeLost(string key)
        {
            var o = new DeedOutcome();
            if (DomeOff || string.IsNullOrEmpty(key)) return o;
            foreach (var p in Profiles.Values.Where(p => p.DomeKey == key).ToList())
            {
                p.DomeKey = "";
                Dirty = true;
                o.Applied = true;
                o.Messages.Add(new KeyValuePair<string, string>(p.Key, Dome.Lost()));
                o.MarkProfile(p.Key);
            }
            return o;
        }

        public bool DomeHeld(string key)
        {
            return !DomeOff && !string.IsNullOrEmpty(key) && Profiles.Values.Any(p => p.DomeKey == key);
        }

        public Profile DomeHolder(string key)
        {
            return DomeOff || string.IsNullOrEmpty(key) ? null : Profiles.Values.FirstOrDefault(p => p.DomeKey == key);
        }

        public List<string> DomeKeys()
        {
            return DomeOff ? new List<string>()
                : Profiles.Values.Where(p => p.DomeKey != "").Select(p => p.DomeKey).Distinct().ToList();
        }

        /// <summary>
        /// Level 2 or higher gets the plus reward and level 1 the normal one; no level or no
        /// profile gets an empty reward.
        /// </summary>
        public string DomeRewardFor(PathSettings s, Profile p)
        {
            return p != null && p.DomeLevel > 0 ? (p.DomeLevel >= 2 ? s.DomePlusReward : s.DomeReward) : "";
        }

        /// <summary>
        /// grant and plus raise the level to 1 or 2 and never lower it; free unbinds the dome; wins
        /// and pluswins overwrite a counter with n when n is not negative, without changing the
        /// level. Any other verb does nothing and leaves Applied false.
        /// </summary>
        public DeedOutcome AdminDome(PathSettings s, Profile p, string verb, int n)
        {
            var o = new DeedOutcome();
            if (DomeOff) return o;
            switch (verb)
            {
                case "grant": o.Applied = DomeRaise(s, p, 1, o); break;
                case "plus": o.Applied = DomeRaise(s, p, 2, o); break;
                case "free":
                    if (p.DomeKey != "") { p.DomeKey = ""; Dirty = true; o.Applied = true; o.MarkProfile(p.Key); }
                    break;
                case "wins":
                case "pluswins":
                    if (n >= 0)
                    {
                        if (verb == "wins") p.KellWins = n; else p.KellPlusWins = n;
                        Dirty = true;
                        o.Applied = true;
                        o.MarkProfile(p.Key);
                    }
                    break;
            }
            return o;
        }

        /// <summary>
        /// Zero when no masterpiece was ever made, so there is no wait; otherwise the last one plus
        /// MasterpieceCooldownDays in seconds. Example: 7 days after a masterpiece at time T gives
        /// T + 604800; fractional seconds are truncated.
        /// </summary>
        public static long NextMasterpieceAt(PathSettings s, Profile p)
        {
            return p.LastMasterpiece == 0 ? 0 : p.LastMasterpiece + (long)(s.MasterpieceCooldownDays * 86400d);
        }

        /// <summary>
        /// Stores a cleaned name, which the next qualifying OnCraft with the masterpiece flag
        /// consumes. Creates the profile if needed. Refused when masterpieces are off, for
        /// herbalists, below the third chapter, or during the cooldown; a null from
        /// Masterpieces.CleanName means the raw name was rejected.
        /// </summary>
        public string PrepareMasterpiece(PathSettings s, string key, string name, string raw, long now)
        {
            var p = For(key, name);
            if (!(s.MasterpiecePercent > 0f)) return "Шедевры на сервере выключены.";
            if (p.Craft == Craft.Herbalist) return "Знахарь не создаёт Шедевров: еда и медовухи не несут клейма.";
            if (p.Craft == Craft.None || p.Of(p.Craft).Chapters < Masterpieces.Rank)
                return "Шедевр может создать только Великий мастер своего ремесла.";
            long next = NextMasterpieceAt(s, p);
            if (now < next) return "Следующий Шедевр — после " + PathTexts.Date(next, s.ResetOffsetHours) + ".";
            string clean = Masterpieces.CleanName(raw);
            if (clean == null) return $"Имя Шедевра: 1–{Masterpieces.MaxNameLength} символа — буквы, цифры, пробел, дефис.";
            p.MasterpieceName = clean;
            Dirty = true;
            return "Шедевр «" + clean + "» готов: создайте изделие своего ремесла с трофеем босса его биома в сумке.";
        }

        // отмена не тратит срок: ожидание считается от созданного Шедевра
        public string CancelMasterpiece(string key)
        {
            // Only clears the prepared name; LastMasterpiece is left untouched.
            if (!Profiles.TryGetValue(key, out Profile p) || p.MasterpieceName == "") return "Шедевр не готовился.";
            p.MasterpieceName = "";
            Dirty = true;
            return "Подготовка Шедевра снята.";
        }

        /// <summary>
        /// Clears both the cooldown and any prepared name.
        /// </summary>
        public string AdminMasterpieceReset(Profile p)
        {
            p.LastMasterpiece = 0;
            p.MasterpieceName = "";
            Dirty = true;
            return p.Name + ": ожидание Шедевра снято";
        }

        // нет профиля или имени — показывается ключ
        public string NameOf(string key)
        {
            return string.IsNullOrEmpty(key) ? ""
                : (Profiles.TryGetValue(key, out Profile p) && p.Name != "" ? p.Name : key);
        }

        // заказ создаётся неоплаченным
        public string OrderNew(PathSettings s, string key, string name, string prefab, Craft craft,
            int tier, Grade minGrade, int coins, string masterName, long now, out OrderRecord order)
        {
            // Checks, in order: orders enabled, a craft with items, an enabled craft, a grade from
            // Common to Fine, the coin range, and the customer's count of Unpaid plus Open orders.
            // A named master must match exactly one profile of that craft by case-insensitive name
            // and be a different player. On success the order is stored Unpaid with a fresh token,
            // the tier clamped to 1..7 and the customer's profile ensured, and the reply is empty.
            order = null;
            if (!s.OrdersEnabled) return PathTexts.OrdersOff;
            if (craft == Craft.None || !Crafts.HasItems(craft) || string.IsNullOrEmpty(prefab))
                return "Это изделие не заказывается: только оружие, инструменты, щиты, броня, луки и арбалеты ремёсел «Пути».";
            if (!s.CraftEnabled(craft)) return "Ремесло «" + Crafts.Name(craft) + "» на сервере выключено: заказать изделие нельзя.";
            if (minGrade < Grade.Common || minGrade > Grade.Fine) return "Качество заказа: Обычное, Добротное или Отменное (Шедевр не заказывается).";
            if (coins < s.OrderMinCoins || coins > s.OrderMaxCoins) return $"Плата — от {s.OrderMinCoins} до {s.OrderMaxCoins} монет.";
            if (Orders.Values.Count(o => o.Customer == key && (o.State == OrderState.Unpaid || o.State == OrderState.Open)) >= s.OrderMaxOpen)
                return $"Незакрытых заказов не больше {s.OrderMaxOpen}: дождитесь выполнения или отмените заказ.";

            string master = "";
            string query = (masterName ?? "").Trim();
            if (query != "")
            {
                var hits = Profiles.Values.Where(p => p.Craft == craft
                    && string.Equals(p.Name, query, StringComparison.OrdinalIgnoreCase)).ToList();
                if (hits.Count != 1)
                    return hits.Count == 0
                        ? $"Мастер «{query}» ({Crafts.Name(craft)}) не найден."
                        : "Мастеров с именем «" + query + "» несколько: оставьте поле мастера пустым.";
                if (Profile.PlayerOf(hits[0].Key, s.AltsAreOthers) == Profile.PlayerOf(key, s.AltsAreOthers))
                    return "Свой заказ выполнить нельзя: назовите другого мастера.";
                master = hits[0].Key;
            }

            For(key, name);
            order = new OrderRecord
            {
                Id = NextOrderId++,
                Customer = key, Prefab = prefab, Tier = Math.Max(1, Math.Min(Tiers.Max, tier)),
                Craft = craft, MinGrade = minGrade, Coins = coins, Master = master,
                Created = now, State = OrderState.Unpaid, Token = NewUid()
            };
            Orders[order.Id] = order;
            Dirty = true;
            return "";
        }

        // открытие заказа — только после списания: сколько бы раз ни пришла команда оплаты, плата одна
        public string OrderPaid(PathSettings s, string key, int id, string token, long now, out OrderPayment result)
        {
            // Requires a matching customer and token and ignores a mismatch silently. An Unpaid
            // order becomes Open. An order already closed as UnpaidExpired is cancelled and
            // refunded, because its coins arrived after all. Any other state is reported as not
            // awaiting payment, so a repeated command for an Open order opens nothing twice.
            result = OrderPayment.Ignored;
            if (!Orders.TryGetValue(id, out OrderRecord o)
                || o.Customer != key || o.Token != (token ?? "")) return "";
            if (o.State == OrderState.UnpaidExpired)
            {
                // деньги уже списаны, а окно истекло: заказ закрывается, монеты возвращаются заказчику
                Close(o, OrderState.Cancelled, now);
                AddPayout(o, o.Customer, true, now);
                result = OrderPayment.Refunded;
                return $"Заказ {PathTexts.OrderTitle(o, ItemName(o.Prefab))} истёк: оплата не пришла за {MasterOrders.UnpaidSeconds / 60} минут. "
                     + $"{o.Coins} монет вернутся в сумку.";
            }
            if (o.State != OrderState.Unpaid)
            {
                result = OrderPayment.NotAwaiting;
                return $"Заказ №{id} не ждёт оплаты.";
            }
            o.State = OrderState.Open;
            result = OrderPayment.Paid;
            Dirty = true;
            return $"Заказ {PathTexts.OrderTitle(o, ItemName(o.Prefab))} открыт: плата {o.Coins} монет в залоге, срок — до "
                 + PathTexts.Date(MasterOrders.ExpiresAt(s, o), s.ResetOffsetHours) + ".";
        }

        /// <summary>
        /// A master may take an Open order of their own craft when it is not their own player's
        /// order, is not addressed to someone else, is not already held, and they hold fewer than
        /// OrderMaxTaken. MasterOrders.TakerOf decides whether an earlier take is still in force,
        /// so an expired take counts as free.
        /// </summary>
        public string OrderTake(PathSettings s, string key, string name, int id, long now)
        {
            if (!s.OrdersEnabled) return PathTexts.OrdersOff;
            if (!Orders.TryGetValue(id, out OrderRecord o) || o.State != OrderState.Open) return $"Заказ №{id} не открыт.";
            if (For(key, name).Craft != o.Craft) return "Этот заказ — для ремесла «" + Crafts.Name(o.Craft) + "».";
            if (Profile.PlayerOf(o.Customer, s.AltsAreOthers) == Profile.PlayerOf(key, s.AltsAreOthers))
                return "Свой заказ взять нельзя.";
            if (o.Master != "" && o.Master != key) return $"Заказ №{id} адресован другому мастеру.";
            string taker = MasterOrders.TakerOf(s, o, now);
            if (taker == key) return $"Заказ №{id} уже ваш.";
            if (taker != "") return $"Заказ №{id} уже взят другим мастером.";
            if (Orders.Values.Count(x => MasterOrders.TakerOf(s, x, now) == key) >= s.OrderMaxTaken)
                return $"Взятых заказов не больше {s.OrderMaxTaken}.";
            o.TakenBy = key;
            o.TakenAt = now;
            Dirty = true;
            return "Заказ " + PathTexts.OrderTitle(o, ItemName(o.Prefab)) + " ваш до " + PathTexts.Date(MasterOrders.TakeEndsAt(s, o), s.ResetOffsetHours)
                 + ": создайте изделие и передайте заказчику — заказ выполнится, когда он его наденет.";
        }

        /// <summary>
        /// Only the current taker can release the order; it stays Open.
        /// </summary>
        public string OrderDrop(PathSettings s, string key, int id, long now)
        {
            if (!Orders.TryGetValue(id, out OrderRecord o) || MasterOrders.TakerOf(s, o, now) != key)
                return $"Заказ №{id} не взят вами.";
            o.TakenBy = "";
            o.TakenAt = 0;
            Dirty = true;
            return $"Вы отказались от заказа №{id}: он снова открыт для всех.";
        }

        /// <summary>
        /// An Unpaid order closes as UnpaidExpired with no payout, and if payment arrives later,
        /// OrderPaid refunds it. A paid order cannot be cancelled while a master's take is in
        /// force; otherwise it closes as Cancelled with a refund payout.
        /// </summary>
        public string OrderCancel(PathSettings s, string key, int id, long now)
        {
            if (!Orders.TryGetValue(id, out OrderRecord o) || o.Customer != key || o.IsClosed)
                return $"Заказ №{id} не найден среди ваших открытых.";
            if (o.State == OrderState.Unpaid)
            {
                Close(o, OrderState.UnpaidExpired, now); // монет не тратил: закрывается без выплат
                return $"Заказ №{id} отменён.";
            }
            string taker = MasterOrders.TakerOf(s, o, now);
            if (taker != "")
                return $"Заказ №{id} взят мастером {NameOf(taker)} до " + PathTexts.Date(MasterOrders.TakeEndsAt(s, o), s.ResetOffsetHours) + ": отменить можно после.";
            Close(o, OrderState.Cancelled, now);
            AddPayout(o, o.Customer, true, now);
            return $"Заказ №{id} отменён: {o.Coins} монет вернутся в сумку.";
        }

        // отмена администратором: монеты возвращаются заказчику
        public string AdminOrderCancel(PathSettings s, int id, long now)
        {
            // Works like a customer cancel but ignores any master's take.
            if (!Orders.TryGetValue(id, out OrderRecord o)) return $"Заказ №{id} не найден.";
            if (o.IsClosed) return $"Заказ №{id} уже закрыт.";
            if (o.State == OrderState.Unpaid)
            {
                Close(o, OrderState.UnpaidExpired, now); // оплата не приходила: монет не было
                return $"Заказ №{id} не был оплачен — закрыт; если оплата придёт позже, монеты вернутся заказчику.";
            }
            Close(o, OrderState.Cancelled, now);
            AddPayout(o, o.Customer, true, now);
            return $"Заказ №{id} отменён администратором: {o.Coins} монет вернутся заказчику ({NameOf(o.Customer)}).";
        }

        /// <summary>
        /// Works on a snapshot, because closed orders are removed from the dictionary during the
        /// loop. Unpaid orders close as UnpaidExpired after 600 seconds; Open orders past ExpiresAt
        /// close as Expired with a refund; a take past TakeEndsAt is released; every other state
        /// counts as closed and is deleted 2678400 seconds (31 days) after ClosedAt. Returns notes
        /// for the affected customers and takers.
        /// </summary>
        public List<KeyValuePair<string, string>> ExpireOrders(PathSettings s, long now)
        {
            var notes = new List<KeyValuePair<string, string>>();
            foreach (OrderRecord o in Orders.Values.ToList())
            {
                if (o.State == OrderState.Unpaid)
                {
                    if (now - o.Created >= MasterOrders.UnpaidSeconds) Close(o, OrderState.UnpaidExpired, now);
                    continue;
                }
                if (o.State == OrderState.Open)
                {
                    if (now >= MasterOrders.ExpiresAt(s, o))
                    {
                        Close(o, OrderState.Expired, now);
                        AddPayout(o, o.Customer, true, now);
                        notes.Add(new KeyValuePair<string, string>(o.Customer,
                            $"Заказ {PathTexts.OrderTitle(o, ItemName(o.Prefab))} сгорел: срок истёк, {o.Coins} монет вернутся в сумку."));
                    }
                    else if (o.TakenBy != "" && now >= MasterOrders.TakeEndsAt(s, o))
                    {
                        notes.Add(new KeyValuePair<string, string>(o.TakenBy, $"Заказ №{o.Id}: закрепление истекло, заказ снова открыт для всех."));
                        o.TakenBy = "";
                        o.TakenAt = 0;
                        Dirty = true;
                    }
                }
                else if (now - o.ClosedAt >= MasterOrders.KeepClosedSeconds)
                {
                    Orders.Remove(o.Id);
                    Dirty = true;
                }
            }
            return notes;
        }

        /// <summary>
        /// Picks the wearer's matching Open order: same prefab, grade at least MinGrade, item made
        /// no earlier than the order. A take in force, or otherwise a named master, limits which
        /// crafter counts, and the crafter must be a different player from the customer. An item
        /// that has already fulfilled an order fulfils nothing more.
        /// </summary>
        private void FulfilOrder(PathSettings s, ItemRecord rec, string wearerKey, long period, long now, Outcome o)
        {
            // самый ранний подходящий заказ того, кто надел изделие
            OrderRecord match = null;
            foreach (OrderRecord order in Orders.Values)
            {
                if (order.ItemUid == rec.Uid) return;
                if (order.State != OrderState.Open || order.Customer != wearerKey || order.Prefab != rec.Prefab
                    || rec.Grade < order.MinGrade || rec.Created < order.Created) continue;
                // Dictionary order is not guaranteed, so the id comparison keeps the lowest-id
                // candidate whatever the iteration order.
                if (match != null && match.Id < order.Id) continue;
                string taker = MasterOrders.TakerOf(s, order, now);
                string reservedFor = taker != "" ? taker : order.Master;
                if (reservedFor != "" && rec.Crafter != reservedFor) continue;
                // свой персонаж заказчика — ни денег, ни работы, ни закрытия заказа из-за собственной шапки
                if (Profile.PlayerOf(rec.Crafter, s.AltsAreOthers) == Profile.PlayerOf(order.Customer, s.AltsAreOthers)) continue;
                match = order;
            }
            if (match == null) return;
            // The order closes and the master's payout is created before the profile lookup, so
            // the coins are owed even when the master has no profile.
            Close(match, OrderState.Done, now);
            match.ItemUid = rec.Uid;
            match.DoneBy = rec.Crafter;
            AddPayout(match, rec.Crafter, false, now);
            o.Order = match;
            string title = PathTexts.OrderTitle(match, ItemName(match.Prefab));
            if (!Profiles.TryGetValue(rec.Crafter, out Profile p))
            {
                // профиля мастера нет: монеты без Славы и опыта
                o.Notes.Add(new KeyValuePair<string, string>(match.Customer, "Заказ " + title + " выполнен."));
                return;
            }
            Roll(p, period);
            string text = $"плата {match.Coins} монет придёт в сумку";
            // Renown and experience for orders are capped per period by OrderRewardsPerDay; coins
            // are not. Example: 5 renown per tier and a tier 4 item give 20 renown. Experience
            // also needs the master to still practise the item's craft, and OrderDeedTier is set
            // only for rewarded items of tier 1..7.
            if (p.OrderRewards < s.OrderRewardsPerDay)
            {
                p.OrderRewards++;
                int renown = s.OrderRenownPerTier * rec.Tier;
                p.Renown += renown;
                if (renown > 0) text += $", +{renown} Славы";
                if (p.Craft == rec.Craft && s.CraftEnabled(rec.Craft))
                {
                    int xp = s.OrderXpPerTier * rec.Tier;
                    p.Of(rec.Craft).Xp += xp;
                    if (xp > 0) text += $", +{xp} опыта";
                    o.Events.AddRange(Advance(s, p, rec.Craft));
                }
                if (rec.Tier >= 1 && rec.Tier <= Tiers.Max) o.OrderDeedTier = rec.Tier;
            }
            else
                text += $"; награды за заказы на этот период исчерпаны ({s.OrderRewardsPerDay})";
            o.Notes.Add(new KeyValuePair<string, string>(p.Key, "Заказ " + title + " выполнен — " + NameOf(match.Customer) + " носит ваше изделие: " + text + "."));
            o.Notes.Add(new KeyValuePair<string, string>(match.Customer, $"Заказ {title} выполнен мастером {p.Name}: плата {match.Coins} монет передана мастеру."));
        }

        /// <summary>
        /// Oldest first, with ties broken by uid, so the listing order stays stable.
        /// </summary>
        public List<PayoutRecord> PayoutsFor(string key)
        {
            return Payouts.Values.Where(p => p.To == key).OrderBy(p => p.Created).ThenBy(p => p.Uid, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Only the recipient can take a payout. The record is removed so it cannot be taken twice,
        /// and the caller receives it to hand out the coins.
        /// </summary>
        public PayoutRecord TakePayout(string uid, string key)
        {
            if (!Payouts.TryGetValue(uid ?? "", out PayoutRecord p) || p.To != key) return null;
            Payouts.Remove(p.Uid); // забранные выплаты не хранятся
            Dirty = true;
            return p;
        }

        /// <summary>
        /// Only stamps state and time; creating any payout is up to the caller.
        /// </summary>
        private void Close(OrderRecord o, OrderState state, long now)
        {
            o.State = state;
            o.ClosedAt = now;
            Dirty = true;
        }

        /// <summary>
        /// Copies the order's coins, so a refund and a master's payment carry the same sum.
        /// </summary>
        private PayoutRecord AddPayout(OrderRecord o, string to, bool refund, long now)
        {
            var p = new PayoutRecord { Uid = NewUid(), Order = o.Id, To = to, Coins = o.Coins, Created = now, Refund = refund };
            Payouts[p.Uid] = p;
            Dirty = true;
            return p;
        }

        /// <summary>
        /// Adds the weight to the kind's kill count and pays HuntKillRenown per unit of weight;
        /// example: 3 renown and weight 2 give 6. The message shows the new total and the next
        /// threshold, and then any tiers reached are awarded.
        /// </summary>
        public DeedOutcome QuarryKill(PathSettings s, Profile p, QuarryKind kind, int weight, long now)
        {
            var o = new DeedOutcome();
            if (!s.Enabled || weight <= 0 || kind == null) return o;
            p.QuarryKills[kind.Index] += weight;
            int renown = s.HuntKillRenown * weight;
            p.Renown += renown;
            o.Applied = true;
            o.Messages.Add(new KeyValuePair<string, string>(p.Key,
                PathTexts.QuarryKill(kind, weight, renown, p.QuarryKills[kind.Index], Quarry.NextThreshold(p.QuarryKills[kind.Index], s.HuntThresholds))));
            Dirty = true;
            QuarryThresholds(s, p, now, o);
            return o;
        }

        /// <summary>
        /// Awards every tier passed since the last check, one at a time, so a jump across two
        /// thresholds pays and announces both HuntRenown entries. QuarryAwarded never falls, so
        /// tiers are not awarded again after kill counts are lowered.
        /// </summary>
        internal void QuarryThresholds(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            foreach (var kind in Quarry.Kinds)
            {
                int reached = Quarry.TierOf(p.QuarryKills[kind.Index], s.HuntThresholds);
                while (p.QuarryAwarded[kind.Index] < reached)
                {
                    int tier = ++p.QuarryAwarded[kind.Index];
                    p.Renown += s.HuntRenown[tier - 1];
                    o.Announcements.Add(PathTexts.QuarryTier(p.Name, kind, tier, p.QuarryKills[kind.Index]));
                    o.Chronicle.Add(new SagaChronicle { Quarry = kind.Index, Tier = tier, PlayerId = p.PlayerId, Name = p.Name });
                    Dirty = true;
                }
            }
            if (Titles.Upgrade(p)) Dirty = true;
        }

        /// <summary>
        /// Positive deltas go through QuarryKill with its renown and messages. Negative deltas only
        /// lower kills, clamped at zero, and leave awarded tiers and renown alone; zero does
        /// nothing.
        /// </summary>
        public DeedOutcome AdminQuarry(PathSettings s, Profile p, QuarryKind kind, int delta, long now)
        {
            var o = new DeedOutcome();
            if (delta > 0) return QuarryKill(s, p, kind, delta, now);
            if (delta < 0)
            {
                p.QuarryKills[kind.Index] = Math.Max(0, p.QuarryKills[kind.Index] + delta);
                Dirty = true;
            }
            return o;
        }

        /// <summary>
        /// Grants the raft right once. RaftGranted is set even when the profile already holds a
        /// right with the raft's id, and then no second copy is added.
        /// </summary>
        internal void RaftGrant(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            var ship = s.SeaShipRaft;
            if (RaftOff || ship == null || !s.Enabled || p.RaftGranted) return;
            p.RaftGranted = true;
            Dirty = true;
            if (p.SeaRights.Any(r => r.Id == ship.Id)) return; // право уже есть — не дублировать
            p.SeaRights.Add(new SeaRight { Id = ship.Id, Prefab = ship.Prefab, Name = ship.Name, Since = now });
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.RaftRightIssued(ship)));
            o.MarkProfile(p.Key);
        }

        /// <summary>
        /// Same rounding and filtering as CartPull; unlike cart distance, this title check does not
        /// depend on any right setting.
        /// </summary>
        public DeedOutcome RaftVoyage(PathSettings s, Profile p, float meters, long now)
        {
            var o = new DeedOutcome();
            long m = (long)Math.Round(meters);
            if (RaftOff || !s.Enabled || !(meters > 0f) || m <= 0) return o;
            p.RaftMeters += m;
            Dirty = true;
            RaftThreshold(s, p, now, o);
            return o;
        }

        /// <summary>
        /// One-time raft title, with the same rules as CartThreshold.
        /// </summary>
        internal void RaftThreshold(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            if (RaftOff || !s.Enabled || p.RaftAwarded || s.RaftTitleMeters <= 0 || p.RaftMeters < s.RaftTitleMeters) return;
            p.RaftAwarded = true;
            Dirty = true;
            o.Applied = true;
            o.Announcements.Add(PathTexts.RaftTitle(p.Name, p.RaftMeters));
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.RaftTitleHint()));
            o.MarkProfile(p.Key);
        }

        /// <summary>
        /// Refused when the raft right is already in SeaRights. Applied follows whether RaftGrant
        /// actually granted, so disabled settings report false.
        /// </summary>
        public DeedOutcome AdminRaftGrant(PathSettings s, Profile p, long now)
        {
            var o = new DeedOutcome();
            if (RaftOff || s.SeaShipRaft == null || p.SeaRights.Any(r => r.Id == s.SeaShipRaft.Id)) return o;
            p.RaftGranted = false; // выдать право, даже если игрок его уже потратил
            RaftGrant(s, p, now, o);
            o.Applied = p.RaftGranted;
            return o;
        }

        public DeedOutcome AdminRaftMeters(PathSettings s, Profile p, long delta, long now)
        {
            var o = new DeedOutcome();
            if (RaftOff) return o;
            p.RaftMeters = Math.Max(0, p.RaftMeters + delta);
            Dirty = true;
            RaftThreshold(s, p, now, o);
            return o;
        }

        public DeedOutcome AdminRaftTitle(Profile p)
        {
            var o = new DeedOutcome();
            if (RaftOff || p.RaftAwarded) return o;
            p.RaftAwarded = true;
            Dirty = true;
            o.Applied = true;
            o.Announcements.Add(PathTexts.RaftTitle(p.Name, p.RaftMeters));
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.RaftTitleHint()));
            o.MarkProfile(p.Key);
            return o;
        }

        /// <summary>
        /// Total sea distance is kept in meters, and reaching SeaVoyageKm kilometres completes sea
        /// chapter 1; 50 km needs 50000 m. SeaDeed ignores a chapter already in the mask, so later
        /// voyages return an empty outcome.
        /// </summary>
        public DeedOutcome SeaVoyage(PathSettings s, Profile p, float meters, long now)
        {
            long m = (long)Math.Round(meters);
            if (!s.Enabled || !(meters > 0f) || m <= 0) return new DeedOutcome();
            p.SeaMeters += m;
            Dirty = true;
            return p.SeaMeters >= s.SeaVoyageKm * 1000.0 ? SeaDeed(s, p, Sea.Voyage, now) : new DeedOutcome();
        }

        /// <summary>
        /// Zero means a rune may be removed now. Otherwise the wait ends one swap period after the
        /// last removal, but never later than one swap period from now. Example: 24 hours and a
        /// removal at T give T + 86400.
        /// </summary>
        public static long NextRuneRemovalAt(PathSettings s, Profile p, long now)
        {
            if (p.RuneRemovedAt == 0 || s.RuneSwapHours <= 0) return 0;
            long swap = (long)(s.RuneSwapHours * 3600.0);
            return Math.Min(p.RuneRemovedAt + swap, now + swap);
        }

        /// <summary>
        /// Checks, in order: feature, known rune, not already active, unlocked, enabled, and a free
        /// slot. The reply describes the effect at the strength for level 2 or above.
        /// </summary>
        public string RuneOn(PathSettings s, string key, string name, string code, long now)
        {
            if (!s.RunesEnabled) return "Руны судьбы на сервере выключены.";
            var rune = Runes.Find(code);
            if (rune == null) return "Неизвестная руна.";
            var p = For(key, name);
            if (p.ActiveRunes.Contains(rune.Code)) return "Руна «" + rune.Name + "» уже стоит.";
            int level = Runes.Level(p, rune, s);
            if (level == 0) return "Руна «" + rune.Name + "» ещё закрыта: " + Runes.Condition(rune) + ".";
            if (!Runes.Enabled(s, rune)) return "Руна «" + rune.Name + "» на сервере выключена.";
            if (p.ActiveRunes.Count >= s.RuneSlots)
                return $"Все места заняты ({s.RuneSlots}): сначала снимите руну.";
            p.ActiveRunes.Add(rune.Code);
            Dirty = true;
            return "Руна «" + rune.Name + "» поставлена: "
                + Runes.Effect(rune, Runes.Value(s, rune, level >= 2), level >= 2) + ".";
        }

        /// <summary>
        /// Only removing a rune that Runes.Effective counts stamps RuneRemovedAt and obeys the swap
        /// wait; an active rune that is not effective comes off freely.
        /// </summary>
        public string RuneOff(PathSettings s, string key, string code, long now)
        {
            var rune = Runes.Find(code);
            if (rune == null || !Profiles.TryGetValue(key, out Profile p) || !p.ActiveRunes.Contains(rune.Code))
                return "Эта руна не стоит.";
            bool effective = Runes.Effective(p, s).Contains(rune);
            if (effective)
            {
                long until = NextRuneRemovalAt(s, p, now);
                if (now < until) return "Снять руну можно после " + PathTexts.Date(until, s.ResetOffsetHours) + ".";
                p.RuneRemovedAt = now;
            }
            p.ActiveRunes.Remove(rune.Code);
            Dirty = true;
            return "Руна «" + rune.Name + "» снята."
                + (effective && s.RuneSwapHours > 0
                    ? " Следующую можно снять после " + PathTexts.Date(NextRuneRemovalAt(s, p, now), s.ResetOffsetHours) + "."
                    : "");
        }

        // вестник рун: руна открылась впервые или усилилась
        public List<string> RuneNews(PathSettings s, string key)
        {
            // Reports each enabled rune whose level rose above the last reported level and stores
            // the new level, so each item of news is given once. A jump from 0 straight to 2
            // yields both the opened and the strengthened text; drops in level are not stored.
            var news = new List<string>();
            if (!s.RunesEnabled || !Profiles.TryGetValue(key, out Profile p)) return news;
            foreach (var rune in Runes.All)
            {
                int level = Runes.Level(p, rune, s);
                p.RunesSeen.TryGetValue(rune.Code, out int seen);
                if (level > seen && Runes.Enabled(s, rune))
                {
                    if (seen < 1) news.Add(PathTexts.RuneOpened(rune));
                    if (level >= 2) news.Add(PathTexts.RuneStrengthened(rune));
                    p.RunesSeen[rune.Code] = level;
                    Dirty = true;
                }
            }
            return news;
        }

        public string AdminRuneReset(Profile p)
        {
            p.RuneRemovedAt = 0;
            Dirty = true;
            return p.Name + ": срок смены рун снят";
        }

        /// <summary>
        /// Zero never counts as a bound id; BindPlayer strips an id from other profiles when it
        /// moves it.
        /// </summary>
        public Profile ByPlayerId(long playerId)
        {
            return playerId == 0 ? null : Profiles.Values.FirstOrDefault(p => p.PlayerId == playerId);
        }

        /// <summary>
        /// Deeds that Sagas.ChapterOf rejects are ignored. For an unbound id the deed is queued and
        /// bounded like trial wins; for a bound id the sea-dragon count is updated first, then the
        /// saga chapter.
        /// </summary>
        public DeedOutcome OnDeed(PathSettings s, string kind, int tier, string result, long playerId, string name, long now)
        {
            var o = new DeedOutcome();
            if (!s.Enabled || playerId == 0 || Sagas.ChapterOf(kind, tier, result) < 0) return o;
            var p = ByPlayerId(playerId);
            if (p == null)
            {
                if (s.PendingDeedsMax <= 0) { o.Dropped = 1; return o; }
                // The queued entry keeps no result; BindPlayer replays it as a victory.
                Pending.Add(new PendingDeed { PlayerId = playerId, Kind = kind, Tier = tier, Time = now, Name = name ?? "" });
                while (Pending.Count > s.PendingDeedsMax) { Pending.RemoveAt(0); o.Dropped++; }
                o.Queued = true;
                Dirty = true;
                return o;
            }
            WidowDeed(s, p, kind, now, o);
            ApplyDeed(s, p, Sagas.ChapterOf(kind, tier, result), tier, now, o, kind);
            return o;
        }

        // привязка персонажа к id игрока: отложенные подвиги зачитываются
        public DeedOutcome BindPlayer(PathSettings s, string key, string name, long playerId, long now)
        {
            // An id already bound to a key on another platform is refused with Conflict and a
            // seal-suspect entry keyed "id:" plus the id. On the same platform the id moves to
            // this key and older holders lose it. Queued deeds are then applied and every
            // threshold is rechecked, and each check grants only what its awarded flag still
            // lacks.
            var o = new DeedOutcome();
            if (playerId == 0) return o;
            var clash = Profiles.Values.FirstOrDefault(p => p.PlayerId == playerId && p.Key != key);
            if (clash != null && Profile.PlatformOf(clash.Key) != Profile.PlatformOf(key)) { o.Conflict = clash.Key; AddSealSuspect("id:" + Fields.L(playerId), key, "ID персонажа " + clash.Key, now); return o; }
            var p = For(key, name);
            if (p.PlayerId != playerId)
            {
                foreach (var old in Profiles.Values.Where(x => x.PlayerId == playerId && x != p)) old.PlayerId = 0;
                p.PlayerId = playerId;
                Dirty = true;
            }
            // Titles are rechecked even when the mod is disabled.
            if (Titles.Upgrade(p)) Dirty = true;

            // With the mod disabled, the binding is kept but no rewards are applied and queued
            // deeds stay queued.
            if (!s.Enabled) return o;
            var mine = Pending.Where(d => d.PlayerId == playerId).ToList();
            if (mine.Count > 0)
            {
                Pending.RemoveAll(d => d.PlayerId == playerId);
                Dirty = true;
                foreach (var d in mine)
                {
                    WidowDeed(s, p, d.Kind, now, o);
                    ApplyDeed(s, p, Sagas.ChapterOf(d.Kind, d.Tier, "victory"), d.Tier, now, o, d.Kind);
                }
            }
            // Saga tiers go in ascending order; sea thresholds run before the raft and cart
            // grants, and queued dome trials come last.
            foreach (int tier in p.Sagas.Keys.OrderBy(t => t).ToList()) AwardThresholds(s, p, tier, now, o);
            SeaThresholds(s, p, now, o);
            QuarryThresholds(s, p, now, o);
            RaftGrant(s, p, now, o);
            RaftThreshold(s, p, now, o);
            CartGrant(s, p, now, o);
            CartThreshold(s, p, now, o);
            DomeBind(s, p, playerId, o);
            return o;
        }

        /// <summary>
        /// Applies a saga deed as a victory to an existing profile, bypassing both the queue and
        /// the enabled check.
        /// </summary>
        public DeedOutcome AdminDeed(PathSettings s, Profile p, string kind, int tier, long now)
        {
            var o = new DeedOutcome();
            int chapter = Sagas.ChapterOf(kind, tier, "victory");
            if (chapter >= 0)
            {
                WidowDeed(s, p, kind, now, o);
                ApplyDeed(s, p, chapter, tier, now, o, kind);
            }
            return o;
        }

        /// <summary>
        /// Tiers outside 1..7 get no seal.
        /// </summary>
        public SealRecord IssueSeal(string owner, int tier, long now)
        {
            if (tier < 1 || tier > Tiers.Max) return null;
            var seal = new SealRecord { Uid = NewUid(), Tier = tier, Owner = owner, Issued = now };
            Seals[seal.Uid] = seal;
            Dirty = true;
            return seal;
        }

        /// <summary>
        /// Seals still to be handed to their owner: not yet delivered and not used.
        /// </summary>
        public List<SealRecord> UndeliveredSeals(string owner)
        {
            return Seals.Values.Where(s => s.Owner == owner && !s.Delivered && s.UsedBy == "").ToList();
        }

        /// <summary>
        /// True only for the first delivery by the owner; repeats and other keys get false.
        /// </summary>
        public bool MarkDelivered(string uid, string owner)
        {
            if (!Seals.TryGetValue(uid ?? "", out SealRecord s) || s.Owner != owner || s.Delivered) return false;
            s.Delivered = true;
            Dirty = true;
            return true;
        }

        /// <summary>
        /// One tab-separated row per bound profile with a known title, in the columns player id,
        /// platform, name and title, sorted by key; text columns pass through Fields.Clean.
        /// </summary>
        public List<string> TitleTable()
        {
            return Profiles.Values.Where(p => p.PlayerId != 0 && p.Title != "" && Titles.Name(p.Title) != "")
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => Fields.L(p.PlayerId) + "\t" + Fields.Clean(Profile.PlatformOf(p.Key))
                    + "\t" + Fields.Clean(p.Name) + "\t" + Fields.Clean(Titles.Name(p.Title))).ToList();
        }

        /// <summary>
        /// Highest renown first, ties broken by name, at most n rows; profiles with no renown are
        /// left out.
        /// </summary>
        public List<string> TopRenown(int n)
        {
            return Profiles.Values.Where(p => p.Renown > 0).OrderByDescending(p => p.Renown)
                .ThenBy(p => p.Name, StringComparer.Ordinal).Take(n)
                .Select(p => $"{p.Name} · {p.Renown}" + (Titles.Name(p.Title) == "" ? "" : " · " + Titles.Name(p.Title))).ToList();
        }

        /// <summary>
        /// A seal counts only if it exists, is unused and matches the item tier. Unknown seals and
        /// seals used by another key are logged in SealSuspects; a seal this key already used just
        /// fails. A tier mismatch fails without consuming the seal.
        /// </summary>
        private bool TakeSeal(string uid, int tier, string key, long now)
        {
            if (string.IsNullOrEmpty(uid)) return false;
            if (!Seals.TryGetValue(uid, out SealRecord s) || s.UsedBy != "") { if (s == null || s.UsedBy != key) AddSealSuspect(uid, key, "печать", now); return false; }
            if (s.Tier != tier) return false;
            s.UsedBy = key;
            s.UsedAt = now;
            s.Delivered = true; // использованную не выдают второй раз
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Keeps the first sighting of a uid; later sightings and anything beyond MaxSealSuspects
        /// are dropped.
        /// </summary>
        private void AddSealSuspect(string uid, string key, string name, long now)
        {
            if (!SealSuspects.ContainsKey(uid) && SealSuspects.Count < MaxSealSuspects)
            {
                SealSuspects[uid] = new SuspectRecord { Uid = uid, Key = key, Name = name, Seen = now };
                Dirty = true;
            }
        }

        /// <summary>
        /// The first sea-dragon win announces the title, and every win retries the widow ship
        /// right.
        /// </summary>
        private void WidowDeed(PathSettings s, Profile p, string kind, long now, DeedOutcome o)
        {
            if (kind != "seadragon") return;
            p.SeaDragonWins++;
            Dirty = true;
            o.Applied = true;
            if (p.SeaDragonWins == 1)
            {
                o.Announcements.Add(PathTexts.WidowTitle(p.Name));
                o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.WidowTitleHint()));
            }
            WidowRight(s, p, now, o);
        }

        public DeedOutcome AdminWidow(PathSettings s, Profile p, long now)
        {
            var o = new DeedOutcome();
            WidowDeed(s, p, "seadragon", now, o);
            return o;
        }

        /// <summary>
        /// Each chapter of a tier is one bit in that tier's mask, so a repeated chapter pays
        /// nothing. Example: chapter 2 sets bit 4, and with 20 renown per tier, tier 3 pays 60.
        /// Threshold awards follow at once.
        /// </summary>
        private void ApplyDeed(PathSettings s, Profile p, int chapter, int tier, long now, DeedOutcome o, string kind)
        {
            if (chapter < 0) return;
            var prog = p.SagaOf(tier);
            int bit = 1 << chapter;
            if ((prog.Mask & bit) != 0) return;
            prog.Mask |= bit;
            int reward = s.SagaChapterRenownPerTier * tier;
            p.Renown += reward;
            o.Applied = true;
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.SagaChapter(tier, chapter, reward, Sagas.ChapterCount(prog.Mask), Sagas.DeedTitle(kind))));
            Dirty = true;
            AwardThresholds(s, p, tier, now, o);
        }

        /// <summary>
        /// Pass fires once the chapter count reaches SagaChaptersToPass; full fires when the mask
        /// is 31, meaning all five chapter bits 0 to 4. Awarded goes 0, 1, 2, and both can fire in
        /// one call. A full saga also issues a seal of that tier.
        /// </summary>
        private void AwardThresholds(PathSettings s, Profile p, int tier, long now, DeedOutcome o)
        {
            if (!p.Sagas.TryGetValue(tier, out SagaProgress prog)) return;
            if (prog.Awarded < 1 && Sagas.ChapterCount(prog.Mask) >= s.SagaChaptersToPass)
            {
                prog.Awarded = 1;
                p.Renown += s.SagaPassRenownPerTier * tier;
                o.Announcements.Add(PathTexts.SagaPassed(p.Name, tier));
                o.Chronicle.Add(new SagaChronicle { Tier = tier, Full = false, PlayerId = p.PlayerId, Name = p.Name });
                o.MarkProfile(p.Key);
                Dirty = true;
            }
            if (prog.Awarded < 2 && prog.Mask == Sagas.AllChapters)
            {
                prog.Awarded = 2;
                p.Renown += s.SagaFullRenownPerTier * tier;
                o.Announcements.Add(PathTexts.SagaFull(p.Name, tier));
                o.Chronicle.Add(new SagaChronicle { Tier = tier, Full = true, PlayerId = p.PlayerId, Name = p.Name });
                o.MarkProfile(p.Key);
                SealRecord seal = IssueSeal(p.Key, tier, now);
                if (seal != null)
                {
                    o.Seals.Add(seal);
                    o.Messages.Add(new KeyValuePair<string, string>(p.Key,
                        PathTexts.SealIssued(tier)));
                }
                Dirty = true;
            }
            if (Titles.Upgrade(p)) Dirty = true;
        }

        /// <summary>
        /// Sea chapters 0..4 live in SeaMask and pay renown at SeaSagaTier; a repeated or
        /// out-of-range chapter returns an empty outcome.
        /// </summary>
        public DeedOutcome SeaDeed(PathSettings s, Profile p, int chapter, long now)
        {
            var o = new DeedOutcome();
            if (!s.Enabled || chapter < 0 || chapter >= Sagas.Chapters || (p.SeaMask & (1 << chapter)) != 0) return o;
            p.SeaMask |= 1 << chapter;
            int reward = s.SagaChapterRenownPerTier * s.SeaSagaTier;
            p.Renown += reward;
            o.Applied = true;
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.SeaChapter(chapter, reward, Sagas.ChapterCount(p.SeaMask))));
            Dirty = true;
            SeaThresholds(s, p, now, o);
            return o;
        }

        /// <summary>
        /// Mirrors AwardThresholds for the sea saga, granting the pass ship right and then the full
        /// ship right, each once through SeaAwarded.
        /// </summary>
        internal void SeaThresholds(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            if (p.SeaAwarded < 1 && Sagas.ChapterCount(p.SeaMask) >= s.SagaChaptersToPass)
            {
                p.SeaAwarded = 1;
                p.Renown += s.SagaPassRenownPerTier * s.SeaSagaTier;
                o.Announcements.Add(PathTexts.SeaPassed(p.Name));
                o.Chronicle.Add(new SagaChronicle { Sea = true, Full = false, PlayerId = p.PlayerId, Name = p.Name });
                o.MarkProfile(p.Key);
                GiveSeaRight(p, s.SeaShipPass, now, o);
                Dirty = true;
            }
            if (p.SeaAwarded < 2 && p.SeaMask == Sagas.AllChapters)
            {
                p.SeaAwarded = 2;
                p.Renown += s.SagaFullRenownPerTier * s.SeaSagaTier;
                o.Announcements.Add(PathTexts.SeaFull(p.Name));
                o.Chronicle.Add(new SagaChronicle { Sea = true, Full = true, PlayerId = p.PlayerId, Name = p.Name });
                o.MarkProfile(p.Key);
                GiveSeaRight(p, s.SeaShipFull, now, o);
                Dirty = true;
            }
            if (Titles.Upgrade(p)) Dirty = true;
            WidowRight(s, p, now, o); // на случай порядка: первой взялась вдова, а полные тиры уже были
        }

        /// <summary>
        /// Needs the full sea saga and at least one sea-dragon win, gained in either order, and
        /// grants the widow right only when no right with its id is held.
        /// </summary>
        internal void WidowRight(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            var widow = s.SeaShipWidow;
            if (widow == null || !s.Enabled || p.SeaAwarded < 2 || p.SeaDragonWins < 1
                || p.SeaRights.Any(r => r.Id == widow.Id)) return;
            GiveSeaRight(p, widow, now, o);
            o.Announcements.Add(PathTexts.SeaWidowRight(p.Name, widow));
            Dirty = true;
        }

        /// <summary>
        /// Adds without a duplicate check, so callers guard through awarded flags or their own id
        /// check. A missing ship definition grants nothing.
        /// </summary>
        private static void GiveSeaRight(Profile p, SeaShipDef d, long now, DeedOutcome o)
        {
            if (d == null) return;
            p.SeaRights.Add(new SeaRight { Id = d.Id, Prefab = d.Prefab, Name = d.Name, Since = now });
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.SeaRightIssued(d)));
        }

        /// <summary>
        /// Null allows consecration. Needs a free right with this id for the ship's prefab, a ship
        /// no profile has bound, and a ship not already tagged as a reward.
        /// </summary>
        public string SeaCanConsecrate(Profile p, string rightId, string shipPrefab, string shipKey, bool tagged)
        {
            if (shipPrefab == null || shipKey == "") return "Встаньте на палубу корабля.";
            var right = p.SeaRights.FirstOrDefault(r => r.Id == rightId && r.Ship == "");
            if (right == null) return "У вас нет свободного права на этот корабль.";
            if (right.Prefab != shipPrefab) return "Право «" + right.Name + "» — для " + right.Prefab + ", а вы на " + shipPrefab + ".";
            if (Profiles.Values.Any(x => x.SeaRights.Any(r => r.Ship == shipKey))) return "Этот корабль уже освящён.";
            return tagged ? "Этот корабль уже наградной." : null;
        }

        /// <summary>
        /// Rechecks the key format and that nobody holds the ship, then binds the first free right
        /// with this id. The sail comes from the given text when Sails.Parse accepts it; otherwise
        /// it is derived from the ship key with 5 colors.
        /// </summary>
        public DeedOutcome SeaConsecrated(Profile p, string rightId, string shipKey, string sail = "")
        {
            var o = new DeedOutcome();
            if (string.IsNullOrEmpty(shipKey) || !Sea.TryParseShipKey(shipKey, out _, out _)
                || Profiles.Values.Any(x => x.SeaRights.Any(r => r.Ship == shipKey))) return o;
            var right = p.SeaRights.FirstOrDefault(r => r.Id == rightId && r.Ship == "");
            if (right == null) return o;
            right.Ship = shipKey;
            var design = Sails.Parse(sail) ?? Sails.FromKey(shipKey, Sails.DefaultColors);
            right.Sail = design.Text;
            o.Applied = true;
            o.Announcements.Add(PathTexts.SeaConsecrated(p.Name, right.Name, design));
            Dirty = true;
            return o;
        }

        /// <summary>
        /// Frees every right bound to the lost ship and clears its sail, so the right can go to a
        /// new ship.
        /// </summary>
        public DeedOutcome SeaShipLost(string shipKey)
        {
            var o = new DeedOutcome();
            if (string.IsNullOrEmpty(shipKey)) return o;
            foreach (var p in Profiles.Values)
            foreach (var r in p.SeaRights.Where(r => r.Ship == shipKey))
            {
                r.Ship = "";
                r.Sail = "";
                o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.SeaShipLost(r.Name)));
                Dirty = true;
            }
            return o;
        }

        /// <summary>
        /// Frees the first bound right with this id and clears its sail; false when none is bound.
        /// </summary>
        public bool SeaFree(Profile p, string rightId)
        {
            var right = p.SeaRights.FirstOrDefault(r => r.Id == rightId && r.Ship != "");
            if (right == null) return false;
            right.Ship = "";
            right.Sail = "";
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Distinct sails of the currently bound ships.
        /// </summary>
        public List<string> SeaSailsUsed()
        {
            return Profiles.Values.SelectMany(p => p.SeaRights).Where(r => r.Ship != "" && r.Sail != "")
                .Select(r => r.Sail).Distinct().ToList();
        }

        /// <summary>
        /// Sail of the right bound to this ship, or empty when no right is bound to it.
        /// </summary>
        public string SeaSailOf(string shipKey)
        {
            return string.IsNullOrEmpty(shipKey) ? ""
                : Profiles.Values.SelectMany(p => p.SeaRights).FirstOrDefault(r => r.Ship == shipKey)?.Sail ?? "";
        }

        // для записей старого формата без паруса
        public int SeaFillSails(int colors)
        {
            // Gives every bound right without a sail one derived from its ship key with the given
            // number of colors, and returns how many it filled.
            int n = 0;
            foreach (var r in Profiles.Values.SelectMany(p => p.SeaRights).Where(r => r.Ship != "" && r.Sail == ""))
            {
                r.Sail = Sails.FromKey(r.Ship, colors).Text;
                n++;
                Dirty = true;
            }
            return n;
        }

        public bool SeaShipHeld(string shipKey)
        {
            // True when any profile's sea right is bound to this ship key.
            return !string.IsNullOrEmpty(shipKey) && Profiles.Values.Any(p => p.SeaRights.Any(r => r.Ship == shipKey));
        }

        public List<string> SeaShips()
        {
            // Distinct ship keys currently bound to sea rights.
            return Profiles.Values.SelectMany(p => p.SeaRights).Where(r => r.Ship != "")
                .Select(r => r.Ship).Distinct().ToList();
        }

        public Outcome OnStack(PathSettings s, string key, string name, string prefab,
            ItemKind kind, int tier, int batches, long period)
        {
            var o = new Outcome();
            var craft = Crafts.Of(kind);
            // Stack crafts are the kinds IsStack accepts, and they never create item records.
            if (!s.Enabled || !ItemClass.IsStack(kind) || !s.CraftEnabled(craft)
                || string.IsNullOrEmpty(prefab) || batches < 1) return o;
            var p = For(key, name);
            Roll(p, period);
            if (p.Craft != craft) return o;
            // Tier is clamped to 1..7 and batches to 10 per call. Stacks.Xp gets the stack
            // experience already earned this period and the daily limit, so the period total stays
            // capped.
            tier = Math.Max(1, Math.Min(Tiers.Max, tier));
            batches = Math.Min(batches, Stacks.MaxBatches);
            var prog = p.Of(craft);
            o.Xp = Stacks.Xp(tier, batches, p.StackXp, s.StackXpPerDay);
            p.StackXp += o.Xp;
            prog.Xp += o.Xp;
            int fresh = 0;
            if (craft == Craft.Herbalist)
            {
                // рецепт запоминается с наивысшим тиром
                bool known = p.Recipes.TryGetValue(prefab, out int old);
                // Only the highest tier of a recipe is kept. fresh is the new recipe count when
                // the prefab is first seen, and zero otherwise.
                if (!known || old < tier) p.Recipes[prefab] = tier;
                if (!known) fresh = p.Recipes.Count;
            }
            o.Events.AddRange(Advance(s, p, craft));
            o.Accepted = true;
            o.Message = PathTexts.Stacked(o.Xp, fresh, craft, prog, s);
            Dirty = true;
            return o;
        }
    }
}
