/*
 * Builds the Russian player-facing and admin messages for the crafting path: order and payout
 * listings, craft progress and crafted-item reports, character and server summaries, saga, sea and
 * hunt announcements, rune state and extra batches. Each method reads the records and settings it
 * is given and returns a string. Every timestamp goes through Date, which shifts Unix seconds by
 * the server's reset offset. Crafted and Stacked both end with Progress, so every craft report
 * shows progress in one format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneRix.Core
{
    public static class PathTexts
    {
        // ---- заказы -------------------------------------------------------------------------

        public const string OrdersOff = "Заказы мастерам на сервере выключены.";
        /// <summary>
        /// For order 12 and item "Меч" this gives "№12 «Меч»". The item name comes from the caller,
        /// not from the record.
        /// </summary>
        public static string OrderTitle(OrderRecord o, string item) { return string.Format("№{0} «{1}»", o.Id, item); }
        /// <summary>
        /// The same order and coin values fill either the refund wording or the payment wording,
        /// chosen by the refund flag.
        /// </summary>
        public static string PayoutReceived(int order, int coins, bool refund) { return refund ? string.Format("Возврат за заказ №{0}: +{1} монет.", order, coins) : string.Format("Плата за заказ №{0}: +{1} монет.", order, coins); }
        /// <summary>
        /// The format places coins first and the order number second, which is the reverse of the
        /// parameter order.
        /// </summary>
        public static string PayoutNoRoom(int order, int coins) { return string.Format("Выплата {0} монет за заказ №{1} ждёт: освободите место в инвентаре.", coins, order); }

        // /orders
        public static string OrdersInfo(PathState st, PathSettings s, long now)
        {
            // Only orders that are not closed are listed, sorted by id so the output does not
            // depend on dictionary order.
            var open = st.Orders.Values.Where(o => !o.IsClosed).OrderBy(o => o.Id).ToList();
            if (open.Count == 0) return "Открытых заказов нет.";
            var sb = new StringBuilder(string.Format("Заказы ({0}):", open.Count));
            foreach (OrderRecord o in open)
            {
                string taker = MasterOrders.TakerOf(s, o, now);
                // The Payment state outranks a taker. Otherwise an empty taker string counts as no
                // current taker, so the order shows as open.
                string status = o.State == OrderState.Payment ? "ждёт оплаты" : (taker != "" ? "взят" : "открыт");
                // An empty Master means any master may take the order, so the text says "любой"
                // instead of looking up a name.
                sb.Append("\n").Append(string.Format("№{0} · {1} · {2} ур. {3} · не хуже: {4} · {5} монет · ",
                    o.Id, status, o.Prefab, o.Tier, Grades.Name(o.MinGrade), o.Coins)
                  + "заказчик " + st.NameOf(o.Customer) + " · мастер " + (o.Master == "" ? "любой" : st.NameOf(o.Master)));
                // The end of the take is printed only while someone holds the order.
                if (taker != "") sb.Append(" · взят " + st.NameOf(taker) + " до " + Date(MasterOrders.TakeEndsAt(s, o), s.ResetOffsetHours));
                // An expiry date is printed only for orders still in the Open state.
                if (o.State == OrderState.Open) sb.Append(" · срок до " + Date(MasterOrders.ExpiresAt(s, o), s.ResetOffsetHours));
            }
            return sb.ToString();
        }

        // /orders pending
        public static string PayoutsInfo(PathState st, PathSettings s)
        {
            // Sorting by creation time, with ties broken by ordinal uid, keeps the listing order
            // stable between calls.
            var all = st.Payouts.Values.OrderBy(x => x.Created).ThenBy(x => x.Uid, StringComparer.Ordinal).ToList();
            if (all.Count == 0) return "Невыданных выплат нет.";
            var sb = new StringBuilder(string.Format("Невыданные выплаты ({0}):", all.Count));
            foreach (PayoutRecord x in all)
                sb.Append("\n").Append(string.Format("{0} · заказ №{1} · {2} ({3}) · {4} монет · ", x.Uid, x.Order, st.NameOf(x.To), x.To, x.Coins)
                  + (x.Refund ? "возврат" : "плата мастеру") + " · " + Date(x.Created, s.ResetOffsetHours));
            return sb.ToString();
        }

        // ---- ремесло и сага ---------------------------------------------------------------

        public static string Num(float x) { return x.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ','); }
        public static string Progress(Craft craft, CraftProgress prog, PathSettings s)
        {
            // A negative result is treated as having no next chapter, and then only the raw
            // experience total is printed.
            int need = Ranks.NextXp(prog.Chapters, s.RankXp);
            string line = Crafts.Name(craft) + ", " + Ranks.Name(prog.Chapters);
            if (need < 0) return string.Format("{0}, {1} опыта", line, prog.Xp);
            // With 80 xp and a need of 120 the line ends "80/120". With 150 xp and a need of 120
            // it ends "150/120 — глава не завершена", because enough experience is present but the
            // chapter has not been completed.
            return string.Format("{0}, {1}/{2}", line, prog.Xp, need) + (prog.Xp >= need ? " — глава не завершена" : "");
        }
        public static string CraftCap(int max)
        {
            return "Ремесло: на этот период принято изделий — " + max + ", следующие будут обычными.";
        }

        public static string Crafted(Outcome o, Craft craft, CraftProgress prog, PathSettings s)
        {
            // A masterpiece lists both affixes, Good and Fine items list one, and a Common item
            // gets no quality text.
            string quality = o.Grade == Grade.Masterpiece
                ? "Шедевр «" + o.MasterpieceName + "»! " + Affixes.Effect(o.Affix, o.Value) + ", " + Affixes.Effect(o.Affix2, o.Value2) + ". "
                : (o.Grade != Grade.Common ? Grades.Name(o.Grade) + " изделие! " + Affixes.Effect(o.Affix, o.Value) + ". " : "");
            // When the outcome gave no experience, the message reports the per-period full-craft
            // limit from settings instead of a gain.
            string xp = o.Xp > 0 ? string.Format("+{0} опыта", o.Xp) : string.Format("полный опыт за такое изделие на этот период исчерпан ({0})", s.DailyFullCrafts);
            return quality + "Ремесло: " + xp + " (" + Progress(craft, prog, s) + ")";
        }
        public static string Masterpiece(string master, string name) { return master + ": создан Шедевр «" + name + "»"; }
        public static string Chapter(ChapterEvent e) { return e.Name + ": глава «" + Chapters.Name(e.Chapter) + "» завершена — теперь " + Ranks.Title(e.Craft, e.Chapter); }
        public static string Date(long unixSeconds, double offsetHours)
        {
            DateTimeOffset t = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
            // The offset is rounded to whole minutes because DateTimeOffset accepts only
            // whole-minute offsets. For example, 3.5 hours becomes 210 minutes, so Unix 0 prints
            // as "01.01.1970 03:30". Offsets beyond ±14 hours make ToOffset throw.
            t = t.ToOffset(TimeSpan.FromMinutes(Math.Round(offsetHours * 60.0)));
            return t.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        // ---- команды ------------------------------------------------------------------------

        public static string Info(PathState st, PathSettings s, Profile p)
        {
            // Items count as made when the crafter key equals the profile key. Of those, an item
            // counts as worn whenever its Wearer is non-empty.
            int made = 0, worn = 0;
            foreach (ItemRecord r in st.Items.Values)
                if (r.Crafter == p.Key) { made++; if (r.Wearer != "") worn++; }
            // A SwitchedAt of zero or less prints a dash in place of a date.
            string since = p.SwitchedAt > 0L ? Date(p.SwitchedAt, s.ResetOffsetHours) : "—";
            string title = Titles.Name(p.Title);
            // The chapter maximum is the literal 3 for every craft. In the Herbalist line the
            // format indexes are reordered, so {3} is that maximum and {2} is the recipe count.
            // The period creation count sums all values in Made.
            return p.Name + " (" + p.Key + ")"
                + "\n" + "Ремесло: " + Crafts.Name(p.Craft) + ", выбрано " + since
                + "\n" + string.Format("Кузнец: {0} опыта, глав {1}/{2}; ", p.Smith.Xp, p.Smith.Chapters, 3)
                + string.Format("Бронник: {0} опыта, глав {1}/{2}", p.Armorer.Xp, p.Armorer.Chapters, 3)
                + "\n" + string.Format("Оружейник: {0} опыта, глав {1}/{2}; ", p.Fletcher.Xp, p.Fletcher.Chapters, 3)
                + string.Format("Знахарь: {0} опыта, глав {1}/{3}, рецептов {2}", p.Herbalist.Xp, p.Herbalist.Chapters, p.Recipes.Count, 3)
                + "\n" + "Слава: " + p.Renown + "; титул: " + (title == "" ? "нет" : title)
                + "\n" + "Изделий: " + made + ", надеты другими: " + worn
                + "\n" + string.Format("Период {0}: созданий {1}, улучшений {2}, бонусов за надевание {3}, ", p.PeriodId, p.Made.Values.Sum(), p.Upgrades, p.Worn)
                + string.Format("опыта со стопок {0}", p.StackXp);
        }

        // ---- admin --------------------------------------------------------------------------

        public static string Status(PathState st)
        {
            int smiths = CraftCount(st, Craft.Smith);
            int armorers = CraftCount(st, Craft.Armorer);
            int fletchers = CraftCount(st, Craft.Fletcher);
            int herbalists = CraftCount(st, Craft.Herbalist);
            // Profiles not counted under the four crafts are reported as having no craft. For
            // example, 10 profiles with 3, 2, 1 and 1 give 3.
            int none = st.Profiles.Count - smiths - armorers - fletchers - herbalists;
            int good = st.Items.Values.Count(r => r.Grade == Grade.Good);
            int fine = st.Items.Values.Count(r => r.Grade == Grade.Fine);
            // Masterpieces are counted by a non-empty name, not by grade.
            int masterpieces = st.Items.Values.Count(r => r.MasterpieceName != "");
            return string.Format("Персонажей: {0} (Кузнецов {1}, Бронников {2}, Оружейников {3}, Знахарей {4}, ", st.Profiles.Count, smiths, armorers, fletchers, herbalists)
                + string.Format("без ремесла {0}); изделий: {1} (Добротных {2}, Отменных {3}, Шедевров {4}); ", none, st.Items.Count, good, fine, masterpieces)
                + string.Format("подозрительных uid: {0}", st.Suspects.Count);
        }

        private static int CraftCount(PathState st, Craft craft)
        {
            return st.Profiles.Values.Count(p => p.Craft == craft);
        }

        public static string Audit(PathState st, double offsetHours)
        {
            // An empty suspect table gives a single reassuring line instead of a header with no
            // entries.
            if (st.Suspects.Count == 0) return "Подозрительных изделий нет: все надетые изделия с ключами «Пути» есть в реестре.";
            var sb = new StringBuilder(string.Format("Изделия с ключами «Пути», которых нет в реестре ({0}):", st.Suspects.Count));
            // Suspects are listed oldest first by the time they were seen, each with its owner's
            // name, key and date.
            foreach (SuspectRecord c in st.Suspects.Values.OrderBy(x => x.Seen))
                sb.Append("\n").Append(c.Uid).Append(" — у ").Append(c.Name).Append(" (").Append(c.Key).Append("), ").Append(Date(c.Seen, offsetHours));
            return sb.ToString();
        }

        public static string RecipesInfo(Profile p)
        {
            if (p.Recipes.Count == 0) return p.Name + ": рецептов Знахаря нет.";
            // CollectRecipes supplies the total and the counts at tiers 3 and above and at 5 and
            // above. Those two thresholds are labelled with biome names.
            RecipeStats st = Chapters.CollectRecipes(p.Recipes);
            var sb = new StringBuilder(string.Format("{0}: рецептов Знахаря {1} (уровня «{2}» и выше — {3}, ", p.Name, st.Recipes, Tiers.Biome(3), st.Tier3)
                + string.Format("«{0}» и выше — {1})", Tiers.Biome(5), st.Tier5));
            // Recipes are listed by tier value ascending, then by ordinal name, and each is shown
            // with its tier's biome name.
            foreach (KeyValuePair<string, int> r in p.Recipes.OrderBy(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal))
                sb.Append("\n").Append(r.Key).Append(" — ").Append(Tiers.Biome(r.Value));
            return sb.ToString();
        }

        // ---- сага -------------------------------------------------------------------------------

        public static string SagaChapter(int tier, int chapter, int renown, int done) { return string.Format("Сага {0}: глава «{1}» — +{2} Славы ({3}/{4})", Sagas.Genitive(tier), Sagas.ChapterName(chapter), renown, done, 5); }
        /// <summary>
        /// The passed and full saga messages differ only in the flag passed to Sagas.Title. The
        /// full one also names the seal awarded for the tier.
        /// </summary>
        public static string SagaPassed(string name, int tier) { return name + ": сага " + Sagas.Genitive(tier) + " пройдена — теперь " + Sagas.Title(tier, false); }
        public static string SagaFull(string name, int tier) { return name + ": полная сага " + Sagas.Genitive(tier) + " — теперь " + Sagas.Title(tier, true) + ", " + Sagas.SealName(tier); }
        public static string SealIssued(int tier) { return Sagas.SealName(tier) + ": мастер с ней в сумке создаст изделие этого уровня Отменным. Печать можно передать."; }

        // ---- Морская сага ---------------------------------------------------------------------
        public static string SeaChapter(int chapter, int renown, int done) { return string.Format("Морская сага: глава «{0}» — +{1} Славы ({2}/{3})", Sea.ChapterName(chapter), renown, done, 5); }
        public static string SeaPassed(string name) { return name + ": Морская сага пройдена — теперь " + Sea.Title(false); }
        public static string SeaFull(string name) { return name + ": полная Морская сага — теперь " + Sea.Title(true); }
        /// <summary>
        /// The ship's display name and prefab both appear, so players know which build the
        /// consecration right covers.
        /// </summary>
        public static string SeaRightIssued(SeaShipDef d) { return "Право освятить корабль «" + d.Name + "» (" + d.Prefab + "): постройте его, встаньте на палубу и нажмите «Освятить» в окне «Путь» (F8)."; }
        /// <summary>
        /// The sail is optional. When it is null, the message ends after the ship name with no sail
        /// description.
        /// </summary>
        public static string SeaConsecrated(string name, string ship, SailDesign sail = null) { return name + " освящает корабль «" + ship + "»" + (sail != null ? " — на парусе " + Sails.Describe(sail) : ""); }
        public static string SeaShipLost(string ship) { return "Корабль «" + ship + "» разбит — право освятить новый вернулось."; }

        // ---- саги об охоте ------------------------------------------------------------------
        public static string QuarryKill(QuarryKind kind, int weight, int renown, int kills, int next)
        {
            // A weight above 1 adds "как" plus the weighted count. For example, weight 3 reads
            // "... в счёт как" followed by Count(3). Zero renown leaves out the renown part, and a
            // next threshold of zero or less leaves out the next-title hint.
            return "Сага «" + kind.SagaName + "»: " + (weight > 1 ? kind.One + " в счёт как " + kind.Count(weight) : kind.One + " в счёт")
                + (renown > 0 ? string.Format(" — +{0} Славы", renown) : "")
                + " (всего " + kind.Count(kills) + (next > 0 ? string.Format(", следующий титул при {0})", next) : ")");
        }
        public static string QuarryTier(string name, QuarryKind kind, int tier, int kills)
        {
            // The tier's title comes from the quarry kind, with the kill total worded by the same
            // Count used in kill messages.
            return name + ": " + kind.Count(kills) + " — теперь " + kind.Title(tier);
        }

        // ---- печать, руны судьбы ------------------------------------------------------------

        public static string SealUsed(int tier) { return Sagas.SealName(tier) + " использована: изделие Отменное."; }
        public static string SealNoRoom(int tier) { return Sagas.SealName(tier) + " ждёт: освободите ячейку в инвентаре."; }
        public static string RuneOpened(RuneDef r) { return "Открыта руна «" + r.Name + "»"; }
        public static string RuneStrengthened(RuneDef r) { return "Руна «" + r.Name + "» усилена"; }
        public static string RunesInfo(PathSettings s, Profile p, long now)
        {
            // The header shows the active rune count against the configured slots and notes when
            // runes are disabled on the server.
            var sb = new StringBuilder(string.Format("{0}: руны судьбы{1} — активно {2} из {3}",
                p.Name, s.RunesEnabled ? "" : " (выключены на сервере)", p.ActiveRunes.Count, s.RuneSlots));
            List<RuneDef> effective = Runes.Effective(p, s);
            foreach (RuneDef r in Runes.All)
            {
                int level = Runes.Level(p, r, s);
                // Level 2 reads as strengthened and 0 as closed. Any other level reads as opened.
                string state = level == 2 ? "усилена" : (level == 0 ? "закрыта" : "открыта");
                // A rune that is active but absent from Runes.Effective is marked as active but
                // not in effect.
                if (p.ActiveRunes.Contains(r.Code)) state += effective.Contains(r) ? ", активна" : ", активна, не действует";
                sb.Append("\n").Append("«").Append(r.Name).Append("» (").Append(r.Code).Append(") — ").Append(state);
            }
            long fresh = PathState.NextRuneRemovalAt(s, p, now);
            // Removal is offered now once the current time reaches the next allowed removal time.
            // Before that, the date is printed.
            sb.Append("\n" + (now < fresh ? "Снять руну можно после " + Date(fresh, s.ResetOffsetHours) : "Снять руну можно сейчас"));
            return sb.ToString();
        }

        // ---- лишняя партия ------------------------------------------------------------------

        public static string ExtraBatch(string item, int batches, int count)
        {
            // With one batch or fewer the singular wording is used and the batch count is omitted.
            // More batches print the count. In both cases the total extra item count is shown.
            return batches <= 1
                ? string.Format("Мастерство: лишняя партия, +{0} шт. «{1}»", count, item)
                : string.Format("Мастерство: лишние партии ({0}), +{1} шт. «{2}»", batches, count, item);
        }

        public static string Stacked(int xp, int recipes, Craft craft, CraftProgress prog, PathSettings s)
        {
            // Zero experience means the per-period stack limit has been used up, so that limit
            // from settings is reported instead of a gain.
            string line = xp > 0
                ? string.Format("Ремесло: +{0} опыта", xp)
                : string.Format("Ремесло: опыт за стопки на этот период исчерпан, предел {0}", s.StackXpPerDay);
            // A positive recipes value is the new total after a recipe was learned, and it is
            // shown only then.
            string fresh = recipes > 0 ? string.Format(", новый рецепт (всего {0})", recipes) : "";
            return line + fresh + " (" + Progress(craft, prog, s) + ")";
        }
    }
}
