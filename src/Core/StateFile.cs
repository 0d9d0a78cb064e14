/*
 * Converts a PathState to and from line-based text, where each record is a tag followed by
 * tab-separated fields, and rebuilds the same state on reading. Serialize writes the version line
 * first, then each profile followed by the lines that belong to it, then items, suspects, pending
 * deeds, seals, seal suspects, the order book and payouts. Parse reads the lines top to bottom and
 * resolves a profile-bound or item-bound line against records already read, so that order matters.
 * Any malformed line stops parsing with a FormatException that carries the 1-based line number.
 * The StoredApart list decides, in both directions, which crafts keep their progress on separate
 * progress lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StringSplit = System.StringSplitOptions;

namespace LanneRix.Core
{
    /// <summary>Disk format of the state, readable as text.</summary>
    /// <remarks>One record per line, fields separated by a tab; a comma
    /// separates the lists inside a field.</remarks>
    public static class StateFile
    {
        /// <summary>Version 2 added the player-made order book. A v1 file
        /// still reads: it had no orders, so nothing of it is lost.</summary>
        public const int Version = 2;

        /// <summary>
        /// The order of output is what lets Parse succeed: a profile's line comes before its
        /// dependent lines, and each item comes before its item2 line.
        /// </summary>
        public static string Serialize(PathState st)
        {
            var sb = new StringBuilder();
            // Written first because Parse rejects any non-empty line that comes before a version
            // line.
            Fields.Line(sb, "version", Fields.I(Version));

            /* Crafter and craft of every item of a craft stored apart: that
             * crafter's progress line for the craft is written even when empty. */
            var theirRows = new HashSet<string>();
            // Collects "crafter<TAB>craft code" pairs for every item whose craft is stored apart.
            // For example, an item made by key k as Fletcher adds k plus the Fletcher code, so k's
            // Fletcher progress line is written below even when its Xp and Chapters are both 0.
            foreach (var it in st.Items.Values)
                if (Array.IndexOf(StoredApart, it.Craft) >= 0)
                    theirRows.Add(it.Crafter + "\t" + Crafts.Code(it.Craft));

            foreach (var p in st.Profiles.Values)
            {
                // Fourteen fields including the tag, which is the exact count Parse demands. Smith
                // and Armorer progress travel in this line, while crafts in StoredApart get
                // progress lines of their own.
                Fields.Line(sb, "profile", p.Key, p.Name, Crafts.Code(p.Craft), Fields.L(p.SwitchedAt),
                    Fields.I(p.Renown), p.Title, Fields.I(p.Smith.Xp), Fields.I(p.Smith.Chapters),
                    Fields.I(p.Armorer.Xp), Fields.I(p.Armorer.Chapters),
                    Fields.L(p.PeriodId), Fields.I(p.Upgrades), Fields.I(p.Worn));

                // One line per entry of the Made counter map. Parse overwrites per key, so a
                // repeated key keeps its last value.
                foreach (var c in p.Made)
                    Fields.Line(sb, "made", p.Key, c.Key, Fields.I(c.Value));

                // Omitted when 0, so a profile without a player id gets no pid line.
                if (p.PlayerId != 0) Fields.Line(sb, "pid", p.Key, Fields.L(p.PlayerId));

                // Sorted by saga key so the same state always serializes to the same text.
                foreach (var s in p.Sagas.OrderBy(x => x.Key))
                    Fields.Line(sb, "saga", p.Key, Fields.I(s.Key),
                        Fields.I(s.Value.Mask), Fields.I(s.Value.Awarded));

                /* Masterpiece name and time. Written only where there is
                 * something to write. */
                if (p.MasterpieceName != "" || p.LastMasterpiece != 0)
                    Fields.Line(sb, "mp", p.Key, p.MasterpieceName, Fields.L(p.LastMasterpiece));

                /* Active runes and the time of the last removal, on one
                 * line. Written only where there is something to write,
                 * as for mp. */
                if (p.ActiveRunes.Count > 0 || p.RuneRemovedAt != 0)
                    Fields.Line(sb, "runes", p.Key,
                        string.Join(",", p.ActiveRunes), Fields.L(p.RuneRemovedAt));

                /* Runes seen, with their rank. Only where something has
                 * been seen. */
                if (p.RunesSeen.Count > 0)
                    Fields.Line(sb, "runeseen", p.Key,
                        string.Join(",", p.RunesSeen.OrderBy(x => x.Key, StringComparer.Ordinal)
                            .Select(x => x.Key + ":" + Fields.I(x.Value))));

                /* Order rewards. Only where there are some. */
                if (p.OrderRewards > 0)
                    Fields.Line(sb, "orderrw", p.Key, Fields.I(p.OrderRewards));

                /* Progress of each craft stored apart, one line per craft. */
                foreach (var c in StoredApart)
                {
                    // Progress for this stored-apart craft, which is written as a separate
                    // progress line rather than in the profile line.
                    var pr = p.Of(c);
                    // The line is kept when there is progress, when c is the profile's current
                    // craft, or when some item records this profile as its crafter in craft c.
                    if (pr.Xp != 0 || pr.Chapters != 0 || p.Craft == c || theirRows.Contains(p.Key + "\t" + Crafts.Code(c)))
                        Fields.Line(sb, "progress", p.Key, Crafts.Code(c),
                            Fields.I(pr.Xp), Fields.I(pr.Chapters));
                }

                /* Recipes, keyed by prefab. */
                if (p.Recipes.Count > 0)
                    Fields.Line(sb, "recipes", p.Key,
                        string.Join(",", p.Recipes.OrderBy(x => x.Key, StringComparer.Ordinal)
                            .Select(x => x.Key + ":" + Fields.I(x.Value))));

                // Only positive values are written; Parse would reject a negative one anyway
                // through NonNegative.
                if (p.StackXp > 0)
                    Fields.Line(sb, "stackxp", p.Key, Fields.I(p.StackXp));

                /* Sea progress. Written only when there is something to keep. */
                if (p.SeaMask != 0 || p.SeaAwarded != 0 || p.SeaMeters != 0)
                    Fields.Line(sb, "sea", p.Key, Fields.I(p.SeaMask), Fields.I(p.SeaAwarded),
                        Fields.L(p.SeaMeters));

                // One line per right, with the sail as the eighth field. Parse also accepts seven
                // fields and then gives the right an empty sail.
                if (p.SeaRights.Count > 0)
                {
                    foreach (var rt in p.SeaRights)
                        Fields.Line(sb, "searight", p.Key, rt.Id, rt.Prefab, rt.Name, rt.Ship,
                            Fields.L(rt.Since), rt.Sail);
                }

                // Quarry counters are arrays indexed by each kind's Index, and on disk a kind is
                // identified by its Key.
                foreach (var q in Quarry.Kinds)
                {
                    /* A kind with nothing recorded gets no line. */
                    if (p.QuarryKills[q.Index] == 0 && p.QuarryAwarded[q.Index] == 0) continue;
                    // The kill count must be non-negative and the award between 0 and 4, or Parse
                    // rejects the line.
                    Fields.Line(sb, "quarry", p.Key, q.Key, Fields.I(p.QuarryKills[q.Index]),
                        Fields.I(p.QuarryAwarded[q.Index]));
                }
            }

            foreach (var it in st.Items.Values)
            {
                // Eleven fields, matching Need(f, 11) in Parse. The Value written here has to lie
                // within 0..25 to read back.
                Fields.Line(sb, "item", it.Uid, it.Crafter, it.Prefab, Crafts.Code(it.Craft),
                    Grades.Code(it.Grade), Affixes.Code(it.Affix), Fields.F(it.Value),
                    Fields.I(it.Tier), Fields.L(it.Created), it.Wearer);
                /* The second property of a masterpiece goes on its own
                 * line, after the item it qualifies. */
                if (it.Grade == Grade.Masterpiece)
                    Fields.Line(sb, "item2", it.Uid, Affixes.Code(it.Affix2),
                        Fields.F(it.Value2), it.MasterpieceName);
            }

            // Keyed by Uid; on reading, a repeated Uid replaces the earlier record.
            foreach (var s in st.Suspects.Values)
                Fields.Line(sb, "suspect", s.Uid, s.Key, s.Name, Fields.L(s.Seen));

            // Pending is a list rather than a map, so order is kept and each line becomes a
            // separate deed on reading.
            foreach (var d in st.Pending)
                Fields.Line(sb, "pending", Fields.L(d.PlayerId), d.Kind, Fields.I(d.Tier),
                    Fields.L(d.Time), d.Name);

            // Delivered is written as "1" or "0" because Parse reads it with IntIn(…, 0, 1) and
            // compares the result to 1.
            foreach (var z in st.Seals.Values)
                Fields.Line(sb, "seal", z.Uid, Fields.I(z.Tier), z.Owner, Fields.L(z.Issued),
                    z.Delivered ? "1" : "0", z.UsedBy, Fields.L(z.UsedAt));
            // Same field layout as the suspect lines, stored in a separate map.
            foreach (var s in st.SealSuspects.Values)
                Fields.Line(sb, "sealsuspect", s.Uid, s.Key, s.Name, Fields.L(s.Seen));

            /* The order book is written only where it has something to
             * say: a realm nobody has written an order for gets no
             * sequence line, so a v2 file for such a realm differs from a
             * v1 one only in its version number. */
            if (st.NextOrderId != 1 || st.Orders.Count > 0)
                Fields.Line(sb, "orderseq", Fields.I(st.NextOrderId));
            // Sorted by Id for stable output. The line has 17 fields, with Token last; Parse also
            // accepts 16 fields and then sets Token to "".
            foreach (var o in st.Orders.Values.OrderBy(x => x.Id))
                Fields.Line(sb, "order", Fields.I(o.Id), o.Customer, o.Prefab,
                    Fields.I(o.Tier), Crafts.Code(o.Craft), Fields.I((int)o.MinGrade),
                    Fields.I(o.Coins), o.Master, o.TakenBy,
                    Fields.L(o.TakenAt), Fields.L(o.Created), MasterOrders.StateCode(o.State),
                    Fields.L(o.ClosedAt), o.ItemUid, o.DoneBy, o.Token);
            // Ordered by Created and then by Uid with ordinal comparison, so payouts created at
            // the same moment still come out in a fixed order.
            foreach (var p in st.Payouts.Values.OrderBy(x => x.Created).ThenBy(x => x.Uid, StringComparer.Ordinal))
                Fields.Line(sb, "payout", p.Uid, Fields.I(p.Order), p.To, Fields.I(p.Coins), Fields.L(p.Created), p.Refund ? "1" : "0");

            return sb.ToString();
        }

        /// <summary>
        /// Any failure throws FormatException. A null or empty text, or text with only blank lines,
        /// reaches the final version check and is rejected there.
        /// </summary>
        public static PathState Parse(string text)
        {
            var st = new PathState();
            // Dropping every CR lets CRLF files parse like LF ones. Splitting on '\n' leaves an
            // empty last element after a trailing newline, and the blank-line check skips it.
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            bool seenVersion = false;

            for (int n = 0; n < lines.Length; n++)
            {
                int line = n + 1;
                if (lines[n].Length == 0) continue;
                // Split keeps empty fields, so "a\t\tb" gives three fields. That is what lets Need
                // count fields exactly and lets empty strings round-trip.
                string[] f = lines[n].Split('\t');

                // Only the first non-empty line is held to this rule. Later version lines are
                // validated again but change nothing.
                if (!seenVersion && f[0] != "version")
                    throw new FormatException(string.Format("строка {0}: нет строки version", line));
                seenVersion = true;

                switch (f[0])
                {
                    // The version number is only checked, not stored. Versions 1 and 2 are read by
                    // the same cases, and a v1 file simply has no orderseq or order lines.
                    case "version":
                        Need(f, 2, line);
                        int v = Fields.IntAt(f[1], line);
                        if (v != 1 && v != 2)
                            throw new FormatException(string.Format("строка {0}: версия {1} не поддерживается", line, f[1]));
                        break;

                    case "profile":
                        // A later profile line with the same key replaces the Profile object, so
                        // lines attached to the earlier object are dropped with it.
                        Need(f, 14, line);
                        var newer = new Profile { Key = f[1], Name = f[2], Craft = Crafts.Parse(f[3]),
                            SwitchedAt = Fields.LongAt(f[4], line),
                            Renown = NonNegative(f[5], line), Title = f[6],
                            PeriodId = Fields.LongAt(f[11], line),
                            Upgrades = NonNegative(f[12], line), Worn = NonNegative(f[13], line) };
                        newer.Smith.Xp = NonNegative(f[7], line);
                        // Chapters must lie within 0..3 inclusive; for example, "4" throws.
                        newer.Smith.Chapters = IntIn(f[8], 0, 3, line);
                        newer.Armorer.Xp = NonNegative(f[9], line);
                        newer.Armorer.Chapters = IntIn(f[10], 0, 3, line);
                        st.Profiles[newer.Key] = newer;
                        break;

                    case "made":
                        Need(f, 4, line);
                        // A made line needs its profile to have been read already.
                        if (!st.Profiles.TryGetValue(f[1], out Profile m))
                            throw new FormatException(string.Format("строка {0}: счётчик без профиля «{1}»", line, f[1]));
                        m.Made[f[2]] = NonNegative(f[3], line);
                        break;

                    case "item":
                        // Tier is limited to 1..7, the same range as Tiers.Max.
                        Need(f, 11, line);
                        /* The value lies within 0..25. */
                        st.Items[f[1]] = new ItemRecord { Uid = f[1], Crafter = f[2], Prefab = f[3],
                            Craft = Crafts.Parse(f[4]), Grade = Grades.Parse(f[5]), Affix = Affixes.Parse(f[6]),
                            Value = PercentAt(f[7], line), Tier = IntIn(f[8], 1, 7, line),
                            Created = Fields.LongAt(f[9], line), Wearer = f[10] };
                        break;

                    case "item2":
                        Need(f, 5, line);
                        // item2 only fills in an item read earlier. Parse does not check that the
                        // item's grade is Masterpiece.
                        var second = st.Items.TryGetValue(f[1], out var it)
                            ? it : throw new FormatException(string.Format("строка {0}: второе свойство без изделия «{1}»", line, f[1]));
                        second.Affix2 = Affixes.Parse(f[2]);
                        second.Value2 = PercentAt(f[3], line);
                        second.MasterpieceName = f[4];
                        break;

                    case "mp":
                        Need(f, 4, line);
                        // Like the other profile-bound records, this throws when the profile line
                        // has not come yet.
                        var mine = OwnerOf(st, f[1], line);
                        mine.MasterpieceName = f[2];
                        mine.LastMasterpiece = Fields.LongAt(f[3], line);
                        break;

                    case "runes":
                        Need(f, 4, line);
                        var pr3 = OwnerOf(st, f[1], line);
                        // Cleared first so a repeated runes line replaces the set instead of
                        // adding to it.
                        pr3.ActiveRunes.Clear();
                        // Empty entries are skipped, so a line written for a profile that has no
                        // active runes but a removal time reads as an empty set. Every code must
                        // be known to Runes.Find.
                        foreach (string c in f[2].Split(new[] { ',' }, StringSplit.RemoveEmptyEntries))
                        {
                            var def = Runes.Find(c) ?? throw new FormatException(
                                string.Format("строка {0}: неизвестная руна «{1}»", line, c));
                            // Stores the code as returned by Runes.Find and drops repeats, so
                            // "a,a" yields one rune.
                            if (!pr3.ActiveRunes.Contains(def.Code)) pr3.ActiveRunes.Add(def.Code);
                        }
                        pr3.RuneRemovedAt = Fields.LongAt(f[3], line);
                        break;

                    /* runes seen: code:rank pairs. */
                    case "runeseen":
                        Need(f, 3, line);
                        var ps = OwnerOf(st, f[1], line);
                        // Each part must be code:rank with a known code and a rank from 0 to 2.
                        // Entries are added without clearing, and the last rank for a code wins.
                        foreach (string part in f[2].Split(new[] { ',' }, StringSplit.RemoveEmptyEntries))
                        {
                            string[] kv = part.Split(':');
                            var rd = kv.Length == 2 ? Runes.Find(kv[0]) : null;
                            if (rd == null) throw new FormatException(
                                string.Format("строка {0}: «{1}» — нужно руна:уровень", line, part));
                            ps.RunesSeen[rd.Code] = IntIn(kv[1], 0, 2, line);
                        }
                        break;

                    case "progress":
                        Need(f, 5, line);
                        var pr2 = OwnerOf(st, f[1], line);
                        var prc = Crafts.Parse(f[2]);
                        // Only crafts in StoredApart may appear here. Smith and Armorer progress
                        // belongs in the profile line, so a progress line for them is an error.
                        if (Array.IndexOf(StoredApart, prc) < 0)
                            throw new FormatException(string.Format("строка {0}: ремесло «{1}» хранится в строке profile", line, f[2]));
                        var ppr = pr2.Of(prc);
                        ppr.Xp = NonNegative(f[3], line);
                        ppr.Chapters = IntIn(f[4], 0, 3, line);
                        break;

                    case "recipes":
                        Need(f, 3, line);
                        var rc = OwnerOf(st, f[1], line);
                        // Each part must be prefab:tier with a non-empty prefab and a tier from 1
                        // to 7. A prefab that contains ':' splits into more than two parts and is
                        // rejected.
                        foreach (string part in f[2].Split(new[] { ',' }, StringSplit.RemoveEmptyEntries))
                        {
                            string[] kv = part.Split(':');
                            if (kv.Length != 2 || kv[0] == "") throw new FormatException(
                                string.Format("строка {0}: «{1}» — нужно префаб:уровень", line, part));
                            rc.Recipes[kv[0]] = IntIn(kv[1], 1, 7, line);
                        }
                        break;

                    case "stackxp":
                        Need(f, 3, line);
                        OwnerOf(st, f[1], line).StackXp = NonNegative(f[2], line);
                        break;

                    case "suspect":
                        Need(f, 5, line);
                        st.Suspects[f[1]] = new SuspectRecord { Uid = f[1], Key = f[2], Name = f[3],
                            Seen = Fields.LongAt(f[4], line) };
                        break;

                    case "pid":
                        Need(f, 3, line);
                        OwnerOf(st, f[1], line).PlayerId = Fields.LongAt(f[2], line);
                        break;

                    /* sagas: chapter mask and awards. */
                    case "saga":
                        Need(f, 5, line);
                        // The saga key must be 1..7. The mask must be 0..31, which is five bits,
                        // and the award 0..2.
                        var sp = OwnerOf(st, f[1], line).SagaOf(IntIn(f[2], 1, 7, line));
                        sp.Mask = IntIn(f[3], 0, 31, line);
                        sp.Awarded = IntIn(f[4], 0, 2, line);
                        break;

                    case "pending":
                        Need(f, 6, line);
                        // Appended rather than keyed, so each pending line adds one deed.
                        st.Pending.Add(new PendingDeed { PlayerId = Fields.LongAt(f[1], line), Kind = f[2],
                            Tier = IntIn(f[3], 1, 7, line), Time = Fields.LongAt(f[4], line), Name = f[5] });
                        break;

                    case "seal":
                        Need(f, 8, line);
                        // Tier is 1..7 and Delivered must be 0 or 1. A repeated Uid replaces the
                        // earlier seal.
                        st.Seals[f[1]] = new SealRecord { Uid = f[1], Tier = IntIn(f[2], 1, 7, line),
                            Owner = f[3], Issued = Fields.LongAt(f[4], line),
                            Delivered = IntIn(f[5], 0, 1, line) == 1,
                            UsedBy = f[6], UsedAt = Fields.LongAt(f[7], line) };
                        break;

                    case "sealsuspect":
                        Need(f, 5, line);
                        st.SealSuspects[f[1]] = new SuspectRecord { Uid = f[1], Key = f[2], Name = f[3],
                            Seen = Fields.LongAt(f[4], line) };
                        break;

                    case "orderrw":
                        Need(f, 3, line);
                        OwnerOf(st, f[1], line).OrderRewards = NonNegative(f[2], line);
                        break;

                    /* the order book; a v1 file has none of these lines and keeps Orders empty */
                    case "orderseq":
                        Need(f, 2, line);
                        // Must be at least 1. After the loop the value is raised past any order id
                        // already in the book.
                        st.NextOrderId = IntIn(f[1], 1, int.MaxValue, line);
                        break;

                    case "order":
                        // A 16-field line has no token and gets Token "".
                        NeedOneOf(f, 16, 17, line);
                        var ocraft = Crafts.Parse(f[5]);
                        // An order must name a real craft, and Craft.None is refused.
                        if (ocraft == Craft.None)
                            throw new FormatException(string.Format("строка {0}: ремесло заказа «{1}»", line, f[5]));
                        OrderState ostate;
                        if (!MasterOrders.TryParseState(f[12], out ostate))
                            throw new FormatException(string.Format("строка {0}: состояние заказа «{1}»", line, f[12]));
                        // Coins must be at least 1, and MinGrade is limited to 0..2.
                        var o = new OrderRecord { Id = IntIn(f[1], 1, int.MaxValue, line), Customer = f[2], Prefab = f[3],
                            Tier = IntIn(f[4], 1, 7, line), Craft = ocraft, MinGrade = (Grade)IntIn(f[6], 0, 2, line),
                            Coins = IntIn(f[7], 1, int.MaxValue, line), Master = f[8], TakenBy = f[9],
                            TakenAt = Fields.LongAt(f[10], line), Created = Fields.LongAt(f[11], line),
                            State = ostate, ClosedAt = Fields.LongAt(f[13], line),
                            ItemUid = f[14], DoneBy = f[15], Token = f.Length == 17 ? f[16] : "" };
                        // A repeated Id replaces the earlier order. For example, orderseq 3
                        // together with an order of Id 5 ends with NextOrderId 6 after the loop.
                        st.Orders[o.Id] = o;
                        break;

                    case "payout":
                        Need(f, 7, line);
                        // The order reference may be 0 or more, Coins must be at least 1, and
                        // Refund is 0 or 1.
                        st.Payouts[f[1]] = new PayoutRecord { Uid = f[1], Order = NonNegative(f[2], line), To = f[3],
                            Coins = IntIn(f[4], 1, int.MaxValue, line), Created = Fields.LongAt(f[5], line), Refund = IntIn(f[6], 0, 1, line) == 1 };
                        break;

                    case "sea":
                        Need(f, 5, line);
                        var sr = OwnerOf(st, f[1], line);
                        // Mask 0..0x1F, the same five-bit range the saga masks use.
                        sr.SeaMask = IntIn(f[2], 0, 0x1F, line);
                        sr.SeaAwarded = IntIn(f[3], 0, 2, line);
                        sr.SeaMeters = Fields.LongAt(f[4], line);
                        // Checked separately because LongAt only parses and applies no range.
                        if (sr.SeaMeters < 0L)
                            throw new FormatException(string.Format("строка {0}: путь {1} меньше 0",
                                line, sr.SeaMeters));
                        break;

                    case "searight":
                        /* The eighth field, the sail, is optional. */
                        NeedOneOf(f, 7, 8, line);
                        long rightLid;
                        uint rightCreator;
                        // The right needs a non-empty Id and a prefab accepted by
                        // Sea.IsShipPrefab. Ship may be empty, but a non-empty value must parse as
                        // a ship key.
                        if (f[2] == "" || !Sea.IsShipPrefab(f[3])
                            || (f[5] != "" && !Sea.TryParseShipKey(f[5], out rightLid, out rightCreator)))
                            throw new FormatException(
                                string.Format("строка {0}: право на корабль «{1}» {2} {3}",
                                    line, f[2], f[3], f[5]));
                        // A 7-field line stores an empty sail, and a non-empty sail must be
                        // accepted by Sails.Parse.
                        string savedSail = f.Length > 7 ? f[7] : "";
                        if (savedSail != "" && Sails.Parse(savedSail) == null)
                            throw new FormatException(
                                string.Format("строка {0}: узор паруса «{1}»", line, savedSail));
                        OwnerOf(st, f[1], line).SeaRights.Add(new SeaRight { Id = f[2],
                            Prefab = f[3], Name = f[4], Ship = f[5],
                            Since = Fields.LongAt(f[6], line), Sail = savedSail });
                        break;

                    case "quarry":
                        Need(f, 5, line);
                        // The kind is looked up by its key and then stored under its Index.
                        var qk = Quarry.ByKey(f[2]) ?? throw new FormatException(
                            string.Format("строка {0}: неизвестный вид добычи «{1}»", line, f[2]));
                        var qp = OwnerOf(st, f[1], line);
                        qp.QuarryKills[qk.Index] = NonNegative(f[3], line);
                        qp.QuarryAwarded[qk.Index] = IntIn(f[4], 0, 4, line);
                        break;

                    /* Written before the quarry register existed; it is read
                     * as the first kind. */
                    case "serpent":
                        Need(f, 4, line);
                        var sp2 = OwnerOf(st, f[1], line);
                        sp2.QuarryKills[0] = NonNegative(f[2], line);
                        sp2.QuarryAwarded[0] = IntIn(f[3], 0, 4, line);
                        break;

                    // Any unknown tag stops parsing rather than being skipped.
                    default:
                        throw new FormatException(string.Format("строка {0}: неизвестная запись «{1}»",
                            line, f[0]));
                }
            }

            /* The sequence must not hand out an id already in the book. */
            foreach (int id in st.Orders.Keys)
                if (id >= st.NextOrderId) st.NextOrderId = id + 1;

            // Reached only when no non-empty line was found, since any other first line already
            // threw.
            if (!seenVersion) throw new FormatException("нет строки version");
            // Cleared after all records are applied, so the returned state starts with Dirty false
            // whatever the building did to it.
            st.Dirty = false;
            return st;
        }

        /// <summary>
        /// Both bounds are inclusive. For example, IntIn("3", 0, 3) returns 3 and IntIn("4", 0, 3)
        /// throws; text that is not a number is left to Fields.IntAt.
        /// </summary>
        private static int IntIn(string s, int min, int max, int line)
        {
            int v = Fields.IntAt(s, line);
            if (v < min || v > max)
                throw new FormatException(string.Format("строка {0}: {1} — вне пределов {2}..{3}",
                    line, v, min, max));
            return v;
        }

        /// <summary>
        /// Resolves a profile key against profiles already parsed. A line that refers to a profile
        /// further down the file throws.
        /// </summary>
        private static Profile OwnerOf(PathState st, string key, int line)
        {
            if (!st.Profiles.TryGetValue(key, out Profile p))
                throw new FormatException(string.Format("строка {0}: запись без профиля «{1}»", line, key));
            return p;
        }

        private static int NonNegative(string s, int line) => IntIn(s, 0, int.MaxValue, line);

        /// <summary>
        /// Written as !(v &gt;= 0 &amp;&amp; v &lt;= 25) so that NaN, for which every comparison is
        /// false, is rejected as well.
        /// </summary>
        private static float PercentAt(string s, int line)
        {
            float v = Fields.FloatAt(s, line);
            if (!(v >= 0f && v <= 25f))
                throw new FormatException(string.Format("строка {0}: {1} — вне пределов 0..{2}", line, s, 25f));
            return v;
        }

        private static void Need(string[] f, int count, int line)
        {
            // The field count must match exactly, so a stray trailing tab, which adds an empty
            // field, makes the line invalid.
            if (f.Length != count)
                throw new FormatException(string.Format("строка {0}: «{1}» — нужно полей {2}, есть {3}",
                    line, f[0], count, f.Length));
        }

        private static void NeedOneOf(string[] f, int count, int newer, int line)
        {
            // Accepts exactly one of two field counts. Callers use it for lines whose last field
            // is optional.
            if (f.Length != count && f.Length != newer)
                throw new FormatException(string.Format("строка {0}: «{1}» — нужно полей {2} или {3}, есть {4}",
                    line, f[0], count, newer, f.Length));
        }

        /* Crafts whose progress is kept on lines of their own rather than
         * in the profile line. Both Parse and Serialize read this list. */
        private static readonly Craft[] StoredApart = { Craft.Fletcher, Craft.Herbalist };
    }
}
