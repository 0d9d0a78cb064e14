using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneRix.Core
{
    // Тексты страниц вкладок и сообщения. Имена уровней изделий берутся из Grades.
    public static class PathTexts
    {
        public const string OrdersOff = "Заказы мастерам на сервере выключены.";

        public const string GiftsTab = "Плот и телега";
        public const string GiftsPath = "«Саги» → «Плот и телега»";
        public const string MoreTitles = "Ещё титулы и как их получить — «Помощь» → «Руны и титулы».";

        /// <summary>
        /// The sea saga ignores both capital and tier and is always "Морская сага". A land saga is
        /// "сага"/"Сага" followed by the tier name in the genitive.
        /// </summary>
        private static string BuildSaga(BuildUnlockView u, bool capital)
        {
            if (!u.Sea)
            {
                return (capital ? "Сага " : "сага ") + Sagas.Genitive(u.Tier);
            }
            return "Морская сага";
        }

        /// <summary>
        /// A saga that is not Full unlocks on being passed ("будет пройдена"). A Full one unlocks
        /// on becoming complete ("станет полной").
        /// </summary>
        private static string BuildWhen(BuildUnlockView u)
        {
            if (!u.Full)
            {
                return "будет пройдена";
            }
            return "станет полной";
        }

        /// <summary>
        /// Example: for a land tier that is not Full, this gives "Закрыто. Откроется, когда сага
        /// &lt;tier&gt; будет пройдена (окно «Путь», F8)."
        /// </summary>
        public static string BuildLocked(BuildUnlockView u)
        {
            return "Закрыто. Откроется, когда " + BuildSaga(u, false) + " " + BuildWhen(u) + " (окно «Путь», F8).";
        }

        public static string BuildWaiting()
        {
            return "Закрыто: «Путь» ещё не получил профиль с сервера.";
        }

        /// <summary>
        /// A Full unlock reads "Полная сага …", using the lowercase word after "Полная", or "Полная
        /// Морская сага" for the sea saga. Any other unlock reads "Сага … пройдена", capitalised
        /// because it starts the sentence.
        /// </summary>
        public static string BuildOpened(BuildUnlockView u, string piece)
        {
            return (u.Full ? "Полная " + BuildSaga(u, false) : BuildSaga(u, true) + " пройдена") + ": в молоте открыта постройка «" + piece + "»";
        }

        /// <summary>
        /// The locked branch always says "сага" plus BuildWhen and never names the tier or sea
        /// saga, unlike BuildLocked.
        /// </summary>
        public static string BuildLine(BuildUnlockView u, string piece)
        {
            return "Постройка «" + piece + "» — " + (u.Open ? "открыта" : "откроется, когда сага " + BuildWhen(u));
        }

        public static string OrderTitle(OrderRecord o, string item)
        {
            return string.Format("№{0} «{1}»", o.Id, item);
        }

        // Выплаты: и плата мастеру, и возврат заказчику.
        public static string PayoutReceived(int order, int coins, bool refund)
        {
            if (!refund)
            {
                return string.Format("Плата за заказ №{0}: +{1} монет.", order, coins);
            }
            return string.Format("Возврат за заказ №{0}: +{1} монет.", order, coins);
        }

        /// <summary>
        /// The format arguments are in a different order from the text: coins fill {0} and the
        /// order number fills {1}.
        /// </summary>
        public static string PayoutNoRoom(int order, int coins)
        {
            return string.Format("Выплата {0} монет за заказ №{1} ждёт: освободите место в инвентаре.", coins, order);
        }

        // Строки вкладки «Заказы»: номер, состояние, изделие, условия, заказчик, мастер, сроки.
        public static string OrdersInfo(PathState st, PathSettings s, long now)
        {
            // Closed orders are skipped and the rest are sorted by Id, so the list is stable
            // between refreshes.
            var all = st.Orders.Values.Where(o => !o.IsClosed).OrderBy(o => o.Id).ToList();
            if (all.Count == 0)
            {
                return "Открытых заказов нет.";
            }
            var text = new StringBuilder(string.Format("Заказы ({0}):", all.Count));
            foreach (var o in all)
            {
                // An empty string from TakerOf means nobody currently holds the order.
                var taker = MasterOrders.TakerOf(s, o, now);
                // Awaiting takes precedence over taken: an order waiting for payment is never
                // labelled "взят", even if TakerOf returns someone.
                var state = o.State == OrderState.Unpaid ? "ждёт оплаты" : (taker != "" ? "взят" : "открыт");
                text.Append('\n').Append(string.Format("№{0} · {1} · {2} ур. {3} · не хуже: {4} · {5} монет · ",
                    o.Id, state, o.Prefab, o.Tier, Grades.Name(o.MinGrade), o.Coins)
                    + "заказчик " + st.NameOf(o.Customer) + " · мастер " + (o.Master == "" ? "любой" : st.NameOf(o.Master)));
                if (taker != "")
                {
                    // The take deadline is shown only while someone holds the order. The expiry
                    // below is shown only for orders still in the Open state.
                    text.Append(" · взят " + st.NameOf(taker) + " до " + Date(MasterOrders.TakeEndsAt(s, o), s.ResetOffsetHours));
                }
                if (o.State == OrderState.Open)
                {
                    text.Append(" · срок до " + Date(MasterOrders.ExpiresAt(s, o), s.ResetOffsetHours));
                }
            }
            return text.ToString();
        }

        public static string PayoutsInfo(PathState st, PathSettings s)
        {
            // Payouts are sorted by creation time, with Uid compared ordinally to break ties. This
            // keeps entries created in the same second in a fixed order.
            var all = st.Payouts.Values.OrderBy(x => x.Created).ThenBy(x => x.Uid, StringComparer.Ordinal).ToList();
            if (all.Count == 0)
            {
                return "Невыданных выплат нет.";
            }
            var text = new StringBuilder(string.Format("Невыданные выплаты ({0}):", all.Count));
            foreach (var x in all)
            {
                text.Append('\n').Append(string.Format("{0} · заказ №{1} · {2} ({3}) · {4} монет · ",
                    x.Uid, x.Order, st.NameOf(x.To), x.To, x.Coins)
                    + (x.Refund ? "возврат" : "плата мастеру") + " · " + Date(x.Created, s.ResetOffsetHours));
            }
            return text.ToString();
        }

        /// <summary>
        /// Example: 2.46f becomes "2,5", because one optional decimal is rounded and the point is
        /// swapped for a comma.
        /// </summary>
        public static string Num(float x)
        {
            // Десятичная запятая; 3.0 выводится как 3.
            return x.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        public static string Progress(Craft craft, CraftProgress prog, PathSettings s)
        {
            // A negative NextXp means there is no next chapter. In that case only the total
            // experience is shown, without a target.
            var need = Ranks.NextXp(prog.Chapters, s.RankXp);
            var line = Crafts.Name(craft) + ", " + Ranks.Name(prog.Chapters);
            if (need < 0)
            {
                return string.Format("{0}, {1} опыта", line, prog.Xp);
            }
            // Example: Xp 120 with need 100 gives "…, 120/100 — глава не завершена". Reaching the
            // target does not close the chapter by itself, and the suffix says so.
            return string.Format("{0}, {1}/{2}", line, prog.Xp, need) + (prog.Xp >= need ? " — глава не завершена" : "");
        }

        public static string CraftCap(int max)
        {
            return "Ремесло: на этот период принято изделий — " + max + ", следующие будут обычными.";
        }

        public static string Crafted(Outcome o, Craft craft, CraftProgress prog, PathSettings s)
        {
            // There are three cases. A Masterpiece gets its name and two affix effects. Plain gets
            // no prefix at all. Any other grade gets its grade name and one affix effect.
            var grade = o.Grade == Grade.Masterpiece ? "Шедевр «" + o.MasterpieceName + "»! "
                + Affixes.Effect(o.Affix, o.Value) + ", " + Affixes.Effect(o.Affix2, o.Value2) + ". "
                : o.Grade == Grade.Common ? "" : Grades.Name(o.Grade) + " изделие! " + Affixes.Effect(o.Affix, o.Value) + ". ";
            // Xp of 0 is read as the period's full-experience allowance being used up. The message
            // then quotes DailyFullCrafts as the limit.
            var xp = o.Xp > 0 ? string.Format("+{0} опыта", o.Xp)
                : string.Format("полный опыт за такое изделие на этот период исчерпан ({0})", s.DailyFullCrafts);
            return grade + "Ремесло: " + xp + " (" + Progress(craft, prog, s) + ")";
        }

        public static string Masterpiece(string master, string name)
        {
            return master + ": создан Шедевр «" + name + "»";
        }

        public static string Chapter(ChapterEvent e)
        {
            return e.Name + ": глава «" + Chapters.Name(e.Chapter) + "» завершена — теперь " + Ranks.Title(e.Craft, e.Chapter);
        }

        public static string Date(long unixSeconds, double offsetHours)
        {
            // The offset is rounded to whole minutes before ToOffset. For example, 3.5 hours
            // becomes +03:30. ToOffset throws if the offset is outside ±14 hours.
            var at = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToOffset(TimeSpan.FromMinutes(Math.Round(offsetHours * 60)));
            return at.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        // Строки вкладки «Путь»: ремесло, главы всех мастерств, рецепты, слава, титул,
        // изделия, затем периодные счётчики и опыт со стопок.
        public static string Info(PathState st, PathSettings s, Profile p)
        {
            // Counts the items this profile crafted, and among them the ones currently worn. A
            // non-empty Wearer counts as worn.
            var made = 0;
            var worn = 0;
            foreach (var it in st.Items.Values)
            {
                if (it.Crafter != p.Key)
                {
                    continue;
                }
                made++;
                if (it.Wearer != "")
                {
                    worn++;
                }
            }
            // A SwitchedAt of 0 means the craft was never chosen with a timestamp, so a dash is
            // shown instead of a date.
            var when = p.SwitchedAt > 0 ? Date(p.SwitchedAt, s.ResetOffsetHours) : "—";
            var title = Titles.Name(p.Title);
            // Each craft line shows chapters out of Chapters.Count. The period line sums Made over
            // all items for the period's craft count.
            return p.Name + " (" + p.Key + ")\nРемесло: " + Crafts.Name(p.Craft) + ", выбрано " + when + "\n"
                + string.Format("Кузнец: {0} опыта, глав {1}/{2}; ", p.Smith.Xp, p.Smith.Chapters, Chapters.Count)
                + string.Format("Бронник: {0} опыта, глав {1}/{2}\n", p.Armorer.Xp, p.Armorer.Chapters, Chapters.Count)
                + string.Format("Оружейник: {0} опыта, глав {1}/{2}; ", p.Fletcher.Xp, p.Fletcher.Chapters, Chapters.Count)
                + string.Format("Знахарь: {0} опыта, глав {1}/{2}, рецептов {3}\n", p.Herbalist.Xp, p.Herbalist.Chapters, Chapters.Count, p.Recipes.Count)
                + string.Format("Слава: {0}; титул: {1}\n", p.Renown, title == "" ? "нет" : title)
                + string.Format("Изделий: {0}, надеты другими: {1}\n", made, worn)
                + string.Format("Период {0}: созданий {1}, улучшений {2}, бонусов за надевание {3}, ", p.PeriodId, p.Made.Values.Sum(), p.Upgrades, p.Worn)
                + string.Format("опыта со стопок {0}", p.StackXp);
        }

        public static string Status(PathState st)
        {
            var smiths = CraftCount(st, Craft.Smith);
            var armorers = CraftCount(st, Craft.Armorer);
            var fletchers = CraftCount(st, Craft.Fletcher);
            var herbalists = CraftCount(st, Craft.Herbalist);
            // Profiles whose Craft is none of the four counted crafts are reported as "без
            // ремесла".
            var unset = st.Profiles.Count - smiths - armorers - fletchers - herbalists;
            var good = st.Items.Values.Count(r => r.Grade == Grade.Good);
            var fine = st.Items.Values.Count(r => r.Grade == Grade.Fine);
            // Masterpieces are counted by a non-empty MasterpieceName, separately from the Good
            // and Fine grade counts.
            var masterpieces = st.Items.Values.Count(r => r.MasterpieceName != "");
            return string.Format("Персонажей: {0} (Кузнецов {1}, Бронников {2}, Оружейников {3}, Знахарей {4}, ", st.Profiles.Count, smiths, armorers, fletchers, herbalists)
                + string.Format("без ремесла {0}); изделий: {1} (Добротных {2}, Отменных {3}, Шедевров {4}); ", unset, st.Items.Count, good, fine, masterpieces)
                + string.Format("подозрительных uid: {0}", st.Suspects.Count);
        }

        private static int CraftCount(PathState st, Craft craft)
        {
            return st.Profiles.Values.Count(p => p.Craft == craft);
        }

        public static string Audit(PathState st, double offsetHours)
        {
            if (st.Suspects.Count == 0)
            {
                return "Подозрительных изделий нет: все надетые изделия с ключами «Пути» есть в реестре.";
            }
            var text = new StringBuilder(string.Format("Изделия с ключами «Пути», которых нет в реестре ({0}):", st.Suspects.Count));
            // Suspect items are listed from the earliest Seen time, with each holder's name, key
            // and when the item was seen.
            foreach (var r in st.Suspects.Values.OrderBy(x => x.Seen))
            {
                text.Append('\n').Append(r.Uid).Append(" — у ").Append(r.Name).Append(" (").Append(r.Key).Append("), ").Append(Date(r.Seen, offsetHours));
            }
            return text.ToString();
        }

        public static string SagaChapter(int tier, int chapter, int renown, int done)
        {
            // Shorthand for the variant without a deed: an empty deed adds no parenthesised note.
            return SagaChapter(tier, chapter, renown, done, "");
        }

        public static string SagaChapter(int tier, int chapter, int renown, int done, string deed)
        {
            var where = string.IsNullOrEmpty(deed) ? "" : " (" + deed + ")";
            // Progress is always shown out of 5 chapters.
            return string.Format("Сага {0}: глава «{1}»{2} — +{3} Славы ({4}/{5})",
                Sagas.Genitive(tier), Sagas.ChapterName(chapter), where, renown, done, Sagas.Chapters);
        }

        public static string SagaPassed(string name, int tier)
        {
            return name + ": сага " + Sagas.Genitive(tier) + " пройдена — теперь " + Sagas.Title(tier, false);
        }

        public static string SagaFull(string name, int tier)
        {
            return name + ": полная сага " + Sagas.Genitive(tier) + " — теперь " + Sagas.Title(tier, true) + ", " + Sagas.SealName(tier);
        }

        public static string SealIssued(int tier)
        {
            return Sagas.SealName(tier) + ": мастер с ней в сумке создаст изделие этого уровня Отменным. Печать можно передать.";
        }

        public static string SeaChapter(int chapter, int renown, int done)
        {
            return string.Format("Морская сага: глава «{0}» — +{1} Славы ({2}/{3})", Sea.ChapterName(chapter), renown, done, Sagas.Chapters);
        }

        public static string SeaPassed(string name)
        {
            return name + ": Морская сага пройдена — теперь " + Sea.Title(false);
        }

        public static string SeaFull(string name)
        {
            return name + ": полная Морская сага — теперь " + Sea.Title(true);
        }

        public static string SeaRightIssued(SeaShipDef d)
        {
            return "Право освятить корабль «" + d.Name + "» (" + d.Prefab + "): постройте его, встаньте на палубу и нажмите «Освятить» в окне «Путь» (F8).";
        }

        public static string SeaConsecrated(string name, string ship, SailDesign sail = null)
        {
            return name + " освящает корабль «" + ship + "»" + (sail != null ? " — на парусе " + Sails.Describe(sail) : "");
        }

        public static string SeaWidowRight(string name, SeaShipDef d)
        {
            return name + ": полная Морская сага и отражённая месть Ледяной вдовы — право на корабль «" + d.Name + "»";
        }

        public static string SeaShipLost(string ship)
        {
            return "Корабль «" + ship + "» разбит — право освятить новый вернулось.";
        }

        public static string QuarryKill(QuarryKind kind, int weight, int renown, int kills, int next)
        {
            // A weight above 1 says the kill counted as several, for example "… в счёт как
            // <Count(weight)>". Zero renown leaves out the renown part. A next value of 0 or less
            // leaves out the next-title threshold.
            return "Сага «" + kind.SagaName + "»: " + (weight > 1 ? kind.One + " в счёт как " + kind.Count(weight) : kind.One + " в счёт")
                + (renown > 0 ? string.Format(" — +{0} Славы", renown) : "")
                + " (всего " + kind.Count(kills) + (next > 0 ? string.Format(", следующий титул при {0})", next) : ")");
        }

        public static string QuarryTier(string name, QuarryKind kind, int tier, int kills)
        {
            return name + ": " + kind.Count(kills) + " — теперь " + kind.Title(tier);
        }

        public static string WidowTitle(string name)
        {
            return name + ": месть Ледяной вдовы отражена — теперь Укротивший вдову";
        }

        public static string WidowTitleHint()
        {
            return "Новый титул «Укротивший вдову» — выберите его в окне «Путь» (F8).";
        }

        // Плот: право дарит Эгир, титул — за метры на освящённом плоту.
        public static string RaftRightIssued(SeaShipDef d)
        {
            return "Эгир дарит право освятить плот «" + d.Name + "»: постройте плот, встаньте на него и нажмите «Освятить» в окне «Путь» (F8): «Саги» → «Плот и телега».";
        }

        public static string RaftTitle(string name, long meters)
        {
            return string.Format("{0}: {1} м на освящённом плоту — теперь {2}", name, meters, "Покоритель лужи");
        }

        public static string RaftTitleHint()
        {
            return "Новый титул «Покоритель лужи» — выберите его в окне «Путь» (F8).";
        }

        /// <summary>
        /// Once awarded, the text always reports the title as received. Before that, a need of 0 or
        /// less shows only the distance, without a target.
        /// </summary>
        public static string RaftProgress(long meters, long need, bool awarded)
        {
            if (!awarded)
            {
                if (need <= 0)
                {
                    return string.Format("Плот: пройдено {0} м.", meters);
                }
                return string.Format("Плот: {0} из {1} м на освящённом плоту — до титула «{2}».", meters, need, "Покоритель лужи");
            }
            return string.Format("Плот: пройдено {0} м — титул «{1}» получен.", meters, "Покоритель лужи");
        }

        // Телега: право дарит Тьяльви, титул — за метры в упряжке освящённой телеги.
        public static string CartRightIssued(string name)
        {
            return "Тьяльви дарит право освятить телегу «" + name + "»: постройте телегу, встаньте рядом и нажмите «Освятить» в окне «Путь» (F8): «Саги» → «Плот и телега».";
        }

        public static string CartConsecrated(string name, string right)
        {
            return name + ": телега освящена — «" + right + "»";
        }

        public static string CartLost()
        {
            return "Освящённая телега разбита — право освятить новую снова свободно.";
        }

        public static string CartTitle(string name, long meters)
        {
            return string.Format("{0}: {1} м в упряжке освящённой телеги — теперь {2}", name, meters, Cart.Title);
        }

        public static string CartTitleHint()
        {
            return "Новый титул «" + Cart.Title + "» — выберите его в окне «Путь» (F8).";
        }

        /// <summary>
        /// Same three cases as RaftProgress, for the cart, with the title taken from Cart.Title.
        /// </summary>
        public static string CartProgress(long meters, long need, bool awarded)
        {
            if (!awarded)
            {
                if (need <= 0)
                {
                    return string.Format("Телега: пройдено {0} м.", meters);
                }
                return string.Format("Телега: {0} из {1} м в упряжке своей освящённой телеги — до титула «{2}».", meters, need, Cart.Title);
            }
            return string.Format("Телега: пройдено {0} м — титул «{1}» получен.", meters, Cart.Title);
        }

        /// <summary>
        /// A null or empty toll list reads "Пошлины нет". Otherwise each entry is shown as
        /// "&lt;key&gt; ×&lt;count&gt;" and the entries are comma-joined.
        /// </summary>
        public static string CartPassed(string right, System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, int>> taken)
        {
            if (taken == null || taken.Count == 0)
            {
                return "«" + right + "» прошла портал. Пошлины нет.";
            }
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in taken)
            {
                parts.Add(string.Format("{0} ×{1}", kv.Key, kv.Value));
            }
            return "«" + right + "» прошла портал. Пошлина: " + string.Join(", ", parts) + ".";
        }

        public static string CartTrial(string right)
        {
            return "«" + right + "» в испытание не идёт — она подождёт у входа.";
        }

        public static string CartStays(string right)
        {
            return "«" + right + "» не прошла портал и осталась у входа.";
        }

        public static string SealUsed(int tier)
        {
            return Sagas.SealName(tier) + " использована: изделие Отменное.";
        }

        public static string SealNoRoom(int tier)
        {
            return Sagas.SealName(tier) + " ждёт: освободите ячейку в инвентаре.";
        }

        public static string RuneOpened(RuneDef r)
        {
            return "Открыта руна «" + r.Name + "»";
        }

        public static string RuneStrengthened(RuneDef r)
        {
            return "Руна «" + r.Name + "» усилена";
        }

        public static string RunesInfo(PathSettings s, Profile p, long now)
        {
            // The header notes when runes are disabled on the server, and shows active runes
            // against the configured slot count.
            var text = new StringBuilder(p.Name + ": руны судьбы" + (s.RunesEnabled ? "" : " (выключены на сервере)")
                + string.Format(" — активно {0} из {1}", p.ActiveRunes.Count, s.RuneSlots));
            var eff = Runes.Effective(p, s);
            foreach (var rd in Runes.All)
            {
                var lv = Runes.Level(p, rd, s);
                // Level 2 reads as strengthened and 0 as closed. Any other level reads as open.
                var state = lv == 2 ? "усилена" : lv == 0 ? "закрыта" : "открыта";
                if (p.ActiveRunes.Contains(rd.Code))
                {
                    // An active rune missing from Runes.Effective is marked as active but not in
                    // effect. RuneIdleReason gives the wording for why.
                    state += eff.Contains(rd) ? ", активна" : ", активна, не действует";
                }
                text.Append('\n').Append('«').Append(rd.Name).Append("» (").Append(rd.Code).Append(") — ").Append(state);
            }
            var removeAt = PathState.NextRuneRemovalAt(s, p, now);
            // Removal is allowed once now reaches NextRuneRemovalAt. Until then, the earliest time
            // is shown.
            text.Append('\n').Append(now < removeAt ? "Снять руну можно после " + Date(removeAt, s.ResetOffsetHours) : "Снять руну можно сейчас");
            return text.ToString();
        }

        // Мастерство добавляет к созданию лишние партии.
        public static string ExtraBatch(string item, int batches, int count)
        {
            // One batch or fewer uses the singular wording without a count. More batches use the
            // plural and show how many.
            if (batches <= 1)
            {
                return string.Format("Мастерство: лишняя партия, +{0} шт. «{1}»", count, item);
            }
            return string.Format("Мастерство: лишние партии ({0}), +{1} шт. «{2}»", batches, count, item);
        }

        public static string Stacked(int xp, int recipes, Craft craft, CraftProgress prog, PathSettings s)
        {
            // Xp of 0 means the period's stack-experience cap is reached, and the message quotes
            // StackXpPerDay.
            var xpText = xp > 0 ? string.Format("Ремесло: +{0} опыта", xp)
                : string.Format("Ремесло: опыт за стопки на этот период исчерпан, предел {0}", s.StackXpPerDay);
            var recipeText = recipes > 0 ? string.Format(", новый рецепт (всего {0})", recipes) : "";
            return xpText + recipeText + " (" + Progress(craft, prog, s) + ")";
        }

        public static string RecipesInfo(Profile p)
        {
            if (p.Recipes.Count == 0)
            {
                return p.Name + ": рецептов Знахаря нет.";
            }
            // The totals come from Chapters.CollectRecipes: all recipes, those at tier 3 and
            // above, and those at tier 5 and above. The biome names for tiers 3 and 5 label the
            // thresholds.
            var stats = Chapters.CollectRecipes(p.Recipes);
            var text = new StringBuilder(p.Name + ": рецептов Знахаря " + stats.Recipes
                + " (уровня «" + Tiers.Biome(Chapters.Chapter2Tier) + "» и выше — " + stats.Tier3
                + ", «" + Tiers.Biome(Chapters.Chapter3Tier) + "» и выше — " + stats.Tier5 + ")");
            // Recipes are listed by tier first, then by key compared ordinally, each with its
            // tier's biome name.
            foreach (var kv in p.Recipes.OrderBy(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal))
            {
                text.Append('\n').Append(kv.Key).Append(" — ").Append(Tiers.Biome(kv.Value));
            }
            return text.ToString();
        }

        // Кнопки выбора титула в окне: текущий титул отмечен «[x]», последняя кнопка
        // снимает титул; без вариантов список пуст.
        public static System.Collections.Generic.List<TitleButton> TitleButtons(ProfileView v)
        {
            var list = new System.Collections.Generic.List<TitleButton>();
            if (v == null || v.TitleOptions.Count == 0)
            {
                return list;
            }
            foreach (var opt in v.TitleOptions)
            {
                // An option is current when its Value equals v.Title, so the match is on the
                // option's value, not its key. An empty Title never marks a real option.
                var current = v.Title != "" && opt.Value == v.Title;
                list.Add(new TitleButton { Code = opt.Key, Text = (current ? "[x] " : "") + opt.Value, Current = current });
            }
            // The last button has Code "" and clears the title. It is marked current whenever
            // Title is empty.
            list.Add(new TitleButton { Code = "", Text = (v.Title == "" ? "[x] " : "") + "Без титула", Current = v.Title == "" });
            return list;
        }

        // Строка закрытой руны для помощи: «[ ]», имя и условие открытия; выключенная
        // на сервере руна это называет.
        public static string RuneClosedLine(RuneView r)
        {
            // A null view or a view without Def gives an empty line. The gray "[ ]" uses Unity
            // rich-text colour tags.
            var d = r == null ? null : r.Def;
            if (d == null)
            {
                return "";
            }
            return "<color=#7f7f7f>[ ]</color> «" + d.Name + "» — как открыть: " + r.Condition
                + (r.Enabled ? "." : "; сейчас выключена на сервере.");
        }

        public static string ThisPeriod(PathSettings s)
        {
            // The wording depends only on HelpPages.PerPeriod: a daily period gives "сегодня", any
            // other length "в этом периоде".
            return HelpPages.PerPeriod(s) == "за сутки" ? "сегодня" : "в этом периоде";
        }

        // Пределы и счётчики «за период» для страницы правил и вкладки «Путь».
        public static string[] CraftLimits(ProfileView v, PathSettings s)
        {
            var now = ThisPeriod(s);
            return new[]
            {
                string.Format("Полный опыт {0} — за первые {1} одинаковых изделия.", HelpPages.PerPeriod(s), v.FullCrafts),
                string.Format("Улучшений с опытом осталось {0}: {1}.", now, v.UpgradesLeft),
                string.Format("Бонусов опыта за надевание другими осталось {0}: {1}.", now, v.WornLeft),
            };
        }

        // Почему активная руна не действует: выключена на сервере, условие больше
        // не выполнено или она сверх числа мест.
        public static string RuneIdleReason(RuneView r, int slots)
        {
            // A disabled rune is reported first. An enabled rune that is still open must be idle
            // because it exceeds the slot count. One that is no longer open has lost its
            // condition.
            if (r.Enabled)
            {
                return r.Open ? string.Format("мест всего {0}, эта руна — сверх них", slots) : "условие руны больше не выполнено";
            }
            return "руна выключена на сервере";
        }

        public static string RuneOffBlock(RuneView r, int waitHours)
        {
            // Non-empty only for a rune that is active and in effect with a positive wait. In
            // every other case there is no block message.
            return r.Active && r.Effective && waitHours > 0 ? string.Format("Снять можно через {0} ч.", waitHours) : "";
        }

        public static string RuneOnBlock(RuneView r, int active, int slots)
        {
            // Non-empty only when the rune could otherwise be switched on: it is inactive, open
            // and enabled, but the active count has already reached the slots.
            return !r.Active && r.Open && r.Enabled && active >= slots
                ? string.Format("Все места заняты ({0}) — снимите одну руну.", slots) : "";
        }
    }
}
