/*
 * Builds the eight pages of the help window as plain text from the server's PathSettings and a
 * client-side HelpContext. Build replaces a null argument with a default object and then calls one
 * method per page. Each page method gets a titled HelpPage from Page and appends whole paragraphs
 * to it. Each paragraph's wording depends on settings flags, and numbers go through Num and Join
 * so they read like the game's labels. The methods share no mutable state, but the page constants,
 * the Titles array and the order of the list Build returns must all agree index by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanneRix.Core
{
    /// <summary>The pages of the client's help window. The text is assembled from
    /// the settings the client already receives, so server values are written
    /// into the pages that use them. Pure data (no Unity types).</summary>
    public static class HelpPages
    {
        /// <summary>
        /// Page indices. Each one selects its title from Titles, and Build returns the pages in the
        /// same order, so a page's position in the list equals its constant. A new page needs a
        /// constant, a title and a slot in Build.
        /// </summary>
        public const int PageStart = 0, PageCraft = 1, PageSaga = 2, PageRoads = 3,
            PageRune = 4, PageOrder = 5, PageDome = 6, PageResident = 7;

        /// <summary>The navigation buttons, in order.</summary>
        public static readonly string[] Titles = { "Начало", "Ремесло", "Саги", "Море и дороги",
            "Руны и титулы", "Заказы", "Купол Келла", "Жители" };

        /// <summary>Numbers the way the game's labels write them: "0,5", "1,3".</summary>
        public static string Num(double x) { return x.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ','); }

        /// <summary>
        /// Gives the phrase for one limit period: "per day" when the reset period is a day,
        /// otherwise "за N ч" formatted by Num. For example, ResetHours 12 gives "за 12 ч" and 0.5
        /// gives "за 0,5 ч".
        /// </summary>
        public static string PerPeriod(PathSettings s) { return IsDay(s) ? "за сутки" : "за " + Num(s.ResetHours) + " ч"; }

        /// <summary>
        /// Treats any period within 0.01 hours of 24 as a day, so a value that is almost 24 still
        /// gets the day wording instead of "за 24 ч".
        /// </summary>
        private static bool IsDay(PathSettings s) { return Math.Abs(s.ResetHours - 24) < 0.01; }

        /// <summary>« / »-joined per-rank numbers: "1 / 0 / 0 / 0".</summary>
        private static string Join(int[] a)
        {
            // Invariant culture keeps the digits the same whatever the client's locale is. For
            // example, {1, 0, 0, 0} becomes "1 / 0 / 0 / 0".
            var p = new string[a.Length];
            for (int i = 0; i < a.Length; i++) p[i] = a[i].ToString(CultureInfo.InvariantCulture);
            return string.Join(" / ", p);
        }

        /// <summary>Same, for the chances (at most one decimal place).</summary>
        private static string Join(float[] a)
        {
            // Each value goes through Num, so it is rounded to one decimal and uses a comma: {5,
            // 12.5f} becomes "5 / 12,5". Widening a float to double leaves no visible extra digits
            // because "0.#" keeps only one.
            var p = new string[a.Length];
            for (int i = 0; i < a.Length; i++) p[i] = Num(a[i]);
            return string.Join(" / ", p);
        }

        /// <summary>
        /// Lists rank names 0 to 3 in the same order as the per-rank arrays, so a reader can match
        /// each number in a Join result to its rank.
        /// </summary>
        private static string RankNames()
        {
            var p = new string[Ranks.Count];
            for (int i = 0; i < Ranks.Count; i++) p[i] = Ranks.Name(i);
            return string.Join(" / ", p);
        }

        /// <summary>
        /// A null settings or context object is replaced by a new default instance, so the page
        /// methods can read fields without null checks. The list order must follow the Page
        /// constants. ResidentPage takes no arguments, and its text is the same on every server.
        /// </summary>
        public static List<HelpPage> Build(PathSettings s, HelpContext c)
        {
            s = s ?? new PathSettings();
            c = c ?? new HelpContext();
            return new List<HelpPage> { StartPage(s, c), CraftPage(s), SagaPage(s, c), RoadsPage(s, c),
                RunePage(s), OrderPage(s), DomePage(s), ResidentPage() };
        }

        /// <summary>
        /// The index must be one of the Page constants. Any other value is out of range for Titles
        /// and throws.
        /// </summary>
        private static HelpPage Page(int index) { return new HelpPage { Title = Titles[index] }; }

        private static HelpPage StartPage(PathSettings s, HelpContext c)
        {
            var p = Page(PageStart);
            p.Lines.Add("«Путь» — ваше ремесло, подвиги и титулы на сервере. Ремесло "
                + "ничего не запрещает: любую вещь может сделать кто угодно, «Путь» "
                + "только награждает.");
            // Builds a numbered list of starting steps. The rune step appears only when runes are
            // enabled, and the consecration step appears only when a raft or a cart right exists.
            var steps = new List<string> { "выберите ремесло (вкладка «Ремесло»)",
                "участвуйте в событиях сервера — главы саг засчитываются сами («Саги»)", "выберите титул («Герой»)" };
            if (s.RunesEnabled) steps.Add("поставьте руны («Руны»)");
            // The raft counts as available when SeaShipRaft is set, and the cart counts when
            // CartRight is not the empty string. The noun is then "raft and cart", "raft" or
            // "cart", depending on which are available.
            bool raft = s.SeaShipRaft != null, cart = s.CartRight != "";
            if (raft || cart) steps.Add("освятите "
                + (raft && cart ? "плот и телегу" : raft ? "плот" : "телегу")
                + " — право есть у каждого с самого начала («Саги» → «Плот и телега»)");
            // Joins the steps as "1) …; 2) …; 3) …." The separator is "; " after every step except
            // the last, which ends with a period.
            var sb = new StringBuilder("С чего начать: ");
            for (int i = 0; i < steps.Count; i++)
                sb.Append(i + 1).Append(") ").Append(steps[i]).Append(i + 1 < steps.Count ? "; " : ".");
            p.Lines.Add(sb.ToString());
            p.Lines.Add("Слава — счёт заслуг: главы саг, ранги ремесла, ваши изделия на "
                + "других игроках, заказы, охота. Первые пять — на доске в Чертоге славы.");
            // The limit note changes with the period. A day-long period explains that it is a real
            // server day, and any other period is stated in hours.
            p.Lines.Add(IsDay(s) ? "«За сутки» в лимитах — реальные сутки сервера, а не игровые дни."
                : "Лимиты «Пути» считаются за период в " + Num(s.ResetHours) + " ч реального времени.");
            // The shop tab is mentioned only when the context reports that the shop exists.
            if (c.Shop)
                p.Lines.Add("Вкладка «Лавка»: ручные существа за монеты, покупка — в Чертоге славы.");
            // The hotkey text from the context is inserted as it is, so the page shows the key
            // currently set on this client.
            p.Lines.Add("Окно: клавиша (сейчас " + c.Hotkey + "), масштаб и размер "
                + "текста — в настройках мода, раздел [Client]: Hotkey, Scale, TextSize. "
                + "Окно не обновилось — закройте и откройте его.");
            return p;
        }

        private static HelpPage CraftPage(PathSettings s)
        {
            var p = Page(PageCraft);
            // The period phrase is computed once here and reused by every limit mentioned on this
            // page.
            string per = PerPeriod(s);
            var crafts = new List<string>();
            // Only crafts enabled on the server are listed. Semicolons in each Makes text become
            // commas because the crafts themselves are separated by "; " in this sentence.
            foreach (var c in Crafts.All)
                if (s.CraftEnabled(c)) crafts.Add(Crafts.Name(c) + " — " + Crafts.Makes(c).Replace(";", ","));
            p.Lines.Add("Ремесло одно: " + string.Join("; ", crafts) + ".");
            // A cooldown of zero or less switches the wording to "at any time". The kept-percent
            // sentence is appended in both cases.
            p.Lines.Add((s.SwitchCooldownDays > 0 ? "Сменить ремесло можно не чаще раза в "
                + Num(s.SwitchCooldownDays) + " дн." : "Сменить ремесло можно в любой момент.")
                + string.Format(" Опыт прежнего ремесла обнуляется, {0} % его переходит в "
                + "новое; завершённые главы и открытые руны остаются.", s.SwitchKeepPercent));
            // Reads RankXp at indices 1 to 3, so the array needs at least four entries. Rank 0 is
            // the starting rank and has no XP threshold.
            p.Lines.Add(string.Format("Ранги: {0} → {1} ({2} опыта) → {3} ({4}) → {5} ({6}). ",
                Ranks.Name(0), Ranks.Name(1), s.RankXp[1], Ranks.Name(2), s.RankXp[2],
                Ranks.Name(3), s.RankXp[3])
                + "Кроме опыта, каждому рангу нужна глава «Пути мастера» («Саги» → «Мастер»).");
            // The biome levels, the item counts and the distinct wearers come from the Chapters
            // constants. They are not read from PathSettings.
            p.Lines.Add("Главы Кузнеца, Бронника и Оружейника: I — изделие Добротного "
                + string.Format("качества или лучше; II — Добротное изделие уровня «{0}» и выше и ", Tiers.Biome(Chapters.Chapter2Tier))
                + string.Format("{0} ваших изделия, надетых другими игроками; ", Chapters.Chapter2Worn)
                + string.Format("III — Отменное изделие уровня «{0}» и выше и {1} изделий, надетых другими, ",
                    Tiers.Biome(Chapters.Chapter3Tier), Chapters.Chapter3Worn)
                + string.Format("среди надевших — {0} разных игрока.", Chapters.Chapter3Wearers));
            // The Herbalist's chapter requirements come from the Chapters helper for chapters 1 to
            // 3, and the paragraph appears only when that craft is enabled.
            if (s.HerbalistEnabled)
                p.Lines.Add("Главы Знахаря — разные рецепты: I — " + Chapters.RecipesFor(1) + "; "
                    + "II — " + Chapters.RecipesFor(2) + ", из них " + Chapters.HighRecipesFor(2)
                    + string.Format(" уровня «{0}» и выше; ", Tiers.Biome(Chapters.Chapter2Tier))
                    + "III — " + Chapters.RecipesFor(3) + ", из них " + Chapters.HighRecipesFor(3)
                    + string.Format(" уровня «{0}» и выше.", Tiers.Biome(Chapters.Chapter3Tier)));
            // Each XP amount is its setting multiplied by the item's biome level. For example,
            // CraftXpPerTier 10 on a level-3 item gives 30, for the first DailyFullCrafts
            // identical items in each period.
            p.Lines.Add(string.Format("Опыт за изделия своего ремесла: создание — {0} × уровень биома "
                + "изделия (первые {1} одинаковых {2}); ", s.CraftXpPerTier, s.DailyFullCrafts, per)
                + string.Format("улучшение — {0} × уровень (первые {1} {2}); ",
                    s.UpgradeXpPerTier, s.DailyFullUpgrades, per)
                + string.Format("ваше изделие впервые надел другой игрок — {0} × уровень (первые {1} {2}) "
                    + "и {3} Славы.", s.WornXpPerTier, s.DailyWornBonuses, per, s.WornRenown));
            // The Good and Fine affix strengths pass through Affixes.Clamp together with
            // MaxAffixPercent, so the page shows the same capped values used in the affix line
            // below.
            float gd = Affixes.Clamp(s.GoodPercent, s.MaxAffixPercent), fd = Affixes.Clamp(s.FinePercent, s.MaxAffixPercent);
            // Per-rank chance arrays are joined in rank order, and RankNames follows in brackets
            // as the key.
            p.Lines.Add("Качество: шанс Добротного — " + Join(s.GoodChance) + " %, Отменного — "
                + Join(s.FineChance) + " % (" + RankNames() + ").");
            // Durability shows three times the base value and weight shows twice the base value.
            // For example, gd = 2 gives +2 % damage, +6 % durability, −4 % weight and +2 % armour.
            p.Lines.Add("На Добротном и Отменном изделии — ваше клеймо и одно свойство "
                + "(Добротное / Отменное): Острота +" + Num(gd) + " / +" + Num(fd) + " % урона, "
                + "Закалка +" + Num(3 * gd) + " / +" + Num(3 * fd) + " % прочности, Лёгкость −"
                + Num(2 * gd) + " / −" + Num(2 * fd) + " % веса, "
                + "Крепость +" + Num(gd) + " / +" + Num(fd) + " % брони и блока.");
            if (s.FletcherEnabled || s.HerbalistEnabled)
            {
                // The subject of the sentence depends on which stack-producing crafts are enabled:
                // both, the Fletcher only, or the Herbalist only.
                string stacked = s.FletcherEnabled && s.HerbalistEnabled ? "Стрелы, болты, еда и основы медовух"
                    : s.FletcherEnabled ? "Стрелы и болты" : "Еда и основы медовух";
                p.Lines.Add(stacked + " качества не имеют: вместо него шанс лишней "
                    + "партии — " + Join(s.YieldChanceByRank) + " % по рангам. "
                    + string.Format("Опыт за них — уровень рецепта × число партий, не больше {0} {1}.", s.StackXpPerDay, per));
            }
            // The Masterpiece strength is clamped the same way. A result of zero or less leaves
            // out the whole Masterpiece paragraph, so a server can hide the feature by setting it
            // to 0.
            float md = Affixes.Clamp(s.MasterpiecePercent, s.MaxAffixPercent);
            if (md > 0)
                p.Lines.Add("Шедевр — Великий мастер Кузнец, Бронник или Оружейник"
                    + (s.MasterpieceCooldownDays > 0 ? ", не чаще раза в " + Num(s.MasterpieceCooldownDays) + " дн." : ", в любой момент")
                    + ": на вкладке «Ремесло» впишите имя и нажмите «Подготовить», держите "
                    + "в сумке трофей босса биома изделия и создайте изделие своего ремесла. "
                    + "Трофей уйдёт; у Шедевра два разных свойства силой "
                    + Num(md) + " % (у Отменного — одно, " + Num(fd) + " %), имя золотом, "
                    + "и о нём узнают все.");
            // Forge bonuses are listed per rank, in percentage points, in the same order as
            // RankNames.
            p.Lines.Add("Кузница потенциала: улучшая в ней изделие своего ремесла, вы "
                + "получаете прибавку к шансу успеха — "
                + "+" + Join(s.ForgeBonusByRank) + " п. п. по рангам.");
            return p;
        }

        /// <summary>The piece's display name when it is known, its prefab name otherwise.</summary>
        private static string Piece(HelpContext c, string prefab)
        {
            // PieceName is an optional lookup. When the delegate is null, or it returns null or an
            // empty string, the raw prefab name is shown instead.
            string name = c.PieceName != null ? c.PieceName(prefab) : null;
            return string.IsNullOrEmpty(name) ? prefab : name;
        }

        private static HelpPage SagaPage(PathSettings s, HelpContext c)
        {
            var p = Page(PageSaga);
            // The seven biomes and five chapters come from Sagas.Count and Sagas.Chapters.
            p.Lines.Add(string.Format("В каждом из {0} биомов — сага из {1} глав. Глава засчитывается сама ", Sagas.Count, Sagas.Chapters)
                + "за победу в событии этого биома; порядок любой. "
                + "Подсказка «как получить» стоит под каждой невыполненной главой («Саги» → «Биомы»).");
            var chapters = new List<string>();
            // The loop variable is c2 because c already names the context. Each hint has its first
            // letter lowered and trailing periods trimmed, so it fits inside one sentence joined
            // by semicolons.
            for (int c2 = 0; c2 < Sagas.Chapters; c2++)
                chapters.Add(Sagas.ChapterName(c2) + " — " + Lower(ChapterHints.Saga(c2, 0)).TrimEnd('.'));
            p.Lines.Add("Главы: " + string.Join("; ", chapters) + ".");
            p.Lines.Add(string.Format("Сага пройдена — {0} из {1} глав: титул «Покоритель», руна судьбы биома и "
                + "постройки молота (ниже). ", s.SagaChaptersToPass, Sagas.Chapters)
                + string.Format("Полная — все {0}: титул «Хранитель», усиленная руна и Печать саги. ", Sagas.Chapters)
                + "За полные саги Равнин, Туманных и Пепельных земель — ещё и особые инструменты: "
                + "Мотыга Ивальди, Топор Вёлунда, Кирка Синдри.");
            // Renown per chapter scales with the biome level, from 1 for the first biome to 7 for
            // the last. The pass and full rewards are given only as multipliers.
            p.Lines.Add(string.Format("Слава: за главу — {0} × уровень биома (Луга — 1, Пепельные земли — {1}), ",
                    s.SagaChapterRenownPerTier, Sagas.Count)
                + string.Format("за пройденную сагу — {0} ×, за полную — {1} ×.",
                    s.SagaPassRenownPerTier, s.SagaFullRenownPerTier));
            p.Lines.Add("Печать саги одноразовая, её можно передать: мастер с ней в сумке создаёт "
                + "изделие этого биома Отменным.");
            // Lists build unlocks only when the list exists and is not empty. Each entry names the
            // Sea saga or the biome saga in genitive form, and adds "(full)" when the full saga is
            // required.
            if (s.BuildUnlocks != null && s.BuildUnlocks.Count > 0)
            {
                var builds = new List<string>();
                foreach (var b in s.BuildUnlocks) builds.Add("«" + Piece(c, b.Prefab) + "» — "
                    + (b.Sea ? "Морская сага" : "сага " + Sagas.Genitive(b.Tier)) + (b.Full ? " (полная)" : ""));
                p.Lines.Add("Постройки молота, которые открывают саги: " + string.Join("; ", builds)
                    + ". Ставит тот, у кого сага пройдена; стоящая постройка служит всем.");
            }
            var hunts = new List<string>();
            // Each hunt kind contributes its name and location, and these go into the hunt
            // sentence below.
            foreach (var k in Quarry.Kinds) hunts.Add("«" + k.HuntName + "» (" + k.Where + ")");
            // Thresholds are joined and then " / " becomes ", ": {10, 25, 50} reads "10, 25, 50".
            // The Bonemaw clause replaces the final period only when its weight is above 1.
            p.Lines.Add("Саги охотника («Саги» → «Охота»): счёт убитых морских змеев, валькирий, "
                + "троллей Севера и искателей-солдат. В счёт идёт каждый, кого вы ударили; "
                + "титулы — на " + Join(s.HuntThresholds).Replace(" / ", ", ")
                + (s.BonemawWeight > 1 ? string.Format("; Костепасть, змей Пепельных земель, идёт за {0}.", s.BonemawWeight) : ".")
            );
            // With a weight above 1 the sentence begins with the weight clause. Otherwise it
            // begins with a capitalised "Каждому", so both branches start a sentence correctly.
            p.Lines.Add("Охота: время от времени сервер поднимает именного главаря с меткой на карте — "
                + string.Join(", ", hunts) + ". "
                + (s.HuntQuarryWeight > 1 ? string.Format("Главарь идёт в счёт за {0}, каждому", s.HuntQuarryWeight) : "Каждому")
                + " ударившему его — награда.");
            return p;
        }

        private static HelpPage RoadsPage(PathSettings s, HelpContext c)
        {
            var p = Page(PageRoads);
            var chapters = new List<string>();
            // Same hint handling as SagaPage, but the Sea hints also receive the settings.
            for (int c2 = 0; c2 < Sagas.Chapters; c2++)
                chapters.Add(Sea.ChapterName(c2) + " — " + Lower(ChapterHints.Sea(c2, s)).TrimEnd('.'));
            p.Lines.Add(string.Format("Морская сага — {0} глав, порядок любой: ", Sagas.Chapters) + string.Join("; ", chapters) + ".");
            // Right returns an empty string for a ship definition that is not set, so the ship
            // clause simply disappears from the pass or full sentence. The widow ship sentence is
            // added only when SeaShipWidow is set.
            p.Lines.Add(string.Format("Пройдена ({0} из {1} глав) — титул «{2}»{3}. ",
                    s.SagaChaptersToPass, Sagas.Chapters, Sea.Title(false), Right(s.SeaShipPass, c))
                + "Полная — титул «" + Sea.Title(true) + "»" + Right(s.SeaShipFull, c) + "."
                + (s.SeaShipWidow != null ? " Полная сага вместе с титулом «Укротивший вдову» (отразите "
                    + "месть Ледяной вдовы) — право освятить корабль «" + s.SeaShipWidow.Name
                    + "» (" + Piece(c, s.SeaShipWidow.Prefab) + ")." : ""));
            p.Lines.Add("Освятить корабль: постройте его, встаньте на палубу и нажмите «Освятить» "
                + "(«Саги» → «Море»). У руля освящённого корабля — бонусы, на парусе — своя "
                + "руна. Разбит — право вернётся, можно освятить новый.");
            // The raft paragraph is built from optional clauses, each starting with its own space.
            // The fish clause needs both a positive interval and a positive chance. The closing
            // note about Sea saga chapters is always present.
            if (s.SeaShipRaft != null) p.Lines.Add("Плот «" + s.SeaShipRaft.Name + "» — право у "
                + "каждого с самого начала: постройте плот, встаньте на него и нажмите «Освятить» "
                + "(«Саги» → «Плот и телега»)."
                + (s.RaftSerpentTaunts ? " Морской змей не трогает плот и стоящих на нём "
                    + "(и с плота его не ранить)." : "")
                + (s.RaftNecks > 0 ? " Рядом плывут мирные шеи." : "")
                + (s.RaftFishMinutes > 0 && s.RaftFishChance > 0
                    ? " Иногда на палубу запрыгивает рыба." : "")
                + (s.RaftTitleMeters > 0 ? string.Format(" {0} м на освящённом плоту — титул «{1}».", s.RaftTitleMeters, "Покоритель лужи") : "")
                + " Главы Морской саги на плоту не засчитываются.");
            // A non-empty CartRight enables the whole cart section, and its value is used as the
            // cart's display name.
            if (s.CartRight != "")
            {
                p.Lines.Add("Телега «" + s.CartRight + "» — право у каждого с самого начала, одна на "
                    + "персонажа. Освятить можно только телегу, которую вы построили сами: встаньте "
                    + "рядом с ней или впрягитесь и нажмите «Освятить» («Саги» → «Плот и телега»). "
                    + "Разбита — право вернётся.");
                // Collects the enabled cart features. The summary line appears only when at least
                // one feature is on.
                var cart = new List<string>();
                if (s.CartWeightless) cart.Add("груз её не утяжеляет");
                if (s.CartSelfRightSeconds > 0) cart.Add("она сама встаёт на колёса");
                if (s.CartBrake) cart.Add("отцеплённая не скатывается");
                if (s.CartGreedyMeters > 0) cart.Add("подбирает лежащее в " + Num(s.CartGreedyMeters) + " м");
                if (s.CartWorkbenchRange > 0) cart.Add("служит верстаком (Shift+E; строить можно в "
                    + Num(s.CartWorkbenchRange) + " м от неё)");
                if (s.CartSacred) cart.Add("существа её не ломают");
                if (cart.Count > 0) p.Lines.Add("Освящённая телега: " + string.Join(", ", cart) + ".");
                // CartTollShare is a fraction and is shown as a percentage: 0.25 reads "25 %". The
                // worked example of 7 items comes from CartToll.Take, so it uses that method's
                // rounding rather than a separate calculation.
                if (s.CartPortal)
                {
                    p.Lines.Add("Телега в портале: войдите в портал запряжённым — она пройдёт следом."
                        + (s.CartTollShare > 0
                            ? " За руду и металл в кузове портал берёт пошлину: " + Num(s.CartTollShare * 100)
                                + " % каждого вида с округлением вверх (из 7 — " + CartToll.Take(7, s.CartTollShare)
                                + "). Каменный портал, который пропускает всё, пошлины не берёт."
                            : " Пошлины нет.") + " В порталы-испытания телега не идёт.");
                }
                // The cart title is listed only when it has a positive distance requirement.
                if (s.CartTitleMeters > 0)
                    p.Lines.Add(string.Format("{0} м в упряжке своей освящённой телеги — титул «{1}».", s.CartTitleMeters, "Тягловый ярл"));
            }
            return p;
        }

        private static string Right(SeaShipDef d, HelpContext c)
        {
            // Builds the clause " и право освятить корабль «Name» (piece)" with a leading space,
            // so callers can append it directly after a title.
            return d == null ? "" : " и право освятить корабль «" + d.Name + "» (" + Piece(c, d.Prefab) + ")";
        }

        private static HelpPage RunePage(PathSettings s)
        {
            var p = Page(PageRune);
            // When runes are disabled, only that one line replaces the rune rules. The title
            // section below is still written.
            if (!s.RunesEnabled) p.Lines.Add("Руны судьбы на сервере выключены.");
            else
            {
                // A swap interval of zero or less changes the wording to say that removing or
                // replacing is also allowed at any time.
                p.Lines.Add(string.Format("Руны судьбы — небольшие постоянные бонусы (вкладка «Руны»). "
                    + "Одновременно действует до {0}. ", s.RuneSlots)
                    + "Поставить руну в свободное место можно в любой момент; "
                    + (s.RuneSwapHours > 0 ? "снять или заменить действующую — не чаще раза в "
                        + Num(s.RuneSwapHours) + " ч." : "снять или заменить — тоже.")
                    + " Руну, которая не действует, можно снять сразу.");
                // The craft rune unlocks at rank 2 and is strengthened at rank 3. The
                // strengthening multiplier is formatted by Num.
                p.Lines.Add(string.Format("Руна биома открывается, когда его сага пройдена ({0} из {1} глав), "
                    + "и усиливается полной сагой. ", s.SagaChaptersToPass, Sagas.Chapters)
                    + "Руна ремесла открывается на ранге «" + Ranks.Name(Runes.OpenRank) + "» и усиливается на ранге «"
                    + Ranks.Name(Runes.KeeperRank) + "»; после смены ремесла она остаётся. "
                    + "Усиленная руна: проценты × " + Num(s.RuneKeeperMultiplier) + ", сопротивление — на уровень выше.");
            }
            p.Lines.Add("Титул выбирается на вкладке «Герой»; он виден над головой и в чате. "
                + "Из каждой линейки доступна только высшая ступень.");
            // Five title lines are always present. The raft and cart titles are added only when
            // those features exist and their distance requirements are positive.
            var lines = new List<string> { "ремесло (" + Ranks.Name(1) + ", "
                + Ranks.Name(2) + ", " + Ranks.Name(3) + ")",
                "сага каждого биома (Покоритель, Хранитель)", "море (" + Sea.Title(false) + ", "
                + Sea.Title(true) + ")", "четыре саги охотника (по четыре ступени)",
                "«Укротивший вдову»" };
            if (s.SeaShipRaft != null && s.RaftTitleMeters > 0) lines.Add("«Покоритель лужи»");
            if (s.CartRight != "" && s.CartTitleMeters > 0) lines.Add("«Тягловый ярл»");
            p.Lines.Add("Линейки титулов: " + string.Join("; ", lines) + ".");
            p.Lines.Add("Руна выбранного титула рисуется на спине плаща; цвет и знаки под руной "
                + "показывают ступень. На оленьем и троллином плащах руны нет.");
            return p;
        }

        private static HelpPage DomePage(PathSettings s)
        {
            var p = Page(PageDome);
            // An empty DomeRight turns off the consecration rules, but the trial runes below are
            // still listed.
            if (s.DomeRight == "")
                p.Lines.Add("Освящение куполов на сервере выключено; победы над Келлом всё "
                    + "равно засчитываются и открывают руны.");
            else
            {
                p.Lines.Add("Первая победа в испытании «келл» даёт право «" + s.DomeRight + "»: освятить один "
                    + "щитовой генератор, который вы построили сами. "
                    + string.Format("Его купол накрывает {0} м и успокаивает зверей: они не идут под купол и не преследуют тех, кто под ним. ", s.DomeRadius)
                    + "Боссам купол не помеха, а набег, накрывший купол, выключает его на время набега.");
                p.Lines.Add(string.Format("Победа в испытании «келл+» поднимает право до {0} м — и уже "
                    + "освящённый купол тоже.", s.DomePlusRadius));
                p.Lines.Add("Как освятить: заправьте генератор, встаньте рядом с ним, откройте "
                    + "окно «Путь» → «Саги» → «Биомы» и нажмите «Освятить купол». Купол стоит, "
                    + "пока в генераторе есть топливо. Разберут или разрушат генератор — право вернётся, радиус сохранится.");
            }
            // Read once and shown for every trial rune as its strengthening factor.
            float keeper = s.RuneKeeperMultiplier;
            // Only runes with a non-empty Trial are listed. A base value of zero or less reads as
            // turned off on the server instead of showing an effect.
            foreach (var rune in Runes.All)
                if (rune.Trial != "")
                {
                    float value = Runes.Value(s, rune, false);
                    p.Lines.Add("Руна «" + rune.Name + "» — " + Runes.Condition(rune) + ": "
                        + (value > 0 ? Runes.Effect(rune, value, false) : "выключена на сервере")
                        + ". Усиливается (× " + Num(keeper) + ") за "
                        + Runes.KeeperCondition(rune, s.RuneKeeperWins) + ".");
                }
            // Always written, even when dome consecration is off.
            p.Lines.Add("«Зимний покров» действует только под вашим собственным освящённым "
                + "куполом, пока генератор цел и купол стоит.");
            return p;
        }

        private static HelpPage OrderPage(PathSettings s)
        {
            var p = Page(PageOrder);
            // Only the note about new orders depends on the flag. The order rules below are still
            // written because open orders keep running.
            if (!s.OrdersEnabled)
                p.Lines.Add("Новые заказы мастерам на сервере выключены. Открытые заказы по-прежнему "
                    + "выполняются, отменяются и сгорают с возвратом монет.");
            // The upper bound is at least the minimum, so the range never reads backwards. For
            // example, min 50 and max 20 shows "от 50 до 50".
            int maxPay = Math.Max(s.OrderMinCoins, s.OrderMaxCoins);
            p.Lines.Add(string.Format("Заказчик: выберите изделие, качество «не хуже», плату от {0} до "
                + "{1} монет и, если хотите, мастера. ", s.OrderMinCoins, maxPay)
                + string.Format("Монеты сразу уходят в залог. Одновременно — до {0} заказов, срок заказа — {1} дн.",
                    s.OrderMaxOpen, Num(s.OrderDays)));
            p.Lines.Add("Мастер видит заказы на изделия своего ремесла (у Знахаря изделий нет). "
                + "«Взять» закрепляет заказ за вами на " + Num(s.OrderTakeDays) + " дн., "
                + string.Format("одновременно — до {0}. Изделие должно быть создано после заказа; передайте его любым способом.",
                    s.OrderMaxTaken));
            // XP, Renown and the chapter are capped per period, but payment is not capped.
            p.Lines.Add(string.Format("Заказ выполнен, когда заказчик надел изделие. Мастеру: плата, опыт {0} "
                + "× уровень биома изделия, ", s.OrderXpPerTier)
                + string.Format("Слава {0} × уровень и глава «Заказ» саги этого биома. Опыт, Слава и глава — до {1} раз {2}, плата — всегда.",
                    s.OrderRenownPerTier, s.OrderRewardsPerDay, PerPeriod(s)));
            // Closing rules about cancellation, expiry refunds and a full inventory.
            p.Lines.Add("Невзятый заказ можно отменить; не выполненный в срок сгорает — монеты "
                + "возвращаются. Свой заказ выполнить нельзя. Нет места в сумке — монеты подождут.");
            return p;
        }

        private static string Lower(string text)
        {
            // Null or empty text becomes "". Otherwise only the first character is lowered, so
            // "Победа." becomes "победа." and the rest stays unchanged.
            return string.IsNullOrEmpty(text) ? "" : char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Every paragraph here is a fixed literal. Nothing depends on settings or context, so the
        /// page reads the same on every server.
        /// </summary>
        private static HelpPage ResidentPage()
        {
            var p = Page(PageResident);
            p.Lines.Add("Житель базы — мирный отступник, который живёт в вашем обереге и ведёт хозяйство (мод «Отступники», если житель включён на сервере).");
            p.Lines.Add("Как поселить: в своём обереге постройте молотом «Лежанку отступника» (вкладка мебели). У лежанки появится житель. В одном обереге — до трёх жителей; дела они делят между собой и не берут одно и то же.");
            p.Lines.Add("Лежанка — это и сундук, и кладовая жителя: кладите в неё топливо, семена, сырьё для готовки и всё, что житель должен тратить. Собранное он несёт туда же. Запас всех лежанок оберега общий.");
            p.Lines.Add("Огни поддерживают все жители — каждый огонь своим топливом: костры и очаг — дрова, факелы и фонари — смола, жаровни — уголь, синие факел и жаровня — глаза грейдворфа, зелёный факел — слизь.");
            // The specialty lines that follow are separate paragraphs that start with a dash, so
            // each tool reads as a list item in the window.
            p.Lines.Add("Специальность задаёт инструмент, положенный в лежанку жителя (считается первый по порядку ячеек):");
            p.Lines.Add("— мотыга — земледелец: урожай и пересадка, мёд, сок; иногда приносит лишний продукт и за заход собирает больше;");
            p.Lines.Add("— молот — мастер: чинит постройки оберега издалека и больше за выход, сначала то, что бьют враги;");
            p.Lines.Add("— любой лук — страж: только огни, охрана и обход; крепче и бьёт сильнее, обходит чаще;");
            p.Lines.Add("— кружка — повар: станции готовки, ферментёры, котёл, разделочный стол и котёл для медовух, готовит по заказу; иногда даёт лишнюю порцию;");
            p.Lines.Add("— разделочный нож — скотник: держит ручных животных каждого вида не больше предела (обычно 10), лишних взрослых забивает, добычу и яйца (когда кур хватает) уносит в лежанку. Именованных, осёдланных и детёнышей не трогает.");
            p.Lines.Add("Без инструмента житель — работник на все руки: огни, урожай, готовка, починка, охрана; котлом и стадом не занимается.");
            // The cook's order rules continue across the next paragraphs: where ingredients come
            // from, cooking chains, and a warning about shared stock.
            p.Lines.Add("Заказ повару — образец: положите в его лежанку одну порцию блюда, и он добьёт её до полного стака. Каждая неполная стопка готового в лежанке повара — отдельный заказ, он доводит их все по порядку ячеек. Заказанное в его лежанке он не тратит: образец остаётся.");
            p.Lines.Add("Ингредиенты повар берёт из всех лежанок и сундуков оберега (кроме кораблей, телег, надгробий, чужих личных и открытых сундуков), к сундуку подходит на 20 м. Заказанное блюдо он всегда готовит сам, а не переносит готовое из сундуков.");
            p.Lines.Add("Сложные блюда он готовит цепочкой: разделочный стол, котёл, котёл для медовух, жарка на стойке, печь, ферментёр. Например, хлеб: мука на столе в тесто, тесто в печь. Мука — из хранилищ, мельницу повар не крутит.");
            p.Lines.Add("Внимание: повар тратит общий запас оберега — мёд, ягоды и прочее, что вы копили на другое. Уберите из его лежанки то, что не нужно добивать. Чего не хватает или какой станции нет — видно под его именем.");
            // Ends the page with the seed rule and how to see what a resident is doing.
            p.Lines.Add("Семена: без семян в лежанках житель не выкашивает грядку, которую нужно пересадить. Наведите прицел на жителя — под именем видно, чем он занят или почему стоит.");
            return p;
        }
    }
}
