/*
 * Runs the server half of the crafting path: it receives client RPCs, checks who sent them, and
 * hands each request to the shared PathState held in State. It then fans the results out as
 * private messages, center-screen announcements, seal and payout packages, profile refreshes and
 * world-chronicle entries. Tick drives the periodic work: it saves dirty state on a timer, scans
 * connected players, expires orders and delivers pending seals, payouts, titles and saga rewards.
 * State, its raft, cart and dome parts, and the saga reward ledger are loaded lazily from separate
 * config files. Each is written through a temporary file, and writing stops for any file that
 * failed to load, so a bad file on disk is never overwritten.
 */
using BepInEx;
using HarmonyLib;
using LanneRix.Core;
using Elralix.Chronicle;
using Elralix.Deeds;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// All members are static, so the loaded state, the caches and the per-peer sets below live for
    /// the whole server process and are shared by every RPC handler and by Tick.
    /// </summary>
    internal static class ServerSide
    {
        // Журнал выдач наград за полные саги:
        // <папка BepInEx>/config/elralix.Path.sagarewards.txt. Отдельно от PathState:
        // состояние модуля сбрасывается с его выключением, а выдача не должна
        // повторяться ни при перезапуске сервера, ни при переключении модулей.
        private static SagaRewardLedger _ledger;
        /// <summary>
        /// Holds the parse error of the ledger file once loading has failed; while it is non-null,
        /// no rewards are given and the ledger is never written.
        /// </summary>
        private static string _ledgerBroken;
        /// <summary>
        /// Config text that _rewardsMap was last parsed from; it starts as null, so the first call
        /// to SagaRewardMap always parses, even for an empty setting.
        /// </summary>
        private static string _rewardsText;
        private static Dictionary<int, List<string>> _rewardsMap = new Dictionary<int, List<string>>();
        private static bool _rewardsLogged;
        /// <summary>
        /// Set after the first reflection lookup of the enqueue method, so a missing rewards type
        /// is looked up only once per process.
        /// </summary>
        private static bool _rewardsResolved;
        /// <summary>
        /// Attaches the lookup that turns a prefab name into the item's shared name, falling back
        /// to the prefab string for unknown prefabs; State applies it to every newly loaded state.
        /// </summary>
        private static PathState Prepare(PathState state)
        {
            state.ItemName = delegate(string prefab)
            {
                ItemDrop.ItemData item;
                return ItemInfo.TryPrefab(prefab, out item) ? item.m_shared.m_name : prefab;
            };
            return state;
        }
        /// <summary>
        /// Parses an order number from client text with the invariant culture after trimming, so "
        /// 12 " gives 12; null, empty or non-numeric text such as "abc" gives 0.
        /// </summary>
        private static int OrderId(string arg)
        {
            int id;
            if (!int.TryParse((arg ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return 0;
            return id;
        }
        /// <summary>
        /// Handles an order-new request: it parses the argument, derives craft and tier from the
        /// item, and has State create the order. When an order comes back, it saves at once and
        /// bills the customer.
        /// </summary>
        private static void OrderNew(ZRpc rpc, ZNetPeer peer, string key, PathSettings s, string arg, long now)
        {
            string prefab; Grade grade; int coins; string note;
            if (!MasterOrders.TryParseNew(arg, out prefab, out grade, out coins, out note))
            {
                // The argument could not be parsed, so nothing is created; the reply asks the
                // player to update the add-on.
                Message(rpc, "Заказ не понят сервером: обновите «Путь».");
                return;
            }
            // These defaults stay in place when the prefab is not orderable, so State still
            // receives a craft of None and tier 1.
            Craft craft = Craft.None; int tier = 1;
            ItemDrop.ItemData item;
            if (ItemInfo.Orderable(prefab, out item))
            {
                craft = Crafts.Of(ItemInfo.KindOf(item));
                tier = ItemInfo.TierOf(item);
            }
            OrderRecord order;
            Message(rpc, State.OrderNew(s, key, peer.m_playerName, prefab, craft, tier, grade, coins, note, now, out order));
            if (order != null)
            {
                // The new order is written to disk before the bill goes out, so its id and token
                // exist on the server before the client can pay against them.
                SaveNow();
                // Счёт — лично заказчику: id и метка, по оплате они вернутся с монетами.
                rpc.Invoke("LanneRix_OrderBill", order.Id, order.Token, order.Coins);
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": заказ №" + order.Id + " " + prefab +
                    " от " + Grades.Name(grade) + " за " + coins + " — ждёт оплаты");
            }
        }
        /// <summary>
        /// Handles the client's payment report for an order; it needs both an id and a token, so a
        /// payment for an older order with a reused id but a different token falls into the default
        /// branch.
        /// </summary>
        private static void OrderPaid(ZRpc rpc, ZNetPeer peer, string key, PathSettings s, string arg, long now)
        {
            int id; string token;
            if (!MasterOrders.TryParsePaid(arg, out id, out token))
            {
                Plugin.Log.LogWarning("Путь: " + peer.m_playerName + " (" + key + ") прислал(а) оплату без номера и метки заказа «" + arg + "» — пропущено");
                return;
            }
            OrderPayment result;
            string text = State.OrderPaid(s, key, id, token, now, out result);
            // Only a payment that opened the order or became a refund changes state, so only these
            // two results force an immediate save.
            if (result == OrderPayment.Paid || result == OrderPayment.Refunded) SaveNow();
            switch (result)
            {
                case OrderPayment.Paid:
                    Message(rpc, text);
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": заказ №" + id + " оплачен");
                    break;
                case OrderPayment.Refunded:
                    Message(rpc, text);
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": оплата заказа №" + id + " пришла после срока — заказ не открыт, монеты вернутся выплатой");
                    break;
                case OrderPayment.NotAwaiting:
                    Message(rpc, text);
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": повторная оплата заказа №" + id + " — без изменений");
                    break;
                // Unknown, foreign or stale-token payments get neither a message nor the
                // acknowledgement below, because this branch returns early.
                default:
                    Plugin.Log.LogWarning("Путь: " + peer.m_playerName + " (" + key + ") прислал(а) оплату неизвестного, чужого или прежнего (другая метка) " +
                        "заказа №" + id + " — пропущено");
                    return;
            }
            // The acknowledgement goes out for Paid, Refunded and NotAwaiting alike, so a repeated
            // payment report is still confirmed to the client.
            rpc.Invoke("LanneRix_OrderPaidSeen", id, token);
            // A late payment is turned into a refund payout, which is pushed now instead of
            // waiting for the next player scan.
            if (result == OrderPayment.Refunded) SendPayouts(peer, key);
        }
        /// <summary>
        /// Confirms that the client has taken a payout: TakePayout matches the uid against this
        /// player's key and returns null when nothing matches, in which case nothing is saved or
        /// logged.
        /// </summary>
        private static void OnPayoutTaken(ZRpc rpc, string uid)
        {
            try
            {
                ZNetPeer peer; string key;
                if (!Identify(rpc, out peer, out key, false)) return;
                PayoutRecord paid = State.TakePayout(uid, key);
                if (paid != null)
                {
                    SaveNow();
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + " получил(а) " + paid.Coins + " монет за заказ №" + paid.Order + (paid.Refund ? " (возврат)" : ""));
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: выплата: " + e); }
        }
        /// <summary>
        /// Sends every payout State still lists for this key as one package each (uid, coins, order
        /// id, refund flag); the field order must match what the client reads. Rows keep being sent
        /// on every call until OnPayoutTaken confirms them.
        /// </summary>
        private static void SendPayouts(ZNetPeer peer, string key)
        {
            foreach (PayoutRecord row in State.PayoutsFor(key))
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(row.Uid);
                pkg.Write(row.Coins);
                pkg.Write(row.Order);
                pkg.Write(row.Refund);
                peer.m_rpc.Invoke("LanneRix_Payout", pkg);
            }
        }
        /// <summary>
        /// Sends payouts only when the player with this key is online; an offline player gets them
        /// from the next scan after joining.
        /// </summary>
        private static void SendPayoutsTo(string key)
        {
            ZNetPeer peer = PeerByKey(key);
            if (peer != null) SendPayouts(peer, key);
        }
        /// <summary>
        /// Delivers what an order completion produced: notes to the players involved, an optional
        /// deed, and the master's coins. It does nothing when the outcome carries no order.
        /// </summary>
        private static void DispatchOrder(PathSettings s, Outcome o, long now)
        {
            if (o.Order == null) return;
            foreach (KeyValuePair<string, string> note in o.Notes)
                Message(PeerByKey(note.Key)?.m_rpc, note.Value);
            // A deed tier of 0 or less means the completion earned no deed.
            if (o.OrderDeedTier > 0)
                PublishOrderDeed(s, o.Order, o.OrderDeedTier, now);
            // Монеты в выплату — мастеру.
            SendPayoutsTo(o.Order.DoneBy);
            Plugin.Log.LogInfo("Путь: заказ №" + o.Order.Id + " (" + o.Order.Prefab + ") выполнен: мастер " + o.Order.DoneBy +
                ", заказчик " + o.Order.Customer + ", " + o.Order.Coins + " монет, подвиг: " + (o.OrderDeedTier > 0 ? "да" : "нет"));
        }
        /// <summary>
        /// Publishes the order deed for the master. When the master has no profile, nothing
        /// happens.
        /// </summary>
        private static void PublishOrderDeed(PathSettings s, OrderRecord order, int tier, long now)
        {
            Profile master;
            if (!State.Profiles.TryGetValue(order.DoneBy, out master)) return;
            // The deed goes through DeedBus first; a result above 0 ends the method. When the
            // master has no character id, or the bus returns 0 or less, the deed falls back to
            // State.AdminDeed and is dispatched locally.
            if (master.PlayerId != 0 && DeedBus.Publish("order", "path:" + order.Id.ToString(CultureInfo.InvariantCulture),
                    tier, "victory", new long[] { master.PlayerId }, new string[] { master.Name },
                    delegate(string m) { Plugin.Log.LogWarning(m); }) > 0)
                return;
            Dispatch(State.AdminDeed(s, master, "order", tier, now));
        }
        /// <summary>
        /// Lets State expire overdue orders and sends each resulting note to its player if online;
        /// every note is logged either way.
        /// </summary>
        private static void ExpireOrders(PathSettings s, long now)
        {
            foreach (KeyValuePair<string, string> note in State.ExpireOrders(s, now))
            {
                Message(PeerByKey(note.Key)?.m_rpc, note.Value);
                Plugin.Log.LogInfo("Путь: " + note.Key + ": " + note.Value);
            }
        }
        public static string LedgerPath
        {
            get { return Path.Combine(Paths.ConfigPath, "elralix.Path.sagarewards.txt"); }
        }
        /// <summary>
        /// The ledger is loaded on first access; a broken file still yields an empty ledger object,
        /// with _ledgerBroken set.
        /// </summary>
        internal static SagaRewardLedger Ledger
        {
            get { if (_ledger == null) _ledger = LoadLedger(); return _ledger; }
        }
        /// <summary>
        /// Reading Ledger first forces the lazy load, so _ledgerBroken is up to date before it is
        /// returned.
        /// </summary>
        internal static string LedgerBroken { get { _ = Ledger; return _ledgerBroken; } }
        /// <summary>
        /// Returns the parsed saga reward setting, re-parsing and logging its warnings only when
        /// the config text has changed since the last call; a null setting counts as empty text.
        /// </summary>
        internal static Dictionary<int, List<string>> SagaRewardMap()
        {
            string text = PluginConfig.SagaFullRewards.Value ?? "";
            if (text != _rewardsText)
            {
                var warnings = new List<string>();
                _rewardsMap = SagaRewards.Parse(text, warnings);
                foreach (string w in warnings) Plugin.Log.LogWarning("Путь: настройки: " + w);
                _rewardsText = text;
            }
            return _rewardsMap;
        }
        /// <summary>
        /// Logs the reward setting and the ledger status once per process; calling LedgerBroken
        /// here is what first loads the ledger.
        /// </summary>
        private static void LogSagaRewardsOnce()
        {
            if (_rewardsLogged) return;
            _rewardsLogged = true;
            Dictionary<int, List<string>> map = SagaRewardMap();
            string ledger = LedgerBroken != null ? "журнал не прочитан — выдача остановлена" : "в журнале выдач " + Ledger.Entries.Count;
            Plugin.Log.LogInfo("Путь: награды за полные саги: " + SagaRewards.Describe(map) + "; " + ledger);
        }
        /// <summary>
        /// Offers rewards for finished sagas to one connected player. It stops when the module is
        /// disabled, the ledger is broken, the player has no bound character id, or no rewards are
        /// configured.
        /// </summary>
        private static void GiveSagaRewards(PathSettings s, ZNetPeer peer, string key, long now)
        {
            Profile profile;
            if (!s.Enabled || LedgerBroken != null) return;
            if (!State.Profiles.TryGetValue(key, out profile) || profile.PlayerId == 0) return;
            Dictionary<int, List<string>> rewards = SagaRewardMap();
            if (rewards.Count == 0) return;
            // The per-peer set handed to SagaRewards.Give as its record of attempts lasts only
            // while the peer stays connected, or until RetrySagaRewards clears it.
            HashSet<string> tried;
            if (!RewardTried.TryGetValue(peer.m_uid, out tried))
                RewardTried[peer.m_uid] = tried = new HashSet<string>(StringComparer.Ordinal);
            // The character id is copied into a local so the enqueue delegate closes over a plain
            // value rather than the profile.
            long playerId = profile.PlayerId;
            List<SagaRewardResult> results = SagaRewards.Give(profile, rewards, Ledger, delegate(SagaRewardDue d) { return EnqueueReward(playerId, d.RewardId, d.Reason); }, tried, now);
            foreach (SagaRewardResult rs in results)
            {
                SagaRewardDue due = rs.Due;
                // A failed enqueue is only logged; the reward is not written to the ledger here,
                // and the log says it will be tried again on the next join or restart.
                if (rs.Error != null)
                {
                    Plugin.Log.LogWarning("Путь: награда " + due.RewardId + " за сагу " + Sagas.Genitive(due.Tier) + " для " + profile.Name + " (" + profile.Key + ") не поставлена: " + rs.Error + "; повтор при следующем входе или перезапуске");
                    continue;
                }
                Message(peer.m_rpc, SagaRewards.Queued(due.Tier, RewardName(due.RewardId)));
                Plugin.Log.LogInfo("Путь: " + profile.Name + " (" + profile.Key + "): за полную сагу " + Sagas.Genitive(due.Tier) + " поставлена награда " + due.RewardId + " (" + due.Reason + ")");
            }
            // SaveLedger writes only if Give marked the ledger dirty.
            SaveLedger();
        }
        /// <summary>
        /// Drops attempt sets of peers that have disconnected, so a rejoining player starts with a
        /// fresh set. ToList copies the keys first because the dictionary is changed while it is
        /// being walked.
        /// </summary>
        private static void ForgetRewardTries()
        {
            RewardTried.Keys.Where(delegate(long uid) { return ZNet.instance.GetPeer(uid) == null; }).ToList().ForEach(delegate(long uid) { RewardTried.Remove(uid); });
        }
        /// <summary>
        /// Clears every attempt set, so the next scan retries rewards for all online players.
        /// </summary>
        internal static void RetrySagaRewards()
        {
            RewardTried.Clear();
        }
        /// <summary>
        /// Hands one reward to the external reward queue through reflection and returns that
        /// method's string result to SagaRewards.Give. A missing type or method, or an exception
        /// thrown inside it, becomes an error text instead.
        /// </summary>
        private static string EnqueueReward(long playerId, string rewardId, string reason)
        {
            if (!_rewardsResolved)
            {
                _rewardsResolved = true;
                Type t = AccessTools.TypeByName("EventRewards.ExternalRewards");
                // When the type is absent, _rewardEnqueue stays null for good, since
                // _rewardsResolved prevents another lookup.
                _rewardEnqueue = t == null ? null : AccessTools.Method(t, "Enqueue", new Type[] { typeof(long), typeof(string), typeof(string) });
            }
            if (_rewardEnqueue == null) return "нет Event Rewards (ExternalRewards.Enqueue)";
            try { return (string)_rewardEnqueue.Invoke(null, new object[] { playerId, rewardId, reason }); }
            catch (Exception e) { return "ошибка Event Rewards: " + (e.InnerException ?? e).Message; }
        }
        private static MethodInfo _rewardEnqueue;
        /// <summary>
        /// Looks up a readable reward name in the external catalog through reflection on every
        /// call; any missing piece, a false TryGet, an empty name or an exception falls back to the
        /// raw reward id.
        /// </summary>
        internal static string RewardName(string rewardId)
        {
            try
            {
                Type t = AccessTools.TypeByName("EventRewards.ServerCatalog");
                object catalog = t == null ? null : AccessTools.Property(t, "Current")?.GetValue(null, null);
                MethodInfo tryGet = catalog == null ? null : catalog.GetType().GetMethod("TryGet");
                if (tryGet != null)
                {
                    // The second slot receives TryGet's out argument after Invoke returns.
                    object[] args = new object[] { rewardId, null };
                    if ((bool)tryGet.Invoke(catalog, args) && args[1] != null)
                    {
                        string name = args[1].GetType().GetProperty("Name")?.GetValue(args[1], null) as string;
                        if (!string.IsNullOrWhiteSpace(name)) return name;
                    }
                }
            }
            catch (Exception) { }
            return rewardId;
        }
        /// <summary>
        /// A missing ledger file starts an empty ledger. A parse failure also returns an empty one,
        /// but _ledgerBroken then blocks both giving rewards and saving, so the file on disk is
        /// left as it was.
        /// </summary>
        private static SagaRewardLedger LoadLedger()
        {
            string path = LedgerPath;
            if (!File.Exists(path)) return new SagaRewardLedger();
            try { return SagaRewardLedger.Parse(File.ReadAllText(path)); }
            catch (Exception e)
            {
                _ledgerBroken = e.Message;
                Plugin.Log.LogError("Путь: журнал наград за саги не прочитан (" + e.Message + "); выдача наград за саги остановлена, файл не тронут");
                return new SagaRewardLedger();
            }
        }
        /// <summary>
        /// Maps a peer uid to the attempt set used by GiveSagaRewards; see ForgetRewardTries and
        /// RetrySagaRewards for when entries are removed.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> RewardTried = new Dictionary<long, HashSet<string>>();
        /// <summary>
        /// Writes the ledger through a temporary file, and only when it is loaded, readable and
        /// dirty. Dirty is cleared only after the write succeeds, so a failed write is repeated on
        /// the next call.
        /// </summary>
        private static void SaveLedger()
        {
            if (_ledgerBroken != null || _ledger == null || !_ledger.Dirty) return;
            try
            {
                string path = LedgerPath;
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, _ledger.Serialize());
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                _ledger.Dirty = false;
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: журнал наград за саги не сохранён: " + e.Message); }
        }
        /// <summary>
        /// Receives a finished deed for all its participants; ids and names are paired by index.
        /// Trial victories are counted first, then the general deed for each player, and everything
        /// is dispatched together.
        /// </summary>
        internal static void OnDeed(string kind, string id, int tier, string result, long[] ids, string[] names)
        {
            // Does nothing on a client, a listen server or while the main state is broken.
            if (!Active || BrokenReason != null) return;
            PathSettings s = Settings();
            long now = Now;
            DeedOutcome total = new DeedOutcome();
            // A non-null reason means this trial result is not counted; it is logged once for the
            // whole group, while TrialDeed is still called for every participant below.
            string ignored = Dome.Ignored(s, State.DomeOff, kind, id, result);
            if (ignored != null)
                Plugin.Log.LogWarning("Путь: победа в испытании " + id + " не засчитана (" + ids.Length + " участн.): " + ignored);
            DeedOutcome trials = new DeedOutcome();
            // Counts participants without a character id, but only for counted victories in one of
            // the two configured dome trials, so the warning below appears only where a missing id
            // actually costs a victory.
            int zeros = 0;
            for (int i = 0; i < ids.Length; i++)
            {
                if (ignored == null && kind == "trial" && result == "victory" &&
                    (id == s.DomeTrial || id == s.DomePlusTrial) && ids[i] == 0)
                    zeros++;
                trials.Add(State.TrialDeed(s, kind, id, result, ids[i], names[i], now));
            }
            if (zeros > 0)
                Plugin.Log.LogWarning("Путь: победа в испытании " + id + ": у " + zeros + " участн. нет ID персонажа — не засчитана им");
            if (trials.Dropped > 0) Plugin.Log.LogWarning("Путь: очередь побед над Келлом переполнена (PendingDeedsMax), вытеснено " + trials.Dropped);
            if (trials.Applied || trials.Queued)
                Plugin.Log.LogInfo("Путь: победа в испытании " + id +
                    " — участников " + ids.Length + ", засчитано: " + (trials.Applied ? "да" : "нет") +
                    ", в очереди: " + (trials.Queued ? "да" : "нет"));
            // The trial overflow has already been logged above; clearing it keeps the merge below
            // from repeating that count in the general overflow warning.
            trials.Dropped = 0;
            total.Add(trials);
            // Each participant gets their own State.OnDeed call, with the same kind, tier and
            // result.
            for (int i = 0; i < ids.Length; i++)
                total.Add(State.OnDeed(s, kind, tier, result, ids[i], names[i], now));
            Dispatch(total);
            if (total.Dropped > 0) Plugin.Log.LogWarning("Путь: очередь подвигов переполнена, вытеснено " + total.Dropped);
            if (total.Applied || total.Queued || total.Announcements.Count > 0)
                Plugin.Log.LogInfo("Путь: подвиг " + kind + " " + id + " ур. " + tier +
                    " — игроков " + ids.Length + ", засчитано: " + (total.Applied ? "да" : "нет") +
                    ", в очереди: " + (total.Queued ? "да" : "нет"));
        }
        /// <summary>
        /// Periodic pass over connected players, throttled by PlayerScanSeconds with a floor of 1
        /// second. With a setting of 0.2 the scan still runs at most once a second, and it is
        /// skipped entirely while the main state is broken.
        /// </summary>
        private static void ScanPlayers()
        {
            if (BrokenReason != null || Time.realtimeSinceStartup < _nextScan) return;
            _nextScan = Time.realtimeSinceStartup + Mathf.Max(1f, PluginConfig.PlayerScanSeconds.Value);
            EnsureRenownProvider();
            PathSettings s = Settings();
            long now = Now;
            // Overdue orders expire before the per-player pass, so their refunds can go out in the
            // same scan.
            ExpireOrders(s, now);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                try
                {
                    // Peers that have not finished joining, with no socket, name or character yet,
                    // are skipped until a later scan.
                    if (peer == null || peer.m_socket == null || string.IsNullOrEmpty(peer.m_playerName) || peer.m_characterID.IsNone())
                        continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    long playerId = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                    // Without a player id in the character ZDO the peer cannot be bound to a
                    // profile, so it waits for the next scan.
                    if (playerId == 0) continue;
                    string key = Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName);
                    DeedOutcome bound = State.BindPlayer(s, key, peer.m_playerName, playerId, now);
                    // A binding conflict is warned about only once per connection, because
                    // ConflictWarned.Add returns false for a uid that is already present.
                    if (bound.Conflict != "" && ConflictWarned.Add(peer.m_uid))
                        Plugin.Log.LogWarning("Путь: " + peer.m_playerName + " (" + key + ") прислал ID персонажа, привязанный к " + bound.Conflict + " — не принят");
                    Dispatch(bound);
                    // When runes have faded, the player gets the notes and a fresh profile, so the
                    // window does not keep showing runes that are gone.
                    List<string> fades = State.RuneNews(s, key);
                    if (fades.Count > 0)
                    {
                        foreach (string note in fades)
                            Message(peer.m_rpc, note);
                        peer.m_rpc.Invoke("LanneRix_Profile", ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
                        Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": " + string.Join("; ", fades));
                    }
                    SendSeals(peer, key);
                    GiveSagaRewards(s, peer, key, now);
                    // Монеты — и без запроса окна.
                    SendPayouts(peer, key);
                    // Each connection receives the current title table once; changes after that
                    // reach everyone through the broadcast below.
                    if (TitlesSent.Add(peer.m_uid))
                        peer.m_rpc.Invoke("LanneRix_Titles", _titles);
                }
                catch (Exception e) { Plugin.Log.LogError("Путь: обход игрока " + (peer?.m_playerName) + ": " + e); }
            }
            // Rebuilds the title table after the pass and sends it to every peer only when the
            // joined text differs from the last one sent.
            string titles = string.Join("\n", State.TitleTable());
            if (titles != _titles)
            {
                _titles = titles;
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                    p?.m_rpc?.Invoke("LanneRix_Titles", _titles);
            }
            // Drops uids of disconnected peers so these sets do not grow, and so a reconnecting
            // peer is treated as new.
            TitlesSent.RemoveWhere(delegate(long uid) { return ZNet.instance.GetPeer(uid) == null; });
            ConflictWarned.RemoveWhere(delegate(long uid) { return ZNet.instance.GetPeer(uid) == null; });
            ForgetRewardTries();
            SaveLedger();
        }
        /// <summary>
        /// Gives admin code access to the private dispatcher.
        /// </summary>
        internal static void DispatchAdmin(DeedOutcome o) { Dispatch(o); }
        /// <summary>
        /// Lists item prefabs that could serve as SealPrefab, sorted by text, one per line as
        /// prefab name, localized name and weight.
        /// </summary>
        internal static string SealCandidates()
        {
            List<string> found = new List<string>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                // A candidate must be a material, trophy or misc item, must not stack, must weigh
                // at most 1 and must not be consumable. A weight of 1.5 rules an item out; a
                // weight of 1 passes.
                if (sh.m_itemType != ItemDrop.ItemData.ItemType.Material &&
                    sh.m_itemType != ItemDrop.ItemData.ItemType.Trophy &&
                    sh.m_itemType != ItemDrop.ItemData.ItemType.Misc) continue;
                if (sh.m_maxStackSize != 1) continue;
                if (sh.m_weight > 1f) continue;
                if (sh.m_consumeStatusEffect != null) continue;
                string loc = Localization.instance != null ? Localization.instance.Localize(sh.m_name) : sh.m_name;
                const string FORMAT = "{0} ({1}, вес {2:0.##})";
                found.Add(string.Format(FORMAT, prefab.name, loc, sh.m_weight));
            }
            if (found.Count == 0) return "кандидатов нет";
            return "Кандидаты в SealPrefab:\n" + string.Join("\n", found.OrderBy(delegate(string x) { return x; }));
        }

        /// <summary>
        /// Delivers a deed outcome in a fixed order: private messages to online players,
        /// center-screen announcements to everyone, chronicle entries, immediate seal delivery,
        /// then profile refreshes for every changed key.
        /// </summary>
        private static void Dispatch(DeedOutcome o)
        {
            foreach (KeyValuePair<string, string> note in o.Messages)
                Message(PeerByKey(note.Key)?.m_rpc, note.Value);
            // Target 0 of the routed RPC sends the message to every peer.
            foreach (string text in o.Announcements)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "ShowMessage", (int)MessageHud.MessageType.Center, text);
                Plugin.Log.LogInfo("Путь: " + text);
            }
            // Новые ступени саг — в летопись мира.
            foreach (SagaChronicle c in o.Chronicle) WriteSagaChronicle(c);
            // Новая печать — игроку сразу, не на его следующем входе.
            foreach (SealRecord seal in o.Seals)
            {
                ZNetPeer peer = PeerByKey(seal.Owner);
                if (peer != null) SendSeals(peer, seal.Owner);
            }
            foreach (string key in o.ProfileChanged) SendProfile(key);
        }
        /// <summary>
        /// Pushes a freshly built profile to the player with this key if that player is online;
        /// otherwise it does nothing.
        /// </summary>
        internal static void SendProfile(string key)
        {
            ZNetPeer peer = PeerByKey(key);
            if (peer != null && peer.m_rpc != null)
            {
                PathSettings s = Settings();
                long now = Now;
                peer.m_rpc.Invoke("LanneRix_Profile", ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
            }
        }
        /// <summary>
        /// Sends every undelivered seal of the player as a package of uid, tier and prefab name.
        /// Nothing is sent while SealPrefab is empty or invalid, and a seal keeps being sent until
        /// the client confirms it through LanneRix_SealTaken.
        /// </summary>
        private static void SendSeals(ZNetPeer peer, string key)
        {
            string prefab = (PluginConfig.SealPrefab.Value ?? "").Trim();
            if (prefab == "" || !SealPrefabValid(prefab)) return;
            foreach (SealRecord seal in State.UndeliveredSeals(key))
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(seal.Uid);
                pkg.Write(seal.Tier);
                pkg.Write(prefab);
                peer.m_rpc.Invoke("LanneRix_Seal", pkg);
            }
        }
        /// <summary>
        /// The starting value -1 cannot equal a realtimeSinceStartup reading, so the first call
        /// always checks the prefab.
        /// </summary>
        private static float _sealCheckAt = -1f;
        private static bool _sealValid;
        private static bool _sealWarned;
        /// <summary>
        /// A seal prefab must exist in ObjectDB and have a maximum stack size of 1. A repeated call
        /// at the same realtimeSinceStartup reading reuses the last result, and the warning for an
        /// invalid prefab is logged only once per process.
        /// </summary>
        private static bool SealPrefabValid(string prefab)
        {
            if (_sealCheckAt == Time.realtimeSinceStartup) return _sealValid;
            _sealCheckAt = Time.realtimeSinceStartup;
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
            _sealValid = d != null && d.m_itemData.m_shared.m_maxStackSize == 1;
            if (!_sealValid && !_sealWarned)
            {
                _sealWarned = true;
                Plugin.Log.LogWarning("Путь: SealPrefab «" + prefab + "» не найден или стакается — печати не выдаются");
            }
            return _sealValid;
        }
        /// <summary>
        /// Marks a seal as delivered after the client reports taking it; MarkDelivered is given the
        /// sender's key, and only a true result is logged.
        /// </summary>
        private static void OnSealTaken(ZRpc rpc, string uid)
        {
            try
            {
                ZNetPeer peer; string key;
                if (Identify(rpc, out peer, out key) && State.MarkDelivered(uid, key))
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + " получил(а) печать " + uid);
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: печать: " + e); }
        }
        /// <summary>
        /// Adds one saga chronicle entry to this world's chronicle file; a failure is only logged
        /// as a warning, so it never interrupts the deed dispatch.
        /// </summary>
        private static void WriteSagaChronicle(SagaChronicle c)
        {
            try
            {
                ChronicleEntry e = new ChronicleEntry();
                e.Time = ZNet.instance.GetTimeSeconds();
                e.Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                e.Kind = "saga";
                // A quarry index of 0 or more uses that quarry kind's key, a sea saga uses "sea",
                // and any other saga uses the biome code of its tier.
                e.Id = c.Quarry >= 0 ? Quarry.Kinds[c.Quarry].Key : c.Sea ? "sea" : Sagas.BiomeCode(c.Tier);
                // Quarry entries record their tier, so tier 3 gives "tier3"; other sagas record
                // "full" or "passed".
                e.Result = c.Quarry >= 0 ? "tier" + c.Tier.ToString(CultureInfo.InvariantCulture)
                    : c.Full ? "full" : "passed";
                e.Players = new List<ChroniclePlayer> { new ChroniclePlayer(c.PlayerId, c.Name) };
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), e);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Путь: летопись не записана: " + ex.Message); }
        }
        /// <summary>
        /// Announces masterpiece texts to every peer and writes one chronicle entry for each
        /// masterpiece.
        /// </summary>
        private static void AnnounceMasterpieces(Outcome o)
        {
            foreach (string text in o.Announcements)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "ShowMessage",
                    (int)MessageHud.MessageType.Center, text);
                Plugin.Log.LogInfo("Путь: " + text);
            }
            foreach (MasterpieceChronicle m in o.Masterpieces)
                WriteMasterpieceChronicle(m);
        }
        /// <summary>
        /// Writes a masterpiece entry; when the crafter key has no profile, the entry carries
        /// character id 0 with the crafter's name.
        /// </summary>
        private static void WriteMasterpieceChronicle(MasterpieceChronicle m)
        {
            try
            {
                long crafterId = 0;
                Profile profile;
                if (State.Profiles.TryGetValue(m.CrafterKey, out profile)) crafterId = profile.PlayerId;
                ChronicleEntry e = new ChronicleEntry();
                e.Time = ZNet.instance.GetTimeSeconds();
                e.Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                e.Kind = "masterpiece";
                // The id joins the prefab and the given name with a colon, so each named piece
                // gets its own entry id.
                e.Id = m.Prefab + ":" + m.Name;
                e.Result = "victory";
                e.Players = new List<ChroniclePlayer> { new ChroniclePlayer(crafterId, m.CrafterName) };
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), e);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Путь: летопись Шедевра не записана: " + ex.Message); }
        }
        /// <summary>
        /// Key of the process-wide AppDomain data slot where the top-renown provider is published.
        /// </summary>
        public const string RenownKey = "elralix.Path.renown.v1";
        /// <summary>
        /// Publishes a delegate returning the top five renown lines in the shared AppDomain slot.
        /// Once a Func&lt;string[]&gt; is in the slot it is left untouched, and the delegate
        /// returns an empty array while the state is broken.
        /// </summary>
        private static void EnsureRenownProvider()
        {
            if (AppDomain.CurrentDomain.GetData(RenownKey) is Func<string[]>) return;
            AppDomain.CurrentDomain.SetData(RenownKey, new Func<string[]>(delegate()
            {
                return BrokenReason != null ? new string[0] : State.TopRenown(5).ToArray();
            }));
        }
        private static float _nextScan;
        /// <summary>
        /// Config text of the last parse; together with _unlocksChecked it decides whether
        /// BuildUnlockTable has to parse again.
        /// </summary>
        private static string _unlocksText;
        private static bool _unlocksChecked;
        private static List<BuildUnlock> _unlocks = new List<BuildUnlock>();
        /// <summary>
        /// Returns the build-unlock table, parsing again when the config text changes or when piece
        /// prefabs become available. At startup, with no ZNetScene, the text is parsed and its
        /// warnings are logged; once the scene exists, the same text is parsed once more without
        /// warnings, filtered down to real pieces, and logged.
        /// </summary>
        internal static List<BuildUnlock> BuildUnlockTable()
        {
            string text = PluginConfig.BuildUnlocks.Value ?? "";
            bool prefabsReady = ZNetScene.instance != null;
            // The cached table is kept when the text is unchanged and it has either been checked
            // against prefabs already or cannot be checked yet.
            if (text == _unlocksText && (_unlocksChecked || !prefabsReady)) return _unlocks;
            var warnings = new List<string>();
            // Passing null for the warnings when the text is unchanged keeps the parse warnings
            // from being logged twice.
            var parsed = BuildUnlocks.Parse(text, text == _unlocksText ? null : warnings);
            if (prefabsReady)
                parsed = BuildUnlocks.Known(parsed, IsPiecePrefab, warnings);
            foreach (string w in warnings) Plugin.Log.LogWarning("Путь: настройки: " + w);
            _unlocksText = text;
            _unlocksChecked = prefabsReady;
            _unlocks = parsed;
            if (prefabsReady)
                Plugin.Log.LogInfo("Путь: постройки по сагам: принято записей " + parsed.Count + " — " + BuildUnlocks.Describe(parsed) +
                    (parsed.Count == 0 ? " (все постройки открыты)" : ""));
            return _unlocks;
        }
        /// <summary>
        /// Tells whether a name belongs to a placeable piece prefab; it relies on
        /// ZNetScene.instance, so it is only called once BuildUnlockTable has found the scene
        /// ready.
        /// </summary>
        private static bool IsPiecePrefab(string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            return prefab != null && prefab.GetComponent<Piece>() != null;
        }
        /// <summary>
        /// Last title table sent to clients, as lines joined with newlines.
        /// </summary>
        private static string _titles = "";
        /// <summary>
        /// Peer uids that already received the title table on this connection.
        /// </summary>
        private static readonly HashSet<long> TitlesSent = new HashSet<long>();
        /// <summary>
        /// A single random source, shared by every OnCraft call.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Peer uids already warned about a character-id conflict on this connection.
        /// </summary>
        private static readonly HashSet<long> ConflictWarned = new HashSet<long>();

        public static string StatePath { get { return Path.Combine(Paths.ConfigPath, "elralix.Path.state.txt"); } }
        public static string RaftPath { get { return Path.Combine(Paths.ConfigPath, "elralix.Path.raft.txt"); } }
        /// <summary>
        /// Holds the parse error of the raft file; it stays null when the file is missing or was
        /// read without error.
        /// </summary>
        internal static string RaftBroken { get; private set; }
        public static string CartPath { get { return Path.Combine(Paths.ConfigPath, "elralix.Path.cart.txt"); } }
        // Свой файл и своя поломка — как у скупки плота.
        internal static string CartBroken { get; private set; }
        public static string DomePath { get { return Path.Combine(Paths.ConfigPath, "elralix.Path.dome.txt"); } }
        internal static string DomeBroken { get; private set; }
        public static string CustomsPath { get { return Path.Combine(Paths.ConfigPath, "elralix.Path.customs.txt"); } }
        /// <summary>
        /// The state is loaded and prepared on first access; a main file that cannot be parsed
        /// still yields an empty PathState, with _broken set.
        /// </summary>
        public static PathState State
        {
            get { return _state ?? (_state = Prepare(Load())); }
        }
        /// <summary>
        /// Reading State first guarantees that loading has happened before _broken is reported.
        /// </summary>
        public static string BrokenReason { get { _ = State; return _broken; } }
        private static PathState _state;
        private static float _nextSave;
        private static bool _checked;
        private static string _broken;
        /// <summary>
        /// True only on a dedicated server; deed handling depends on it.
        /// </summary>
        public static bool Active { get { return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated(); } }
        /// <summary>
        /// Registers the client-to-server RPCs on a new peer; the parameter types must match what
        /// the client sends, or the call is not matched.
        /// </summary>
        public static void Register(ZNetPeer peer)
        {
            peer.m_rpc.Register<string, string, string, string>("LanneRix_Craft", OnCraft);
            peer.m_rpc.Register<string>("LanneRix_SealTaken", OnSealTaken);
            peer.m_rpc.Register<string, int>("LanneRix_Upgrade", OnUpgrade);
            peer.m_rpc.Register<string>("LanneRix_Worn", OnWorn);
            peer.m_rpc.Register<string, string>("LanneRix_Request", OnRequest);
            peer.m_rpc.Register<string>("LanneRix_PayoutTaken", OnPayoutTaken);
            peer.m_rpc.Register<string, int, int>("LanneRix_Stack", OnStack);
        }
        /// <summary>
        /// Runs each frame-driven update. The one-time logs and the unlock table come first, then a
        /// timed save of dirty state, then the player scan and the sea and hunt ticks.
        /// </summary>
        public static void Tick()
        {
            LogTiersOnce();
            LogSagaRewardsOnce();
            BuildUnlockTable();
            // The first Tick forces the state to load; if it is broken, that first Tick stops
            // here, and later ticks rely on the broken checks inside Save and ScanPlayers.
            if (!_checked) { _checked = true; if (BrokenReason != null) return; }
            if (_broken == null && _state != null && _state.Dirty && Time.realtimeSinceStartup >= _nextSave)
                Save();
            ScanPlayers();
            SeaWatch.Tick();
            Hunt.Tick();
        }
        /// <summary>
        /// Saves dirty state at once instead of waiting for the SaveSeconds timer.
        /// </summary>
        public static void SaveNow()
        {
            if (_broken == null && _state != null && _state.Dirty) Save();
            SaveLedger();   // независим от «Пути»: журнал пишется и у выключенного модуля
        }
        /// <summary>
        /// Builds fresh settings from config on every call and attaches the current unlock table;
        /// config warnings are logged only the first time they appear in the process.
        /// </summary>
        internal static PathSettings Settings()
        {
            var warnings = new List<string>();
            PathSettings s = PluginConfig.Settings(warnings);
            s.BuildUnlocks = BuildUnlockTable();
            foreach (string w in warnings)
                if (Warned.Add(w)) Plugin.Log.LogWarning("Путь: настройки: " + w);
            return s;
        }
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Sends each chapter event to every peer as a center-screen message and logs it.
        /// </summary>
        internal static void Announce(IEnumerable<ChapterEvent> events)
        {
            foreach (ChapterEvent ev in events)
            {
                string text = PathTexts.Chapter(ev);
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "ShowMessage", (int)MessageHud.MessageType.Center, text);
                Plugin.Log.LogInfo("Путь: " + text);
            }
        }
        /// <summary>
        /// Current UTC time in Unix seconds; orders, payouts and periods all use this clock.
        /// </summary>
        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        private static long PeriodOf(PathSettings s, long now) { return Period.Of(now, s.ResetOffsetHours, s.ResetHours); }
        /// <summary>
        /// Loads the main state file first. A missing file gives a fresh state; a parse error sets
        /// _broken, leaves the file untouched and returns an empty state without reading the raft,
        /// cart or dome files.
        /// </summary>
        private static PathState Load()
        {
            string path = StatePath;
            if (!File.Exists(path)) return new PathState();
            PathState state;
            try { state = StateFile.Parse(File.ReadAllText(path)); }
            catch (Exception e)
            {
                _broken = e.Message;
                Plugin.Log.LogError("Путь: состояние не прочитано (" + e.Message + "); модуль остановлен, файл не тронут — исправьте или переименуйте его и перезапустите сервер");
                return new PathState();
            }
            // The three side files are applied to the state that was just parsed, each with its
            // own error handling.
            LoadRaft(state);
            LoadCart(state);
            LoadDome(state);
            return state;
        }
        // Плот грузится отдельно, и сломанный файл скупки не трогает учёт Пути.
        private static void LoadRaft(PathState state)
        {
            string path = RaftPath;
            if (!File.Exists(path)) return;
            try
            {
                var warnings = new List<string>();
                RaftFile.Apply(state, File.ReadAllText(path), warnings);
                foreach (string w in warnings) Plugin.Log.LogWarning("Путь: файл плота: " + w);
            }
            catch (Exception e)
            {
                // Marking the raft part off makes Save skip the raft file, so the unreadable file
                // stays as it is on disk.
                state.RaftOff = true;
                RaftBroken = e.Message;
                Plugin.Log.LogError("Путь: файл плота не прочитан (" + e.Message + "); права на плот, метры и титул выключены, файл не тронут — исправьте или переименуйте " + Path.GetFileName(path) + " и перезапустите сервер");
            }
        }
        // Телега грузится отдельно, как плот: битый файл не должен снимать
        // ни плот, ни учёт Пути, и наоборот.
        private static void LoadCart(PathState state)
        {
            string path = CartPath;
            if (!File.Exists(path)) return;
            try
            {
                var warnings = new List<string>();
                CartFile.Apply(state, File.ReadAllText(path), warnings);
                foreach (string w in warnings) Plugin.Log.LogWarning("Путь: файл телеги: " + w);
            }
            catch (Exception e)
            {
                state.CartOff = true;
                CartBroken = e.Message;
                Plugin.Log.LogError("Путь: файл телеги не прочитан (" + e.Message + "); право на телегу, метры, титул и проход порталов выключены, файл не тронут — исправьте или переименуйте " + Path.GetFileName(path) + " и перезапустите сервер");
            }
        }
        /// <summary>
        /// Loads the dome file in the same way as the raft and cart files; a failure turns the dome
        /// part off and records the reason in DomeBroken.
        /// </summary>
        private static void LoadDome(PathState state)
        {
            string path = DomePath;
            if (!File.Exists(path)) return;
            try
            {
                var warnings = new List<string>();
                DomeFile.Apply(state, File.ReadAllText(path), warnings);
                foreach (string w in warnings) Plugin.Log.LogWarning("Путь: файл купола: " + w);
            }
            catch (Exception e)
            {
                state.DomeOff = true;
                DomeBroken = e.Message;
                Plugin.Log.LogError("Путь: файл купола не прочитан (" + e.Message + "); победы над Келлом, право купола и освящение генераторов выключены, файл не тронут — исправьте или переименуйте " + Path.GetFileName(path) + " и перезапустите сервер");
            }
        }
        /// <summary>
        /// Writes the main state and every side file that is not turned off. The next timed save is
        /// scheduled before writing, with a floor of 1 second.
        /// </summary>
        private static void Save()
        {
            if (_broken != null) return;
            // The timer moves forward even when a write fails, so a failing disk is retried once
            // per interval and not on every frame.
            _nextSave = Time.realtimeSinceStartup + Mathf.Max(1, PluginConfig.SaveSeconds.Value);
            try
            {
                WriteAtomic(StatePath, StateFile.Serialize(_state));
                if (!_state.RaftOff)
                    WriteAtomic(RaftPath, RaftFile.Serialize(_state));
                if (!_state.CartOff)
                    WriteAtomic(CartPath, CartFile.Serialize(_state));
                if (!_state.DomeOff)
                    WriteAtomic(DomePath, DomeFile.Serialize(_state));
                // Dirty is cleared only after every write succeeded; an exception skips the
                // remaining files and leaves the state dirty for the next try.
                _state.Dirty = false;
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: состояние не сохранено: " + e.Message); }
        }
        /// <summary>
        /// Writes the text to path plus ".tmp" and then swaps it in, so an interrupted write leaves
        /// the previous file intact.
        /// </summary>
        private static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Finds the peer that owns this RPC connection and builds its profile key from host name
        /// and player name. It fails while the state is broken unless allowBroken is true, and it
        /// fails for peers without a socket or a name.
        /// </summary>
        private static bool Identify(ZRpc rpc, out ZNetPeer peer, out string key, bool allowBroken = false)
        {
            // The peer is looked up before the broken check, so callers that allow a broken state
            // still receive it.
            peer = ZNet.instance.GetPeers().FirstOrDefault(delegate(ZNetPeer p) { return p != null && p.m_rpc == rpc; });
            key = null;
            if (!allowBroken && BrokenReason != null) return false;
            if (peer == null || peer.m_socket == null || string.IsNullOrEmpty(peer.m_playerName)) return false;
            key = Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName);
            return true;
        }
        /// <summary>
        /// Finds the online peer whose host name and player name produce this key, or returns null;
        /// each call walks every connected peer.
        /// </summary>
        private static ZNetPeer PeerByKey(string key)
        {
            return ZNet.instance.GetPeers().FirstOrDefault(delegate(ZNetPeer p) { return p != null && p.m_socket != null && Profile.KeyOf(p.m_socket.GetHostName(), p.m_playerName) == key; });
        }
        /// <summary>
        /// Accepts exactly 32 hexadecimal characters; any other length, a non-hex character or null
        /// is rejected.
        /// </summary>
        private static bool ValidUid(string uid)
        {
            return uid != null && uid.Length == 32 && uid.All(Uri.IsHexDigit);
        }
        /// <summary>
        /// Ignores a null connection or empty text, which lets callers pass the result of
        /// PeerByKey(...)?.m_rpc for an offline player.
        /// </summary>
        internal static void Message(ZRpc rpc, string text)
        {
            if (rpc != null && !string.IsNullOrEmpty(text)) rpc.Invoke("LanneRix_Message", text);
        }
        /// <summary>
        /// Records a craft. The sender, the item uid and the prefab are checked first, then
        /// State.OnCraft decides grade, affixes and experience, and the result goes back to the
        /// client as LanneRix_Crafted.
        /// </summary>
        private static void OnCraft(ZRpc rpc, string uid, string prefab, string sealUid, string masterpiece)
        {
            try
            {
                ZNetPeer peer; string key;
                if (!Identify(rpc, out peer, out key)) return;
                if (!ValidUid(uid)) return;
                ItemDrop.ItemData item;
                if (!ItemInfo.TryPrefab(prefab, out item)) return;
                PathSettings s = Settings();
                long now = Now;
                // An empty seal uid becomes null, and only the exact text "1" asks for a
                // masterpiece.
                Outcome o = State.OnCraft(s, key, peer.m_playerName, uid, prefab,
                    ItemInfo.KindOf(item), ItemInfo.TierOf(item), PeriodOf(s, now), now, Rng,
                    string.IsNullOrEmpty(sealUid) ? null : sealUid, masterpiece == "1");
                if (!o.Accepted)
                {
                    if (o.Message != "") Message(rpc, o.Message);
                    return;
                }
                // Field order here is the wire format the client reads; values are written with
                // "R" and the invariant culture so that they parse back exactly.
                ZPackage pkg = new ZPackage();
                pkg.Write(uid);
                pkg.Write(o.Stamp);
                pkg.Write(Grades.Code(o.Grade));
                pkg.Write(Affixes.Code(o.Affix));
                pkg.Write(o.Value.ToString("R", CultureInfo.InvariantCulture));
                pkg.Write(o.SealUsed);
                pkg.Write(Affixes.Code(o.Affix2));
                pkg.Write(o.Value2.ToString("R", CultureInfo.InvariantCulture));
                pkg.Write(o.MasterpieceName ?? "");
                pkg.Write(o.Trophy ?? "");
                rpc.Invoke("LanneRix_Crafted", pkg);
                Message(rpc, o.Message);
                // Looks up the tier of the seal that was used; this relies on the seal record
                // still being in State.Seals.
                if (o.SealUsed != "") Message(rpc, PathTexts.SealUsed(State.Seals[o.SealUsed].Tier));
                Announce(o.Events);
                AnnounceMasterpieces(o);
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": " + prefab + " — " + Grades.Name(o.Grade) + " " + Affixes.Code(o.Affix) + ", +" + o.Xp + " опыта");
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: создание: " + e); }
        }
        /// <summary>
        /// Records an item upgrade; a level count outside 1 to 10 is clamped, so 0 becomes 1 and 25
        /// becomes 10. A rejected upgrade gets no reply.
        /// </summary>
        private static void OnUpgrade(ZRpc rpc, string prefab, int levels)
        {
            try
            {
                ZNetPeer peer; string key;
                if (!Identify(rpc, out peer, out key)) return;
                ItemDrop.ItemData item;
                if (!ItemInfo.TryPrefab(prefab, out item)) return;
                PathSettings s = Settings();
                Outcome o = State.OnUpgrade(s, key, peer.m_playerName, ItemInfo.KindOf(item), ItemInfo.TierOf(item), Mathf.Clamp(levels, 1, 10), PeriodOf(s, Now));
                if (o.Accepted)
                {
                    Message(rpc, o.Message);
                    Announce(o.Events);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: улучшение: " + e); }
        }
        /// <summary>
        /// Handles a report that a crafted item is being worn. Any order this completes is
        /// dispatched, and on acceptance the message goes to the crafter, found by CrafterKey, and
        /// not to the wearer.
        /// </summary>
        private static void OnWorn(ZRpc rpc, string uid)
        {
            try
            {
                ZNetPeer peer; string key;
                if (!Identify(rpc, out peer, out key)) return;
                if (!ValidUid(uid)) return;
                PathSettings s = Settings();
                long now = Now;
                Outcome o = State.OnWorn(s, uid, key, peer.m_playerName, PeriodOf(s, now), now);
                DispatchOrder(s, o, now);
                Announce(o.Events);
                if (o.Accepted) Message(PeerByKey(o.CrafterKey)?.m_rpc, o.Message);
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: надевание: " + e); }
        }
        /// <summary>
        /// Handles requests from the path window. Every action except cart-portal falls through to
        /// "profile", so the client gets a fresh profile after each change; unknown actions get no
        /// reply.
        /// </summary>
        private static void OnRequest(ZRpc rpc, string action, string arg)
        {
            try
            {
                ZNetPeer peer; string key;
                // A broken state is let through here so the player can be told why the window is
                // unavailable; automatic profile refreshes stay silent.
                if (!Identify(rpc, out peer, out key, true)) return;
                if (_broken != null)
                {
                    if (action != "profile" || arg != "auto") Message(rpc, "«Путь» временно недоступен: администратор чинит данные.");
                    return;
                }
                PathSettings s = Settings();
                long now = Now;
                switch (action)
                {
                    case "choose":
                    {
                        List<ChapterEvent> events;
                        Message(rpc, State.Choose(s, key, peer.m_playerName, Crafts.Parse(arg), now, out events));
                        Announce(events);
                        goto case "profile";
                    }
                    case "title":
                        Message(rpc, State.SetTitle(key, arg));
                        goto case "profile";
                    case "masterpiece":
                        Message(rpc, State.PrepareMasterpiece(s, key, peer.m_playerName, arg, now));
                        goto case "profile";
                    case "masterpiece-cancel":
                        Message(rpc, State.CancelMasterpiece(key));
                        goto case "profile";
                    case "rune-on":
                        Message(rpc, State.RuneOn(s, key, peer.m_playerName, arg, now));
                        goto case "profile";
                    case "rune-off":
                        Message(rpc, State.RuneOff(s, key, arg, now));
                        goto case "profile";
                    case "order-new":
                        OrderNew(rpc, peer, key, s, arg, now);
                        goto case "profile";
                    case "order-paid":
                        OrderPaid(rpc, peer, key, s, arg, now);
                        goto case "profile";
                    case "order-take":
                        Message(rpc, State.OrderTake(s, key, peer.m_playerName, OrderId(arg), now));
                        goto case "profile";
                    case "order-drop":
                        Message(rpc, State.OrderDrop(s, key, OrderId(arg), now));
                        goto case "profile";
                    case "order-cancel":
                        Message(rpc, State.OrderCancel(s, key, OrderId(arg), now));
                        // возврат сразу, а не на следующем входе в игру
                        SendPayouts(peer, key);
                        goto case "profile";
                    case "sea-consecrate":
                        SeaWatch.Consecrate(rpc, peer, key, arg);
                        goto case "profile";
                    case "quarry-death":
                        SeaWatch.DeathReport(peer, arg);
                        goto case "profile";
                    case "cart-consecrate":
                        CartWatch.Consecrate(rpc, peer, key, s, arg);
                        goto case "profile";
                    case "dome-consecrate":
                        DomeWatch.Consecrate(rpc, peer, key, s, arg);
                        goto case "profile";
                    // A portal request ends without a profile refresh.
                    case "cart-portal":
                        CartWatch.PortalRequest(rpc, peer, key, s, arg);
                        return;
                    case "profile":
                        rpc.Invoke("LanneRix_Profile", ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: запрос окна: " + e); }
        }
        private static bool _tiersLogged;
        /// <summary>
        /// Once the item and recipe lists have loaded, logs the crafted items per tier 1 to 7,
        /// which items are tier 1, and which recipe materials have no known tier. It then logs
        /// stack recipes through LogStacks.
        /// </summary>
        private static void LogTiersOnce()
        {
            // Until both lists are filled, this check runs again on every Tick; afterwards
            // _tiersLogged stops it.
            if (_tiersLogged || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0 ||
                ObjectDB.instance.m_recipes.Count == 0) return;
            _tiersLogged = true;
            int[] counts = new int[8];
            List<string> tierOne = new List<string>();
            var unknownCount = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, List<string>> unknown = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || ItemInfo.KindOf(drop.m_itemData) == ItemKind.None) continue;
                if (ObjectDB.instance.GetRecipe(drop.m_itemData) == null) continue;
                int tier = ItemInfo.TierOf(drop.m_itemData);
                counts[tier]++;
                Recipe recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
                if (recipe.m_resources != null)
                {
                    // Counts each unknown material once per item, even when a recipe lists it
                    // twice.
                    var seenIngredients = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Piece.Requirement resource in recipe.m_resources)
                    {
                        if (resource == null || resource.m_resItem == null) continue;
                        string material = resource.m_resItem.gameObject.name;
                        if (Tiers.IsKnown(material) || !seenIngredients.Add(material)) continue;
                        List<string> examples;
                        if (!unknown.TryGetValue(material, out examples))
                        {
                            examples = new List<string>();
                            unknown[material] = examples;
                            unknownCount[material] = 0;
                        }
                        unknownCount[material]++;
                        examples.Add(prefab.name);
                    }
                }
                if (tier == 1) tierOne.Add(prefab.name);
            }
            Plugin.Log.LogInfo("Путь: изделий по уровням 1–7: " + string.Join(", ", counts.Skip(1).Select(delegate(int c) { return c.ToString(CultureInfo.InvariantCulture); })) +
                "; уровень 1: " + string.Join(", ", tierOne));
            List<string> unknownMaterials = new List<string>(unknownCount.Keys);
            // Orders materials by how many items use them, most first, and breaks ties by ordinal
            // name. With A in 5 items, B in 5 and C in 2, the order is A, B, C.
            unknownMaterials.Sort(delegate(string a, string b)
            {
                int byCount = unknownCount[b].CompareTo(unknownCount[a]);
                return byCount == 0 ? string.CompareOrdinal(a, b) : byCount;
            });
            var unknownList = new List<string>();
            foreach (string material in unknownMaterials)
                unknownList.Add(material + " (" + unknownCount[material].ToString(CultureInfo.InvariantCulture) + ": " + string.Join(", ", unknown[material].Take(3).ToArray()) + ")");
            Plugin.Log.LogInfo("Путь: материалы без уровня (изделий): " + (unknownList.Count == 0 ? "нет" : string.Join(", ", unknownList)));
            LogStacks();
        }
        /// <summary>
        /// Records a batch of stack crafting. The tier from the server table always wins over the
        /// client's; a different client value is only logged.
        /// </summary>
        private static void OnStack(ZRpc rpc, string prefab, int batches, int tier)
        {
            try
            {
                ZNetPeer peer; string key;
                if (!Identify(rpc, out peer, out key)) return;
                ItemKind kind; int serverTier;
                if (!ItemInfo.TryStackRecipe(prefab, out kind, out serverTier)) return;
                if (tier != serverTier)
                    Plugin.Log.LogWarning("Путь: " + peer.m_playerName + ": " + prefab + " — клиент прислал уровень " + tier +
                        ", по таблице сервера " + serverTier + "; взят серверный");
                // Batches outside 1 to 10 are clamped, so a request for 40 counts as 10.
                batches = Mathf.Clamp(batches, 1, Stacks.MaxBatches);
                PathSettings s = Settings();
                long now = Now;
                Outcome o = State.OnStack(s, key, peer.m_playerName, prefab, kind, serverTier, batches, PeriodOf(s, now));
                if (!o.Accepted) return;
                Message(rpc, o.Message);
                Announce(o.Events);
                rpc.Invoke("LanneRix_Profile", ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": " + prefab + " ×" + batches + " — +" + o.Xp + " опыта");
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: стопки: " + e); }
        }
        /// <summary>
        /// Counts enabled stack recipes per tier: ammo in the first column and every other stack
        /// kind in the second. It also lists the distinct materials that have no known tier.
        /// </summary>
        private static void LogStacks()
        {
            int[] counts = new int[8];
            int[] helperCounts = new int[8];
            SortedSet<string> unknown = new SortedSet<string>(StringComparer.Ordinal);
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled) continue;
                switch (ItemInfo.StackKindOf(recipe))
                {
                    case ItemKind.None: continue;
                    case ItemKind.Ammo: counts[ItemInfo.TierOfRecipe(recipe)]++; break;
                    default: helperCounts[ItemInfo.TierOfRecipe(recipe)]++; break;
                }
                if (recipe.m_resources != null)
                    foreach (Piece.Requirement resource in recipe.m_resources)
                        if (resource != null && resource.m_resItem != null &&
                            !Tiers.IsKnown(resource.m_resItem.gameObject.name))
                            unknown.Add(resource.m_resItem.gameObject.name);
            }
            Plugin.Log.LogInfo("Путь: рецепты стопок по уровням 1–7 — Оружейник: " + string.Join(", ", counts.Skip(1).Select(delegate(int c) { return c.ToString(CultureInfo.InvariantCulture); })) + "; Знахарь: " +
                string.Join(", ", helperCounts.Skip(1).Select(delegate(int c) { return c.ToString(CultureInfo.InvariantCulture); })) +
                "; материалы без уровня: " + (unknown.Count == 0 ? "нет" : string.Join(", ", unknown)));
        }
    }
}
