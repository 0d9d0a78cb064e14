/*
 * Keeps order and payout records as plain data, along with pure helpers around them. The helpers
 * map order states to text codes and back, compute take and expiry deadlines in seconds from the
 * settings, and pack and unpack command arguments. NewArg pairs with TryParseNew and PaidArg with
 * TryParsePaid, so each pair must change together. Received payouts are tracked as a
 * comma-separated uid list, which HasReceived checks and AddReceived extends while keeping it
 * bounded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core
{
    //  чистое ядро заказов мастеру (только string/long/int, без Unity): записи заказов и выплат,
    //  коды состояний, сроки и разбор аргументов команд.
    public sealed class OrderRecord
    {
        public int Id;
        public string Customer = "";
        public string Prefab = "";
        public Craft Craft;
        public Grade MinGrade;
        public int Tier = 1;
        public int Coins;
        public string Master = "";
        public long Created;
        public OrderState State;
        public long TakenAt;                 // 0 ─ не взят
        public string TakenBy = "";
        public string ItemUid = "";
        public string DoneBy = "";
        public long ClosedAt;                // 0 ─ открыт
        public string Token = "";
        public bool IsClosed
        {
            get
            {
                // Unpaid and Open are the only states not counted as closed.
                return State == OrderState.Done || State == OrderState.Cancelled
                    || State == OrderState.Expired || State == OrderState.UnpaidExpired;
            }
        }
    }

    //  запись о выплате по заказу
    public sealed class PayoutRecord
    {
        public int Order;
        public string Uid = "";
        public string To = "";
        public int Coins;
        public long Created;
        public bool Refund;
    }

    public static class MasterOrders
    {
        public const string CoinPrefab = "Coins";
        public const long UnpaidSeconds = 600;
        /// <summary>
        /// 31 days of 86400 seconds, i.e. 2,678,400 seconds.
        /// </summary>
        public const long KeepClosedSeconds = 31 * 86400;
        public const string ReceivedKey = "elralix.Path.payouts";
        public const int MaxReceivedPayouts = 100;
        public const int MaxListed = 30;

        public static string StateCode(OrderState state)
        {
            switch (state)
            {
                case OrderState.Unpaid: return "unpaid";
                case OrderState.Open: return "open";
                case OrderState.Done: return "done";
                case OrderState.Cancelled: return "cancelled";
                case OrderState.UnpaidExpired: return "unpaid-expired";
                // The default arm covers Expired and any state without its own case, all written
                // as "expired".
                default: return "expired";
            }
        }

        //  обратный разбор кода состояния; неизвестный код даёт false и Unpaid
        public static bool TryParseState(string code, out OrderState state)
        {
            // Exact, case-sensitive match on the codes StateCode writes, so a state survives the
            // round trip.
            switch (code)
            {
                case "unpaid": state = OrderState.Unpaid; return true;
                case "open": state = OrderState.Open; return true;
                case "done": state = OrderState.Done; return true;
                case "cancelled": state = OrderState.Cancelled; return true;
                case "expired": state = OrderState.Expired; return true;
                case "unpaid-expired": state = OrderState.UnpaidExpired; return true;
                default: state = OrderState.Unpaid; return false;
            }
        }

        //  сроки в секундах: заказ живёт OrderDays дней от создания, взятие ─ OrderTakeDays дней
        public static long ExpiresAt(PathSettings s, OrderRecord o)
        {
            // Fractional days are allowed and the product is truncated toward zero, e.g. OrderDays
            // 1.5 gives Created + 129600.
            return o.Created + (long)(s.OrderDays * 86400.0);
        }

        public static long TakeEndsAt(PathSettings s, OrderRecord o)
        {
            // Measured from TakenAt, so the result means something only once the order has been
            // taken.
            return o.TakenAt + (long)(s.OrderTakeDays * 86400.0);
        }

        //  кто держит открытый заказ сейчас, пока взятие не истекло; иначе пустая строка.
        public static string TakerOf(PathSettings s, OrderRecord o, long now)
        {
            // The bound is strict: when now equals TakeEndsAt the take has lapsed and the result
            // is empty, as it is for any state other than Open.
            return o.State == OrderState.Open && o.TakenBy != "" && now < TakeEndsAt(s, o) ? o.TakenBy : "";
        }

        //  «префаб \t грань \t монеты \t мастер»
        public static string NewArg(string prefab, Grade grade, int coins, string master)
        {
            // The grade is sent as its integer value, and TryParseNew accepts it only from 0 to 3.
            return Fields.Clean(prefab) + "\t" + Fields.I((int)grade) + "\t" + Fields.I(coins)
                + "\t" + Fields.Clean((master ?? "").Trim());
        }

        public static bool TryParseNew(string arg, out string prefab, out Grade grade, out int coins,
            out string master)
        {
            prefab = "";
            grade = Grade.Common;
            master = "";
            // Splits on tabs and needs exactly four fields, so a tab inside a field shifts the
            // count and the parse fails.
            string[] parts = (arg ?? "").Split('\t');
            int c;
            // Coins may be any integer NumberStyles.Integer accepts; of the numeric fields, only
            // the grade is range-checked.
            if (parts.Length != 4 || parts[0] == ""
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out c)
                || c < 0 || c > 3
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins))
            {
                // TryParse may already have set coins before a later check failed, so it is reset
                // to keep a failed parse at zero.
                coins = 0;
                return false;
            }
            prefab = parts[0];
            grade = (Grade)c;
            // Only the master is trimmed here; the prefab is taken as it stands.
            master = parts[3].Trim();
            return true;
        }

        public static string PaidArg(int id, string token)
        {
            return Fields.I(id) + ":" + token;
        }

        public static bool TryParsePaid(string arg, out int id, out string token)
        {
            id = 0;
            token = "";
            string raw = (arg ?? "").Trim();
            // Splits at the first colon only, so "12:ab:c" yields id 12 and token "ab:c"; the
            // token may also be empty, as in "12:".
            int colon = raw.IndexOf(':');
            // colon <= 0 rejects both a missing colon and an empty id before it; the id must also
            // be positive.
            if (colon <= 0
                || !int.TryParse(raw.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                || id <= 0)
            {
                id = 0;
                return false;
            }
            token = raw.Substring(colon + 1);
            return true;
        }

        //  список полученных выплат ─ uid через запятую; одна и та же выплата не засчитывается дважды,
        //  список ограничен max последними записями
        public static bool HasReceived(string list, string uid)
        {
            if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(uid))
            {
                return false;
            }
            foreach (string entry in list.Split(','))
            {
                // Entries are compared whole and case-sensitively, so "ab" does not match "abc".
                if (entry == uid)
                {
                    return true;
                }
            }
            return false;
        }

        public static string AddReceived(string list, string uid, int max)
        {
            var ids = new List<string>();
            foreach (string entry in (list ?? "").Split(','))
            {
                // Any earlier copy of uid and any empty entries are dropped, so uid moves to the
                // end as the newest.
                if (entry != "" && entry != uid)
                {
                    ids.Add(entry);
                }
            }
            ids.Add(uid);
            // The oldest entries are trimmed from the front, e.g. "a,b,c" with uid "b" and max 2
            // gives "c,b".
            if (ids.Count > max)
            {
                ids.RemoveRange(0, ids.Count - max);
            }
            return string.Join(",", ids.ToArray());
        }
    }
}
