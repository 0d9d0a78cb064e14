/*
 * Holds the mutable state of the crafting path: character profiles, the registry of crafted items,
 * orders and their coin payouts, server seals, deeds waiting for a player ID, and lists of
 * suspicious uids. Its public methods are the actions. Each checks settings and limits, changes
 * these collections, and returns an outcome or a reply text for the caller to show. Crafting
 * actions resolve the profile through For and then call Roll, so per-period counters are reset
 * before any limit is read. Experience gains end in Advance, and deed gains end in ApplyDeed and
 * the threshold methods, which grant renown and seals at most once. Methods set Dirty whenever
 * they change state, and nothing in this class clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StringComparer = System.StringComparer;

namespace LanneRix.Core
{
    public sealed class PathState
    {
        /// <summary>
        /// Raised by every state change below so the owner knows there is unsaved data; this class
        /// never lowers it again.
        /// </summary>
        public bool Dirty;

        /// <summary>
        /// Cap on Suspects: once it holds this many entries, further unknown uids worn by players
        /// are silently not recorded.
        /// </summary>
        public const int MaxSuspects = 1000;
        /// <summary>
        /// Cap on SealSuspects, applied the same way in AddSealSuspect: the first entry per uid is
        /// kept and no new entries are added once the count is reached.
        /// </summary>
        public const int MaxSealSuspects = 1000;

        /// <summary>
        /// Profiles keyed by character key with ordinal (case-sensitive) comparison, so keys
        /// differing only in case are different characters.
        /// </summary>
        public readonly Dictionary<string, Profile> Profiles = new Dictionary<string, Profile>(StringComparer.Ordinal);
        /// <summary>
        /// Registry of accepted crafted items keyed by item uid; OnCraft refuses a uid that is
        /// already present, so an item is credited to its crafter only once.
        /// </summary>
        public readonly Dictionary<string, ItemRecord> Items = new Dictionary<string, ItemRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Uids seen on a wearer but never registered by OnCraft, with who wore them and when; only
        /// the first sighting of a uid is stored.
        /// </summary>
        public readonly Dictionary<string, SuspectRecord> Suspects = new Dictionary<string, SuspectRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Orders keyed by the sequential id taken from NextOrderId; closed orders stay here until
        /// ExpireOrders removes them 31 days after closing.
        /// </summary>
        public readonly Dictionary<int, OrderRecord> Orders = new Dictionary<int, OrderRecord>();
        /// <summary>
        /// Coin slips owed to characters (refunds to customers, fees to masters), keyed by payout
        /// uid and removed by TakePayout when handed out.
        /// </summary>
        public readonly Dictionary<string, PayoutRecord> Payouts = new Dictionary<string, PayoutRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Next order id; OrderNew post-increments it, so ids start at 1 and are never reused while
        /// this value is kept.
        /// </summary>
        public int NextOrderId = 1;
        /// <summary>
        /// Maps an item prefab to the display name used in order titles; the default returns the
        /// prefab unchanged.
        /// </summary>
        public Func<string, string> ItemName = prefab => prefab;
        /// <summary>
        /// Deeds of player IDs not yet bound to any profile, oldest first; OnDeed trims from index
        /// 0 when the queue grows past PendingDeedsMax.
        /// </summary>
        public readonly List<PendingDeed> Pending = new List<PendingDeed>();
        /// <summary>
        /// Seals issued for completed sagas, keyed by seal uid; a seal is consumed by TakeSeal when
        /// a crafter uses it.
        /// </summary>
        public readonly Dictionary<string, SealRecord> Seals = new Dictionary<string, SealRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Seal misuse and player-ID conflicts; keys are either seal uids or "id:"-prefixed player
        /// IDs written by BindPlayer.
        /// </summary>
        public readonly Dictionary<string, SuspectRecord> SealSuspects = new Dictionary<string, SuspectRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Source of uids for seals, payouts and order tokens; the default gives a 32-character hex
        /// GUID string with no hyphens.
        /// </summary>
        public Func<string> NewUid = () => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Get-or-create: a missing profile is inserted with the given name (null becomes ""), and
        /// an existing one takes a new non-empty name. A null or empty name never erases a stored
        /// one.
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
                p.Name = name;   // имя персонажа может смениться
                Dirty = true;
            }
            return p;
        }

        /// <summary>Профиль без создания записи.</summary>
        public Profile Peek(string key, string name)
        {
            // Read-only lookup: for an unknown key it returns a fresh profile that is not stored,
            // so changes made to it are lost.
            return Profiles.TryGetValue(key, out var p) ? p : new Profile { Key = key, Name = name ?? "" };
        }

        /// <summary>Новый период: дневные лимиты прошлого периода сбрасываются.</summary>
        public void Roll(Profile p, long period)
        {
            // Idempotent within a period: only the first call with a new period id resets the
            // counters. For example, calling twice with period 42 clears Made once.
            if (p.PeriodId == period) return;
            p.PeriodId = period;
            // Made counts crafts per prefab within the current period; OnCraft sums it for the
            // period cap and reads one entry for diminishing returns.
            p.Made.Clear();
            p.Upgrades = 0;
            p.Worn = 0;
            p.OrderRewards = 0;
            p.StackXp = 0;
            Dirty = true;
        }

        // ------------------------------------------------ действия --

        /// <summary>Предмет создан. Возвращает, что и кому объявить.</summary>
        public Outcome OnCraft(PathSettings s, string key, string name, string uid, string prefab,
            ItemKind kind, int tier, long period, long now, Random rng, string sealUid = null, bool masterpiece = false)
        {
            // An Outcome left with Accepted false means nothing was recorded; the caller gets no
            // message in the early guard returns.
            var o = new Outcome();
            var craft = Crafts.Of(kind);
            // Stackable kinds are handled by OnStack, and a uid already in Items is ignored, so
            // re-reporting the same item grants nothing twice.
            if (!s.Enabled || !s.CraftEnabled(craft) || ItemClass.IsStack(kind) || string.IsNullOrEmpty(uid) || Items.ContainsKey(uid))
                return o;

            // For and Roll run before the craft check, so even a crafter of another craft gets a
            // profile and a period reset.
            var p = For(key, name);
            Roll(p, period);
            if (p.Craft != craft) return o;                 // не своё ремесло — вклада нет

            // The cap counts all prefabs together. With MaxCraftsPerPeriod 50 and 50 crafts
            // already made, the 51st returns only the cap message, and the item is not entered
            // into Items.
            if (p.Made.Values.Sum() >= s.MaxCraftsPerPeriod)
            {
                o.Message = PathTexts.CraftCap(s.MaxCraftsPerPeriod);
                return o;
            }

            var prog = p.Of(craft);
            int chapter = prog.Chapters;

            // n is the count for this prefab before the current craft. With DailyFullCrafts 3,
            // CraftXpPerTier 10 and tier 4, the first three crafts give 40 XP each and the fourth
            // (n = 3) gives 0.
            p.Made.TryGetValue(prefab, out int n);
            p.Made[prefab] = n + 1;
            o.Xp = n < s.DailyFullCrafts ? s.CraftXpPerTier * tier : 0;  // убывающая отдача по одному рецепту

            // Шедевр перебивает обычный бросок: имя и два свойства по максимуму
            float masterMax = Affixes.Clamp(s.MasterpiecePercent, s.MaxAffixPercent);
            // A masterpiece needs a prepared name, chapter 3, an elapsed cooldown, a positive
            // clamped percent and at least two affixes for the kind. If any of these fails, the
            // normal quality path runs instead and the prepared name stays set.
            bool master = masterpiece && p.MasterpieceName != "" && chapter >= 3
                       && now >= NextMasterpieceAt(s, p)
                       && masterMax > 0f
                       && Affixes.Available(kind).Length >= 2;
            if (master)
            {
                // Both affixes get the same clamped masterpiece value, unlike the normal path,
                // which fills only the first affix.
                var pair = Affixes.PickTwo(kind, rng);
                o.Grade = Grade.Masterpiece;
                o.Affix = pair[0];
                o.Affix2 = pair[1];
                o.Value = masterMax;
                o.Value2 = masterMax;
                o.MasterpieceName = p.MasterpieceName;
                o.Trophy = Masterpieces.TrophyFor(tier);
                p.LastMasterpiece = now;      // ожидание по календарным суткам
                // Clearing the name means one preparation yields exactly one masterpiece; another
                // needs a new PrepareMasterpiece after the cooldown.
                p.MasterpieceName = "";
                o.Announcements.Add(PathTexts.Masterpiece(p.Name, o.MasterpieceName));
                o.Masterpieces.Add(new MasterpieceChronicle { Prefab = prefab, Name = o.MasterpieceName, CrafterKey = key, CrafterName = p.Name });
            }
            else
            {
                // печать сервера: гарантированное свойство, проверенное серверным реестром.
                bool fine = Affixes.Clamp(s.FinePercent, s.MaxAffixPercent) > 0f && TakeSeal(sealUid, tier, key, now);
                // fine is true only when the clamped fine percent is positive and the seal passes;
                // && short-circuits, so with a zero percent TakeSeal is never called and the seal
                // is not consumed. A valid seal replaces the random quality roll.
                o.Grade = fine ? Grade.Fine : QualityRoll.Roll(chapter, s, rng);
                if (fine) o.SealUsed = sealUid;
                if (o.Grade != Grade.Common)
                {
                    // Any grade above Common picks one random affix; a Fine grade uses FinePercent
                    // and every other such grade uses GoodPercent, both clamped to
                    // MaxAffixPercent.
                    var list = Affixes.Available(kind);
                    o.Affix = list[rng.Next(list.Length)];
                    o.Value = Affixes.Clamp(o.Grade == Grade.Fine ? s.FinePercent : s.GoodPercent, s.MaxAffixPercent);
                    // If the clamped value is zero or less, the item is demoted to Common with no
                    // affix, so no zero-strength affix is stored.
                    if (o.Value <= 0f)
                    {
                        o.Grade = Grade.Common;
                        o.Affix = Affix.None;
                    }
                }
            }

            // The stamp and the quality roll use the chapter read before this craft's experience
            // is added, so a chapter closed by this very craft shows from the next item on.
            o.Stamp = Ranks.Stamp(craft, chapter, p.Name);
            o.Accepted = true;

            // The item is registered before Advance runs, because Advance passes Items.Values to
            // the chapter conditions and this item must count there.
            Items[uid] = new ItemRecord
            {
                Uid = uid, Crafter = key, Prefab = prefab, Craft = craft,
                Grade = o.Grade, Affix = o.Affix, Value = o.Value,
                Affix2 = o.Affix2, Value2 = o.Value2, MasterpieceName = o.MasterpieceName,
                Tier = tier, Created = now
            };
            // Experience is added even when it is 0, and Advance still runs, so a chapter whose
            // condition was just met by the new item can close.
            prog.Xp += o.Xp;
            o.Events.AddRange(Advance(s, p, craft));
            o.Message = PathTexts.Crafted(o, craft, prog, s);
            Dirty = true;
            return o;
        }

        /// <summary>Предмет улучшен, стоимость списана.</summary>
        public Outcome OnUpgrade(PathSettings s, string key, string name, ItemKind kind, int tier, int levels, long period)
        {
            // levels below 1 and stack kinds are rejected; an accepted upgrade always sets
            // Accepted even when it earns no experience.
            var o = new Outcome();
            var craft = Crafts.Of(kind);
            if (!s.Enabled || !s.CraftEnabled(craft) || ItemClass.IsStack(kind) || levels < 1) return o;

            var p = For(key, name);
            Roll(p, period);
            if (p.Craft != craft) return o;

            var prog = p.Of(craft);
            // The check uses the count before incrementing. With DailyFullUpgrades 5, the first
            // five upgrades in a period earn XP and every later one earns 0, yet each still
            // increments the counter.
            bool refine = p.Upgrades < s.DailyFullUpgrades;
            p.Upgrades++;
            o.Accepted = true;
            // XP scales with tier and levels: UpgradeXpPerTier 5, tier 3 and 2 levels give 5 × 3 ×
            // 2 = 30.
            o.Xp = refine ? s.UpgradeXpPerTier * tier * levels : 0;
            prog.Xp += o.Xp;
            o.Events.AddRange(Advance(s, p, craft));
            o.Message = o.Xp > 0
                ? $"Ремесло: +{o.Xp} опыта за улучшение ({PathTexts.Progress(craft, prog, s)})"
                : $"Ремесло: опыт за улучшения на этот период исчерпан ({s.DailyFullUpgrades})";
            Dirty = true;
            return o;
        }

        /// <summary>Предмет, созданный этим ремеслом, надели: Слава мастеру, вклад в его Главу.</summary>
        public Outcome OnWorn(PathSettings s, string uid, string wearerKey, string wearerName, long period, long now)
        {
            // An empty uid or a disabled path returns an unaccepted outcome; nothing is logged.
            var o = new Outcome();
            if (!s.Enabled || string.IsNullOrEmpty(uid)) return o;
            // A uid missing from Items is logged once as a suspect, keeping the first wearer and
            // time, subject to the MaxSuspects cap.
            if (!Items.TryGetValue(uid, out var rec))
            {
                // предмета нет в реестре: запоминаем как подозрительный
                if (!Suspects.ContainsKey(uid) && Suspects.Count < MaxSuspects)
                {
                    Suspects[uid] = new SuspectRecord { Uid = uid, Key = wearerKey, Name = wearerName ?? "", Seen = now };
                    Dirty = true;
                }
                return o;
            }

            // само-носка не бывает ни в Славе, ни в заказе: выполнить можно только чужой заказ
            FulfilOrder(s, rec, wearerKey, period, now, o);
            // FulfilOrder has already run, so an order can complete even when no renown follows.
            // Renown goes only to the first wearer who is a different player from the crafter;
            // AltsAreOthers decides whether alts of one player count as different.
            if (rec.Wearer != "" || Profile.PlayerOf(rec.Crafter, s.AltsAreOthers) == Profile.PlayerOf(wearerKey, s.AltsAreOthers))
                return o;
            // Without a stored crafter profile, Wearer is not set, so a later wear can still
            // credit the item once the profile exists.
            if (!Profiles.TryGetValue(rec.Crafter, out var p)) return o;

            // Setting Wearer before any reward makes this credit one-time: the check above rejects
            // every later wear of the same item.
            rec.Wearer = wearerKey;
            Roll(p, period);
            // Renown is granted whatever the crafter's current craft; only experience below
            // depends on still practising the item's craft.
            p.Renown += s.WornRenown;

            if (p.Craft == rec.Craft && s.CraftEnabled(rec.Craft))
            {
                var prog = p.Of(rec.Craft);
                // Worn XP is limited per period by DailyWornBonuses. For example, with a limit of
                // 3 the fourth wear in a period gives renown but 0 XP.
                if (p.Worn < s.DailyWornBonuses)
                {
                    p.Worn++;
                    o.Xp = s.WornXpPerTier * rec.Tier;
                    prog.Xp += o.Xp;
                }
                o.Events.AddRange(Advance(s, p, rec.Craft));
            }

            o.Accepted = true;
            o.CrafterKey = p.Key;
            o.Message = $"{wearerName} носит ваше изделие: +{s.WornRenown} Славы"
                      + (o.Xp > 0 ? $", +{o.Xp} опыта" : "");
            Dirty = true;
            return o;
        }

        /// <summary>Выбор ремесла. Возвращает текст ответа игроку.</summary>
        public string Choose(PathSettings s, string key, string name, Craft craft, long now)
            => Choose(s, key, name, craft, now, out _);

        /// <summary>
        /// events always comes back non-null; it is empty on every refusal and filled only by
        /// Advance after a successful switch.
        /// </summary>
        public string Choose(PathSettings s, string key, string name, Craft craft, long now, out List<ChapterEvent> events)
        {
            events = new List<ChapterEvent>();
            // Refusal order: unknown craft, craft disabled on the server, already this craft, then
            // the switch cooldown; the first three do not change the profile.
            if (craft == Craft.None) return "Неизвестное ремесло: " + Crafts.CodeList() + ".";
            if (!s.CraftEnabled(craft)) return "Ремесло «" + Crafts.Name(craft) + "» на сервере выключено.";

            var p = For(key, name);
            // For runs before this check, so even a refused choice creates the profile or updates
            // its name.
            if (p.Craft == craft) return "Ваше ремесло уже — " + Crafts.Name(craft) + ".";

            if (p.Craft != Craft.None)
            {
                // The cooldown applies only when changing from an existing craft; a first choice,
                // or one made after AdminReset, is immediate.
                long free = p.SwitchedAt + s.SwitchCooldownSeconds;
                if (now < free) return "Сменить ремесло можно после " + PathTexts.Date(free, s.ResetOffsetHours) + ".";

                var old = p.Of(p.Craft);
                var neo = p.Of(craft);
                // The new craft keeps the larger of its own XP and a share of the old craft's XP.
                // Old 1000 XP at SwitchKeepPercent 40 gives 400, so a new craft already at 600
                // stays at 600. The cast to long keeps the multiplication from overflowing int.
                neo.Xp = Math.Max(neo.Xp, (int)((long)old.Xp * s.SwitchKeepPercent / 100));
                old.Xp = 0;             // главы прежнего ремесла сохраняются, опыт обнуляется
            }

            // SwitchedAt is set on every successful choice, first ones included, so the next
            // switch waits a full cooldown from now.
            p.Craft = craft;
            p.MasterpieceName = "";     // Шедевр был обещан для своего ремесла
            p.SwitchedAt = now;
            Dirty = true;
            // Advance may close chapters of the newly chosen craft at once if its stored XP
            // already meets the thresholds.
            events = Advance(s, p, craft);      // уже накопленный опыт засчитывает сразу
            return "Ваше ремесло — " + Crafts.Name(craft)
                 + ". Сменить можно будет после " + PathTexts.Date(now + s.SwitchCooldownSeconds, s.ResetOffsetHours) + ".";
        }

        /// <summary>
        /// Only an existing profile can hold a title. An empty or null code clears the title with
        /// no earned check; any other code must pass Titles.Earned and is stored in normalized
        /// form.
        /// </summary>
        public string SetTitle(string key, string code)
        {
            if (!Profiles.TryGetValue(key, out var p)) return "Титулов пока нет.";
            if (string.IsNullOrEmpty(code))
            {
                p.Title = "";
                Dirty = true;
                return "Титул снят.";
            }
            if (!Titles.Earned(p, code)) return "Этот титул ещё не получен.";
            p.Title = Titles.Normalize(code);
            Dirty = true;
            return "Ваш титул — " + Titles.Name(p.Title) + ".";
        }

        /// <summary>Поиск персонажа по ключу или по имени: для команд администратора и правок из консоли.</summary>
        public Profile Find(string query, out string error)
        {
            // Lookup order: exact key first, then a case-insensitive name match that must be
            // unique; ambiguous names return null with the candidate keys listed in error.
            error = null;
            query = (query ?? "").Trim();
            if (query == "") { error = "укажите персонажа: имя или ключ <platform id>/<имя>"; return null; }
            // An exact key match wins even if other profiles share the same name text.
            if (Profiles.TryGetValue(query, out var exact)) return exact;

            var byName = Profiles.Values.Where(p => string.Equals(p.Name, query, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1) return byName[0];
            error = byName.Count == 0
                  ? $"персонаж «{query}» не найден"
                  : "несколько персонажей с таким именем, укажите ключ: " + string.Join(", ", byName.Select(m => m.Key));
            return null;
        }

        /// <summary>
        /// For an empty craft the text lists the accepted craft codes and nothing changes; events
        /// is always non-null.
        /// </summary>
        public string AdminXp(PathSettings s, Profile p, Craft craft, int delta, out List<ChapterEvent> events)
        {
            events = new List<ChapterEvent>();
            if (craft == Craft.None) return "ремесло: smith, armorer, fletcher или herbalist";
            var prog = p.Of(craft);
            // Experience is clamped at 0 on negative deltas, but chapters already closed are never
            // taken back, because Advance only moves forward.
            prog.Xp = Math.Max(0, prog.Xp + delta);
            Dirty = true;
            // Chapters are advanced only for the profile's current craft; XP given to another
            // craft waits until that craft is chosen, since Choose calls Advance.
            if (craft == p.Craft) events = Advance(s, p, craft);
            return $"{p.Name}: {Crafts.Name(craft)} — {prog.Xp} опыта"
                 + (events.Count > 0 ? $", завершено глав: {events.Count}" : "");
        }

        /// <summary>Админский сброс: снимает текущее ремесло и ожидание смены.</summary>
        public string AdminReset(Profile p)
        {
            // Clearing SwitchedAt together with Craft means Choose skips the cooldown; the
            // prepared masterpiece name is dropped because it belonged to the removed craft.
            p.Craft = Craft.None;
            p.MasterpieceName = "";
            p.SwitchedAt = 0;
            Dirty = true;
            return p.Name + ": ремесло снято, выбрать можно сразу; опыт, главы, Слава и титул сохранены";
        }

        // ----------------------------------------------- вклад в главы

        /// <summary>Довести вклад по порогу и условию главы. Идемпотентно: главу можно закрыть один раз.</summary>
        internal List<ChapterEvent> Advance(PathSettings s, Profile p, Craft craft)
        {
            // Loops so that one gain can close several chapters in a row, one event per chapter,
            // and stops at chapter 3 or the first unmet threshold or condition.
            var events = new List<ChapterEvent>();
            var prog = p.Of(craft);
            while (prog.Chapters < 3)
            {
                int next = prog.Chapters + 1;
                // RankXp is indexed by the target chapter (1..3) while ChapterRenown is indexed
                // from 0. Closing chapter 2 therefore needs RankXp[2] and pays ChapterRenown[1].
                if (prog.Xp < s.RankXp[next]) break;
                // Experience alone is not enough: the chapter's extra condition, checked against
                // all registered items, must also hold, otherwise progress waits at this chapter.
                if (!Chapters.MetFor(p, craft, next, Items.Values, s.AltsAreOthers)) break;

                prog.Chapters = next;
                int renown = s.ChapterRenown[next - 1];
                p.Renown += renown;
                events.Add(new ChapterEvent { Key = p.Key, Name = p.Name, Craft = craft, Chapter = next, Renown = renown });
            }
            return events;
        }

        // --------------------------------------------- Шедевр одного изделия

        /// <summary>Когда можно создать следующий Шедевр: календарные сутки после последнего созданного.</summary>
        public static long NextMasterpieceAt(PathSettings s, Profile p)
            => p.LastMasterpiece == 0 ? 0 : p.LastMasterpiece + (long)(s.MasterpieceCooldownDays * 86400d);

        /// <summary>Нанести имя следующему изделию. Причина отказа — доброжелательный текст.</summary>
        public string PrepareMasterpiece(PathSettings s, string key, string name, string raw, long now)
        {
            // For runs first, so even a refused request creates or renames the profile.
            var p = For(key, name);
            // Written as a negated comparison so that a zero, negative or NaN percent all count as
            // disabled.
            if (!(s.MasterpiecePercent > 0f)) return "Шедевры на сервере выключены.";
            if (p.Craft == Craft.Herbalist) return "Знахарь не создаёт Шедевров: еда и медовухи не несут клейма.";
            // Only a profile whose current craft has reached chapter 3 may prepare a masterpiece;
            // herbalists are refused separately above.
            if (p.Craft == Craft.None || p.Of(p.Craft).Chapters < 3)
                return "Шедевр может создать только Великий мастер своего ремесла.";
            // NextMasterpieceAt returns 0 when LastMasterpiece is 0, so a first masterpiece is
            // never delayed. Otherwise it adds MasterpieceCooldownDays × 86400 seconds, for
            // example 1.5 days gives 129600 seconds.
            long free = NextMasterpieceAt(s, p);
            if (now < free)
                return "Следующий Шедевр — после " + PathTexts.Date(free, s.ResetOffsetHours) + ".";

            // CleanName returns null for a name it rejects, which gives the length-and-characters
            // message; the accepted form is what gets stored.
            var name2 = Masterpieces.CleanName(raw);
            if (name2 == null) return $"Имя Шедевра: 1–{24} символа — буквы, цифры, пробел, дефис.";

            // Only the name is stored here; the cooldown starts when OnCraft actually produces the
            // masterpiece, not at preparation.
            p.MasterpieceName = name2;
            Dirty = true;
            return "Шедевр «" + name2 + "» готов: создайте изделие своего ремесла с трофеем босса его биома в сумке.";
        }

        /// <summary>
        /// Clears a prepared name without touching the cooldown; a profile with no name prepared
        /// gets the same reply as an unknown key.
        /// </summary>
        public string CancelMasterpiece(string key)
        {
            if (!Profiles.TryGetValue(key, out var p) || p.MasterpieceName == "") return "Шедевр не готовился.";
            p.MasterpieceName = "";
            Dirty = true;
            return "Подготовка Шедевра снята.";
        }

        /// <summary>
        /// Zeroing LastMasterpiece makes NextMasterpieceAt return 0, so the next masterpiece is
        /// allowed immediately.
        /// </summary>
        public string AdminMasterpieceReset(Profile p)
        {
            p.LastMasterpiece = 0;
            p.MasterpieceName = "";
            Dirty = true;
            return p.Name + ": ожидание Шедевра снято";
        }

        /// <summary>Имя персонажа по ключу; если профиля нет, отдаётся сам ключ.</summary>
        public string NameOf(string key)
            => string.IsNullOrEmpty(key)
                ? ""
                : Profiles.TryGetValue(key, out var p) && p.Name != "" ? p.Name : key;

        // ------------------------------------- заказы мастерам --

        /// <summary>Подать заказ. Причина отказа — доброжелательный текст; проверки по порядку: сначала
        /// выключения, потом само изделие, затем качество, плата, лимит открытых и наконец имя мастера.</summary>
        public string OrderNew(PathSettings s, string key, string name, string prefab, Craft craft,
            int tier, Grade minGrade, int coins, string masterName, long now, out OrderRecord order)
        {
            // order stays null on every refusal; on success the reply is "" and the order is
            // stored in Unpaid state until OrderPaid.
            order = null;
            if (!s.OrdersEnabled) return "Заказы мастерам на сервере выключены.";
            if (craft == Craft.None || !Crafts.HasItems(craft) || string.IsNullOrEmpty(prefab))
                return "Это изделие не заказывается: только оружие, инструменты, щиты, броня, луки и арбалеты ремёсел «Пути».";
            if (!s.CraftEnabled(craft)) return "Ремесло «" + Crafts.Name(craft) + "» на сервере выключено: заказать изделие нельзя.";
            // Grade values outside Common..Fine are refused, which excludes Masterpiece from
            // orders.
            if (minGrade < Grade.Common || minGrade > Grade.Fine) return "Качество заказа: Обычное, Добротное или Отменное (Шедевр не заказывается).";
            if (coins < s.OrderMinCoins || coins > s.OrderMaxCoins)
                return $"Плата — от {s.OrderMinCoins} до {s.OrderMaxCoins} монет.";
            // Both Unpaid and Open orders count toward OrderMaxOpen, so orders awaiting payment
            // also take up the customer's slots.
            int opened = Orders.Values.Count(o => o.Customer == key && (o.State == OrderState.Unpaid || o.State == OrderState.Open));
            if (opened >= s.OrderMaxOpen)
                return $"Незакрытых заказов не больше {s.OrderMaxOpen}: дождитесь выполнения или отмените заказ.";

            string master = "";
            string query = (masterName ?? "").Trim();
            if (query != "")
            {
                // The named master must have exactly this craft and a case-insensitive name match;
                // zero or several matches refuse the order rather than guess.
                var list = Profiles.Values.Where(p => p.Craft == craft
                    && string.Equals(p.Name, query, StringComparison.OrdinalIgnoreCase)).ToList();
                if (list.Count != 1)
                    return list.Count == 0
                        ? "Мастер «" + query + "» (" + Crafts.Name(craft) + ") не найден."
                        : "Мастеров с именем «" + query + "» несколько: оставьте поле мастера пустым.";
                // Naming one's own character, or an alt when AltsAreOthers is off, is refused,
                // matching the self-fulfilment rule in FulfilOrder.
                if (Profile.PlayerOf(list[0].Key, s.AltsAreOthers) == Profile.PlayerOf(key, s.AltsAreOthers))
                    return "Свой заказ выполнить нельзя: назовите другого мастера.";
                master = list[0].Key;
            }

            // Ensures the customer has a profile so NameOf can show a name in later notes.
            For(key, name);
            // Tier is clamped into 1..7. The token, compared later in OrderPaid, ties the payment
            // confirmation to this specific order.
            order = new OrderRecord
            {
                Id = NextOrderId++, Customer = key, Prefab = prefab, Tier = Math.Max(1, Math.Min(7, tier)),
                Craft = craft, MinGrade = minGrade, Coins = coins, Master = master, Created = now,
                State = OrderState.Unpaid, Token = NewUid()
            };
            Orders[order.Id] = order;
            Dirty = true;
            return "";
        }

        /// <summary>Подтверждение оплаты заказа. Если заказ уже истёк неоплаченным, он отменяется
        /// с возвратом платы заказчику.</summary>
        public string OrderPaid(PathSettings s, string key, int id, string token, long now, out OrderPayment result)
        {
            // A wrong id, customer or token yields result Ignored and an empty reply; a null token
            // is compared as "".
            result = OrderPayment.Ignored;
            if (!Orders.TryGetValue(id, out var o) || o.Customer != key || o.Token != (token ?? "")) return "";

            // UnpaidExpired covers orders closed by the 600-second timeout or by a cancel before
            // payment. Payment arriving afterwards cancels the order and refunds the full coins,
            // so the money is not lost.
            if (o.State == OrderState.UnpaidExpired)
            {
                // срок ожидания оплаты вышел: заказ отменяется, плата возвращается
                Close(o, OrderState.Cancelled, now);
                AddPayout(o, o.Customer, refund: true, now);
                result = OrderPayment.Refunded;
                return $"Заказ {PathTexts.OrderTitle(o, ItemName(o.Prefab))} истёк: оплата не пришла за {10L} минут. "
                     + $"{o.Coins} монет вернутся в сумку.";
            }
            // After the refund the state is Cancelled, so a repeated confirmation lands here as
            // NotAwaiting and cannot refund twice.
            if (o.State != OrderState.Unpaid)
            {
                result = OrderPayment.NotAwaiting;
                return $"Заказ №{id} не ждёт оплаты.";
            }

            // Only the Unpaid to Open transition happens here; the coins are held until
            // completion, expiry or cancellation creates a payout.
            o.State = OrderState.Open;
            result = OrderPayment.Paid;
            Dirty = true;
            return $"Заказ {PathTexts.OrderTitle(o, ItemName(o.Prefab))} открыт: плата {o.Coins} монет в залоге, срок — до "
                 + PathTexts.Date(MasterOrders.ExpiresAt(s, o), s.ResetOffsetHours) + ".";
        }

        /// <summary>Взять открытый заказ: только мастер нужного ремесла, не сам заказчик,
        /// не более OrderMaxTaken взятых одновременно, адресный заказ — только названному мастеру.</summary>
        public string OrderTake(PathSettings s, string key, string name, int id, long now)
        {
            // Refusal order: orders disabled, not Open, wrong craft, own order, addressed to
            // someone else, already held, then the taken-orders limit.
            if (!s.OrdersEnabled) return "Заказы мастерам на сервере выключены.";
            if (!Orders.TryGetValue(id, out var o) || o.State != OrderState.Open) return $"Заказ №{id} не открыт.";
            var p = For(key, name);
            if (p.Craft != o.Craft) return "Этот заказ — для ремесла «" + Crafts.Name(o.Craft) + "».";
            if (Profile.PlayerOf(o.Customer, s.AltsAreOthers) == Profile.PlayerOf(key, s.AltsAreOthers))
                return "Свой заказ взять нельзя.";
            if (o.Master != "" && o.Master != key) return $"Заказ №{id} адресован другому мастеру.";

            // An empty taker means nobody currently holds the order; TakerOf is given the time, so
            // an expired hold reads as free.
            string held = MasterOrders.TakerOf(s, o, now);
            if (held == key) return $"Заказ №{id} уже ваш.";
            if (held != "") return $"Заказ №{id} уже взят другим мастером.";
            // Counts every order this key currently holds across the whole table, including closed
            // ones if TakerOf still reports the key for them.
            if (Orders.Values.Count(x => MasterOrders.TakerOf(s, x, now) == key) >= s.OrderMaxTaken)
                return $"Взятых заказов не больше {s.OrderMaxTaken}.";

            o.TakenBy = key;
            o.TakenAt = now;
            Dirty = true;
            return "Заказ " + PathTexts.OrderTitle(o, ItemName(o.Prefab)) + " ваш до "
                 + PathTexts.Date(MasterOrders.TakeEndsAt(s, o), s.ResetOffsetHours)
                 + ": создайте изделие и передайте заказчику — заказ выполнится, когда он его наденет.";
        }

        /// <summary>Сдать взятый заказ обратно.</summary>
        public string OrderDrop(PathSettings s, string key, int id, long now)
        {
            // Only the current holder can drop; clearing TakenBy and TakenAt makes the order free
            // for any eligible master again.
            if (!Orders.TryGetValue(id, out var o) || MasterOrders.TakerOf(s, o, now) != key)
                return $"Заказ №{id} не взят вами.";
            o.TakenBy = "";
            o.TakenAt = 0;
            Dirty = true;
            return $"Вы отказались от заказа №{id}: он снова открыт для всех.";
        }

        /// <summary>Заказчик отменяет свой заказ: неоплаченный просто закрывается, открытый и не взятый
        /// мастером отменяется с возвратом платы.</summary>
        public string OrderCancel(PathSettings s, string key, int id, long now)
        {
            // Closed orders and orders of other customers get the same not-found reply.
            if (!Orders.TryGetValue(id, out var o) || o.Customer != key || o.IsClosed)
                return $"Заказ №{id} не найден среди ваших открытых.";
            // An unpaid order becomes UnpaidExpired with no payout, because no coins were taken;
            // if payment still arrives, OrderPaid refunds it.
            if (o.State == OrderState.Unpaid)
            {
                Close(o, OrderState.UnpaidExpired, now);
                return $"Заказ №{id} отменён.";
            }
            // An order held by a master cannot be cancelled until the hold ends; after that it is
            // cancelled with a full refund.
            string taker = MasterOrders.TakerOf(s, o, now);
            if (taker != "")
                return $"Заказ №{id} взят мастером {NameOf(taker)} до "
                     + PathTexts.Date(MasterOrders.TakeEndsAt(s, o), s.ResetOffsetHours) + ": отменить можно после.";
            Close(o, OrderState.Cancelled, now);
            AddPayout(o, o.Customer, refund: true, now);
            return $"Заказ №{id} отменён: {o.Coins} монет вернутся в сумку.";
        }

        /// <summary>Отмена заказа администратором: неоплаченный закрывается, открытый отменяется
        /// с возвратом платы заказчику.</summary>
        public string AdminOrderCancel(PathSettings s, int id, long now)
        {
            // Same outcomes as OrderCancel, except that an order held by a master is cancelled
            // anyway.
            if (!Orders.TryGetValue(id, out var o)) return $"Заказ №{id} не найден.";
            if (o.IsClosed) return $"Заказ №{id} уже закрыт.";
            if (o.State == OrderState.Unpaid)
            {
                Close(o, OrderState.UnpaidExpired, now);
                return $"Заказ №{id} не был оплачен — закрыт; если оплата придёт позже, монеты вернутся заказчику.";
            }
            Close(o, OrderState.Cancelled, now);
            AddPayout(o, o.Customer, refund: true, now);
            return $"Заказ №{id} отменён администратором: {o.Coins} монет вернутся заказчику ({NameOf(o.Customer)}).";
        }

        /// <summary>Истечение сроков: неоплаченные заказы закрываются, открытые сгорают с возвратом платы,
        /// истёкшее закрепление снимается с уведомлением мастеру; закрытые заказы со временем удаляются.</summary>
        public List<KeyValuePair<string, string>> ExpireOrders(PathSettings s, long now)
        {
            // Returns notes as pairs of character key and message text; closing an unpaid order
            // produces no note.
            var notes = new List<KeyValuePair<string, string>>();
            // Iterates a copy because closed orders are removed from Orders inside the loop.
            // Unpaid orders close after 600 seconds (10 minutes), Open ones expire or lose their
            // hold, and closed ones are deleted after 2678400 seconds (31 × 86400, 31 days).
            foreach (var o in Orders.Values.ToList())
            {
                if (o.State == OrderState.Unpaid)
                {
                    if (now - o.Created >= 600L) Close(o, OrderState.UnpaidExpired, now);
                    continue;
                }
                if (o.State == OrderState.Open)
                {
                    // Order expiry is checked before the hold, so an order past its deadline is
                    // refunded even while a master holds it.
                    if (now >= MasterOrders.ExpiresAt(s, o))
                    {
                        Close(o, OrderState.Expired, now);
                        AddPayout(o, o.Customer, refund: true, now);
                        notes.Add(new KeyValuePair<string, string>(o.Customer,
                            $"Заказ {PathTexts.OrderTitle(o, ItemName(o.Prefab))} сгорел: срок истёк, "
                          + $"{o.Coins} монет вернутся в сумку."));
                    }
                    else if (o.TakenBy != "" && now >= MasterOrders.TakeEndsAt(s, o))
                    {
                        // The hold ran out while the order is still open: the master is told and
                        // the order becomes free to take again.
                        notes.Add(new KeyValuePair<string, string>(o.TakenBy,
                            $"Заказ №{o.Id}: закрепление истекло, заказ снова открыт для всех."));
                        o.TakenBy = "";
                        o.TakenAt = 0;
                        Dirty = true;
                    }
                    continue;
                }
                // закрытый заказ хранится ещё 31 день
                if (now - o.ClosedAt >= 2678400L) { Orders.Remove(o.Id); Dirty = true; }
            }

            return notes;
        }

        /// <summary>Заказ выполнен: оформление ремесленных последствий. Слава и опыт — не чаще
        /// OrderRewardsPerDay раз за период, плата полная. Уведомления — парами ключ персонажа → текст.</summary>
        private void FulfilOrder(PathSettings s, ItemRecord rec, string wearerKey, long period, long now, Outcome o)
        {
            // Called by OnWorn with the wearer as the would-be customer. It picks at most one Open
            // order and writes payout, notes and events into o.
            OrderRecord hit = null;
            // Among matching orders the lowest id wins: a candidate is skipped when the current
            // pick has a smaller id. The item must match the prefab, meet the minimum grade and be
            // created after the order.
            foreach (var candidate in Orders.Values)
            {
                if (candidate.ItemUid == rec.Uid) return;       // одно изделие — одна оплата, даже при перенадевании
                if (candidate.State != OrderState.Open || candidate.Customer != wearerKey
                 || candidate.Prefab != rec.Prefab || rec.Grade < candidate.MinGrade
                 || rec.Created < candidate.Created)
                    continue;
                // взятый заказ выполняет только взявший мастер, адресный — только названный
                if (hit != null && hit.Id < candidate.Id) continue;
                // A current holder overrides an addressed master; when neither is set, any master
                // other than the customer may fulfil.
                string taker = MasterOrders.TakerOf(s, candidate, now);
                string winner = taker != "" ? taker : candidate.Master;
                if (winner != "" && rec.Crafter != winner) continue;
                // Items made by the customer's own character (or alt, depending on AltsAreOthers)
                // never fulfil the order.
                if (Profile.PlayerOf(rec.Crafter, s.AltsAreOthers) == Profile.PlayerOf(candidate.Customer, s.AltsAreOthers)) continue;
                hit = candidate;
            }

            // No matching order leaves o untouched and nothing else changes.
            if (hit == null) return;

            // Recording ItemUid makes the loop above return early for this item from now on, so
            // wearing it again pays nothing a second time.
            Close(hit, OrderState.Done, now);
            hit.ItemUid = rec.Uid;
            hit.DoneBy = rec.Crafter;
            // The master's payout uses the full order coins and does not depend on the reward
            // limit below.
            AddPayout(hit, rec.Crafter, refund: false, now);
            o.Order = hit;

            string title = PathTexts.OrderTitle(hit, ItemName(hit.Prefab));
            // Without a crafter profile the payment still goes out, but no renown, XP or master
            // note is produced.
            if (!Profiles.TryGetValue(rec.Crafter, out var p))
            {
                o.Notes.Add(new KeyValuePair<string, string>(hit.Customer, "Заказ " + title + " выполнен."));
                return;
            }

            // The crafter's period is rolled so that OrderRewards counts from the current period.
            Roll(p, period);

            // Монеты — мастеру, приходят всегда и полностью.
            string grant = $"плата {hit.Coins} монет придёт в сумку";

            // Renown and XP are limited to OrderRewardsPerDay completions per period. For example,
            // with a limit of 2 the third order that period gets coins only and the message says
            // the rewards are used up.
            if (p.OrderRewards < s.OrderRewardsPerDay)
            {
                p.OrderRewards++;

                // Renown scales with the item's tier: OrderRenownPerTier 10 and tier 5 give 50.
                int renown = s.OrderRenownPerTier * rec.Tier;
                p.Renown += renown;
                if (renown > 0) grant += $", +{renown} Славы";

                // XP goes only to a crafter still practising the item's craft, with that craft
                // enabled; renown above does not depend on this.
                if (p.Craft == rec.Craft && s.CraftEnabled(rec.Craft))
                {
                    int xp = s.OrderXpPerTier * rec.Tier;
                    p.Of(rec.Craft).Xp += xp;
                    if (xp > 0) grant += $", +{xp} опыта";
                    o.Events.AddRange(Advance(s, p, rec.Craft));
                }

                // ступень изделия выполненного заказа — для отметки деяния
                if (rec.Tier >= 1 && rec.Tier <= 7) o.OrderDeedTier = rec.Tier;
            }
            else
            {
                grant += $"; награды за заказы на этот период исчерпаны ({s.OrderRewardsPerDay})";
            }

            o.Notes.Add(new KeyValuePair<string, string>(p.Key,
                "Заказ " + title + " выполнен — " + NameOf(hit.Customer) + " носит ваше изделие: " + grant + "."));
            o.Notes.Add(new KeyValuePair<string, string>(hit.Customer,
                $"Заказ {title} выполнен мастером {p.Name}: плата {hit.Coins} монет передана мастеру."));
        }

        // ------------------------------------------------- листки сумки --

        /// <summary>Листки сумки персонажа, оформленные заказом и ещё не унесённые; порядок фиксирован.</summary>
        public List<PayoutRecord> PayoutsFor(string key)
            => Payouts.Values.Where(o => o.To == key)
                             .OrderBy(o => o.Created).ThenBy(o => o.Uid, StringComparer.Ordinal).ToList();

        /// <summary>Выдача листка сумки: запись удаляется, состояние помечается изменённым.
        /// null — листка нет или он принадлежит другому персонажу.</summary>
        public PayoutRecord TakePayout(string uid, string key)
        {
            // Returns null when the uid is unknown or belongs to another character; a null uid is
            // looked up as "". A taken payout is removed, so it can be handed out only once.
            if (!Payouts.TryGetValue(uid ?? "", out var o) || o.To != key) return null;
            Payouts.Remove(o.Uid);
            Dirty = true;
            return o;
        }

        /// <summary>
        /// Single place that closes an order; ClosedAt is what ExpireOrders later uses to delete it
        /// after 31 days.
        /// </summary>
        private void Close(OrderRecord o, OrderState state, long now)
        {
            o.State = state;
            o.ClosedAt = now;
            Dirty = true;
        }

        /// <summary>
        /// Each call creates a separate payout with a new uid for the full order coins; Refund only
        /// tells a customer refund apart from a master's fee.
        /// </summary>
        private PayoutRecord AddPayout(OrderRecord o, string to, bool refund, long now)
        {
            var p = new PayoutRecord { Uid = NewUid(), Order = o.Id, To = to, Coins = o.Coins, Created = now, Refund = refund };
            Payouts[p.Uid] = p;
            Dirty = true;
            return p;
        }

        // ------------------------------------------------- охота --

        /// <summary>Добыча охотника: вес добавляется к счёту вида, Слава начисляется сразу, затем
        /// проверяются пороги мастерства.</summary>
        public DeedOutcome QuarryKill(PathSettings s, Profile p, QuarryKind kind, int weight, long now)
        {
            // Non-positive weight or a null kind grants nothing. Renown is HuntKillRenown ×
            // weight, for example 2 × 3 = 6, and the kill count rises by the whole weight.
            var o = new DeedOutcome();
            if (!s.Enabled || weight <= 0 || kind == null) return o;

            // Counts are stored per kind index; the message shows the new total and the next
            // threshold from HuntThresholds.
            p.QuarryKills[kind.Index] += weight;
            int renown = s.HuntKillRenown * weight;
            p.Renown += renown;
            o.Applied = true;
            o.Messages.Add(new KeyValuePair<string, string>(p.Key,
                PathTexts.QuarryKill(kind, weight, renown, p.QuarryKills[kind.Index], Quarry.NextThreshold(p.QuarryKills[kind.Index], s.HuntThresholds))));
            Dirty = true;
            // Threshold checks run after the count is updated, so one large weight can cross
            // several tiers at once.
            QuarryThresholds(s, p, now, o);
            return o;
        }

        /// <summary>Пороги мастерства охоты: за каждый достигнутый — Слава, объявление и запись в летопись.</summary>
        internal void QuarryThresholds(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            // Checks every kind, not only the one just hunted, so BindPlayer can use this method
            // to catch up on all of them.
            foreach (var kind in Quarry.Kinds)
            {
                int tier = Quarry.TierOf(p.QuarryKills[kind.Index], s.HuntThresholds);
                // Awards each tier that was missed. If QuarryAwarded is 0 and the count now
                // reaches tier 2, the loop runs for t = 1 and t = 2, paying HuntRenown[0] and
                // HuntRenown[1].
                while (p.QuarryAwarded[kind.Index] < tier)
                {
                    int t = ++p.QuarryAwarded[kind.Index];
                    p.Renown += s.HuntRenown[t - 1];
                    o.Announcements.Add(PathTexts.QuarryTier(p.Name, kind, t, p.QuarryKills[kind.Index]));
                    o.Chronicle.Add(new SagaChronicle { Quarry = kind.Index, Tier = t, PlayerId = p.PlayerId, Name = p.Name });
                    Dirty = true;
                }
            }
        }

        /// <summary>Команда администратора: положительная сумма начисляется как обычная добыча, отрицательная
        /// уменьшает счёт без снятия Славы и порогов.</summary>
        public DeedOutcome AdminQuarry(PathSettings s, Profile p, QuarryKind kind, int delta, long now)
        {
            // delta 0 does nothing and returns an empty outcome; a positive delta behaves exactly
            // like a real kill, renown and thresholds included.
            var o = new DeedOutcome();
            if (delta > 0) return QuarryKill(s, p, kind, delta, now);
            if (delta < 0)
            {
                // The count is lowered but not below 0; QuarryAwarded and renown stay, so tiers
                // already awarded are not paid again when the count climbs back.
                p.QuarryKills[kind.Index] = Math.Max(0, p.QuarryKills[kind.Index] + delta);
                Dirty = true;
            }
            return o;
        }

        // -------------------------------------------------- руны смены --

        /// <summary>Когда снова можно снять руну; срок не дальше настроенного промежутка от текущего момента.</summary>
        public static long NextRuneRemovalAt(PathSettings s, Profile p, long now)
        {
            // 0 means no wait: either nothing was ever removed or RuneSwapHours is not positive.
            // The result is capped at now + span: with 2 hours (span 7200) and RuneRemovedAt later
            // than now, removal still opens within 7200 seconds from now.
            if (p.RuneRemovedAt == 0 || s.RuneSwapHours <= 0d) return 0;
            long span = (long)(s.RuneSwapHours * 3600d);
            return Math.Min(p.RuneRemovedAt + span, now + span);
        }

        /// <summary>Поставить руну в свободное место: руна открыта, на сервере включена, места есть.
        /// Возвращает текст ответа игроку.</summary>
        public string RuneOn(PathSettings s, string key, string name, string code, long now)
        {
            // Refusal order: runes disabled, unknown code, already placed, not yet open (level 0),
            // disabled on the server, then no free slot.
            if (!s.RunesEnabled) return "Руны судьбы на сервере выключены.";
            var r = Runes.Find(code);
            if (r == null) return "Неизвестная руна.";

            var p = For(key, name);
            if (p.ActiveRunes.Contains(r.Code)) return "Руна «" + r.Name + "» уже стоит.";
            // Level 0 means the rune is still locked; level 2 or more selects the strengthened
            // value and effect text in the reply.
            int level = Runes.Level(p, r, s);
            if (level == 0) return "Руна «" + r.Name + "» ещё закрыта: " + Runes.Condition(r) + ".";
            if (!Runes.Enabled(s, r)) return "Руна «" + r.Name + "» на сервере выключена.";
            if (p.ActiveRunes.Count >= s.RuneSlots)
                return $"Все места заняты ({s.RuneSlots}): сначала снимите руну.";

            // Placing a rune has no cooldown; only removing an active rune is limited, in RuneOff.
            p.ActiveRunes.Add(r.Code);
            Dirty = true;
            return "Руна «" + r.Name + "» поставлена: " + Runes.Effect(r, Runes.Value(s, r, level >= 2), level >= 2) + ".";
        }

        /// <summary>Снять руну. Снятие действующей руны запоминает время и ограничено сроком смены.
        /// Возвращает текст ответа игроку.</summary>
        public string RuneOff(PathSettings s, string key, string code, long now)
        {
            // An unknown code, an unknown profile or a rune that is not placed all give the same
            // reply.
            var r = Runes.Find(code);
            if (r == null || !Profiles.TryGetValue(key, out var p) || !p.ActiveRunes.Contains(r.Code))
                return "Эта руна не стоит.";

            // Only a rune currently in effect starts the swap wait; removing a placed rune that
            // has no effect is always free.
            bool wasActive = Runes.Effective(p, s).Contains(r);
            if (wasActive)
            {
                long free = NextRuneRemovalAt(s, p, now);
                if (now < free) return "Снять руну можно после " + PathTexts.Date(free, s.ResetOffsetHours) + ".";
                // The removal time is recorded only for an active rune, and the next removal is
                // computed from it.
                p.RuneRemovedAt = now;
            }
            p.ActiveRunes.Remove(r.Code);
            Dirty = true;
            // The follow-up date is shown only when a wait actually applies, meaning an active
            // rune with positive RuneSwapHours.
            return wasActive && s.RuneSwapHours > 0
                ? "Руна «" + r.Name + "» снята. Следующую можно снять после " + PathTexts.Date(NextRuneRemovalAt(s, p, now), s.ResetOffsetHours) + "."
                : "Руна «" + r.Name + "» снята.";
        }

        /// <summary>Уведомления об открытии и усилении рун; достигнутый уровень запоминается,
        /// чтобы каждое уведомление прозвучало один раз.</summary>
        public List<string> RuneNews(PathSettings s, string key)
        {
            // Returns each news line once: the level reached is stored in RunesSeen, so a repeated
            // call with unchanged levels returns an empty list.
            var news = new List<string>();
            if (!s.RunesEnabled || !Profiles.TryGetValue(key, out var p)) return news;
            foreach (var r in Runes.All)
            {
                int level = Runes.Level(p, r, s);
                // A rune never seen reads as level 0.
                p.RunesSeen.TryGetValue(r.Code, out int seen);
                if (level <= seen || !Runes.Enabled(s, r)) continue;
                // Jumping from unseen straight to level 2 yields both the opened and the
                // strengthened news in one call.
                if (seen < 1) news.Add(PathTexts.RuneOpened(r));
                if (level >= 2) news.Add(PathTexts.RuneStrengthened(r));
                p.RunesSeen[r.Code] = level;
                Dirty = true;
            }
            return news;
        }

        public string AdminRuneReset(Profile p)
        {
            // Clears only the rune removal wait; placed runes and seen levels stay.
            p.RuneRemovedAt = 0;
            Dirty = true;
            return p.Name + ": срок смены рун снят";
        }

        // -------------------------------------------------- деяния и саги --

        public Profile ByPlayerId(long playerId)
            => playerId == 0 ? null : Profiles.Values.FirstOrDefault(p => p.PlayerId == playerId);

        /// <summary>Деяние персонажа. Если профиль с таким ID ещё не привязан, деяние ждёт в очереди.</summary>
        public DeedOutcome OnDeed(PathSettings s, string kind, int tier, string result, long playerId, string name, long now)
        {
            // Deeds that give no saga chapter (ChapterOf below 0), a zero player ID or a disabled
            // path are ignored.
            var o = new DeedOutcome();
            if (!s.Enabled || playerId == 0 || Sagas.ChapterOf(kind, tier, result) < 0) return o;

            var p = ByPlayerId(playerId);
            if (p == null)
            {
                // With a queue size of 0 or less, deeds of unbound IDs are dropped at once and
                // counted in Dropped.
                if (s.PendingDeedsMax <= 0)
                {
                    o.Dropped = 1;
                    return o;
                }
                // The queued deed keeps no result, so BindPlayer recomputes its chapter with
                // "victory".
                Pending.Add(new PendingDeed { PlayerId = playerId, Kind = kind, Tier = tier, Time = now, Name = name ?? "" });
                // The oldest entries are removed first. With PendingDeedsMax 100 and 100 queued,
                // adding one drops the front entry and reports Dropped = 1.
                while (Pending.Count > s.PendingDeedsMax)
                {
                    Pending.RemoveAt(0);
                    o.Dropped++;
                }
                o.Queued = true;
                Dirty = true;
                return o;
            }

            // ChapterOf is evaluated again here; the check above only guaranteed it is not
            // negative.
            ApplyDeed(s, p, Sagas.ChapterOf(kind, tier, result), tier, now, o);
            return o;
        }

        /// <summary>Привязка ID персонажа к профилю: отложенные деяния применяются, пороги досчитываются.
        /// ID, занятый профилем другой платформы, не перехватывается.</summary>
        public DeedOutcome BindPlayer(PathSettings s, string key, string name, long playerId, long now)
        {
            // Binding never steals an ID from a profile of another platform; that case is reported
            // as Conflict and logged as a suspect.
            var o = new DeedOutcome();
            if (playerId == 0) return o;

            var other = Profiles.Values.FirstOrDefault(x => x.PlayerId == playerId && x.Key != key);
            // A profile of the same platform holding the ID loses it below; only cross-platform
            // clashes are refused.
            if (other != null && Profile.PlatformOf(other.Key) != Profile.PlatformOf(key))
            {
                o.Conflict = other.Key;
                // The suspect key is "id:" plus the player ID, so repeated conflicts for one ID
                // are logged once.
                AddSealSuspect("id:" + Fields.L(playerId), key, "ID персонажа " + other.Key, now);
                return o;
            }

            var p = For(key, name);
            if (p.PlayerId != playerId)
            {
                // Clearing the ID on every other profile keeps one profile per player ID, which
                // ByPlayerId relies on by taking the first match.
                foreach (var stale in Profiles.Values.Where(x => x.PlayerId == playerId && x != p))
                    stale.PlayerId = 0;
                p.PlayerId = playerId;
                Dirty = true;
            }
            // With the path disabled the ID is still bound, but queued deeds stay in the queue and
            // no thresholds are checked.
            if (!s.Enabled) return o;

            // Queued deeds are removed before being applied; each is applied as a victory and is
            // still subject to ApplyDeed's one-time chapter bits.
            var queued = Pending.Where(d => d.PlayerId == playerId).ToList();
            if (queued.Count > 0)
            {
                Pending.RemoveAll(d => d.PlayerId == playerId);
                Dirty = true;
                foreach (var deed in queued)
                    ApplyDeed(s, p, Sagas.ChapterOf(deed.Kind, deed.Tier, "victory"), deed.Tier, now, o);
            }

            // Thresholds are re-checked for every saga tier in ascending order, then the sea saga
            // and the hunt, to award anything that was missed while the ID was unbound.
            foreach (int tier in p.Sagas.Keys.OrderBy(t => t).ToList())
                AwardThresholds(s, p, tier, now, o);
            SeaThresholds(s, p, now, o);
            QuarryThresholds(s, p, now, o);
            return o;
        }

        public DeedOutcome AdminDeed(PathSettings s, Profile p, string kind, int tier, long now)
        {
            var o = new DeedOutcome();
            // Applies the deed as a victory; kinds or tiers that yield no chapter return an empty
            // outcome.
            int chapter = Sagas.ChapterOf(kind, tier, "victory");
            if (chapter >= 0) ApplyDeed(s, p, chapter, tier, now, o);
            return o;
        }

        // -------------------------------------------------- печати --

        public SealRecord IssueSeal(string owner, int tier, long now)
        {
            // Tiers outside 1..7 give null and nothing is stored.
            if (tier < 1 || tier > 7) return null;
            var seal = new SealRecord { Uid = NewUid(), Tier = tier, Owner = owner, Issued = now };
            Seals[seal.Uid] = seal;
            Dirty = true;
            return seal;
        }

        /// <summary>
        /// Seals still owed to the owner: not yet marked delivered and not used.
        /// </summary>
        public List<SealRecord> UndeliveredSeals(string owner)
            => Seals.Values.Where(x => x.Owner == owner && !x.Delivered && x.UsedBy == "").ToList();

        public bool MarkDelivered(string uid, string owner)
        {
            // Returns true only on the first successful mark by the owner; a null uid, another
            // owner or an already delivered seal gives false.
            if (!Seals.TryGetValue(uid ?? "", out var seal) || seal.Owner != owner || seal.Delivered) return false;
            seal.Delivered = true;
            Dirty = true;
            return true;
        }

        // -------------------------------------------------- таблицы --

        /// <summary>Строки таблицы титулов: ID, платформа, имя и титул через табуляцию.</summary>
        public List<string> TitleTable()
            => Profiles.Values.Where(p => p.PlayerId != 0 && p.Title != "" && Titles.Name(p.Title) != "")
                              .OrderBy(p => p.Key, StringComparer.Ordinal)
                              .Select(p => Fields.L(p.PlayerId) + "\t" + Fields.Clean(Profile.PlatformOf(p.Key))
                                         + "\t" + Fields.Clean(p.Name) + "\t" + Fields.Clean(Titles.Name(p.Title)))
                              .ToList();

        /// <summary>
        /// Highest renown first, ties broken by name in ordinal order; characters with zero or
        /// negative renown are left out.
        /// </summary>
        public List<string> TopRenown(int n)
            => Profiles.Values.Where(p => p.Renown > 0)
                              .OrderByDescending(p => p.Renown).ThenBy(p => p.Name, StringComparer.Ordinal)
                              .Take(n)
                              .Select(p => p.Name + " · " + p.Renown + (Titles.Name(p.Title) == "" ? "" : " · " + Titles.Name(p.Title)))
                              .ToList();

        /// <summary>
        /// Returns true only if a seal of the right tier is consumed by this call.
        /// </summary>
        private bool TakeSeal(string uid, int tier, string key, long now)
        {
            // No seal given is a normal craft, not suspicious.
            if (string.IsNullOrEmpty(uid)) return false;
            // An unknown seal, or one already used by another key, is logged as a suspect; reusing
            // one's own spent seal just returns false.
            if (!Seals.TryGetValue(uid, out var seal) || seal.UsedBy != "")
            {
                if (seal == null || seal.UsedBy != key) AddSealSuspect(uid, key, "печать", now);
                return false;
            }
            // A tier mismatch refuses the seal without consuming it, so it can still be used on an
            // item of the matching tier.
            if (seal.Tier != tier) return false;

            // Marking the seal as used and delivered means it can never pass again and
            // UndeliveredSeals no longer lists it.
            seal.UsedBy = key;
            seal.UsedAt = now;
            seal.Delivered = true;
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Keeps the first report per uid; later reports, and any report once MaxSealSuspects
        /// entries exist, are ignored.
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
        /// Each chapter is one bit in the saga mask of its tier: chapter 2 is bit 1 &lt;&lt; 2 = 4.
        /// A chapter already set returns without any reward.
        /// </summary>
        private void ApplyDeed(PathSettings s, Profile p, int chapter, int tier, long now, DeedOutcome o)
        {
            if (chapter < 0) return;
            var saga = p.SagaOf(tier);
            int bit = 1 << chapter;
            if ((saga.Mask & bit) != 0) return;

            saga.Mask |= bit;
            // Chapter renown scales with the saga tier: SagaChapterRenownPerTier 10 and tier 3
            // give 30.
            int renown = s.SagaChapterRenownPerTier * tier;
            p.Renown += renown;
            o.Applied = true;
            o.Messages.Add(new KeyValuePair<string, string>(p.Key,
                PathTexts.SagaChapter(tier, chapter, renown, Sagas.ChapterCount(saga.Mask))));
            Dirty = true;
            AwardThresholds(s, p, tier, now, o);
        }

        /// <summary>
        /// Awarded records the stage reached (0 none, 1 passed, 2 complete), so each stage is paid
        /// once however often this runs.
        /// </summary>
        private void AwardThresholds(PathSettings s, Profile p, int tier, long now, DeedOutcome o)
        {
            if (!p.Sagas.TryGetValue(tier, out var saga)) return;

            // Passing needs SagaChaptersToPass chapters, for example 3 of the 5 bits. Both stages
            // can be awarded in the same call.
            if (saga.Awarded < 1 && Sagas.ChapterCount(saga.Mask) >= s.SagaChaptersToPass)
            {
                saga.Awarded = 1;
                p.Renown += s.SagaPassRenownPerTier * tier;
                o.Announcements.Add(PathTexts.SagaPassed(p.Name, tier));
                o.Chronicle.Add(new SagaChronicle { Tier = tier, Full = false, PlayerId = p.PlayerId, Name = p.Name });
                Dirty = true;
            }
            if (saga.Awarded < 2 && saga.Mask == 31)      // все пять глав
            {
                saga.Awarded = 2;
                p.Renown += s.SagaFullRenownPerTier * tier;
                o.Announcements.Add(PathTexts.SagaFull(p.Name, tier));
                o.Chronicle.Add(new SagaChronicle { Tier = tier, Full = true, PlayerId = p.PlayerId, Name = p.Name });
                // The full saga also issues a seal of that tier; IssueSeal gives null for tiers
                // outside 1..7, and then no seal message is added.
                var seal = IssueSeal(p.Key, tier, now);
                if (seal != null)
                {
                    o.Seals.Add(seal);
                    o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.SealIssued(tier)));
                }
                Dirty = true;
            }
        }

        // -------------------------------------------------- морская сага --

        /// <summary>Глава морской саги: каждая глава засчитывается один раз.</summary>
        public DeedOutcome SeaDeed(PathSettings s, Profile p, int chapter, long now)
        {
            // Chapter must be in 0..4 and not yet set; a repeated chapter returns an empty
            // outcome.
            var o = new DeedOutcome();
            if (!s.Enabled || chapter < 0 || chapter >= 5 || (p.SeaMask & (1 << chapter)) != 0) return o;
            p.SeaMask |= 1 << chapter;
            // Sea chapters are paid as if they belonged to a saga of tier SeaSagaTier.
            int renown = s.SagaChapterRenownPerTier * s.SeaSagaTier;
            p.Renown += renown;
            o.Applied = true;
            o.Messages.Add(new KeyValuePair<string, string>(p.Key,
                PathTexts.SeaChapter(chapter, renown, Sagas.ChapterCount(p.SeaMask))));
            Dirty = true;
            SeaThresholds(s, p, now, o);
            return o;
        }

        /// <summary>Пройденное по морю расстояние; по достижении нужного пути закрывается глава плавания.</summary>
        public DeedOutcome SeaVoyage(PathSettings s, Profile p, float meters, long now)
        {
            // Distance is rounded to whole meters before it is added; a rounded value of 0, a
            // non-positive value or NaN changes nothing.
            long whole = (long)Math.Round((double)meters);
            if (!s.Enabled || !(meters > 0f) || whole <= 0) return new DeedOutcome();

            p.SeaMeters += whole;
            Dirty = true;
            // The voyage chapter opens once the total reaches SeaVoyageKm × 1000 meters, for
            // example 5 km gives 5000 m; later voyages call SeaDeed again, which ignores the
            // repeat.
            if (!(p.SeaMeters >= s.SeaVoyageKm * 1000d)) return new DeedOutcome();
            return SeaDeed(s, p, 1, now);
        }

        /// <summary>
        /// Mirrors AwardThresholds for the sea saga using SeaMask and SeaAwarded, and additionally
        /// grants ship rights at each stage.
        /// </summary>
        internal void SeaThresholds(PathSettings s, Profile p, long now, DeedOutcome o)
        {
            if (p.SeaAwarded < 1 && Sagas.ChapterCount(p.SeaMask) >= s.SagaChaptersToPass)
            {
                p.SeaAwarded = 1;
                p.Renown += s.SagaPassRenownPerTier * s.SeaSagaTier;
                o.Announcements.Add(PathTexts.SeaPassed(p.Name));
                o.Chronicle.Add(new SagaChronicle { Sea = true, Full = false, PlayerId = p.PlayerId, Name = p.Name });
                GiveSeaRight(p, s.SeaShipPass, now, o);
                Dirty = true;
            }
            if (p.SeaAwarded < 2 && p.SeaMask == 31)
            {
                p.SeaAwarded = 2;
                p.Renown += s.SagaFullRenownPerTier * s.SeaSagaTier;
                o.Announcements.Add(PathTexts.SeaFull(p.Name));
                o.Chronicle.Add(new SagaChronicle { Sea = true, Full = true, PlayerId = p.PlayerId, Name = p.Name });
                GiveSeaRight(p, s.SeaShipFull, now, o);
                Dirty = true;
            }
        }

        /// <summary>
        /// A null ship definition means that stage grants no ship right.
        /// </summary>
        private static void GiveSeaRight(Profile p, SeaShipDef d, long now, DeedOutcome o)
        {
            if (d == null) return;
            p.SeaRights.Add(new SeaRight { Id = d.Id, Prefab = d.Prefab, Name = d.Name, Since = now });
            o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.SeaRightIssued(d)));
        }

        /// <summary>Можно ли освятить корабль правом. null — можно, иначе текст причины.</summary>
        public string SeaCanConsecrate(Profile p, string rightId, string shipPrefab, string shipKey, bool tagged)
        {
            // Returns null when consecration is allowed; checks in order are standing on a ship, a
            // free right with this id, a matching ship prefab, the ship not already held, then the
            // tagged flag.
            if (shipPrefab == null || shipKey == "") return "Встаньте на палубу корабля.";
            var right = p.SeaRights.FirstOrDefault(r => r.Id == rightId && r.Ship == "");
            if (right == null) return "У вас нет свободного права на этот корабль.";
            if (right.Prefab != shipPrefab)
                return "Право «" + right.Name + "» — для " + right.Prefab + ", а вы на " + shipPrefab + ".";
            // Searches every profile, so a ship can carry only one right across all characters.
            if (Profiles.Values.Any(x => x.SeaRights.Any(r => r.Ship == shipKey))) return "Этот корабль уже освящён.";
            return tagged ? "Этот корабль уже наградной." : null;
        }

        public DeedOutcome SeaConsecrated(Profile p, string rightId, string shipKey, string sail = "")
        {
            // A malformed ship key, a ship already consecrated, or no free right with this id all
            // return an unapplied outcome.
            var o = new DeedOutcome();
            if (string.IsNullOrEmpty(shipKey) || !Sea.TryParseShipKey(shipKey, out long _, out uint _)
             || Profiles.Values.Any(x => x.SeaRights.Any(r => r.Ship == shipKey)))
                return o;

            var right = p.SeaRights.FirstOrDefault(r => r.Id == rightId && r.Ship == "");
            if (right == null) return o;

            right.Ship = shipKey;
            // A sail text that Sails.Parse accepts is used; otherwise a design is derived from the
            // ship key with 5 colors.
            var design = Sails.Parse(sail) ?? Sails.FromKey(shipKey, 5);
            right.Sail = design.Text;
            o.Applied = true;
            o.Announcements.Add(PathTexts.SeaConsecrated(p.Name, right.Name, design));
            Dirty = true;
            return o;
        }

        /// <summary>Корабль потерян: права, связанные с ним, снова свободны.</summary>
        public DeedOutcome SeaShipLost(string shipKey)
        {
            // Frees every right bound to the lost ship in all profiles and sends each owner a
            // message.
            var o = new DeedOutcome();
            if (string.IsNullOrEmpty(shipKey)) return o;

            foreach (var p in Profiles.Values)
            {
                foreach (var right in p.SeaRights.Where(r => r.Ship == shipKey))
                {
                    right.Ship = "";
                    right.Sail = "";
                    o.Messages.Add(new KeyValuePair<string, string>(p.Key, PathTexts.SeaShipLost(right.Name)));
                    Dirty = true;
                }
            }
            return o;
        }

        public bool SeaFree(Profile p, string rightId)
        {
            // Only a right of this profile that is bound to a ship can be freed; false means no
            // such right.
            var right = p.SeaRights.FirstOrDefault(r => r.Id == rightId && r.Ship != "");
            if (right == null) return false;
            right.Ship = "";
            right.Sail = "";
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Distinct sail texts of consecrated ships; rights without a ship or without a sail are
        /// skipped.
        /// </summary>
        public List<string> SeaSailsUsed()
            => Profiles.Values.SelectMany(p => p.SeaRights)
                              .Where(r => r.Ship != "" && r.Sail != "")
                              .Select(r => r.Sail).Distinct().ToList();

        /// <summary>
        /// Sail of the ship's right, or "" for an empty key, an unknown ship or a right with no
        /// sail.
        /// </summary>
        public string SeaSailOf(string shipKey)
            => string.IsNullOrEmpty(shipKey)
                ? ""
                : Profiles.Values.SelectMany(p => p.SeaRights).FirstOrDefault(r => r.Ship == shipKey)?.Sail ?? "";

        /// <summary>Освящённым кораблям без паруса назначается парус по ключу корабля.</summary>
        public int SeaFillSails(int colors)
        {
            // Gives every consecrated ship without a sail a design derived from its key with the
            // given color count, and returns how many were filled.
            int filled = 0;
            foreach (var right in Profiles.Values.SelectMany(p => p.SeaRights).Where(r => r.Ship != "" && r.Sail == ""))
            {
                right.Sail = Sails.FromKey(right.Ship, colors).Text;
                filled++;
                Dirty = true;
            }
            return filled;
        }

        /// <summary>
        /// True when any profile has a right bound to this ship key.
        /// </summary>
        public bool SeaShipHeld(string shipKey)
            => !string.IsNullOrEmpty(shipKey) && Profiles.Values.Any(p => p.SeaRights.Any(r => r.Ship == shipKey));

        /// <summary>
        /// Keys of all consecrated ships, without duplicates.
        /// </summary>
        public List<string> SeaShips()
            => Profiles.Values.SelectMany(p => p.SeaRights)
                              .Where(r => r.Ship != "")
                              .Select(r => r.Ship).Distinct().ToList();

        // -------------------------------------------------- расходные изделия --

        /// <summary>Созданы расходные изделия партиями: опыт в пределах дневного лимита, знахарь запоминает рецепты.</summary>
        public Outcome OnStack(PathSettings s, string key, string name, string prefab, ItemKind kind, int tier, int batches, long period)
        {
            // Handles only stack kinds, the counterpart of OnCraft, and needs a prefab and at
            // least one batch.
            var o = new Outcome();
            var craft = Crafts.Of(kind);
            if (!s.Enabled || !ItemClass.IsStack(kind) || !s.CraftEnabled(craft) || string.IsNullOrEmpty(prefab) || batches < 1)
                return o;

            var p = For(key, name);
            Roll(p, period);
            if (p.Craft != craft) return o;

            // Tier is clamped to 1..7 and batches to at most 10 before experience is computed.
            tier = Math.Max(1, Math.Min(7, tier));
            batches = Math.Min(batches, 10);
            var prog = p.Of(craft);
            // Stacks.Xp receives the XP already earned from stacks this period and the daily
            // limit; the result is added both to that period counter and to craft progress.
            o.Xp = Stacks.Xp(tier, batches, p.StackXp, s.StackXpPerDay);
            p.StackXp += o.Xp;
            prog.Xp += o.Xp;

            int recipes = 0;
            if (craft == Craft.Herbalist)
            {
                // Herbalists keep the highest tier made per recipe; the recipe count is reported
                // only when a recipe is new, otherwise it stays 0.
                bool known = p.Recipes.TryGetValue(prefab, out int best);
                if (!known || best < tier) p.Recipes[prefab] = tier;
                if (!known) recipes = p.Recipes.Count;
            }

            o.Events.AddRange(Advance(s, p, craft));
            o.Accepted = true;
            o.Message = PathTexts.Stacked(o.Xp, recipes, craft, prog, s);
            Dirty = true;
            return o;
        }
    }
}
