/*
 * Turns one admin command line into a reply text. Handle parses the line into a verb and
 * arguments, refuses while the server side is inactive or its state file did not read, and then
 * dispatches on the verb. Read-only verbs format the shared ServerSide.State and the settings;
 * changing verbs follow a common order: find the character, apply the change on the state, hand
 * any outcome to ServerSide.DispatchAdmin, push the profile with SendProfile where the verb does
 * so, and log the admin and the command. The character comes first and a keyword or number last,
 * so names may hold spaces: the tail is peeled off and the remaining words are joined back with
 * single spaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanneRix.Core;
using Elralix.Admin;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Administration over RCON and the console. Verbs, all on the server:
    ///   status                                     counters
    ///   info <character>                           craft, experience, sagas, Renown, limits
    ///   recipes <character>                        Apothecary recipes learned: count, levels, list
    ///   xp <character> <smith|armorer|fletcher|herbalist> <±N>   grant or remove experience (sagas re-evaluate at once)
    ///   reset <character>                          strike off the craft and the change cooldown;
    ///                                              experience, sagas, Renown and title all stay
    ///   audit                                      worn items carrying a Elralix prefab key the registry does not name
    ///   saga <character>                           biome sagas: chapters, Completed, Complete; buildings by saga: open or closed
    ///   deed <character> <hunt|siege|trial|treasure|order|raid|seadragon> <1–7>   credit a chapter (siege needs level 5)
    ///   sea <character>                            Sea saga: chapters, voyages, ship registrations
    ///   seadeed <character> <1–5>                  credit a Sea saga chapter (1 Serpent Slayer … 5 Northern Sea)
    ///   seaship <character> <id> free              release a ship registration: ship gone, scrapped or key removed
    ///   raft <character> [grant|title|±N]          the sea raft — registration, metres, title: grant reissues the registration, title awards the title, ±N adds or removes metres (sagas check at once)
    ///   cart <character> [grant|free|title|±N]     the blessed cart — regiment right, vehicle, metres, title: grant reissues the right, free releases it (cart lost otherwise), title awards the title, ±N adds or removes metres (sagas check at once)
    ///   dome <character> [grant|plus|free|wins <n>|pluswins <n>]   Kell's Dome: wins over Kell, the right, the blessed generator — grant reissues the right (DomeRadius), plus raises it (DomePlusRadius), free releases it (the dome drops when a player is near), wins <n> / pluswins <n> SETS the tally (no right change)
    ///   customs [character]                        the customs log: what the portal toll took from blessed carts — in total, by item and by character; with a character, only theirs
    ///   kills <serpent|valkyrie|troll|seeker> <character> [±N]   the hunter sagas: kills counted and degree; ±N adds or removes (degrees re-check at once)
    ///   hunt status|start [kind] [player|@ID] | stop   the Hunt: status; raise a boss now (of this kind or the next; for this player or a random one); quiet it away
    ///   seal <character> <1–7>                     issue a Seal of the saga
    ///   seals                                      the seals: issued, with their owners, delivered, spent
    ///   sealcandidates                             unstackable free-use items in play (the selection for SealPrefab)
    ///   sagarewards [<character>|retry]            Event Rewards saga rewards: settings and ledger; <character> — granted so far and pending; retry — try the failed ones now
    ///   masterpiece <character> reset              strike off a pending or cooling Masterpiece declaration
    ///   masterpieces                               all declared Masterpieces: name, prefab, crafter, date
    ///   runes <character> [reset]                  the rune of fate: granted, active, change cooldown — reset strikes off the cooldown
    ///   orders                                     unclosed commissions — state, item, payment, customer, smith, deadlines
    ///   order <number> cancel                      cancel a commission (and a taken one) with the payment back to the customer
    ///   payouts                                    unpaid credits — to whom, how much, for which commission
    /// Character: exact name, or a Elralix key &lt;platform id&gt;/&lt;name&gt; as info shows it.
    /// </summary>
    internal static class PathAdmin
    {
        /// The verbs, for the "unknown verb — verbs: …" hint. Keep in step with the switch in
        /// Handle, or the hint lies.
        internal static readonly string[] Verbs = { "status", "help", "info", "recipes", "xp", "reset", "audit", "saga",
            "deed", "sea", "seadeed", "seaship", "raft", "cart", "dome", "customs", "kills", "hunt", "seal", "seals", "sealcandidates",
            "sagarewards", "masterpiece", "masterpieces", "runes", "orders", "order", "payouts" };
        /// <summary>
        /// Returned as it stands by the help verb. Editing it changes only what admins read;
        /// parsing lives in the switch in Handle and in DomeCommand.
        /// </summary>
        private const string HelpText =
            "Персонаж — имя или ключ <platform id>/<имя>, как в info.\n" +
            "status — сколько персонажей и изделий\n" +
            "info <персонаж> — ремесло, опыт, главы, Слава, лимиты периода\n" +
            "recipes <персонаж> — рецепты Знахаря: сколько, каких уровней, список\n" +
            "xp <персонаж> <smith|armorer|fletcher|herbalist> <±N> — добавить или снять опыт (главы проверяются сразу)\n" +
            "reset <персонаж> — снять ремесло и срок смены; опыт, главы, Слава и титул остаются\n" +
            "audit — надетые изделия с ключами «Пути», которых нет в реестре\n" +
            "saga <персонаж> — саги биомов: главы, «пройдена», «полная»; постройки по сагам ([Server] BuildUnlocks): открыта или закрыта\n" +
            "deed <персонаж> <hunt|siege|trial|treasure|order|raid> <уровень 1–7> — засчитать главу (siege — только уровень 5)\n" +
            "sea <персонаж> — Морская сага: главы, путь, права на корабли\n" +
            "seadeed <персонаж> <1–5> — засчитать главу Морской саги (1 Змееборец … 5 Северное море)\n" +
            "seaship <персонаж> <id> free — освободить право (корабль потерян иначе или метка снята)\n" +
            "raft <персонаж> [grant|title|±N] — освящённый плот: право, метры, титул «Покоритель лужи»; grant — выдать право заново, title — выдать титул, ±N — добавить или снять метры (титул проверяется сразу)\n" +
            "cart <персонаж> [grant|free|title|±N] — освящённая телега: право, телега, метры, титул «Тягловый ярл»; grant — выдать право, free — освободить право (телега потеряна иначе), title — выдать титул, ±N — добавить или снять метры (титул проверяется сразу)\n" +
            "dome <персонаж> [grant|plus|free|wins <n>|pluswins <n>] — «Купол Келла»: победы над Келлом, право, освящённый генератор; grant — выдать право (радиус DomeRadius), plus — поднять до «+» (DomePlusRadius), free — освободить право (купол генератора снимется, когда рядом будет игрок), wins <n> / pluswins <n> — УСТАНОВИТЬ счётчик побед (не прибавить; право не меняется)\n" +
            "customs [персонаж] — журнал таможни: что пошлина портала изъяла из освящённых телег — всего, по предметам и по персонажам (верх списков); с персонажем — только его\n" +
            "kills <serpent|valkyrie|troll|seeker> <персонаж> [±N] — сага охотника: убитых в счёт и ступень; ±N — добавить или снять (ступени проверяются сразу)\n" +
            "hunt status|start [вид] [игрок|@ID]|stop — Охота: состояние; поднять главаря сейчас (этого вида или следующего по кругу; у этого игрока или у случайного); тихо убрать\n" +
            "seal <персонаж> <уровень 1–7> — выдать «Печать саги»\n" +
            "seals — печати: выданные, доставленные, использованные\n" +
            "sealcandidates — нестакающиеся предметы без действия (выбор SealPrefab)\n" +
            "sagarewards [<персонаж>|retry] — награды Event Rewards за полные саги: настройка и журнал; у персонажа — поставленные и ждущие; retry — повторить неудачные попытки сейчас\n" +
            "masterpiece <персонаж> reset — снять ожидание и срок Шедевра\n" +
            "masterpieces — созданные Шедевры: имя, префаб, создатель, дата\n" +
            "runes <персонаж> [reset] — руны судьбы: открытые, активные, срок смены; reset — снять срок смены\n" +
            "orders — незакрытые заказы мастерам: состояние, изделие, плата, заказчик, мастер, сроки\n" +
            "order <номер> cancel — отменить заказ (и взятый) с возвратом монет заказчику\n" +
            "payouts — невыданные выплаты: кому, сколько, за какой заказ";

        /// The «Купол Келла» verb's dispatch, split out of Handle: grant|plus|free|wins|pluswins with
        /// the same optional count as the other feats, the profile handling the rest carries, and the
        /// dome watch's registry status.
        private static string DomeCommand(AdminCommand c, PathState st, PathSettings s, string admin)
        {
            // A file that did not read is left as it was: tallies cannot be set, rights cannot be
            // granted, released or raised, the blessing is off (ServerSide.DomeBroken). The verb says
            // so rather than acting on a copy of the other plugin's file that would be thrown away.
            if (ServerSide.DomeBroken != null) return "файл купола не прочитан (" + ServerSide.DomeBroken
                + ") — победы над Келлом, право купола и освящение выключены, файл не тронут";
            // mode holds the mode word (empty means report only), count holds the tally for
            // wins/pluswins, and end is how many leading arguments form the character. The tail
            // checks need at least two or three arguments, so a lone word such as "grant" is
            // always read as a name.
            var mode = "";
            var count = 0;
            var end = c.Args.Count;
            var tail = c.Args.Count >= 2 ? c.Args[c.Args.Count - 1].ToLowerInvariant() : "";
            var beforeTail = c.Args.Count >= 3 ? c.Args[c.Args.Count - 2].ToLowerInvariant() : "";
            // Example: "dome Ulf the Red wins 3" has Args [Ulf, the, Red, wins, 3]. The tail "3"
            // parses, beforeTail is "wins", so mode="wins", count=3, end=3, and the name is "Ulf
            // the Red". NumberStyles.Integer accepts a sign, so "wins -1" also lands here and is
            // left for AdminDome to turn down. "wins abc" fails the parse and matches no keyword,
            // so it falls through with mode empty and the whole argument is taken as the name.
            if ((beforeTail == "wins" || beforeTail == "pluswins") && int.TryParse(tail,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                // Both the mode word and its number are dropped from the name.
                mode = beforeTail; end -= 2;
            }
            else if (tail == "grant" || tail == "plus" || tail == "free") { mode = tail; end--; }
            else if (tail == "wins" || tail == "pluswins")
                return "dome <персонаж> wins <n> | pluswins <n> — n ≥ 0, значение счётчика устанавливается";
            // With no mode, the whole parsed argument is the name. With a mode, only the first end
            // arguments are rejoined.
            var p = st.Find(mode == "" ? c.Argument : string.Join(" ", c.Args.Take(end)), out var err);
            // On a miss, err carries Find's own reason, and it is returned unchanged.
            if (p == null) return err;
            var note = "";
            // Only a mode word changes anything. The bare form falls straight through to the
            // report below.
            if (mode != "")
            {
                // AdminDome applies the mode and returns an outcome. The outcome is dispatched,
                // and the profile is sent even when Applied is false, so the client view is
                // refreshed either way.
                var outcome = st.AdminDome(s, p, mode, count);
                ServerSide.DispatchAdmin(outcome);
                ServerSide.SendProfile(p.Key);
                // The count is logged only for the two tally modes; grant, plus and free have no
                // number.
                Plugin.Log.LogInfo("Путь: " + admin + ": dome " + p.Key + " " + mode
                    + (mode.EndsWith("wins") ? " " + count.ToString(CultureInfo.InvariantCulture) : "")
                    + " — " + (outcome.Applied ? "применено" : "без изменений"));
                // When the change was not applied, the reason is inferred from the mode: free
                // means the right was already free, a tally mode means a negative n, and
                // grant/plus means the right was already at that level or higher. When it was
                // applied, each mode gets its own confirmation.
                note = !outcome.Applied
                    ? (mode == "free" ? "право и так свободно. "
                        : mode.EndsWith("wins") ? "не применено: n должно быть ≥ 0. "
                                                : "не применено: право уже не ниже. ")
                    : mode == "grant" ? "право выдано. " : mode == "plus" ? "право поднято до «+». "
                    : mode == "free" ? "право свободно (купол генератора снимется, когда рядом будет игрок). "
                                     : "счётчик установлен. ";
            }
            // The report is built from the profile as it is after any change, so it shows the new
            // tally, level and key. The radius comes from the settings for the current level.
            var radius = Dome.Radius(s, p.DomeLevel);
            // Level 0 prints "нет". An empty DomeKey with a level above 0 prints "свободно" (a
            // right with no generator). A key adds the generator and DomeWatch's description of
            // it, and the dome watch summary always follows on a new line.
            return p.Name + ": " + note + "побед над Келлом " + p.KellWins + ", в «+» " + p.KellPlusWins + "; право: "
                   + (p.DomeLevel == 0 ? "нет"
                        : "уровень " + p.DomeLevel + " (" + radius + " м, награда " + st.DomeRewardFor(s, p) + ")")
                   + (p.DomeKey == ""
                        ? (p.DomeLevel > 0 ? ", свободно." : ".")
                        : ", генератор " + p.DomeKey + DomeWatch.Describe(p.DomeKey))
                   + "\n" + DomeWatch.Summary(s);
        }

        /// <summary>
        /// Entry point for every verb. line is the raw command, and admin is the name written into
        /// the log lines and passed on to Hunt. The reply is always a string. Only the verb work
        /// sits inside the try; parsing and the Active check run before it.
        /// </summary>
        public static string Handle(string line, string admin, string adminId)
        {
            var c = AdminCommand.Parse(line);
            // While inactive, every verb, help included, gets this same refusal.
            if (!ServerSide.Active) return "модуль работает только на выделенном сервере";
            // Every case assigns result and breaks, or the catch assigns it, so it is always set
            // before the final return.
            string result;
            try
            {
                // A file that did not read is left as it was (ServerSide.BrokenReason): reading it as
                // empty and saving would overwrite it with an empty state. The verbs stop here.
                if (ServerSide.BrokenReason != null)
                {
                    // This check runs before any verb reads State, so no verb can act on, or save,
                    // an unread state.
                    return "состояние не прочитано (" + ServerSide.BrokenReason
                           + "); модуль остановлен, файл не тронут — исправьте или переименуйте его и перезапустите сервер";
                }
                // State and settings are fetched once per command, so every step of one verb sees
                // the same settings object.
                var st = ServerSide.State;
                var s = ServerSide.Settings();
                switch (c.Verb)
                {
                    case "help":
                        // help needs no character and no state, but it is still blocked by the two
                        // guards above.
                        result = HelpText;
                        break;

                    case "status":
                        result = PathTexts.Status(st);
                        break;

                    case "info":
                    {
                        // Find accepts an exact name or a key as info shows it. On failure it
                        // returns null and puts the message in err.
                        var p = st.Find(c.Argument, out var err);
                        result = p == null ? err : PathTexts.Info(st, s, p);
                        break;
                    }

                    case "recipes":
                    {
                        var p = st.Find(c.Argument, out var err);
                        result = p == null ? err : PathTexts.RecipesInfo(p);
                        break;
                    }

                    // The shape is name words, then the craft, then a signed amount. Example: "xp
                    // Ulf Iron smith -50" gives amount -50, craft smith and name "Ulf Iron". Fewer
                    // than three arguments would leave no name.
                    case "xp":
                    {
                        if (c.Args.Count < 3 || !int.TryParse(c.Args[c.Args.Count - 1], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var amount))
                        {
                            result = "xp <персонаж> <smith|armorer|fletcher|herbalist> <±N>";
                            break;
                        }
                        // The craft is parsed from the second-to-last argument before the
                        // character lookup, so a bad character is reported only after this parse.
                        var craft = Crafts.Parse(c.Args[c.Args.Count - 2]);
                        var p = st.Find(string.Join(" ", c.Args.Take(c.Args.Count - 2)), out var err);
                        if (p == null) { result = err; break; }
                        // AdminXp changes experience and re-checks the sagas in one call. It
                        // returns the reply text and hands back through gained what was earned,
                        // and that is announced before the log line is written.
                        var info = st.AdminXp(s, p, craft, amount, out var gained);
                        ServerSide.Announce(gained);
                        Plugin.Log.LogInfo("Путь: " + admin + ": xp " + p.Key + " " + Crafts.Code(craft) + " " + amount);
                        result = info;
                        break;
                    }

                    case "reset":
                    {
                        var p = st.Find(c.Argument, out var err);
                        if (p == null) { result = err; break; }
                        // The log line is written before AdminReset runs, so the attempt is
                        // recorded even if the reset throws.
                        Plugin.Log.LogInfo("Путь: " + admin + ": reset " + p.Key);
                        result = st.AdminReset(p);
                        break;
                    }

                    case "audit":
                        result = PathTexts.Audit(st, s.ResetOffsetHours);
                        break;

                    case "saga":
                    {
                        var p = st.Find(c.Argument, out var err);
                        if (p == null) { result = err; break; }
                        // The header shows current Renown. The loop then prints one line per biome
                        // from 1 to 7, including biomes with no saga entry.
                        var sb = new System.Text.StringBuilder(p.Name + ": Слава " + p.Renown);
                        for (var biome = 1; biome <= Sagas.Count; biome++)
                        {
                            // A biome with no entry leaves prog null, which is treated as mask 0
                            // and no award.
                            p.Sagas.TryGetValue(biome, out var prog);
                            var mask = prog != null ? prog.Mask : 0;
                            // Bit i of the mask marks chapter i, for chapters 0–4. Example: mask 5
                            // (binary 101) lists chapters 0 and 2. Mask 0 gives an empty string,
                            // which prints as "—".
                            var done = string.Join(", ", Enumerable.Range(0, Sagas.Chapters).Where(i => (mask & (1 << i)) != 0)
                                                                 .Select(Sagas.ChapterName));
                            // Awarded 2 marks the saga full and 1 marks it completed; any other
                            // value adds no suffix.
                            sb.Append('\n').Append(Tiers.Biome(biome)).Append(": ").Append(done == "" ? "—" : done)
                              .Append(prog != null && prog.Awarded == 2 ? " (полная)"
                                    : prog != null && prog.Awarded == 1 ? " (пройдена)" : "");
                        }
                        // The building unlock report follows, using the BuildUnlocks setting to
                        // say which buildings are open or closed for this character.
                        sb.Append('\n').Append(BuildUnlocks.Report(p, s.BuildUnlocks));
                        result = sb.ToString();
                        break;
                    }

                    case "deed":
                    {
                        // Same tail rule as xp: the level is last, the kind second to last, and
                        // the name is everything before them. The level range is not checked here;
                        // AdminDeed decides.
                        if (c.Args.Count < 3 || !int.TryParse(c.Args[c.Args.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
                        {
                            result = "deed <персонаж> <вид> <уровень> (вид: hunt, siege, trial, treasure, order, raid, seadragon)";
                            break;
                        }
                        // The kind is lowercased so "Hunt" and "hunt" match alike.
                        var kind = c.Args[c.Args.Count - 2].ToLowerInvariant();
                        var p = st.Find(string.Join(" ", c.Args.Take(c.Args.Count - 2)), out var err);
                        if (p == null) { result = err; break; }
                        // The time of the deed is passed in as Unix seconds, taken when the
                        // command runs.
                        var outcome = st.AdminDeed(s, p, kind, level, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        ServerSide.DispatchAdmin(outcome);
                        Plugin.Log.LogInfo("Путь: " + admin + ": deed " + p.Key + " " + kind + " " + level);
                        // A seadragon deed has its own reply, with the win count and the title.
                        // Every other kind reports either the credited chapter or one shared
                        // refusal that does not say which check failed.
                        if (kind == "seadragon" && outcome.Applied)
                            result = p.Name + ": месть отражена (" + p.SeaDragonWins + "), титул «Укротивший вдову», Слава "
                                     + p.Renown;
                        else
                            result = outcome.Applied ? p.Name + ": глава засчитана, Слава " + p.Renown
                                                     : "глава не засчитана: уже есть или вид/уровень не подходят";
                        break;
                    }

                    case "sea":
                    {
                        var p = st.Find(c.Argument, out var err);
                        if (p == null) { result = err; break; }
                        // The Sea saga mask is read like a biome mask: bits 0–4 are chapters 0–4.
                        var chapters = string.Join(", ", Enumerable.Range(0, 5).Where(i => (p.SeaMask & (1 << i)) != 0)
                                                                .Select(Sea.ChapterName));
                        // SeaMeters is shown in kilometres with one decimal. Example: 12345 metres
                        // prints 12.3. The format call passes no culture, so the decimal separator
                        // follows the current culture.
                        var sb = new System.Text.StringBuilder(p.Name + ": " + (chapters == "" ? "—" : chapters)
                            + (p.SeaAwarded == 2 ? " (полная)" : p.SeaAwarded == 1 ? " (пройдена)" : "")
                            + ", путь " + (p.SeaMeters / 1000.0).ToString("0.0") + " км");
                        // One line per ship registration. An empty Ship means the right is free.
                        // Otherwise the line shows the ship, where it is, and its sail if one is
                        // set.
                        foreach (var r in p.SeaRights)
                            sb.Append('\n').Append(r.Id + " (" + r.Prefab + ", «" + r.Name + "»): "
                                + (r.Ship == "" ? "свободно" : "корабль " + r.Ship + SeaWatch.ShipWhere(r.Ship)
                                   + (r.Sail != "" ? ", парус " + r.Sail + " " + Sails.Describe(Sails.Parse(r.Sail)) : "")));
                        result = sb.ToString();
                        break;
                    }

                    case "seadeed":
                    {
                        // The chapter number must be 1–5. It is passed on as an index 0–4, and the
                        // reply's chapter name uses the same index.
                        if (c.Args.Count < 2 || !int.TryParse(c.Args[c.Args.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1 || number > 5)
                        {
                            result = "seadeed <персонаж> <1–5>";
                            break;
                        }
                        var p = st.Find(string.Join(" ", c.Args.Take(c.Args.Count - 1)), out var err);
                        if (p == null) { result = err; break; }
                        // SeaDeed takes the zero-based index. Example: "seadeed Ulf 5" credits
                        // index 4.
                        var outcome = st.SeaDeed(s, p, number - 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        ServerSide.DispatchAdmin(outcome);
                        Plugin.Log.LogInfo("Путь: " + admin + ": seadeed " + p.Key + " " + number);
                        // When not applied, the reply always says the chapter is already there.
                        result = outcome.Applied ? p.Name + ": глава «" + Sea.ChapterName(number - 1) + "» засчитана, Слава " + p.Renown : "глава уже есть";
                        break;
                    }

                    case "seaship":
                    {
                        // The word "free" is compared exactly, with no lowercasing, so "Free" gets
                        // the usage reply. The id is the second-to-last argument, and the name is
                        // everything before it.
                        if (c.Args.Count < 3 || c.Args[c.Args.Count - 1] != "free")
                        {
                            result = "seaship <персонаж> <id> free";
                            break;
                        }
                        var id = c.Args[c.Args.Count - 2];
                        var p = st.Find(string.Join(" ", c.Args.Take(c.Args.Count - 2)), out var err);
                        if (p == null) { result = err; break; }
                        // SeaFree returns true only if a taken registration with that id was
                        // released.
                        var freed = st.SeaFree(p, id);
                        Plugin.Log.LogInfo("Путь: " + admin + ": seaship " + p.Key + " " + id + " free — "
                            + (freed ? "освобождено" : "нечего освобождать"));
                        // The profile is sent only after a real release. No outcome is dispatched
                        // for this verb.
                        if (freed) ServerSide.SendProfile(p.Key);
                        result = freed
                            ? p.Name + ": право " + id + " свободно; метка на корабле остаётся — снять: eventreward ship clear на палубе"
                            : "занятого права с таким id нет";
                        break;
                    }

                    case "raft":
                    {
                        // A file that did not read leaves the raft verbs off (ServerSide.RaftBroken).
                        if (ServerSide.RaftBroken != null) { result = "файл плота не прочитан (" + ServerSide.RaftBroken + ") — права на плот, метры и титул выключены, файл не тронут"; break; }
                        // The last argument selects the mode. Metres need an explicit sign, so a
                        // bare number, which could be part of a name, is never read as a delta.
                        // Example: "raft Ulf +500" gives rdelta 500.
                        var mode = c.Args.Count >= 2 ? c.Args[c.Args.Count - 1].ToLowerInvariant() : "";
                        long rdelta = 0;
                        var granted = mode == "grant";
                        var givenTitle = mode == "title";
                        var deltaOk = !granted && !givenTitle
                            && (mode.StartsWith("+") || mode.StartsWith("-"))
                            && long.TryParse(mode, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out rdelta);
                        // With no mode word or signed delta, the whole argument is the name and
                        // the verb only reports. A lone "grant" with nothing before it is taken as
                        // a name because mode needs two arguments.
                        var rafting = granted | givenTitle | deltaOk;
                        var p = st.Find(rafting ? string.Join(" ", c.Args.Take(c.Args.Count - 1)) : c.Argument, out var err);
                        if (p == null) { result = err; break; }
                        var note = "";
                        if (rafting)
                        {
                            // grant and metres are timestamped with the current Unix time; title
                            // takes only the profile.
                            var outcome = granted ? st.AdminRaftGrant(s, p, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                                                  : givenTitle ? st.AdminRaftTitle(p)
                                                               : st.AdminRaftMeters(s, p, rdelta, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                            // Whatever the branch, the outcome is dispatched and the profile is
                            // sent, even when nothing was applied.
                            ServerSide.DispatchAdmin(outcome);
                            ServerSide.SendProfile(p.Key);
                            Plugin.Log.LogInfo("Путь: " + admin + ": raft " + p.Key + " " + mode);
                            // A metres change gets no note. Its effect shows in the progress line
                            // below, which reads the metres after the change.
                            note = granted ? (outcome.Applied ? "право выдано. " : "право не выдано: оно уже есть либо SeaShipRaft пуст. ")
                                 : givenTitle ? (outcome.Applied ? "титул выдан. " : "титул уже есть. ") : "";
                        }
                        var sb = new System.Text.StringBuilder(p.Name + ": " + note
                            + PathTexts.RaftProgress(p.RaftMeters, s.RaftTitleMeters, p.RaftAwarded)
                            + " Право выдавалось: " + (p.RaftGranted ? "да" : "нет") + ".");
                        // Only registrations whose prefab is a raft are listed here; other ships
                        // appear under sea.
                        foreach (var r in p.SeaRights.Where(r => Sea.IsRaftPrefab(r.Prefab)))
                            sb.Append('\n').Append(r.Id + " («" + r.Name + "»): " + (r.Ship == "" ? "свободно"
                                : "плот " + r.Ship + SeaWatch.ShipWhere(r.Ship) + RaftWatch.Describe(r.Ship)));
                        result = sb.ToString();
                        break;
                    }

                    case "cart":
                    {
                        // A file that did not read leaves the cart verbs off (ServerSide.CartBroken).
                        if (ServerSide.CartBroken != null) { result = "файл телеги не прочитан (" + ServerSide.CartBroken + ") — право на телегу, метры, титул и проход порталов выключены, файл не тронут"; break; }
                        // Same parsing as raft, with one more word, free. A signed delta is tried
                        // only when none of the three words matched.
                        var mode = c.Args.Count >= 2 ? c.Args[c.Args.Count - 1].ToLowerInvariant() : "";
                        long cdelta = 0;
                        var cgranted = mode == "grant";
                        var cfree = mode == "free";
                        var ctitle = mode == "title";
                        var deltaOk = !cgranted && !cfree && !ctitle
                            && (mode.StartsWith("+") || mode.StartsWith("-"))
                            && long.TryParse(mode, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out cdelta);
                        var carting = cgranted | cfree | ctitle | deltaOk;
                        var p = st.Find(carting ? string.Join(" ", c.Args.Take(c.Args.Count - 1)) : c.Argument, out var err);
                        if (p == null) { result = err; break; }
                        var note = "";
                        if (carting)
                        {
                            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            // free goes through AdminCartFree, which returns only a bool, so
                            // nothing is dispatched for it. The other modes return an outcome that
                            // is dispatched.
                            if (cfree) note = st.AdminCartFree(p) ? "право свободно (ключ на прежней телеге больше не считается). " : "право и так свободно. ";
                            else
                            {
                                var outcome = cgranted ? st.AdminCartGrant(s, p, now)
                                                       : ctitle ? st.AdminCartTitle(p)
                                                                : st.AdminCartMeters(s, p, cdelta, now);
                                ServerSide.DispatchAdmin(outcome);
                                note = cgranted ? (outcome.Applied ? "право выдано. " : "право не выдано: оно уже выдавалось либо CartRight пуст. ")
                                     : ctitle ? (outcome.Applied ? "титул выдан. " : "титул уже есть. ") : "";
                            }
                            // The profile is sent and the command is logged for every mode,
                            // applied or not.
                            ServerSide.SendProfile(p.Key);
                            Plugin.Log.LogInfo("Путь: " + admin + ": cart " + p.Key + " " + mode);
                        }
                        // The report reads the profile after any change. An empty CartRight
                        // setting adds a warning that carts are off. An empty CartKey after a
                        // grant shows the right as free; a key shows the cart and CartWatch's
                        // description, and the watch summary always follows.
                        result = p.Name + ": " + note
                            + PathTexts.CartProgress(p.CartMeters, s.CartTitleMeters, p.CartAwarded)
                            + " Право выдавалось: " + (p.CartGranted ? "да" : "нет") + "." + (s.CartRight == "" ? " CartRight пуст — телеги выключены." : "")
                            + (p.CartKey == "" ? (p.CartGranted ? " Право свободно." : "")
                                               : " Телега " + p.CartKey + CartWatch.Describe(p.CartKey))
                            + "\n" + CartWatch.Summary(s);
                        break;
                    }

                    case "dome":
                        result = DomeCommand(c, st, s, admin);
                        break;

                    case "customs":
                        // The argument is passed on as it stands; an empty one asks for the whole
                        // log, a name limits it to one character.
                        result = CartWatch.Customs(c.Argument);
                        break;

                    case "kills":
                    {
                        // Unlike the other verbs, the kind comes first. Quarry.ByKey returns null
                        // for an unknown key, and a missing argument gives null too, so both get
                        // the list of valid kinds.
                        QuarryKind kind = c.Args.Count > 0 ? Quarry.ByKey(c.Args[0].ToLowerInvariant()) : null;
                        if (kind == null)
                        {
                            result = "укажите вид: " + string.Join(", ", Quarry.Kinds.Select(k => k.Key));
                            break;
                        }
                        var rest = c.Args.Skip(1).ToList();
                        var amount = 0;
                        // A trailing signed number is an amount only when at least one word is
                        // left for the name. Example: "kills troll Ulf -3" gives name "Ulf" and
                        // amount -3, while "kills troll 7" looks up a character named "7".
                        var hasAmount = rest.Count >= 2 && int.TryParse(rest[rest.Count - 1],
                            NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out amount);
                        var p = st.Find(string.Join(" ", hasAmount ? rest.Take(rest.Count - 1) : rest), out var err);
                        if (p == null) { result = err; break; }
                        // An amount of 0 changes nothing and logs nothing; the verb just reports.
                        if (hasAmount && amount != 0)
                        {
                            ServerSide.DispatchAdmin(st.AdminQuarry(s, p, kind, amount,
                                DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                            Plugin.Log.LogInfo("Путь: " + admin + ": kills " + kind.Key + " " + p.Key + " " + amount);
                        }
                        // Both counters are read after any change, indexed by the kind's slot.
                        var killsNow = p.QuarryKills[kind.Index];
                        var degree = p.QuarryAwarded[kind.Index];
                        // A result of 0 or less means no further threshold, and that part of the
                        // reply is dropped.
                        var next = Quarry.NextThreshold(killsNow, s.HuntThresholds);
                        // The degree is shown out of 4, with its title when above 0. The kill
                        // figure goes through kind.Count rather than printing the raw counter.
                        result = p.Name + ": «" + kind.SagaName + "» — " + kind.Count(killsNow) + " в счёт, ступень "
                                 + degree + "/" + Quarry.Tiers
                                 + (degree > 0 ? " (" + kind.Title(degree) + ")" : "")
                                 + (next > 0 ? ", следующая при " + next : "")
                                 + ", Слава " + p.Renown;
                        break;
                    }

                    case "hunt":
                    {
                        // With no argument, or any word other than start or stop, the verb shows
                        // the status. Everything after the first word goes to Hunt.Start as one
                        // string.
                        var sub = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "status";
                        var rest = string.Join(" ", c.Args.Skip(1));
                        result = sub == "start" ? Hunt.Start(rest, admin)
                               : sub == "stop" ? Hunt.Stop(admin)
                               : Hunt.Status();
                        break;
                    }

                    case "seal":
                    {
                        // The level must parse and lie in 1–7 before the lookup. IssueSeal can
                        // still return null, which gets its own reply.
                        if (c.Args.Count < 2 || !int.TryParse(c.Args[c.Args.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) || level < 1 || level > Sagas.Count)
                        {
                            result = "seal <персонаж> <уровень 1–7>";
                            break;
                        }
                        var p = st.Find(string.Join(" ", c.Args.Take(c.Args.Count - 1)), out var err);
                        if (p == null) { result = err; break; }
                        // The seal is recorded against the character key with the issue time in
                        // Unix seconds. Delivery happens later, when the player joins or at the
                        // next player scan.
                        var record = st.IssueSeal(p.Key, level, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        if (record == null) { result = "уровень вне 1–7"; break; }
                        Plugin.Log.LogInfo("Путь: " + admin + ": seal " + p.Key + " " + level + " → " + record.Uid);
                        // The delivery wait quoted comes from PlayerScanSeconds, printed with no
                        // decimals.
                        result = p.Name + ": " + Sagas.SealName(level) + " выдана (" + record.Uid + "), придёт при входе или в течение " + PluginConfig.PlayerScanSeconds.Value.ToString("0") + " с";
                        break;
                    }

                    case "seals":
                    {
                        // Seals are listed oldest first. Used takes precedence over delivered, and
                        // delivered over waiting.
                        var lines = st.Seals.Values.OrderBy(x => x.Issued)
                            .Select(x => x.Uid + " " + Sagas.SealName(x.Tier) + " · владелец " + x.Owner + " · "
                                         + (x.UsedBy != "" ? "использована: " + x.UsedBy : x.Delivered ? "у игрока" : "ждёт выдачи")).ToList();
                        // An empty list still gets one line, so the reply is never blank.
                        if (lines.Count == 0) lines.Add("печатей нет");
                        // The suspect count is the full count, but at most 10 suspects are listed.
                        if (st.SealSuspects.Count > 0)
                        {
                            lines.Add("подозрительных печатей/ID: " + st.SealSuspects.Count);
                            lines.AddRange(st.SealSuspects.Values.Take(10)
                                .Select(x => "  " + x.Uid + " · " + x.Key + " · " + x.Name));
                        }
                        result = string.Join("\n", lines);
                        break;
                    }

                    case "sealcandidates":
                        result = ServerSide.SealCandidates();
                        break;

                    case "sagarewards":
                    {
                        // The reward map and the ledger state are computed for all three forms. A
                        // ledger that did not read is reported with its reason instead of an entry
                        // count.
                        var map = ServerSide.SagaRewardMap();
                        var state = ServerSide.LedgerBroken != null
                            ? "журнал не прочитан (" + ServerSide.LedgerBroken + ") — выдача остановлена, файл не тронут"
                            : "в журнале выдач " + ServerSide.Ledger.Entries.Count;
                        // No argument shows the settings summary.
                        if (c.Argument == "")
                        {
                            result = "Награды за полные саги: " + SagaRewards.Describe(map) + "; " + state;
                            break;
                        }
                        // "retry" is checked before the lookup, so a character named exactly retry
                        // cannot be looked up here.
                        if (c.Argument == "retry")
                        {
                            // RetrySagaRewards only clears the failed attempts. Pending rewards
                            // are tried again at the server's next pass over online players, not
                            // during this command.
                            ServerSide.RetrySagaRewards();
                            Plugin.Log.LogInfo("Путь: " + admin + ": sagarewards retry");
                            result = "неудачные попытки забыты: ждущие награды сервер попробует поставить при следующем обходе игроков в сети";
                            break;
                        }
                        var p = st.Find(c.Argument, out var err);
                        // A character gets their granted and pending rewards, followed by the
                        // ledger state line.
                        result = p == null ? err : SagaRewards.Report(p, map, ServerSide.Ledger,
                                     s.ResetOffsetHours) + "\n" + state;
                        break;
                    }

                    case "masterpieces":
                    {
                        // Only masterpiece items are listed, oldest first. The crafter is shown by
                        // profile name when a profile with a non-empty name exists, and by raw
                        // crafter key otherwise.
                        var lines = st.Items.Values.Where(x => x.Grade == Grade.Masterpiece).OrderBy(x => x.Created)
                            .Select(x => { st.Profiles.TryGetValue(x.Crafter, out var p); var cn = p != null && p.Name != "" ? p.Name : x.Crafter;
                                return x.MasterpieceName + " · " + x.Prefab + " · " + cn + " · " + PathTexts.Date(x.Created, s.ResetOffsetHours); }).ToList();
                        // An empty list gets a fixed reply instead of an empty string.
                        result = lines.Count == 0 ? "Шедевров нет" : string.Join("\n", lines);
                        break;
                    }

                    case "runes":
                    {
                        // With a confirmation, not a bare word that could be a character's name.
                        var reset = c.Args.Count >= 2 && string.Equals(c.Args[c.Args.Count - 1], "reset",
                            StringComparison.OrdinalIgnoreCase);
                        var p = st.Find(reset ? string.Join(" ", c.Args.Take(c.Args.Count - 1)) : c.Argument, out var err);
                        if (p == null) { result = err; break; }
                        if (!reset)
                        {
                            // Without reset, the verb reports the runes as of the current Unix
                            // time and changes nothing.
                            result = PathTexts.RunesInfo(s, p, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                            break;
                        }
                        // Logged before AdminRuneReset runs, as with the other resets.
                        Plugin.Log.LogInfo("Путь: " + admin + ": runes reset " + p.Key);
                        result = st.AdminRuneReset(p);
                        break;
                    }

                    case "masterpiece":
                    {
                        // Only the reset form exists. Anything else, including a bare name, gets
                        // the usage line.
                        if (c.Args.Count < 2 || !string.Equals(c.Args[c.Args.Count - 1], "reset", StringComparison.OrdinalIgnoreCase))
                        {
                            result = "masterpiece <персонаж> reset";
                            break;
                        }
                        var p = st.Find(string.Join(" ", c.Args.Take(c.Args.Count - 1)), out var err);
                        if (p == null) { result = err; break; }
                        Plugin.Log.LogInfo("Путь: " + admin + ": masterpiece reset " + p.Key);
                        result = st.AdminMasterpieceReset(p);
                        break;
                    }

                    case "orders":
                        // Deadlines in the list are measured against the current Unix time.
                        result = PathTexts.OrdersInfo(st, s, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        break;

                    case "order":
                    {
                        // Only a way out: the commission closes with its payment back to the customer.
                        int number;
                        // Exactly two arguments: the number, then cancel in any letter case. A
                        // leading '№' is trimmed, so "№12" and "12" both give 12. No character
                        // lookup happens; the order is found by number.
                        if (c.Args.Count != 2 || !string.Equals(c.Args[1], "cancel", StringComparison.OrdinalIgnoreCase)
                            || !int.TryParse(c.Args[0].TrimStart('№'), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        {
                            result = "order <номер> cancel";
                            break;
                        }
                        // Logged before AdminOrderCancel, which does the refund and returns the
                        // reply text.
                        Plugin.Log.LogInfo("Путь: " + admin + ": order " + number + " cancel");
                        result = st.AdminOrderCancel(s, number, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        break;
                    }

                    case "payouts":
                        // Report only, built from the state and the settings.
                        result = PathTexts.PayoutsInfo(st, s);
                        break;

                    default:
                        // Any verb not matched, including an empty one, gets AdminProtocol's
                        // unknown-verb reply, which is built from the Verbs array.
                        result = AdminProtocol.Unknown(c.Verb, Verbs);
                        break;
                }
            }
            catch (Exception e)
            {
                // The full exception goes to the log with the command line passed through
                // AdminProtocol.ForLog; the admin sees only the message.
                Plugin.Log.LogError("Путь: " + admin + ": «" + AdminProtocol.ForLog(line) + "»: " + e);
                result = "ошибка: " + e.Message;
            }
            // Reached from the switch or the catch. The two early returns for an inactive server
            // and an unread state skip it.
            return result;
        }
    }
}
