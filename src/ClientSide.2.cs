/*
 * Runs the client half of a server-driven crafting and order system for the local player. Register
 * binds the server peer's RPC channel, clears every per-connection cache and installs the reply
 * handlers; until it runs, Connected is false and every Send or Request call does nothing. Order
 * bills are stored in the player's custom data as comma-separated records. They are confirmed
 * through a delayed queue and re-sent once per connection until the server acknowledges them. Tick
 * drives the rune effect, that queue, the bill re-send and profile polling. Craft replies for
 * items not yet in the inventory wait in Pending until TryApplyPending finds them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanneRix.Core;
using Splatform;
using UnityEngine;

namespace LanneRix
{
    internal static class ClientSide
    {
        /// <summary>
        /// Time of the last "no room for seal" message, in realtime seconds. Starting at -1000 lets
        /// the first message show at once, and later ones are limited to one per 60 seconds.
        /// </summary>
        private static float _noRoomMessageAt = -1000f;
        /// <summary>
        /// Seal prefabs already warned about, so each bad prefab is logged only once. Register does
        /// not clear this set, so the limit lasts for the whole session.
        /// </summary>
        private static readonly HashSet<string> SealWarned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Custom-data key for bill records in the form "id:token:coins:paid", separated by commas.
        /// HasBill, ReadBills and WriteBills all use this format.
        /// </summary>
        internal const string BillsKey = "elralix.Path.bills";
        /// <summary>
        /// Pending confirmations. Both queue methods add the current realtime plus the same delay,
        /// so entries are appended in order of due time, and TickConfirmations only ever takes from
        /// the head.
        /// </summary>
        private static readonly List<Confirmation> Confirmations = new List<Confirmation>();
        private const float ConfirmDelaySeconds = 0.5f;
        /// <summary>
        /// Set by TickBills and cleared by Register, so bills are re-sent once per connection.
        /// </summary>
        private static bool _billsResent;
        /// <summary>
        /// The rune key computed from Profile, compared with _runesApplied and _runesPlayer in
        /// TickRunes to decide when the effect must be reapplied.
        /// </summary>
        private static string _runesWanted = "";
        private static string _runesApplied = "";
        private static Player _runesPlayer;
        internal static readonly Dictionary<long, string> TitlesById = new Dictionary<long, string>();
        internal static readonly Dictionary<string, string> TitlesBySender = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Looks up a title by sender, first with the raw platform user id and then with
        /// user.ToString(). It returns null when no titles are loaded, when the name is empty, or
        /// when neither key matches.
        /// </summary>
        internal static string TitleOfSender(PlatformUserID user, string name)
        {
            if (TitlesBySender.Count == 0 || string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(user.m_userID)
                && TitlesBySender.TryGetValue(Core.Profile.KeyOf(user.m_userID, name), out string t))
            {
                return t;
            }
            // The fallback key is tried only for a valid user, and a miss here ends the lookup.
            if (!user.IsValid || !TitlesBySender.TryGetValue(Core.Profile.KeyOf(user.ToString(), name), out t))
            {
                return null;
            }
            return t;
        }
        /// <summary>
        /// The profile instance _runesWanted was last computed from. It is compared by reference,
        /// so every newly parsed profile causes a recompute.
        /// </summary>
        private static ProfileView _runesProfile;
        /// <summary>
        /// Reflection handle for Inventory.Changed. MarkChanged calls it with ?. so a missing
        /// method is skipped instead of throwing.
        /// </summary>
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
        private const float ProfileRetrySeconds = 5f;
        /// <summary>
        /// Time of the last automatic profile request. Starting at -1000 lets the first request go
        /// out at once, and later ones are at least ProfileRetrySeconds apart.
        /// </summary>
        private static float _profileRequestedAt = -1000f;
        /// <summary>
        /// Craft uid mapped to the seal uid sent with that craft. OnCrafted uses it to find out
        /// whether the server used the seal.
        /// </summary>
        private static readonly Dictionary<string, string> SentSeals = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Seal uids the server declined. SealFor skips them until Register clears the set on the
        /// next connection.
        /// </summary>
        internal static readonly HashSet<string> RejectedSeals = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Size limit for SentSeals and Pending. ForgeBonusByRank also uses it as the upper bound
        /// for each bonus entry.
        /// </summary>
        private const int PendingCap = 50;
        /// <summary>
        /// Craft replies whose item was not in the inventory yet, keyed by item uid, holding until
        /// TryApplyPending sees that item.
        /// </summary>
        private static readonly Dictionary<string, PendingReply> Pending = new Dictionary<string, PendingReply>(StringComparer.Ordinal);
        private static int[] _forgeBonusByRank = PathSettings.DefaultForgeBonusByRank;

        /// <summary>
        /// The parsed fields of one LanneRix_Crafted reply, kept so WriteKeys can be called later
        /// with the same arguments.
        /// </summary>
        private sealed class PendingReply
        {
            public string Stamp;
            public Grade Grade;
            public Affix Affix;
            public float Value;
            public Affix Affix2;
            public float Value2;
            public string Name = "";
        }

        private static ZRpc _server;
        /// <summary>
        /// The latest parsed server profile. While it is null and the client is connected, Tick
        /// re-requests it every ProfileRetrySeconds.
        /// </summary>
        internal static ProfileView Profile;

        internal static void Notify(string text)
            => MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);

        /// <summary>
        /// Returns the shared item name of the "Coins" prefab, which counting and removing coins
        /// match on. It returns null while ObjectDB or the prefab is unavailable.
        /// </summary>
        private static string CoinName()
        {
            GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop item = coin != null ? coin.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// Returns 0 when there is no local player or the coin name cannot be resolved.
        /// </summary>
        internal static int CoinsInBag()
        {
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            string name = CoinName();
            return inventory != null && name != null ? inventory.CountItems(name, -1, true) : 0;
        }

        // Хранится записью на заказ "<id>:<token>:<монет>:<unix-время оплаты>" через запятую
        // в пользовательских данных игрока.
        internal static bool HasBill(int id)
        {
            // Checks for a bill without splitting the string. For each record it reads the leading
            // digits and matches only if they equal id and are followed directly by ':'. With raw
            // "12:a:5:1,3:b:7:2" and id 3, the first record reads 12, the inner loop stops at ',',
            // the for step moves past it, and 3 followed by ':' returns true.
            Player me = Player.m_localPlayer;
            if (me == null || !me.m_customData.TryGetValue(BillsKey, out string raw) || string.IsNullOrEmpty(raw))
            {
                return false;
            }
            for (int s = 0; s < raw.Length; s++)
            {
                int n = 0;
                bool digits = false;
                while (s < raw.Length && raw[s] >= '0' && raw[s] <= '9') { n = n * 10 + (raw[s] - '0'); digits = true; s++; }
                if (digits && n == id && s < raw.Length && raw[s] == ':')
                {
                    return true;
                }
                // Moves to the next comma; the for loop's s++ then steps over it to the start of
                // the next record.
                while (s < raw.Length && raw[s] != ',') { s++; }
            }
            return false;
        }

        /// <summary>
        /// One stored bill. Paid is the Unix time in seconds when the coins were taken, and
        /// TickBills uses it for expiry.
        /// </summary>
        private sealed class Bill
        {
            public int Id;
            public string Token = "";
            public int Coins;
            public long Paid;
        }

        /// <summary>
        /// A delayed confirmation. At is the realtime when it is due, and Payout picks the
        /// LanneRix_PayoutTaken RPC over an "order-paid" request.
        /// </summary>
        private sealed class Confirmation
        {
            public float At;
            public bool Payout;
            public string Arg;
        }

        /// <summary>
        /// Parses bill records. A record is kept only if it has exactly four ':' fields, a positive
        /// id, a non-empty token, and coins and paid that parse in invariant culture. Other
        /// non-empty records are logged and left out, so the next WriteBills drops them for good;
        /// empty records such as those from ",," are skipped silently.
        /// </summary>
        private static List<Bill> ReadBills(Player player)
        {
            List<Bill> bills = new List<Bill>();
            if (!player.m_customData.TryGetValue(BillsKey, out string raw) || string.IsNullOrEmpty(raw))
            {
                return bills;
            }
            foreach (string record in raw.Split(','))
            {
                string[] f = record.Split(':');
                if (f.Length == 4 && int.TryParse(f[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int id) && id > 0 && f[1].Length > 0
                    && int.TryParse(f[2], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int coins)
                    && long.TryParse(f[3], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long paid))
                {
                    bills.Add(new Bill { Id = id, Token = f[1], Coins = coins, Paid = paid });
                }
                else if (record.Length > 0)
                {
                    Plugin.Log.LogWarning("Путь: непонятная запись счёта «" + record + "» — пропущена");
                }
            }
            return bills;
        }

        // Пустой список удаляет ключ совсем.
        private static void WriteBills(Player player, List<Bill> bills)
        {
            if (bills.Count == 0)
            {
                player.m_customData.Remove(BillsKey);
                return;
            }
            // Writes the same four-field, invariant-culture format ReadBills parses, so the
            // records round-trip. Tokens holding ':' or ',' are refused in OnOrderBill because
            // they would break this layout.
            System.Text.StringBuilder raw = new System.Text.StringBuilder();
            foreach (Bill bill in bills)
            {
                if (raw.Length > 0)
                {
                    raw.Append(',');
                }
                raw.Append(bill.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
                    .Append(bill.Token).Append(':')
                    .Append(bill.Coins.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
                    .Append(bill.Paid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            player.m_customData[BillsKey] = raw.ToString();
        }
    
        // Раз за вход в сеть: счета без ответа сервера повторяют свою оплату, а слишком старые забываются.
        private static void TickBills()
        {
            // Waits until connected. If the player is missing, it returns before setting the flag
            // and tries again on a later tick.
            if (_billsResent || !Connected)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            // The flag is set before the key check, so a connection with no bills also counts as
            // done.
            _billsResent = true;
            if (!me.m_customData.ContainsKey(BillsKey))
            {
                return;
            }
            List<Bill> bills = ReadBills(me);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int before = bills.Count;
            // Drops bills paid more than 2678400 seconds ago. A bill with Paid = T is forgotten
            // once now reaches T + 2678401.
            bills.RemoveAll(b => now - b.Paid > 2678400L);
            if (bills.Count != before)
            {
                Plugin.Log.LogWarning("Путь: забыто старых счетов без ответа сервера: " + (before - bills.Count));
            }
            // Written even when nothing expired, which also removes any malformed records
            // ReadBills skipped.
            WriteBills(me, bills);
            foreach (Bill bill in bills)
            {
                // Each remaining bill asks for payment confirmation again; OnOrderPaidSeen removes
                // it once the server acknowledges it.
                QueuePaid(bill.Id, bill.Token);
                Plugin.Log.LogInfo("Путь: повтор оплаты заказа №" + bill.Id + " (" + bill.Coins + " монет)");
            }
        }

        /// <summary>
        /// Queues an "order-paid" request whose argument is built by MasterOrders.PaidArg from the
        /// bill id and token.
        /// </summary>
        private static void QueuePaid(int id, string token)
        {
            Confirmations.Add(new Confirmation
            {
                At = Time.realtimeSinceStartup + ConfirmDelaySeconds,
                Arg = MasterOrders.PaidArg(id, token)
            });
        }
        /// <summary>
        /// Queues a LanneRix_PayoutTaken RPC for the payout uid.
        /// </summary>
        private static void QueuePayoutTaken(string uid)
        {
            Confirmations.Add(new Confirmation
            {
                At = Time.realtimeSinceStartup + ConfirmDelaySeconds,
                Payout = true, Arg = uid
            });
        }
        private static void TickConfirmations()
        {
            if (Confirmations.Count == 0)
            {
                return;
            }
            if (!Connected)
            {
                // Связь оборвалась до отправки подтверждений: следующий вход повторит оплату сам (TickBills).
                Confirmations.Clear();
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Sends every entry whose due time has passed, in queue order, and stops at the first
            // one not yet due.
            while (Confirmations.Count > 0 && Confirmations[0].At <= now)
            {
                Confirmation c = Confirmations[0];
                Confirmations.RemoveAt(0);
                if (c.Payout)
                {
                    _server.Invoke("LanneRix_PayoutTaken", c.Arg);
                }
                else
                {
                    Request("order-paid", c.Arg);
                }
            }
        }

        /// <summary>
        /// Handles the server's bill for an order. Bad input or too few coins sends "order-cancel".
        /// A repeat of a stored bill only re-queues its confirmation. Otherwise the coins are
        /// removed, the bill is saved and the confirmation is queued; an exception is only logged.
        /// </summary>
        private static void OnOrderBill(ZRpc rpc, int id, string token, int coins)
        {
            try
            {
                string sid = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Player me = Player.m_localPlayer;
                Inventory inv = me != null ? me.GetInventory() : null;
                string coinName = CoinName();
                // Cancels when the inventory or coin name is missing, when coins or id is not
                // positive, or when the token is empty or contains the record separators ':' or
                // ','.
                if (inv == null || coinName == null || coins <= 0 || id <= 0
                    || string.IsNullOrEmpty(token) || token.IndexOf(':') >= 0 || token.IndexOf(',') >= 0)
                {
                    Request("order-cancel", sid);
                    return;
                }
                List<Bill> bills = null;
                // The cheap HasBill scan decides whether the full parse is needed at all.
                if (HasBill(id))
                {
                    bills = ReadBills(me);
                    if (bills.Exists(b => b.Id == id && b.Token == token))
                    {
                        // Повтор того же счёта: деньги не трогаются, повторяется только подтверждение.
                        QueuePaid(id, token);
                        return;
                    }
                    // Старый счёт под тем же номером, но с другой меткой, сервер уже не примет.
                    int forgot = bills.RemoveAll(b => b.Id == id);
                    if (forgot > 0)
                    {
                        Plugin.Log.LogWarning("Путь: старый счёт заказа №" + id + " с другой меткой забыт (" + forgot
                            + "): сервер его не примет");
                        WriteBills(me, bills);
                    }
                }
                // Example: coins = 30 with 25 in the bag shows the shortage and cancels without
                // changing the inventory or the bills.
                int have = inv.CountItems(coinName, -1, true);
                if (have < coins)
                {
                    Notify("Не хватает монет на заказ №" + id + ": нужно " + coins + ", в сумке " + have + ".");
                    Request("order-cancel", sid);
                    return;
                }
                inv.RemoveItem(coinName, coins, -1, true);
                // Reuses the list already parsed in the HasBill branch, so a stale record removed
                // there is not read back.
                if (bills == null)
                {
                    bills = ReadBills(me);
                }
                // Paid is set now, which is the time TickBills' expiry check counts from.
                bills.Add(new Bill { Id = id, Token = token, Coins = coins,
                    Paid = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                WriteBills(me, bills);
                QueuePaid(id, token);
                Plugin.Log.LogInfo("Путь: залог " + coins + " монет за заказ №" + id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: оплата заказа: " + e);
            }
        }

        /// <summary>
        /// The server has seen the payment. Only a bill with the same id and token, null counting
        /// as "", is removed, and the records are written back only if something was removed.
        /// </summary>
        private static void OnOrderPaidSeen(ZRpc rpc, int id, string token)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || !HasBill(id))
                {
                    return;
                }
                List<Bill> bills = ReadBills(me);
                if (bills.RemoveAll(b => b.Id == id && b.Token == (token ?? "")) > 0)
                {
                    WriteBills(me, bills);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: ответ на оплату заказа: " + e);
            }
        }

        /// <summary>
        /// Time of the last "no room for payout" message, limited to one per 60 seconds like the
        /// seal message.
        /// </summary>
        private static float _payoutNoRoomAt = -1000f;

        /// <summary>
        /// Reads uid, coins, id and reward in that order from the package, which must match the
        /// order the sender wrote them. It credits coins at most once per uid and acknowledges both
        /// new and repeated payouts.
        /// </summary>
        private static void OnPayout(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                string uid = pkg.ReadString();
                int coins = pkg.ReadInt();
                int id = pkg.ReadInt();
                bool reward = pkg.ReadBool();
                Player me = Player.m_localPlayer;
                Inventory inv = me != null ? me.GetInventory() : null;
                GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (inv == null || coinPrefab == null || string.IsNullOrEmpty(uid) || coins <= 0)
                {
                    return;
                }
                string raw;
                // raw stays null when the payouts key is missing; MasterOrders handles that list
                // format.
                me.m_customData.TryGetValue("elralix.Path.payouts", out raw);
                // A uid already recorded gets only an acknowledgement, with no coins, so a
                // repeated payout cannot pay twice.
                if (MasterOrders.HasReceived(raw, uid))
                {
                    QueuePayoutTaken(uid);
                    return;
                }
                // Если места не хватает, выплата не принимается и придёт снова.
                if (!inv.CanAddItem(coinPrefab, coins))
                {
                    // Without room nothing is recorded or acknowledged, and only the notice is
                    // rate-limited.
                    if (Time.realtimeSinceStartup - _payoutNoRoomAt > 60f)
                    {
                        _payoutNoRoomAt = Time.realtimeSinceStartup;
                        Notify(PathTexts.PayoutNoRoom(id, coins));
                    }
                    return;
                }
                inv.AddItem("Coins", coins, 1, 0, 0L, "", false, false);
                // The uid is stored before the acknowledgement is queued, so if the same payout
                // arrives again, HasReceived catches it.
                me.m_customData["elralix.Path.payouts"] = MasterOrders.AddReceived(raw, uid, 100);
                Notify(PathTexts.PayoutReceived(id, coins, reward));
                QueuePayoutTaken(uid);
                Plugin.Log.LogInfo("Путь: выплата " + uid + ": +" + coins + " монет за заказ №" + id);
                // Requests a fresh profile so the values shown reflect the payout.
                Request("profile", "");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: выплата: " + e);
            }
        }

        /// <summary>
        /// True only on a non-host client whose current server peer uses the RPC channel saved by
        /// Register. After switching to another peer it stays false until Register runs again.
        /// </summary>
        internal static bool Connected => _server != null && ZNet.instance != null && !ZNet.instance.IsServer()
            && ZNet.instance.GetServerPeer()?.m_rpc == _server;

        /// <summary>
        /// Saves the server RPC channel, resets every per-connection cache so no state from an
        /// earlier connection carries over, and installs the handlers for all server replies.
        /// </summary>
        public static void Register(ZNetPeer serverPeer)
        {
            _server = serverPeer.m_rpc;
            WornSent.Clear();
            Pending.Clear();
            SentSeals.Clear();
            RejectedSeals.Clear();
            Profile = null;
            _profileRequestedAt = -1000f;
            _billsResent = false;
            Confirmations.Clear();
            TitlesById.Clear();
            TitlesBySender.Clear();
            _server.Register<ZPackage>("LanneRix_Crafted", OnCrafted);
            _server.Register<string>("LanneRix_Profile", OnProfile);
            _server.Register<string>("LanneRix_Message", OnMessage);
            _server.Register<ZPackage>("LanneRix_Seal", OnSeal);
            _server.Register<string>("LanneRix_Titles", OnTitles);
            _server.Register<int, string, int>("LanneRix_OrderBill", OnOrderBill);
            _server.Register<int, string>("LanneRix_OrderPaidSeen", OnOrderPaidSeen);
            _server.Register<ZPackage>("LanneRix_Payout", OnPayout);
            _server.Register<string, long, int, string>("LanneRix_SeaTag", OnSeaTag);
        }
        /// <summary>
        /// Remembers which seal went with which craft uid so OnCrafted can tell whether it was
        /// used. When the map reaches PendingCap it is emptied completely rather than trimmed. A
        /// null seal or masterpiece is sent as "".
        /// </summary>
        public static void SendCraft(string uid, string prefab, string sealUid, string masterpiece)
        {
            if (Connected)
            {
                if (!string.IsNullOrEmpty(sealUid) && !string.IsNullOrEmpty(uid))
                {
                    if (SentSeals.Count >= PendingCap) { SentSeals.Clear(); }
                    SentSeals[uid] = sealUid;
                }
                _server.Invoke("LanneRix_Craft", uid, prefab, sealUid ?? "", masterpiece ?? "");
            }
        }

        public static void SendUpgrade(string prefab, int levels)
        {
            if (Connected)
            {
                _server.Invoke("LanneRix_Upgrade", prefab, levels);
            }
        }

        public static void SendStack(string prefab, int batches, int tier)
        {
            if (Connected)
            {
                _server.Invoke("LanneRix_Stack", prefab, batches, tier);
            }
        }
        /// <summary>
        /// Each uid is sent at most once per connection. Because Add is only called when Connected,
        /// a uid that was not sent while offline can still be sent later.
        /// </summary>
        public static void SendWorn(string uid)
        {
            if (Connected && WornSent.Add(uid))
            {
                _server.Invoke("LanneRix_Worn", uid);
            }
        }
        /// <summary>
        /// The generic action RPC; a null argument is sent as "".
        /// </summary>
        public static void Request(string action, string arg)
        {
            if (Connected)
            {
                _server.Invoke("LanneRix_Request", action, arg ?? "");
            }
        }

        /// <summary>
        /// Runs runes, confirmations and the bill re-send every call. After that, while there is no
        /// profile, it asks for one with "auto" at most every ProfileRetrySeconds.
        /// </summary>
        public static void Tick()
        {
            TickRunes();
            TickConfirmations();
            TickBills();
            if (Profile != null || Player.m_localPlayer == null || !Connected)
            {
                return;
            }
            if (Time.realtimeSinceStartup - _profileRequestedAt < ProfileRetrySeconds)
            {
                return;
            }
            _profileRequestedAt = Time.realtimeSinceStartup;
            Request("profile", "auto");
        }

        private static void TickRunes()
        {
            Player me = Player.m_localPlayer;
            // Clearing _runesPlayer forces the effect to be applied again once a player and the
            // effect template are both available.
            if (me == null || RunesEffect.Template == null)
            {
                _runesPlayer = null;
                return;
            }
            // Recomputes the wanted key only when Profile is replaced by a different object.
            if (!ReferenceEquals(_runesProfile, Profile))
            {
                _runesProfile = Profile;
                _runesWanted = RunesEffect.KeyOf(Profile);
            }
            // When disconnected the wanted key is empty, which removes the effect.
            string wanted = Connected ? _runesWanted : "";
            SEMan se = me.GetSEMan();
            bool haveIt = se.HaveStatusEffect(RunesEffect.Hash);
            // Skips the call when the player, the key and the presence of the effect all match. If
            // the effect disappears while a key is still wanted, haveIt becomes false and the
            // effect is applied again.
            if (ReferenceEquals(me, _runesPlayer) && wanted == _runesApplied && haveIt == (wanted != ""))
            {
                return;
            }
            _runesPlayer = me;
            _runesApplied = wanted;
            RunesEffect.Apply(se, wanted == "" ? null : Profile);
            if (wanted != "")
            {
                Plugin.Log.LogInfo("Путь: руны судьбы: " + wanted);
            }
        }

        // Построчно: id \t uid автора \t имя автора \t текст.
        private static void OnTitles(ZRpc rpc, string text)
        {
            try
            {
                // Each message replaces both tables completely instead of merging.
                TitlesById.Clear();
                TitlesBySender.Clear();
                foreach (string line in (text ?? "").Split('\n'))
                {
                    string[] f = line.TrimEnd('\r').Split('\t');
                    // Lines with fewer than four tab fields or empty text are ignored.
                    if (f.Length < 4 || f[3] == "")
                    {
                        continue;
                    }
                    // An id that is zero or does not parse only skips the id table; "0\tU\tN\tT"
                    // still sets TitlesBySender[KeyOf("U","N")] = "T".
                    if (long.TryParse(f[0], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out long id) && id != 0)
                    {
                        TitlesById[id] = f[3];
                    }
                    if (f[1] != "" && f[2] != "")
                    {
                        TitlesBySender[Core.Profile.KeyOf(f[1], f[2])] = f[3];
                    }
                }
                Plugin.Log.LogInfo("Путь: титулы: " + TitlesById.Count + " записей.");
                CapeRunes.OnTitlesChanged();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: титулы: " + e);
            }
        }

        /// <summary>
        /// Creates a seal item from the server's uid, tier and prefab, and acknowledges with
        /// LanneRix_SealTaken only when the seal is in the inventory. Nothing is acknowledged when
        /// there is no room or the prefab is refused.
        /// </summary>
        private static void OnSeal(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                string uid = pkg.ReadString();
                int tier = pkg.ReadInt();
                string prefab = pkg.ReadString();
                Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                if (inv == null)
                {
                    return;
                }
                // Дубликат письма: печать уже у игрока, серверу лишь повторяется подтверждение.
                if (inv.GetAllItems().Any(i => ItemKeys.GetSeal(i.m_customData) == uid))
                {
                    _server.Invoke("LanneRix_SealTaken", uid);
                    return;
                }
                GameObject prefabObj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
                // Only an existing, non-stackable prefab is used, because each seal carries its
                // own uid and tier in its item custom data.
                if (drop == null || drop.m_itemData.m_shared.m_maxStackSize != 1)
                {
                    if (SealWarned.Add(prefab))
                    {
                        Plugin.Log.LogWarning("Путь: SealPrefab «" + prefab + "» не найден или стакается — печать не создана");
                    }
                    return;
                }
                // AddItem returns null when there is no room, and then no acknowledgement is sent.
                ItemDrop.ItemData seal = inv.AddItem(prefab, 1, 1, 0, 0L, "", false, false);
                if (seal == null)
                {
                    if (Time.realtimeSinceStartup - _noRoomMessageAt > 60f)
                    {
                        _noRoomMessageAt = Time.realtimeSinceStartup;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                            PathTexts.SealNoRoom(tier));
                    }
                    return;
                }
                seal.m_customData["elralix.Path.seal"] = uid;
                seal.m_customData["elralix.Path.sealTier"] = tier.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Marks the inventory changed after the custom data is written, so the new keys
                // take effect.
                MarkChanged(inv);
                _server.Invoke("LanneRix_SealTaken", uid);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: печать: " + e);
            }
        }

        /// <summary>
        /// Returns the uid of the first seal of this tier that the server has not declined, or null
        /// when there is none.
        /// </summary>
        internal static string SealFor(int tier)
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            ItemDrop.ItemData seal = inv?.GetAllItems().FirstOrDefault(i =>
            {
                string uid = ItemKeys.GetSeal(i.m_customData);
                return uid != null && !RejectedSeals.Contains(uid) && ItemKeys.GetSealTier(i.m_customData) == tier;
            });
            return seal != null ? ItemKeys.GetSeal(seal.m_customData) : null;
        }
        /// <summary>
        /// Matches trophies by the name of their drop prefab.
        /// </summary>
        internal static bool HasTrophy(string prefab)
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            return !string.IsNullOrEmpty(prefab) && inv != null
                && inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }
        /// <summary>
        /// Removes one matching trophy and logs a warning with the player name when none is found.
        /// </summary>
        private static void RemoveTrophy(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            var trophy = inv?.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                && i.m_dropPrefab.name == prefab);
            if (trophy != null)
            {
                inv.RemoveItem(trophy, 1);
            }
            else
            {
                Plugin.Log.LogWarning("Путь: трофей " + prefab + " для Шедевра не найден в инвентаре игрока "
                    + Player.m_localPlayer?.GetPlayerName());
            }
        }

        /// <summary>
        /// Removes the item carrying this seal uid; if no such item exists, nothing happens.
        /// </summary>
        private static void RemoveSeal(string uid)
        {
            if (string.IsNullOrEmpty(uid))
            {
                return;
            }
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            ItemDrop.ItemData item = inv?.GetAllItems()
                .FirstOrDefault(i => ItemKeys.GetSeal(i.m_customData) == uid);
            if (item != null)
            {
                inv.RemoveItem(item);
            }
        }

        // Корабль ищется под ногами, затем у штурвала, затем свой локальный.
        internal static void Consecrate(string rightId)
        {
            Player me = Player.m_localPlayer;
            // Does nothing without a player or a connection, so a request is only sent when it can
            // reach the server.
            if (me == null || !Connected)
            {
                return;
            }
            Ship ship = me.GetStandingOnShip();
            if (ship == null && me.GetDoodadController() is ShipControlls doodadShip)
            {
                ship = doodadShip.m_ship;
            }
            if (ship == null)
            {
                ship = Ship.GetLocalShip();
            }
            ZNetView nv = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                me.Message(MessageHud.MessageType.Center, "Встаньте на палубу корабля.");
                return;
            }
            ZDOID id = nv.GetZDO().m_uid;
            // The request argument is "rightId<TAB>shipKey", with the key built from the ship
            // object's ZDO id parts.
            Request("sea-consecrate", rightId + '\t' + Sea.ShipKey(id.UserID, id.ID));
        }

        /// <summary>
        /// Writes the ship key, the reward id and an optional sail key onto the ship identified by
        /// (user, id). Keys arrive as "shipKey&lt;TAB&gt;sailKey"; splitting an empty string still
        /// leaves one element, so pair[0] always exists.
        /// </summary>
        private static void OnSeaTag(ZRpc rpc, string rightId, long user, int id, string keys)
        {
            try
            {
                string[] pair = (keys ?? "").Split('\t');
                string shipKey = pair[0];
                string sailKey = pair.Length > 1 ? pair[1] : "";
                // The RPC carries the id as an int, and the unchecked cast restores the uint id
                // part even when the value is negative.
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(user, unchecked((uint)id))) : null;
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid())
                {
                    return;
                }
                // Claims ownership before writing the ZDO values.
                nv.ClaimOwnership();
                nv.GetZDO().Set(SeaWatch.ShipKeyHash, shipKey);
                nv.GetZDO().Set(SeaWatch.RewardKeyHash, rightId);
                if (!string.IsNullOrEmpty(sailKey))
                {
                    nv.GetZDO().Set(SeaWatch.SailKeyHash, sailKey);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: освящение корабля: " + e);
            }
        }


        private static readonly HashSet<string> WornSent = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The config text _forgeBonusByRank was last parsed from. It starts null, so the first
        /// call always parses.
        /// </summary>
        private static string _forgeBonusText;

        /// <summary>
        /// Returns 0 without a profile or connection, when crafting is disabled for the profile's
        /// craft, or when the prefab is unknown.
        /// </summary>
        internal static float ForgeBonus(string prefab)
        {
            ProfileView p = Profile;
            if (p == null || !Connected || !PluginConfig.CraftEnabled(p.Craft) || !ItemInfo.TryPrefab(prefab, out ItemDrop.ItemData item))
            {
                return 0f;
            }
            return Masterpieces.ForgeBonus(p.Craft, p.Rank, ItemInfo.KindOf(item), ForgeBonusByRank());
        }

        /// <summary>
        /// Re-parses only when the config text changes. The default array is used when the parsed
        /// list has a different length or any entry lies outside 0..PendingCap; for example, one
        /// entry of 51 rejects the whole list.
        /// </summary>
        private static int[] ForgeBonusByRank()
        {
            string text = PluginConfig.ForgeBonusByRank.Value ?? "";
            if (text != _forgeBonusText)
            {
                int[] parsed = PathSettings.ParseInts(text, PathSettings.DefaultForgeBonusByRank, "ForgeBonusByRank", new List<string>());
                if (parsed.Length != PathSettings.DefaultForgeBonusByRank.Length || parsed.Any(b => b < 0 || b > PendingCap))
                {
                    parsed = PathSettings.DefaultForgeBonusByRank;
                }
                _forgeBonusByRank = parsed;
                _forgeBonusText = text;
            }
            return _forgeBonusByRank;
        }

        public static void MarkChanged(Inventory inventory)
        {
            if (inventory != null)
            {
                InventoryChanged?.Invoke(inventory, null);
            }
        }

        /// <summary>
        /// Reads the server's craft result in package order. It applies the result to the crafted
        /// item if found, or parks it in Pending, and in both cases removes the seal and trophy and
        /// then refreshes the profile.
        /// </summary>
        private static void OnCrafted(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                string uid = pkg.ReadString();
                string stamp = pkg.ReadString();
                Grade grade = Grades.Parse(pkg.ReadString());
                Affix affix = Affixes.Parse(pkg.ReadString());
                // A value that does not parse leaves value at 0 instead of throwing.
                float.TryParse(pkg.ReadString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float value);
                string sealUid = pkg.ReadString();
                Affix affix2 = Affixes.Parse(pkg.ReadString());
                float.TryParse(pkg.ReadString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float value2);
                string name = pkg.ReadString();
                string trophy = pkg.ReadString();
                // A masterpiece result clears the profile's ready marker at once, before the
                // profile is refreshed.
                if (grade == Grade.Masterpiece && Profile != null)
                {
                    Profile.MasterpieceReady = "";
                }
                // If a seal was sent with this craft but the reply carries no seal uid, that seal
                // is marked as declined so SealFor stops offering it.
                if (SentSeals.TryGetValue(uid, out string sent))
                {
                    SentSeals.Remove(uid);
                    if (string.IsNullOrEmpty(sealUid))
                    {
                        RejectedSeals.Add(sent);
                    }
                }
                Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                ItemDrop.ItemData item = inv?.GetAllItems().FirstOrDefault(i => ItemKeys.GetUid(i.m_customData) == uid);
                if (item == null)
                {
                    // When Pending is full, the entry returned by Keys.First() is evicted to make
                    // room.
                    if (Pending.Count >= PendingCap)
                    {
                        Pending.Remove(Pending.Keys.First());
                    }
                    Pending[uid] = new PendingReply
                    {
                        Stamp = stamp, Grade = grade, Affix = affix, Value = value,
                        Affix2 = affix2, Value2 = value2, Name = name
                    };
                    Plugin.Log.LogWarning("Путь: изделие " + uid + " не найдено в инвентаре — ответ отложен до первого показа");
                    RemoveSeal(sealUid);
                    RemoveTrophy(trophy);
                    Request("profile", "");
                    return;
                }
                Pending.Remove(uid);
                WriteKeys(item, stamp, grade, affix, value, affix2, value2, name);
                ItemStats.FillDurability(item);
                MarkChanged(inv);
                RemoveSeal(sealUid);
                RemoveTrophy(trophy);
                Request("profile", "");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: ответ на создание: " + e);
            }
        }

        /// <summary>
        /// Applies a parked craft reply once the item shows up. Items already stamped are skipped,
        /// and the entry is removed before writing, so each reply is applied only once.
        /// </summary>
        public static void TryApplyPending(ItemDrop.ItemData item)
        {
            if (item == null || Pending.Count == 0 || ItemKeys.HasStamp(item.m_customData))
            {
                return;
            }
            string uid = ItemKeys.GetUid(item.m_customData);
            if (uid == null || !Pending.TryGetValue(uid, out PendingReply reply))
            {
                return;
            }
            Pending.Remove(uid);
            WriteKeys(item, reply.Stamp, reply.Grade, reply.Affix, reply.Value, reply.Affix2, reply.Value2, reply.Name);
            ItemStats.FillDurability(item);
            MarkChanged(Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null);
        }

        /// <summary>
        /// Masterpieces store both affixes and the name; other grades store only the first affix,
        /// ignoring affix2, value2 and name.
        /// </summary>
        private static void WriteKeys(ItemDrop.ItemData item, string stamp, Grade grade, Affix affix, float value,
            Affix affix2, float value2, string name)
        {
            if (grade == Grade.Masterpiece)
            {
                ItemKeys.WriteMasterpiece(item.m_customData, stamp, affix, value, affix2, value2, name);
                return;
            }
            ItemKeys.Write(item.m_customData, stamp, grade, affix, value);
        }

        /// <summary>
        /// Replaces the profile. The new reference makes TickRunes recompute its key, and a null
        /// result lets Tick resume polling.
        /// </summary>
        private static void OnProfile(ZRpc rpc, string text)
        {
            Profile = ProfileView.Parse(text);
        }

        private static void OnMessage(ZRpc rpc, string text)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }
    }
}
