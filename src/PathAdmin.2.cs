/*
 * Runs one administrator command line on a dedicated server and returns the reply as text. Handle
 * splits the line into a verb and arguments, refuses to work off a dedicated server or when the
 * saved state could not be read, then sends each verb to a case that reads or changes the shared
 * ServerSide.State with the current ServerSide.Settings(). Commands that change data write the
 * admin name and character key to Plugin.Log, and some push the result out through
 * ServerSide.Announce, DispatchAdmin or SendProfile. Fixed arguments are taken from the end of the
 * line, so character names may contain spaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Elralix.Admin;
using LanneRix.Core;

namespace LanneRix
{
  /// <summary>
  /// Команды администратора на выделенном сервере; ответ приходит строкой.
  /// </summary>
  internal static class PathAdmin
  {
    /// <summary>
    /// Each name here has a matching case in Handle's switch. The list is passed to
    /// AdminProtocol.Unknown when a verb does not match.
    /// </summary>
    internal static readonly string[] Verbs =
      { "status", "help", "info", "recipes", "xp", "reset", "audit", "saga", "deed", "sea", "seadeed",
        "seaship", "kills", "hunt", "seal", "seals", "sealcandidates", "sagarewards", "masterpiece",
        "masterpieces", "runes", "orders", "order", "payouts" };

    /// <summary>
    /// Reply text for "help". It lists the same verbs as Verbs, with their argument shapes.
    /// </summary>
    private const string HelpText =
      "Персонаж — имя или ключ <platform id>/<имя>, как в info.\n" +
      "status — сколько персонажей и изделий\n" +
      "info <персонаж> — ремесло, опыт, главы, Слава, лимиты периода\n" +
      "recipes <персонаж> — рецепты Знахаря: сколько, каких уровней, список\n" +
      "xp <персонаж> <smith|armorer|fletcher|herbalist> <±N> — добавить или снять опыт (главы проверяются сразу)\n" +
      "reset <персонаж> — снять ремесло и срок смены; опыт, главы, Слава и титул остаются\n" +
      "audit — надетые изделия с ключами «Пути», которых нет в реестре\n" +
      "saga <персонаж> — саги биомов: главы, «пройдена», «полная»\n" +
      "deed <персонаж> <hunt|siege|trial|treasure|order|raid> <уровень 1–7> — засчитать главу\n" +
      "sea <персонаж> — Морская сага: главы, путь, права на корабли\n" +
      "seadeed <персонаж> <1–5> — засчитать главу Морской саги (1 Змееборец … 5 Северное море)\n" +
      "seaship <персонаж> <id> free — освободить право (корабль потерян иначе или метка снята)\n" +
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

    /// <summary>
    /// Returns the reply text for a single command line. The admin name appears only in log lines,
    /// and adminId is not read in this method.
    /// </summary>
    public static string Handle(string line, string admin, string adminId)
    {
      // Parsing runs before the server check and outside the try block, so it runs even when the
      // module will refuse the command.
      var command = AdminCommand.Parse(line);
      if (!ServerSide.Active)
        return "модуль работает только на выделенном сервере";

      try
      {
        // A non-null reason means the state file failed to load. Every verb is then refused, help
        // included, because this check comes before the switch.
        var broken = ServerSide.BrokenReason;
        if (broken != null)
          return "состояние не прочитано (" + broken + "); модуль остановлен, файл не тронут — исправьте или переименуйте его и перезапустите сервер";

        var state = ServerSide.State;
        var settings = ServerSide.Settings();

        switch (command.Verb)
        {
          case "status":
            return PathTexts.Status(state);

          case "help":
            return HelpText;

          case "info":
          {
            // When Find returns null, its error text becomes the whole reply.
            var p = state.Find(command.Argument, out var error);
            return p == null ? error : PathTexts.Info(state, settings, p);
          }

          case "recipes":
          {
            var p = state.Find(command.Argument, out var error);
            return p == null ? error : PathTexts.RecipesInfo(p);
          }

          case "xp":
          {
            // The amount is the last argument and the craft is the one before it. Everything
            // earlier is joined with spaces to form the name. For example, "xp Old Bjorn smith
            // -50" gives the name "Old Bjorn", the craft smith and the amount -50.
            // NumberStyles.Integer accepts a leading sign.
            if (command.Args.Count < 3 || !int.TryParse(command.Args[command.Args.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount))
              return "xp <персонаж> <smith|armorer|fletcher|herbalist> <±N>";
            var craft = Crafts.Parse(command.Args[command.Args.Count - 2]);
            var p = state.Find(string.Join(" ", command.Args.Take(command.Args.Count - 2)), out var error);
            if (p == null) return error;
            var text = state.AdminXp(settings, p, craft, amount, out var chapters);
            // Chapters reached or lost by the XP change are announced before the change is logged.
            ServerSide.Announce(chapters);
            Plugin.Log.LogInfo("Путь: " + admin + ": xp " + p.Key + " " + Crafts.Code(craft) + " " + amount);
            return text;
          }

          case "reset":
          {
            var p = state.Find(command.Argument, out var error);
            if (p == null) return error;
            Plugin.Log.LogInfo("Путь: " + admin + ": reset " + p.Key);
            return state.AdminReset(p);
          }

          case "audit":
            return PathTexts.Audit(state, settings.ResetOffsetHours);

          case "orders":
            return PathTexts.OrdersInfo(state, settings, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

          case "order":
          {
            // The command needs exactly two arguments. The number may carry a leading '№', so "№12
            // cancel" cancels order 12, and "cancel" is matched without regard to case.
            if (command.Args.Count != 2
              || !string.Equals(command.Args[1], "cancel", StringComparison.OrdinalIgnoreCase)
              || !int.TryParse(command.Args[0].TrimStart('№'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
              return "order <номер> cancel";
            // This line is logged before AdminOrderCancel runs, so the attempt is recorded even if
            // the cancel does not go through.
            Plugin.Log.LogInfo("Путь: " + admin + ": order " + number + " cancel");
            return state.AdminOrderCancel(settings, number, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
          }

          case "saga":
          {
            var p = state.Find(command.Argument, out var error);
            if (p == null) return error;
            var text = new StringBuilder(p.Name + ": Слава " + p.Renown);
            // Zones 1 to 7 are always listed, including zones with no saga record.
            for (var zone = 1; zone <= 7; zone++)
            {
              p.Sagas.TryGetValue(zone, out var record);
              // A missing record counts as mask 0, so the zone prints "—".
              var mask = record == null ? 0 : record.Mask;
              // Bits 0 to 4 of the mask select chapter names. For example, mask 5 (binary 101)
              // lists chapters 0 and 2.
              var done = string.Join(", ", Enumerable.Range(0, 5).Where(i => (mask & (1 << i)) != 0).Select(Sagas.ChapterName));
              text.Append('\n').Append(Tiers.Biome(zone)).Append(": ").Append(done == "" ? "—" : done)
                .Append(record != null && record.Awarded == 2 ? " (полная)" : record != null && record.Awarded == 1 ? " (пройдена)" : "");
            }
            return text.ToString();
          }

          case "deed":
          {
            // The level is not range-checked here; AdminDeed decides whether the kind and level
            // fit. A failed check and an already-credited chapter produce the same reply.
            if (command.Args.Count < 3 || !int.TryParse(command.Args[command.Args.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone))
              return "deed <персонаж> <вид> <уровень>";
            var kind = command.Args[command.Args.Count - 2].ToLowerInvariant();
            var p = state.Find(string.Join(" ", command.Args.Take(command.Args.Count - 2)), out var error);
            if (p == null) return error;
            var outcome = state.AdminDeed(settings, p, kind, zone, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // The outcome is dispatched whether or not it was applied.
            ServerSide.DispatchAdmin(outcome);
            Plugin.Log.LogInfo("Путь: " + admin + ": deed " + p.Key + " " + kind + " " + zone);
            return outcome.Applied ? p.Name + ": глава засчитана, Слава " + p.Renown : "глава не засчитана: уже есть или вид/уровень не подходят";
          }

          case "sea":
          {
            var p = state.Find(command.Argument, out var error);
            if (p == null) return error;
            var chapters = string.Join(", ", Enumerable.Range(0, 5).Where(i => (p.SeaMask & (1 << i)) != 0).Select(Sea.ChapterName));
            var text = new StringBuilder(p.Name + ": "
              + (chapters == "" ? "—" : chapters)
              + (p.SeaAwarded == 2 ? " (полная)" : p.SeaAwarded == 1 ? " (пройдена)" : "")
              + $", путь {p.SeaMeters / 1000.0:0.0} км");
            foreach (var right in p.SeaRights)
              text.Append('\n').Append(right.Id + " (" + right.Prefab + ", «" + right.Name + "»): ")
                .Append(right.Ship == "" ? "свободно" : "корабль " + right.Ship + SeaWatch.ShipWhere(right.Ship) + (right.Sail != "" ? ", парус " + right.Sail + " " + Sails.Describe(Sails.Parse(right.Sail)) : ""));
            return text.ToString();
          }

          case "seadeed":
          {
            // The admin gives a chapter from 1 to 5, and the code uses it zero-based as number - 1
            // in both SeaDeed and ChapterName.
            if (command.Args.Count < 2 || !int.TryParse(command.Args[command.Args.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1 || number > 5)
              return "seadeed <персонаж> <1–5>";
            var p = state.Find(string.Join(" ", command.Args.Take(command.Args.Count - 1)), out var error);
            if (p == null) return error;
            var outcome = state.SeaDeed(settings, p, number - 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            ServerSide.DispatchAdmin(outcome);
            Plugin.Log.LogInfo("Путь: " + admin + ": seadeed " + p.Key + " " + number);
            return outcome.Applied ? p.Name + ": глава «" + Sea.ChapterName(number - 1) + "» засчитана, Слава " + p.Renown : "глава уже есть";
          }

          case "seaship":
          {
            // Unlike the other keywords, "free" must match exactly, including case.
            if (command.Args.Count < 3 || command.Args[command.Args.Count - 1] != "free")
              return "seaship <персонаж> <id> free";
            var id = command.Args[command.Args.Count - 2];
            var p = state.Find(string.Join(" ", command.Args.Take(command.Args.Count - 2)), out var error);
            if (p == null) return error;
            var freed = state.SeaFree(p, id);
            Plugin.Log.LogInfo("Путь: " + admin + ": seaship " + p.Key + " " + id + " free — " + (freed ? "освобождено" : "нечего освобождать"));
            // The updated profile is sent only when a right was actually freed.
            if (freed)
              ServerSide.SendProfile(p.Key);
            return freed ? p.Name + ": право " + id + " свободно; метка на корабле остаётся — снять: eventreward ship clear на палубе" : "занятого права с таким id нет";
          }

          case "kills":
          {
            // The kind is the first argument, unlike the other verbs, which take the name first.
            // It is looked up in lower case.
            var kind = command.Args.Count == 0 ? null : Quarry.ByKey(command.Args[0].ToLowerInvariant());
            if (kind == null)
              return "укажите вид: " + string.Join(", ", Quarry.Kinds.Select(k => k.Key));
            var rest = command.Args.Skip(1).ToList();
            var delta = 0;
            // The last word counts as a kill delta only if at least two words follow the kind and
            // that word parses as a signed integer. So "kills troll 5" looks up a character named
            // "5", while "kills troll Bjorn +3" adds 3 to Bjorn.
            var adjust = rest.Count >= 2 && int.TryParse(rest[rest.Count - 1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out delta);
            var p = state.Find(string.Join(" ", adjust ? rest.Take(rest.Count - 1) : rest), out var error);
            if (p == null) return error;
            // A delta of 0 changes nothing and is not logged; the current standing is reported
            // either way.
            if (adjust && delta != 0)
            {
              ServerSide.DispatchAdmin(state.AdminQuarry(settings, p, kind, delta, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
              Plugin.Log.LogInfo("Путь: " + admin + ": kills " + kind.Key + " " + p.Key + " " + delta);
            }
            var count = p.QuarryKills[kind.Index];
            var awarded = p.QuarryAwarded[kind.Index];
            // A next value of 0 or less leaves out the "next at" part of the reply.
            var next = Quarry.NextThreshold(count, settings.HuntThresholds);
            return p.Name + ": «" + kind.SagaName + "» — " + kind.Count(count) + " в счёт, ступень " + awarded + "/" + 4
              + (awarded > 0 ? " (" + kind.Title(awarded) + ")" : "")
              + (next > 0 ? ", следующая при " + next : "")
              + ", Слава " + p.Renown;
          }

          case "hunt":
          {
            // With no subcommand, or any word other than start or stop, the reply is the hunt
            // status.
            var sub = command.Args.Count > 0 ? command.Args[0].ToLowerInvariant() : "status";
            var rest = string.Join(" ", command.Args.Skip(1));
            return sub == "start" ? Hunt.Start(rest, admin) : sub == "stop" ? Hunt.Stop(admin) : Hunt.Status();
          }

          case "seal":
          {
            // The tier is checked against 1 to 7 here. IssueSeal's null result is still handled
            // separately below.
            if (command.Args.Count < 2 || !int.TryParse(command.Args[command.Args.Count - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tier) || tier < 1 || tier > 7)
              return "seal <персонаж> <уровень 1–7>";
            var p = state.Find(string.Join(" ", command.Args.Take(command.Args.Count - 1)), out var error);
            if (p == null) return error;
            var record = state.IssueSeal(p.Key, tier, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (record == null) return "уровень вне 1–7";
            Plugin.Log.LogInfo("Путь: " + admin + ": seal " + p.Key + " " + tier + " → " + record.Uid);
            // The delivery time in the reply is the configured player scan interval, shown in
            // whole seconds.
            return p.Name + ": " + Sagas.SealName(tier) + " выдана (" + record.Uid + "), придёт при входе или в течение " + PluginConfig.PlayerScanSeconds.Value.ToString("0") + " с";
          }

          case "seals":
          {
            // Seals are listed in issue order. A seal that has been used is shown as used even if
            // it was also delivered; only seals neither used nor delivered are shown as waiting.
            var lines = state.Seals.Values
              .OrderBy(x => x.Issued)
              .Select(x => x.Uid + " " + Sagas.SealName(x.Tier) + " · владелец " + x.Owner + " · "
                + (x.UsedBy != "" ? "использована: " + x.UsedBy : x.Delivered ? "у игрока" : "ждёт выдачи"))
              .ToList();
            if (lines.Count == 0) lines.Add("печатей нет");
            if (state.SealSuspects.Count > 0)
            {
              lines.Add($"подозрительных печатей/ID: {state.SealSuspects.Count}");
              // The count line shows the full number of suspects, but only the first 10 are
              // printed.
              lines.AddRange(state.SealSuspects.Values.Take(10).Select(x => "  " + x.Uid + " · " + x.Key + " · " + x.Name));
            }
            return string.Join("\n", lines);
          }

          case "sealcandidates":
            return ServerSide.SealCandidates();

          case "sagarewards":
          {
            var awards = ServerSide.SagaRewardMap();
            var ledger = ServerSide.LedgerBroken == null
              ? "в журнале выдач " + ServerSide.Ledger.Entries.Count
              : "журнал не прочитан (" + ServerSide.LedgerBroken + ") — выдача остановлена, файл не тронут";
            // With no argument, only the reward setup and ledger line are shown. The literal
            // "retry" is checked before any name lookup, so a character named "retry" cannot be
            // looked up this way.
            if (command.Argument == "")
              return "Награды за полные саги: " + SagaRewards.Describe(awards) + "; " + ledger;
            if (command.Argument == "retry")
            {
              // Retry is logged after RetrySagaRewards returns. The reply says the pending rewards
              // will be tried on the server's next pass over online players, not here.
              ServerSide.RetrySagaRewards();
              Plugin.Log.LogInfo("Путь: " + admin + ": sagarewards retry");
              return "неудачные попытки забыты: ждущие награды сервер попробует поставить при следующем обходе игроков в сети";
            }
            var player = state.Find(command.Argument, out var error);
            return player == null ? error : SagaRewards.Report(player, awards, ServerSide.Ledger, settings.ResetOffsetHours) + "\n" + ledger;
          }

          case "masterpiece":
          {
            // The keyword "reset" must come last and is matched without regard to case; everything
            // before it is the name.
            if (command.Args.Count < 2 || !string.Equals(command.Args[command.Args.Count - 1], "reset", StringComparison.OrdinalIgnoreCase))
              return "masterpiece <персонаж> reset";
            var p = state.Find(string.Join(" ", command.Args.Take(command.Args.Count - 1)), out var error);
            if (p == null) return error;
            Plugin.Log.LogInfo("Путь: " + admin + ": masterpiece reset " + p.Key);
            return state.AdminMasterpieceReset(p);
          }

          case "masterpieces":
          {
            var lines = state.Items.Values
              .Where(x => x.Grade == Grade.Masterpiece)
              .OrderBy(x => x.Created)
              .Select(x =>
              {
                state.Profiles.TryGetValue(x.Crafter, out var crafter);
                // When the crafter has no profile or an empty name, the raw Crafter key is shown
                // instead.
                var name = crafter != null && crafter.Name != "" ? crafter.Name : x.Crafter;
                return x.MasterpieceName + " · " + x.Prefab + " · " + name + " · " + PathTexts.Date(x.Created, settings.ResetOffsetHours);
              })
              .ToList();
            return lines.Count == 0 ? "Шедевров нет" : string.Join("\n", lines);
          }

          case "runes":
          {
            // A trailing "reset" counts only when at least two arguments are given. "runes reset"
            // on its own therefore looks up a character named "reset" and shows its runes.
            var reset = command.Args.Count >= 2 && string.Equals(command.Args[command.Args.Count - 1], "reset", StringComparison.OrdinalIgnoreCase);
            var p = state.Find(reset
              ? string.Join(" ", command.Args.Take(command.Args.Count - 1))
              : command.Argument, out var error);
            if (p == null) return error;
            if (!reset)
              return PathTexts.RunesInfo(settings, p, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Plugin.Log.LogInfo("Путь: " + admin + ": runes reset " + p.Key);
            return state.AdminRuneReset(p);
          }

          case "payouts":
            return PathTexts.PayoutsInfo(state, settings);
        }

        // Reached only when no case matched. The reply is built from the unknown verb and the
        // Verbs list.
        return Elralix.Admin.AdminProtocol.Unknown(command.Verb, Verbs);
      }
      catch (Exception ex)
      {
        // The full exception, with the command line passed through AdminProtocol.ForLog, goes to
        // the error log. The admin sees only the exception message.
        Plugin.Log.LogError("Путь: " + admin + ": «" + AdminProtocol.ForLog(line) + "»: " + ex);
        return "ошибка: " + ex.Message;
      }
    }
  }
}
