/*
 * Saves and loads the mod's whole persistent state as text, one record per line, with
 * tab-separated fields and the record kind in the first field. Serialize writes a version line,
 * then each profile followed by its dependent records, then items, suspects, pending deeds, seals,
 * orders and payouts. Several collections are sorted so that the output order is stable. Parse
 * reads the lines in order, checks each record's field count and numeric ranges, and throws
 * FormatException with the line number on any mismatch, so one bad line rejects the whole file.
 * Tiers rates materials and supplies the tier bound, and WidowRune builds point data for an emblem
 * from named glyphs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanneRix.Core {
  /// <summary>Сериализация состояния в формат версии 2.</summary>
  public static class StateFile {
    /// <summary>
    /// Serialize always writes this number. Parse also accepts 1 and reads both versions with the
    /// same record layouts.
    /// </summary>
    public const int Version = 2;

    /// <summary>
    /// Parse depends on the order of records below: each profile line must come before the lines
    /// keyed by that profile, and each item line before its item2 line.
    /// </summary>
    public static string Serialize(PathState st) {
      StringBuilder o = new StringBuilder();
      // The version record comes first because Parse rejects a file whose first non-empty line is
      // anything else.
      Fields.Line(o, "version", Fields.I(Version));

      // Collects tab-joined crafter and craft-code pairs for items made in a StoredApart craft.
      // The profile loop matches them against the profile key to decide whether to write a
      // progress line with zero progress.
      HashSet<string> crafterCrafts = new HashSet<string>();
      foreach (ItemRecord i in st.Items.Values)
        if (Array.IndexOf(StoredApart, i.Craft) >= 0)
          crafterCrafts.Add(i.Crafter + "\t" + Crafts.Code(i.Craft));

      foreach (Profile p in st.Profiles.Values) {
        // Fourteen fields in all, matching Need(f, 14) in Parse. Smith and armorer progress are
        // stored here, while StoredApart crafts get their own progress lines.
        Fields.Line(o, "profile", p.Key, p.Name, Crafts.Code(p.Craft), Fields.L(p.SwitchedAt),
             Fields.I(p.Renown), p.Title, Fields.I(p.Smith.Xp), Fields.I(p.Smith.Chapters),
             Fields.I(p.Armorer.Xp), Fields.I(p.Armorer.Chapters), Fields.L(p.PeriodId),
             Fields.I(p.Upgrades), Fields.I(p.Worn));
        // A later made line for the same prefab overwrites the earlier count on read.
        foreach (KeyValuePair<string, int> m in p.Made)
          Fields.Line(o, "made", p.Key, m.Key, Fields.I(m.Value));
        // Zero counts as unset and is not written.
        if (p.PlayerId != 0) Fields.Line(o, "pid", p.Key, Fields.L(p.PlayerId));
        // Sorted by saga number so that the same state always produces the same text. Parse
        // accepts numbers 1 to 7, masks 0 to 31 and awards 0 to 2.
        foreach (KeyValuePair<int, SagaProgress> t in p.Sagas.OrderBy(x => x.Key))
          Fields.Line(o, "saga", p.Key, Fields.I(t.Key), Fields.I(t.Value.Mask),
                      Fields.I(t.Value.Awarded));
        if (p.MasterpieceName != "" || p.LastMasterpiece != 0)
          Fields.Line(o, "mp", p.Key, p.MasterpieceName, Fields.L(p.LastMasterpiece));
        // Codes are joined with commas. Parse clears the list first, skips empty entries and
        // repeats, and fails on any code Runes.Find does not know.
        if (p.ActiveRunes.Count > 0 || p.RuneRemovedAt != 0)
          Fields.Line(o, "runes", p.Key, string.Join(",", p.ActiveRunes),
               Fields.L(p.RuneRemovedAt));
        // Entries are written as code:level and sorted ordinally, so entries a=1 and b=2 always
        // become a:1,b:2. Levels must read back within 0 to 2.
        if (p.RunesSeen.Count > 0)
          Fields.Line(o, "runeseen", p.Key,
               string.Join(",", p.RunesSeen.OrderBy(x => x.Key,
                 StringComparer.Ordinal)
                 .Select(x => x.Key + ":" + Fields.I(x.Value)).ToArray()));
        if (p.OrderRewards > 0)
          Fields.Line(o, "orderrw", p.Key, Fields.I(p.OrderRewards));
        // A progress line is written when the craft has xp or chapters, is the current craft, or
        // has items credited to this key. For example, a current Herbalist with zero progress
        // still gets a line. A Fletcher with zero progress that is not current and has no fletcher
        // items gets none.
        foreach (Craft c in StoredApart) {
          CraftProgress g = p.Of(c);
          if (g.Xp == 0 && g.Chapters == 0 && p.Craft != c
              && !crafterCrafts.Contains(p.Key + "\t" + Crafts.Code(c))) continue;
          Fields.Line(o, "progress", p.Key, Crafts.Code(c), Fields.I(g.Xp), Fields.I(g.Chapters));
        }
        if (p.Recipes.Count > 0)
          Fields.Line(o, "recipes", p.Key,
               string.Join(",", p.Recipes.OrderBy(x => x.Key,
                 StringComparer.Ordinal)
                 .Select(x => x.Key + ":" + Fields.I(x.Value)).ToArray()));
        // Only positive values are written.
        if (p.StackXp > 0) Fields.Line(o, "stackxp", p.Key, Fields.I(p.StackXp));
        // Parse rejects a mask above 31, awards above 2 and negative meters.
        if (p.SeaMask != 0 || p.SeaAwarded != 0 || p.SeaMeters != 0)
          Fields.Line(o, "sea", p.Key, Fields.I(p.SeaMask), Fields.I(p.SeaAwarded),
                      Fields.L(p.SeaMeters));
        foreach (SeaRight r in p.SeaRights) {
          if (Sea.IsRaftPrefab(r.Prefab)) continue; // плоты не записываются
          Fields.Line(o, "searight", p.Key, r.Id, r.Prefab, r.Name, r.Ship, Fields.L(r.Since),
               r.Sail);
        }
        if (p.SeaDragonWins != 0) Fields.Line(o, "seadragon", p.Key, Fields.I(p.SeaDragonWins));
        // One line per kind that has kills or awards. The kind's Key is written rather than its
        // slot, and Quarry.ByKey maps it back to an index on read.
        foreach (QuarryKind k in Quarry.Kinds) {
          if (p.QuarryKills[k.Index] == 0 && p.QuarryAwarded[k.Index] == 0) continue;
          Fields.Line(o, "quarry", p.Key, k.Key, Fields.I(p.QuarryKills[k.Index]),
               Fields.I(p.QuarryAwarded[k.Index]));
        }
      }
      foreach (ItemRecord i in st.Items.Values) {
        Fields.Line(o, "item", i.Uid, i.Crafter, i.Prefab, Crafts.Code(i.Craft),
             Grades.Code(i.Grade), Affixes.Code(i.Affix), Fields.F(i.Value), Fields.I(i.Tier),
             Fields.L(i.Created), i.Wearer);
        // Only masterpieces get an item2 line, carrying the second affix, its value and the name.
        // Parse does not check the grade when reading it.
        if (i.Grade == Grade.Masterpiece)
          Fields.Line(o, "item2", i.Uid, Affixes.Code(i.Affix2), Fields.F(i.Value2),
                      i.MasterpieceName);
      }
      foreach (SuspectRecord x in st.Suspects.Values)
        Fields.Line(o, "suspect", x.Uid, x.Key, x.Name, Fields.L(x.Seen));
      foreach (PendingDeed d in st.Pending)
        Fields.Line(o, "pending", Fields.L(d.PlayerId), d.Kind, Fields.I(d.Tier),
                    Fields.L(d.Time), d.Name);
      foreach (SealRecord s in st.Seals.Values)
        Fields.Line(o, "seal", s.Uid, Fields.I(s.Tier), s.Owner, Fields.L(s.Issued),
             s.Delivered ? "1" : "0", s.UsedBy, Fields.L(s.UsedAt));
      foreach (SuspectRecord x in st.SealSuspects.Values)
        Fields.Line(o, "sealsuspect", x.Uid, x.Key, x.Name, Fields.L(x.Seen));
      // Skipped while the counter is still 1 and there are no orders. On read the counter is
      // raised above every loaded order id anyway.
      if (st.NextOrderId != 1 || st.Orders.Count > 0)
        Fields.Line(o, "orderseq", Fields.I(st.NextOrderId));
      // Written in id order, with 17 fields and the token last.
      foreach (OrderRecord r in st.Orders.Values.OrderBy(x => x.Id))
        Fields.Line(o, "order", Fields.I(r.Id), r.Customer, r.Prefab, Fields.I(r.Tier),
             Crafts.Code(r.Craft), Fields.I((int)r.MinGrade), Fields.I(r.Coins), r.Master,
             r.TakenBy, Fields.L(r.TakenAt), Fields.L(r.Created),
             MasterOrders.StateCode(r.State), Fields.L(r.ClosedAt),
             r.ItemUid, r.DoneBy, r.Token);
      // Sorted by creation time, with ties broken by ordinal uid, so the output is stable.
      foreach (PayoutRecord r in st.Payouts.Values
                 .OrderBy(x => x.Created)
                 .ThenBy(x => x.Uid, StringComparer.Ordinal))
        Fields.Line(o, "payout", r.Uid, Fields.I(r.Order), r.To, Fields.I(r.Coins),
             Fields.L(r.Created), r.Refund ? "1" : "0");
      return o.ToString();
    }

    /// <summary>Читает файл; отказывает на прочих версиях, на неизвестной
    /// записи и на пустоте.</summary>
    public static PathState Parse(string text) {
      // A fresh state is built on each call. Any bad line throws, so a partly read state is never
      // returned.
      PathState st = new PathState();
      // Carriage returns are stripped so CRLF text splits the same way as LF. Null becomes empty
      // text and then fails the final version check.
      string[] lines = (text ?? "").Replace("\r", "").Split('\n');
      bool versioned = false;
      for (int n = 0; n < lines.Length; n++) {
        int line = n + 1;
        // Only lines that are exactly empty are skipped. A line of spaces is read as a record and
        // fails as unknown.
        if (lines[n] == "") continue;
        string[] f = lines[n].Split('\t');
        // Only the first non-empty line must be a version record. A later version line is checked
        // again but does nothing else.
        if (!versioned && f[0] != "version")
          throw new FormatException(string.Format(
            "строка {0}: нет строки version", line));
        versioned = true;
        switch (f[0]) {
          case "version": {
            Need(f, 2, line);
            int v = Fields.IntAt(f[1], line);
            if (v != 1 && v != 2)
              throw new FormatException(string.Format(
                "строка {0}: версия {1} не поддерживается", line, f[1]));
            break;
          }
          case "profile": {
            // Chapters for smith and armorer are limited to 0 to 3. Xp, renown, upgrades and worn
            // only need to be non-negative.
            Need(f, 14, line);
            Profile p = new Profile {
              Key = f[1], Name = f[2], Craft = Crafts.Parse(f[3]),
              SwitchedAt = Fields.LongAt(f[4], line),
              Renown = NonNegative(f[5], line), Title = f[6],
              PeriodId = Fields.LongAt(f[11], line),
              Upgrades = NonNegative(f[12], line), Worn = NonNegative(f[13], line)
            };
            p.Smith.Xp = NonNegative(f[7], line);
            p.Smith.Chapters = IntIn(f[8], 0, Chapters.Count, line);
            p.Armorer.Xp = NonNegative(f[9], line);
            p.Armorer.Chapters = IntIn(f[10], 0, Chapters.Count, line);
            // A repeated key replaces the whole profile, so records already attached to the
            // earlier object are lost.
            st.Profiles[p.Key] = p;
            break;
          }
          case "made": {
            Need(f, 4, line);
            Profile owner;
            if (!st.Profiles.TryGetValue(f[1], out owner))
              throw new FormatException(string.Format(
                "строка {0}: счётчик без профиля «{1}»", line, f[1]));
            owner.Made[f[2]] = NonNegative(f[3], line);
            break;
          }
          case "item": {
            Need(f, 11, line);
            // Tier must be 1 to Tiers.Max and value 0 to 25. A repeated uid replaces the record,
            // dropping any item2 data read before it.
            st.Items[f[1]] = new ItemRecord {
              Uid = f[1], Crafter = f[2], Prefab = f[3], Craft = Crafts.Parse(f[4]),
              Grade = Grades.Parse(f[5]), Affix = Affixes.Parse(f[6]),
              Value = PercentAt(f[7], line),
              Tier = IntIn(f[8], 1, Tiers.Max, line),
              Created = Fields.LongAt(f[9], line), Wearer = f[10]
            };
            break;
          }
          case "item2": {
            Need(f, 5, line);
            ItemRecord into;
            // An item2 line that comes before its item line fails here.
            if (!st.Items.TryGetValue(f[1], out into))
              throw new FormatException(string.Format(
                "строка {0}: второе свойство без изделия «{1}»", line, f[1]));
            into.Affix2 = Affixes.Parse(f[2]);
            into.Value2 = PercentAt(f[3], line);
            into.MasterpieceName = f[4];
            break;
          }
          case "mp": {
            Need(f, 4, line);
            Profile owner = OwnerOf(st, f[1], line);
            owner.MasterpieceName = f[2];
            owner.LastMasterpiece = Fields.LongAt(f[3], line);
            break;
          }
          case "runes": {
            Need(f, 4, line);
            Profile owner = OwnerOf(st, f[1], line);
            // Clearing first makes a repeated runes line for the same profile replace the earlier
            // list instead of extending it.
            owner.ActiveRunes.Clear();
            foreach (string code in f[2].Split(new[] { ',' },
                                               StringSplitOptions.RemoveEmptyEntries)) {
              RuneDef def = Runes.Find(code) ?? throw new FormatException(
                string.Format("строка {0}: неизвестная руна «{1}»", line, code));
              // Stores the definition's own Code rather than the text read, and skips repeats, so
              // "x,x" yields a single entry.
              if (!owner.ActiveRunes.Contains(def.Code))
                owner.ActiveRunes.Add(def.Code);
            }
            owner.RuneRemovedAt = Fields.LongAt(f[3], line);
            break;
          }
          case "runeseen": {
            Need(f, 3, line);
            Profile owner = OwnerOf(st, f[1], line);
            foreach (string pair in f[2].Split(new[] { ',' },
                                               StringSplitOptions.RemoveEmptyEntries)) {
              string[] parts = pair.Split(':');
              // A pair that does not split into exactly two parts, or whose rune is unknown,
              // throws the same error. The level must be 0 to 2.
              RuneDef def = parts.Length == 2 ? Runes.Find(parts[0]) : null;
              if (def == null) throw new FormatException(string.Format(
                "строка {0}: «{1}» — нужно руна:уровень", line, pair));
              owner.RunesSeen[def.Code] = IntIn(parts[1], 0, 2, line);
            }
            break;
          }
          case "progress": {
            Need(f, 5, line);
            Profile owner = OwnerOf(st, f[1], line);
            Craft c = Crafts.Parse(f[2]);
            // Only crafts listed in StoredApart may have a progress line, because the others are
            // read from the profile line.
            if (Array.IndexOf(StoredApart, c) < 0)
              throw new FormatException(string.Format(
                "строка {0}: ремесло «{1}» хранится в строке profile", line, f[2]));
            CraftProgress g = owner.Of(c);
            g.Xp = NonNegative(f[3], line);
            g.Chapters = IntIn(f[4], 0, Chapters.Count, line);
            break;
          }
          case "recipes": {
            Need(f, 3, line);
            Profile owner = OwnerOf(st, f[1], line);
            foreach (string pair in f[2].Split(new[] { ',' },
                                               StringSplitOptions.RemoveEmptyEntries)) {
              string[] parts = pair.Split(':');
              // A pair fails if it has no colon or more than one, or an empty prefab. Its tier
              // must be 1 to Tiers.Max.
              if (parts.Length != 2 || parts[0] == "")
                throw new FormatException(string.Format(
                  "строка {0}: «{1}» — нужно префаб:уровень", line, pair));
              owner.Recipes[parts[0]] = IntIn(parts[1], 1, Tiers.Max, line);
            }
            break;
          }
          case "stackxp": {
            Need(f, 3, line);
            OwnerOf(st, f[1], line).StackXp = NonNegative(f[2], line);
            break;
          }
          case "suspect": {
            Need(f, 5, line);
            st.Suspects[f[1]] = new SuspectRecord {
              Uid = f[1], Key = f[2], Name = f[3], Seen = Fields.LongAt(f[4], line)
            };
            break;
          }
          case "pid": {
            Need(f, 3, line);
            Profile p = OwnerOf(st, f[1], line);
            p.PlayerId = Fields.LongAt(f[2], line);
            break;
          }
          case "saga": {
            Need(f, 5, line);
            Profile owner = OwnerOf(st, f[1], line);
            // Saga numbers run from 1 to 7. The mask has five bits (0 to 31) and awards run from 0
            // to 2.
            SagaProgress s = owner.SagaOf(IntIn(f[2], 1, Sagas.Count, line));
            s.Mask = IntIn(f[3], 0, Sagas.AllChapters, line);
            s.Awarded = IntIn(f[4], 0, 2, line);
            break;
          }
          case "pending": {
            Need(f, 6, line);
            // Appended in file order with no uid, so repeated lines give repeated deeds.
            st.Pending.Add(new PendingDeed {
              PlayerId = Fields.LongAt(f[1], line), Kind = f[2],
              Tier = IntIn(f[3], 1, Tiers.Max, line),
              Time = Fields.LongAt(f[4], line), Name = f[5]
            });
            break;
          }
          case "seal": {
            Need(f, 8, line);
            st.Seals[f[1]] = new SealRecord {
              Uid = f[1], Tier = IntIn(f[2], 1, Tiers.Max, line), Owner = f[3],
              Issued = Fields.LongAt(f[4], line),
              Delivered = IntIn(f[5], 0, 1, line) == 1,
              UsedBy = f[6], UsedAt = Fields.LongAt(f[7], line)
            };
            break;
          }
          case "sealsuspect": {
            Need(f, 5, line);
            st.SealSuspects[f[1]] = new SuspectRecord {
              Uid = f[1], Key = f[2], Name = f[3], Seen = Fields.LongAt(f[4], line)
            };
            break;
          }
          case "orderrw": {
            Need(f, 3, line);
            OwnerOf(st, f[1], line).OrderRewards = NonNegative(f[2], line);
            break;
          }
          case "orderseq": {
            Need(f, 2, line);
            st.NextOrderId = IntIn(f[1], 1, Int32.MaxValue, line);
            break;
          }
          case "order": {
            // A 16-field line has no token, and that order gets an empty token.
            NeedOneOf(f, 16, 17, line);
            Craft craft = Crafts.Parse(f[5]);
            // Craft None is rejected. MinGrade is limited to 0 to 2, so Masterpiece cannot be a
            // minimum, and coins must be at least 1.
            if (craft == Craft.None)
              throw new FormatException(string.Format(
                "строка {0}: ремесло заказа «{1}»", line, f[5]));
            OrderState state;
            if (!MasterOrders.TryParseState(f[12], out state))
              throw new FormatException(string.Format(
                "строка {0}: состояние заказа «{1}»", line, f[12]));
            OrderRecord r = new OrderRecord {
              Id = IntIn(f[1], 1, Int32.MaxValue, line),
              Customer = f[2], Prefab = f[3], Tier = IntIn(f[4], 1, Tiers.Max, line),
              Craft = craft, MinGrade = (Grade)IntIn(f[6], 0, 2, line),
              Coins = IntIn(f[7], 1, Int32.MaxValue, line),
              Master = f[8], TakenBy = f[9], TakenAt = Fields.LongAt(f[10], line),
              Created = Fields.LongAt(f[11], line), State = state,
              ClosedAt = Fields.LongAt(f[13], line), ItemUid = f[14],
              DoneBy = f[15], Token = f.Length == 17 ? f[16] : ""
            };
            // A later line with the same id replaces the earlier order.
            st.Orders[r.Id] = r;
            break;
          }
          case "payout": {
            Need(f, 7, line);
            // The order number may be 0, unlike order ids, which start at 1.
            st.Payouts[f[1]] = new PayoutRecord {
              Uid = f[1], Order = NonNegative(f[2], line), To = f[3],
              Coins = IntIn(f[4], 1, Int32.MaxValue, line),
              Created = Fields.LongAt(f[5], line), Refund = IntIn(f[6], 0, 1, line) == 1
            };
            break;
          }
          case "sea": {
            Need(f, 5, line);
            Profile owner = OwnerOf(st, f[1], line);
            owner.SeaMask = IntIn(f[2], 0, Sagas.AllChapters, line);
            owner.SeaAwarded = IntIn(f[3], 0, 2, line);
            owner.SeaMeters = Fields.LongAt(f[4], line);
            // LongAt has no range of its own, so negative distance is checked here.
            if (owner.SeaMeters < 0)
              throw new FormatException(string.Format(
                "строка {0}: путь {1} меньше 0", line, owner.SeaMeters));
            break;
          }
          case "seadragon": {
            Need(f, 3, line);
            OwnerOf(st, f[1], line).SeaDragonWins =
              IntIn(f[2], 0, Int32.MaxValue, line);
            break;
          }
          case "serpent": {
            // старая запись змееловства: строка той же добычи
            Need(f, 4, line);
            // Serialize never writes this record. It fills slot 0 of the quarry arrays with the
            // same bounds as a quarry line, and whichever line comes later wins.
            Profile o = OwnerOf(st, f[1], line);
            o.QuarryKills[0] = NonNegative(f[2], line);
            o.QuarryAwarded[0] = IntIn(f[3], 0, Quarry.Tiers, line);
            break;
          }
          case "searight": {
            NeedOneOf(f, 7, 8, line);
            // An empty ship key is allowed. A non-empty key must pass Sea.TryParseShipKey, whose
            // outputs are not used.
            if (f[2] == "" || !Sea.IsShipPrefab(f[3])
                || (f[5] != "" && !Sea.TryParseShipKey(f[5], out _, out _)))
              throw new FormatException(string.Format(
                "строка {0}: право на корабль «{1}» {2} {3}", line, f[2], f[3], f[5]));
            // Seven-field lines carry no sail and get an empty one. A non-empty sail must be
            // recognised by Sails.Parse.
            string sail = f.Length > 7 ? f[7] : "";
            if (sail != "" && Sails.Parse(sail) == null)
              throw new FormatException(string.Format(
                "строка {0}: узор паруса «{1}»", line, sail));
            // The profile lookup comes after validation, so a bad ship is reported before a
            // missing profile. Rights are appended, so repeated lines accumulate.
            OwnerOf(st, f[1], line).SeaRights.Add(new SeaRight {
              Id = f[2], Prefab = f[3], Name = f[4], Ship = f[5],
              Since = Fields.LongAt(f[6], line), Sail = sail
            });
            break;
          }
          case "quarry": {
            Need(f, 5, line);
            QuarryKind kind = Quarry.ByKey(f[2]) ?? throw new FormatException(
              string.Format("строка {0}: неизвестный вид добычи «{1}»", line, f[2]));
            Profile o = OwnerOf(st, f[1], line);
            o.QuarryKills[kind.Index] = NonNegative(f[3], line);
            o.QuarryAwarded[kind.Index] = IntIn(f[4], 0, Quarry.Tiers, line);
            break;
          }
          default:
            // An unknown record aborts the whole parse rather than being skipped.
            throw new FormatException(string.Format(
              "строка {0}: неизвестная запись «{1}»", line, f[0]));
        }
      }
      // For example, orderseq 3 with orders 2 and 5 ends at 6, while orderseq 9 stays 9. The
      // result is the larger of the two in any key order.
      foreach (int id in st.Orders.Keys)
        if (id >= st.NextOrderId) st.NextOrderId = id + 1;
      // Reached only when no non-empty line existed, such as for empty or null text.
      if (!versioned) throw new FormatException("нет строки version");
      bool dirty = false;
      // |= is used rather than || so that Titles.Upgrade runs on every profile even after one has
      // returned true. Dirty records whether any did.
      foreach (Profile p in st.Profiles.Values) dirty |= Titles.Upgrade(p);
      st.Dirty = dirty;
      return st;
    }

    /// <summary>
    /// Both Serialize and Parse use this list to choose between progress lines and the profile
    /// line's smith and armorer fields.
    /// </summary>
    static readonly Craft[] StoredApart = { Craft.Fletcher, Craft.Herbalist };

    /// <summary>
    /// The message reports the parsed number together with both bounds.
    /// </summary>
    static int IntIn(string s, int min, int max, int line) {
      int v = Fields.IntAt(s, line);
      if (v < min || v > max)
        throw new FormatException(string.Format(
          "строка {0}: {1} — вне пределов {2}..{3}", line, v, min, max));
      return v;
    }

    static Profile OwnerOf(PathState st, string key, int line) {
      Profile p;
      if (!st.Profiles.TryGetValue(key, out p))
        throw new FormatException(string.Format(
          "строка {0}: запись без профиля «{1}»", line, key));
      return p;
    }

    static int NonNegative(string s, int line) {
      return IntIn(s, 0, Int32.MaxValue, line);
    }

    /// <summary>
    /// The negated test also rejects NaN, because NaN fails both comparisons.
    /// </summary>
    static float PercentAt(string s, int line) {
      float v = Fields.FloatAt(s, line);
      if (!(v >= 0f && v <= Affixes.HardMaxPercent))
        throw new FormatException(string.Format(
          "строка {0}: {1} — вне пределов 0..{2}", line, s, Affixes.HardMaxPercent));
      return v;
    }

    /// <summary>
    /// The count must match exactly, so extra trailing fields fail too. f[0] always exists because
    /// Split returns at least one element.
    /// </summary>
    static void Need(string[] f, int count, int line) {
      if (f.Length != count)
        throw new FormatException(string.Format(
          "строка {0}: «{1}» — нужно полей {2}, есть {3}", line, f[0], count, f.Length));
    }

    /// <summary>Для записей, получивших поле в новой версии: принимается
    /// и прежнее, и новое число полей.</summary>
    static void NeedOneOf(string[] f, int count, int newer, int line) {
      if (f.Length != count && f.Length != newer)
        throw new FormatException(string.Format(
          "строка {0}: «{1}» — нужно полей {2} или {3}, есть {4}",
          line, f[0], count, newer, f.Length));
    }
  }

  /// <summary>Ступени материалов и биомы ступеней.</summary>
  public static class Tiers {
    /// <summary>
    /// This is the upper bound of every tier field in the save, and the clamp in Biome.
    /// </summary>
    public const int Max = 7;

    /// <summary>
    /// Seven names, one per tier, indexed by tier minus one.
    /// </summary>
    static readonly string[] Biomes = {
      "Луга", "Чёрный лес", "Болота", "Горы", "Равнины", "Туманные земли", "Пепельные земли"
    };

    /// <summary>
    /// Built once when the type is first used. Lookups are ordinal, so they are case-sensitive.
    /// </summary>
    static readonly Dictionary<string, int> Materials = Build();

    static Dictionary<string, int> Build() {
      Dictionary<string, int> t = new Dictionary<string, int>(StringComparer.Ordinal);
      // материалы
      Add(t, 2, "Copper", "Tin", "Bronze", "BronzeNails", "TrollHide",
            "RoundLog", "TrophySkeleton", "BjornHide", "BjornPaw", "TrophyBjorn");
      Add(t, 3, "Iron", "IronNails", "ElderBark", "Chain", "Root", "Guck", "Chitin",
            "SerpentScale", "TrophyDraugrElite", "WrithanRoots");
      Add(t, 4, "Silver", "WolfPelt", "WolfFang", "WolfClaw", "WolfHairBundle",
            "FreezeGland", "Obsidian", "DragonTear", "JuteRed", "Crystal",
            "TrophyWolf", "TrophyCultist", "TrophyHatchling");
      Add(t, 5, "BlackMetal", "LinenThread", "LoxPelt", "Needle", "Flax", "Tar",
            "UndeadBjornRibcage", "TrophyBjornUndead");
      Add(t, 6, "Carapace", "Eitr", "ScaleHide", "Mandible", "YggdrasilWood",
            "BlackMarble", "BlackCore", "JuteBlue", "Sap", "Bilebag");
      Add(t, 7, "FlametalNew", "Flametal", "AskHide", "AskBladder", "CharredBone",
            "CelestialFeather", "MorgenSinew", "MorgenHeart", "Blackwood",
            "Grausten", "CharcoalResin", "GemstoneRed", "GemstoneBlue",
            "GemstoneGreen", "SulfurStone", "BonemawSerpentTooth",
            "DyrnwynBladeFragment", "DyrnwynHiltFragment", "DyrnwynTipFragment",
            "AxeBerzerkr", "MaceEldner", "SpearSplitner", "SwordNiedhogg",
            "THSwordSlayer");
      Add(t, 7, "Gold", "Frostwood", "MooseHide", "MooseSinew", "NornThread",
            "SealHide", "ElakingHairBundle", "OrbFrostFire", "OrbThunderBlood");
      // снедь
      Add(t, 1, "RawMeat", "Honey", "Mushroom", "Raspberry", "Dandelion",
            "NeckTail", "FishRaw", "FishCooked", "CookedDeerMeat", "FreshSeaweed");
      Add(t, 2, "Blueberries", "Carrot", "CookedBjornMeat", "GreydwarfEye",
            "Thistle", "MushroomYellow", "MushroomBzerker", "CuredSquirrelHamstring");
      Add(t, 3, "Bloodbag", "Turnip", "Ooze", "Entrails", "SerpentMeatCooked",
            "FragrantBundle", "PungentPebbles");
      Add(t, 4, "Onion", "WolfMeat", "PowderedDragonEgg");
      Add(t, 5, "Barley", "BarleyFlour", "Cloudberry", "ChickenEgg");
      Add(t, 6, "MushroomJotunPuffs", "MushroomMagecap", "RoyalJelly", "BugMeat",
            "GiantBloodSack");
      Add(t, 7, "AsksvinMeat", "Vineberry", "MushroomSmokePuff", "VoltureMeat",
            "Fiddleheadfern", "Kale", "Poteitr", "OatFlour", "Oat", "OatMilk",
            "SealBlubber", "MooseMeat", "Lingonberry", "Ice");
      return t;
    }

    static void Add(Dictionary<string, int> to, int tier, params string[] names) {
      // Assignment overwrites, so a name listed twice takes the tier of the later call.
      foreach (string n in names) to[n] = tier;
    }

    /// <summary>Ступень материала: известного — по таблице, неизвестного —
    /// первая.</summary>
    public static int OfMaterial(string prefab) {
      int t;
      // A null or unlisted prefab rates 1, the same as listed first-tier food, so only IsKnown
      // tells them apart.
      return prefab != null && Materials.TryGetValue(prefab, out t) ? t : 1;
    }

    public static bool IsKnown(string prefab) {
      return prefab != null && Materials.ContainsKey(prefab);
    }

    /// <summary>Ступень изделия — самая поздняя ступень среди его
    /// материалов, не ниже первой.</summary>
    public static int Of(IEnumerable<string> materials) {
      int t = 1;
      // For example, Iron (3) and Flax (5) give 5. An empty list, or one of unknown names only,
      // gives 1.
      foreach (string m in materials) t = Math.Max(t, OfMaterial(m));
      return t;
    }

    /// <summary>Биом ступени.</summary>
    public static string Biome(int tier) {
      // The tier is clamped to 1 to Max, so tier 0 gives the first name and tier 9 the last.
      return Biomes[Math.Max(1, Math.Min(Max, tier)) - 1];
    }
  }

  public static class Widow {
    public const string Kind = "seadragon";
    public const string Title = "Укротивший вдову";
    public const string TitleCode = "seadragon:1";
    public const string RuneKey = "seadragon";

    /// <summary>
    /// True only for the exact code, with no trimming or case folding.
    /// </summary>
    public static bool TryParseTitle(string code) {
      return code == TitleCode;
    }
  }

  /// <summary>Чертёж знака «Укротивший вдову».</summary>
  public static class WidowRune {
    public const float Scale = 0.68f;
    public const float SketchScale = 0.85f;

    public const float Width = 0.8f;
    public const float SmallSize = 0.36f;
    public const float SmallWidth = 0.6f;
    /// <summary>
    /// Each glyph's flat x,y list is scaled by SmallSize, shifted to its centre and appended to one
    /// flat array. For example, a point (1, 0) of the first glyph at centre (0, 1.72) becomes
    /// (0.36, 1.72).
    /// </summary>
    private static float[] BuildSmall() {
      List<float> o = new List<float>();
      for (int g = 0; g < SmallNames.Length; g++) {
        // A missing glyph throws during type initialization, so the first use of WidowRune fails.
        float[] pts = RuneGlyphs.Get(SmallNames[g])
          ?? throw new InvalidOperationException("no glyph " + SmallNames[g]);
        float cx = SmallCentres[g * 2], cy = SmallCentres[g * 2 + 1];
        // Reads coordinates in pairs, so an odd trailing value would be ignored.
        for (int i = 0; i + 1 < pts.Length; i += 2) {
          o.Add(pts[i] * SmallSize + cx);
          o.Add(pts[i + 1] * SmallSize + cy);
        }
      }
      return o.ToArray();
    }
    public static readonly string[] SmallNames =
      { "tiwaz", "hagalaz", "thurisaz", "algiz" };
    /// <summary>
    /// Two numbers per glyph, an x then a y, in the same order as SmallNames.
    /// </summary>
    public static readonly float[] SmallCentres =
      { 0f, 1.72f, 0f, -1.72f, -1.25f, 0f, 1.25f, 0f };
    /// <summary>
    /// Twelve numbers, read as six x,y points.
    /// </summary>
    public static readonly float[] Rune = {
      -0.25f, -1f, -0.25f, 1f, -0.25f, 1f, 0.25f, 0.45f, -0.25f, -1f, 0.25f, -0.45f
    };
    /// <summary>
    /// Static initializers run in textual order, so this must stay after SmallNames and
    /// SmallCentres. If it were placed earlier, BuildSmall would see null arrays.
    /// </summary>
    public static readonly float[] Small = BuildSmall();
  }
}
