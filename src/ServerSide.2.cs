/*
 * Runs the server side of the mod, on a dedicated server only. It lazily loads two files: a state
 * file (PathState) and a separate saga-reward ledger. It receives client RPCs for crafts,
 * upgrades, worn items, stacks, window requests and seal or payout confirmations, and hands each
 * one to PathState for the rules. The results go back out as messages, server-wide announcements,
 * chronicle entries, seals, payouts and profile snapshots. Tick drives the periodic work: one-time
 * diagnostic logs, throttled state saves, and a player scan that binds peers to character ids and
 * resends whatever is still undelivered. Both files are written through a temp file, and a file
 * that fails to parse sets a broken reason that blocks writes to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
using HarmonyLib;
using LanneRix.Core;
using Elralix.Deeds;
using Elralix.Chronicle;

namespace LanneRix
{
    internal static class ServerSide
    {
        // -------------------------------------------------------------------
        // Сагные награды. Награда выдаётся как одноразовая — она идёт в Event Rewards,
        // и запись в журнале ставится только после подтверждения, иначе повторится
        // при следующем заходе.
        // -------------------------------------------------------------------
        private static SagaRewardLedger _ledger;
        /// <summary>
        /// Set only by LoadLedger when the ledger file exists but cannot be parsed. While it is
        /// non-null, GiveSagaRewards and SaveLedger return at once, so the file on disk is never
        /// rewritten.
        /// </summary>
        private static string _ledgerBroken;
        /// <summary>
        /// The config text that _rewardsMap was last parsed from. SagaRewardMap compares against it
        /// so parsing and warning output happen only when the configured string changes.
        /// </summary>
        private static string _rewardsText;
        private static Dictionary<int, List<string>> _rewardsMap = new Dictionary<int, List<string>>();
        /// <summary>
        /// Guards LogSagaRewardsOnce, so the reward summary is logged a single time per process.
        /// </summary>
        private static bool _rewardsLogged;
        /// <summary>
        /// Keyed by peer uid (one connection). Each value is the set handed to SagaRewards.Give as
        /// its "tried" memory. ForgetRewardTries drops sets for peers that have left, and
        /// RetrySagaRewards empties the whole dictionary.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> RewardTried = new Dictionary<long, HashSet<string>>();

        /// <summary>Журнал выдач рядом с состоянием, внутри конфига игры (переживает обновление модуля).</summary>
        public static string LedgerPath
        {
            // Resolved under the BepInEx config directory, next to the state file built by
            // StatePath.
            get { return Path.Combine(Paths.ConfigPath, "elralix.Path.sagarewards.txt"); }
        }

        internal static SagaRewardLedger Ledger
        {
            // Loads on first access and caches the result. LoadLedger may set _ledgerBroken as a
            // side effect, which is why anything reading that flag goes through this property
            // first.
            get { return _ledger ?? (_ledger = LoadLedger()); }
        }
        /// <summary>Ошибка журнала выплат; выдача останавливается, нужен выбор админа.</summary>
        internal static string LedgerBroken
        {
            // The discarded read of Ledger forces the lazy load, so the returned reason already
            // reflects the file on disk even if nothing had touched the ledger before.
            get { var x = Ledger; return _ledgerBroken; }
        }

        /// <summary>Карта уровень → ресурсы награды, из конфига. При ошибке пишет в лог.</summary>
        internal static Dictionary<int, List<string>> SagaRewardMap()
        {
            // A null config value is treated as an empty string. Because _rewardsText starts as
            // null, the first call parses even an empty setting once, then caches it.
            string text = PluginConfig.SagaFullRewards.Value ?? "";
            if (text != _rewardsText)
            {
                List<string> warnings = new List<string>();
                // SagaRewards.Parse fills the warnings list instead of throwing. Each warning is
                // written to the log only on the pass where the text changed.
                _rewardsMap = SagaRewards.Parse(text, warnings);
                foreach (string w in warnings)
                    Plugin.Log.LogWarning("Путь: настройки: " + w);
                // The cache key is updated after the parse, so the next call with the same text
                // returns _rewardsMap without reparsing.
                _rewardsText = text;
            }
            return _rewardsMap;
        }

        private static void LogSagaRewardsOnce()
        {
            // Called from every Tick. The flag is set before the work, so the summary is attempted
            // exactly once even if something below throws.
            if (_rewardsLogged) return;
            _rewardsLogged = true;
            Dictionary<int, List<string>> map = SagaRewardMap();
            // Reading LedgerBroken loads the ledger here if nothing has yet, so the count shown
            // comes from the file actually read.
            string ledger = LedgerBroken != null
                ? "журнал не прочитан — выдача остановлена"
                : "в журнале выдач " + Ledger.Entries.Count;
            Plugin.Log.LogInfo("Путь: награды за полные саги: " + SagaRewards.Describe(map) + "; " + ledger);
        }

        /// <summary>Ставит одноразовую награду за полную сагу. Запись в журнал сразу
        /// гасит повтор после перезапуска.</summary>
        private static void GiveSagaRewards(PathSettings s, ZNetPeer peer, string key, long now)
        {
            // Rewards stop entirely when the feature is disabled or the ledger could not be read.
            // The second case leaves the ledger file for an admin to resolve.
            if (!s.Enabled || LedgerBroken != null) return;
            Profile profile;
            // A profile must exist for the key and carry a nonzero PlayerId, because the reward is
            // enqueued against that character id. A peer not yet bound by ScanPlayers is skipped
            // until a later scan.
            if (!State.Profiles.TryGetValue(key, out profile) || profile.PlayerId == 0) return;
            Dictionary<int, List<string>> map = SagaRewardMap();
            // With no configured rewards nothing is given, and SaveLedger is not reached from
            // here.
            if (map.Count == 0) return;
            HashSet<string> tried;
            // Creates this connection's tried set on first use with ordinal string comparison. The
            // same set object is then reused on later scans until it is forgotten or cleared.
            if (!RewardTried.TryGetValue(peer.m_uid, out tried))
                RewardTried[peer.m_uid] = tried = new HashSet<string>(StringComparer.Ordinal);
            // Copied into a local so the lambda below captures the id value rather than the
            // profile.
            long playerId = profile.PlayerId;
            // SagaRewards.Give receives the enqueue callback and yields one result per reward it
            // handled. A result whose Error is non-null is logged and skipped, and every other
            // result is announced to the player.
            foreach (SagaRewardResult r in SagaRewards.Give(profile, map, Ledger,
                d => EnqueueReward(playerId, d.RewardId, d.Reason), tried, now))
            {
                SagaRewardDue d = r.Due;
                if (r.Error != null)
                {
                    Plugin.Log.LogWarning("Путь: награда " + d.RewardId + " за сагу " + Sagas.Genitive(d.Tier)
                        + " для " + profile.Name + " (" + profile.Key + ") не поставлена: " + r.Error
                        + "; повтор при следующем входе или перезапуске");
                    // On error the player gets no message; only the server log records the
                    // failure.
                    continue;
                }
                // The player sees the catalog name from RewardName when one is available,
                // otherwise the raw reward id.
                Message(peer.m_rpc, SagaRewards.Queued(d.Tier, RewardName(d.RewardId)));
                Plugin.Log.LogInfo("Путь: " + profile.Name + " (" + profile.Key + "): за полную сагу "
                    + Sagas.Genitive(d.Tier) + " поставлена награда " + d.RewardId + " (" + d.Reason + ")");
            }
            // Saves once after the loop. SaveLedger writes only when the ledger is marked Dirty,
            // so a pass that changed nothing touches no file.
            SaveLedger();
        }

        /// <summary>Убирает память о тех, кого уже нет на сервере.</summary>
        private static void ForgetRewardTries()
        {
            // Removes the set of every uid that ZNet no longer knows as a peer. The keys are
            // copied into a new list first, so removing entries does not disturb an enumeration of
            // the dictionary itself.
            new List<long>(RewardTried.Keys)
                .Where(u => ZNet.instance.GetPeer(u) == null).ToList()
                .ForEach(u => RewardTried.Remove(u));
        }

        /// <summary>Сброс попыток для входящих: обновили конфиг или EventRewards — проверки снова</summary>
        internal static void RetrySagaRewards()
        {
            // With every tried set gone, the next scan evaluates rewards afresh for each online
            // peer.
            RewardTried.Clear();
        }

        /// <summary>
        /// Cached reflection target for the static Enqueue method. It is null when the type or
        /// method was not found.
        /// </summary>
        private static MethodInfo _rewardEnqueue;
        /// <summary>
        /// Marks that the reflection lookup has been done. After the first call it is not repeated,
        /// even when the lookup found nothing.
        /// </summary>
        private static bool _rewardsResolved;

        /// <summary>Event Rewards.ExternalRewards.Enqueue — статический, поиск сборок один раз.</summary>
        private static string EnqueueReward(long playerId, string rewardId, string reason)
        {
            if (!_rewardsResolved)
            {
                _rewardsResolved = true;
                // AccessTools.TypeByName searches the loaded assemblies by full type name and
                // returns null when no match is found.
                Type t = AccessTools.TypeByName("EventRewards.ExternalRewards");
                // The signature must be exactly (long, string, string). A method of the same name
                // with other parameter types leaves _rewardEnqueue null.
                _rewardEnqueue = t == null ? null : AccessTools.Method(t, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
            }
            // Returns a description instead of throwing, so the caller sees it as a failure text.
            if (_rewardEnqueue == null) return "нет Event Rewards (ExternalRewards.Enqueue)";
            try
            {
                // The target is null because the method is static. The argument order must match
                // the signature resolved above.
                return (string)_rewardEnqueue.Invoke(null, new object[] { playerId, rewardId, reason });
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps exceptions thrown by the called method in a
                // TargetInvocationException. Taking InnerException when present reports the real
                // cause.
                return "ошибка Event Rewards: " + (e.InnerException ?? e).Message;
            }
        }

        /// <summary>Название награды для оповещения: из каталога Event Rewards, иначе сама строка.</summary>
        internal static string RewardName(string rewardId)
        {
            // Every step is a reflection lookup that may find nothing. Any failure, including an
            // exception, falls through to returning the id itself.
            try
            {
                Type catalog = AccessTools.TypeByName("EventRewards.ServerCatalog");
                // Reads a static Current property from the catalog type. It yields null when the
                // type, the property or its value is missing.
                object current = catalog == null ? null : AccessTools.Property(catalog, "Current")?.GetValue(null, null);
                MethodInfo tryGet = current == null
                    ? null
                    : current.GetType().GetMethod("TryGet");
                if (tryGet != null)
                {
                    // The second slot stands for TryGet's out parameter; through reflection, the
                    // found value is written back into args[1].
                    object[] args = { rewardId, null };
                    if ((bool)tryGet.Invoke(current, args) && args[1] != null)
                    {
                        // The reward object's Name property is read by reflection. A missing
                        // property, a non-string value or a blank name falls back to the id.
                        string name = args[1].GetType().GetProperty("Name")?.GetValue(args[1], null) as string;
                        if (!string.IsNullOrWhiteSpace(name)) return name;
                    }
                }
            }
            catch (Exception) { }
            return rewardId;
        }

        private static SagaRewardLedger LoadLedger()
        {
            string path = LedgerPath;
            // A missing file is not an error: an empty ledger is used, and the first save creates
            // the file.
            if (!File.Exists(path)) return new SagaRewardLedger();
            try
            {
                return SagaRewardLedger.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // Recording the message marks the ledger broken. From then on neither
                // GiveSagaRewards nor SaveLedger touches the file.
                _ledgerBroken = ex.Message;
                Plugin.Log.LogError("Путь: журнал наград за саги не прочитан (" + ex.Message
                    + "); выдача наград за саги остановлена, файл не тронут");
                // An empty ledger is still returned so Ledger never yields null. The broken flag,
                // not this object, is what blocks use.
                return new SagaRewardLedger();
            }
        }

        private static void SaveLedger()
        {
            // A ledger that could not be read is never overwritten.
            if (_ledgerBroken != null) return;
            SagaRewardLedger ledger = _ledger;
            // Uses the field rather than the Ledger property, so saving never triggers a load. If
            // nothing was loaded there is nothing to write.
            if (ledger == null || !ledger.Dirty) return;
            try
            {
                string path = LedgerPath;
                string tmp = path + ".tmp";
                // Writes to a sibling .tmp file first, so a failure mid-write leaves the existing
                // ledger intact.
                File.WriteAllText(tmp, ledger.Serialize());
                // File.Replace swaps the temp file in over an existing target, with no backup when
                // the third argument is null. File.Move covers the first save, because Replace
                // needs the destination to exist.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Dirty is cleared only after the file is in place. After a failed write the
                // ledger stays dirty, and the next save call tries again.
                ledger.Dirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Путь: журнал наград за саги не сохранён: " + ex.Message);
            }
        }

        /// <summary>Подвиги из Elralix.Deeds. Сводка сервера для Эха уже обновлена в Plugin.OnDeed.</summary>
        internal static void OnDeed(string kind, string id, int tier, string result, long[] ids, string[] names)
        {
            // Deeds are ignored when the server is not dedicated or the state file is broken.
            if (!Active || BrokenReason != null) return;
            PathSettings s = Settings();
            long now = Now;
            DeedOutcome total = new DeedOutcome();
            // ids and names are parallel arrays read by the same index, so names must have at
            // least as many entries as ids.
            for (int i = 0; i < ids.Length; i++)
                total.Add(State.OnDeed(s, kind, tier, result, ids[i], names[i], now));
            Dispatch(total);
            // Dropped counts entries pushed out of the deed queue. They are only reported here,
            // not retried.
            if (total.Dropped > 0)
                Plugin.Log.LogWarning("Путь: очередь подвигов переполнена, вытеснено " + total.Dropped);
            // Logs only when the deed changed something, counted for someone, or produced an
            // announcement.
            if (total.Applied || total.Queued || total.Announcements.Count > 0)
                Plugin.Log.LogInfo("Путь: подвиг " + kind + " " + id + " ур. " + tier + " — игроков "
                    + ids.Length + ", засчитано: " + (total.Applied ? "да" : "нет")
                    + ", в очереди: " + (total.Queued ? "да" : "нет"));
        }

        /// <summary>
        /// realtimeSinceStartup value before which ScanPlayers does nothing.
        /// </summary>
        private static float _nextScan;

        /// <summary>Связывает ключи игроков с id персонажей и досылает накопившееся: руны, печати,
        /// награды, выплаты, титулы. Дорого, поэтому раз в несколько секунд.</summary>
        private static void ScanPlayers()
        {
            // Both the throttle and a broken state skip the scan. A broken state skips it on every
            // call.
            if (BrokenReason != null || Time.realtimeSinceStartup < _nextScan) return;
            // The interval has a floor of one second. For example, a configured 0 or 0.3 still
            // spaces scans 1 s apart.
            _nextScan = Time.realtimeSinceStartup + Mathf.Max(1f, PluginConfig.PlayerScanSeconds.Value);
            // Reinstalls the renown provider on each scan if no provider is present in the
            // AppDomain.
            EnsureRenownProvider();
            PathSettings s = Settings();
            long now = Now;
            // Order expiry runs before the per-peer loop, so expiry notices reach online players
            // before their payouts are sent.
            ExpireOrders(s, now);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                try
                {
                    // Peers without a socket, a player name or a spawned character are skipped
                    // until a later scan.
                    if (peer?.m_socket == null || string.IsNullOrEmpty(peer.m_playerName)
                        || peer.m_characterID.IsNone()) continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    // The player id is read from the character's ZDO. It is 0 when the ZDO is not
                    // available, and that peer is skipped this time.
                    long pid = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                    if (pid == 0) continue;
                    // The profile key is built from the socket host name and the player name, the
                    // same way Identify and PeerByKey build it.
                    string key = Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName);
                    DeedOutcome bind = State.BindPlayer(s, key, peer.m_playerName, pid, now);
                    // A non-empty Conflict names the profile that already owns this character id.
                    // ConflictWarned limits the warning to once per connection.
                    if (bind.Conflict != "" && ConflictWarned.Add(peer.m_uid))
                        Plugin.Log.LogWarning("Путь: " + peer.m_playerName + " (" + key
                            + ") прислал ID персонажа, привязанный к " + bind.Conflict + " — не принят");
                    Dispatch(bind);
                    // Rune news is delivered as messages. A fresh profile snapshot is sent only
                    // when there is at least one new entry.
                    List<string> added = State.RuneNews(s, key);
                    if (added.Count > 0)
                    {
                        foreach (string m in added) Message(peer.m_rpc, m);
                        peer.m_rpc.Invoke("LanneRix_Profile",
                            ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
                        Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": " + string.Join("; ", added));
                    }
                    // Seals still undelivered are resent on every scan until the client confirms
                    // each one.
                    SendSeals(peer, key);
                    // Награды за полные саги после печатей: награда и печать — разные каналы,
                    // подтверждения не связаны; при отказе claim остаётся непомеченным и повторится
                    GiveSagaRewards(s, peer, key, now);
                    SendPayouts(peer, key);
                    // Each connection receives the titles table once. Later changes reach everyone
                    // through the broadcast after the loop.
                    if (TitlesSent.Add(peer.m_uid))
                        peer.m_rpc.Invoke("LanneRix_Titles", _titles);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Путь: обход игрока " + peer?.m_playerName + ": " + ex);
                }
            }
            // The table is rebuilt on every scan but sent to all peers only when its joined text
            // differs from the last one sent.
            string table = string.Join("\n", State.TitleTable());
            if (table != _titles)
            {
                _titles = table;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    peer?.m_rpc?.Invoke("LanneRix_Titles", _titles);
            }
            // Forgets uids that are no longer connected, so a reconnect gets titles again and a
            // fresh conflict warning.
            TitlesSent.RemoveWhere(uid => ZNet.instance.GetPeer(uid) == null);
            ConflictWarned.RemoveWhere(uid => ZNet.instance.GetPeer(uid) == null);
            ForgetRewardTries();
            // Saves any ledger entries made during the loop; SaveLedger writes only a dirty
            // ledger.
            SaveLedger();
        }

        /// <summary>Админские команды должны вести себя как обычный подвиг</summary>
        internal static void DispatchAdmin(DeedOutcome o)
        {
            // Sends an admin-issued outcome through the same Dispatch path as a real deed.
            Dispatch(o);
        }

        // -------------------------------------------------------------------
        // Печати. Префаб берётся из конфига и проверяется — предмет не должен стакаться.
        // -------------------------------------------------------------------
        private static float _sealCheckAt = -1f;
        /// <summary>
        /// Result of the last prefab check, returned while _sealCheckAt still equals the current
        /// realtimeSinceStartup.
        /// </summary>
        private static bool _sealValid = false;
        /// <summary>
        /// Limits the invalid-prefab warning to once per process.
        /// </summary>
        private static bool _sealWarned = false;

        /// <summary>Для команды админа: имена и ярлыки предметов, подходящих для SealPrefab.
        /// Кандидаты — нестакающиеся лёгкие материалы, трофеи и прочее без эффекта употребления.</summary>
        internal static string SealCandidates()
        {
            List<string> lines = new List<string>();
            // Keeps only items of type Material, Misc or Trophy that do not stack, weigh at most 1
            // and have no consume status effect.
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                if (sh.m_itemType != ItemDrop.ItemData.ItemType.Material
                    && sh.m_itemType != ItemDrop.ItemData.ItemType.Misc
                    && sh.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                if (sh.m_maxStackSize != 1 || sh.m_weight > 1f || sh.m_consumeStatusEffect != null) continue;
                // Uses the localized label when Localization is available, otherwise the raw
                // m_name token.
                string label = Localization.instance != null ? Localization.instance.Localize(sh.m_name) : sh.m_name;
                lines.Add(go.name + " (" + label + ", вес " + sh.m_weight.ToString("0.##") + ")");
            }
            if (lines.Count == 0) return "кандидатов нет";
            // Sorting compares whole lines, which start with the prefab name, so the list comes
            // out ordered by prefab name.
            return "Кандидаты в SealPrefab:\n" + string.Join("\n", lines.OrderBy(x => x));
        }

        /// <summary>Сообщения, объявления, летопись, печати — общий разбор после любого события модуля</summary>
        private static void Dispatch(DeedOutcome o)
        {
            // Message keys are profile keys. For a player who is offline PeerByKey returns null,
            // Message ignores the null rpc, and that message is not kept.
            foreach (KeyValuePair<string, string> m in o.Messages)
                Message(PeerByKey(m.Key)?.m_rpc, m.Value);
            foreach (string a in o.Announcements)
            {
                // Each announcement goes out as a routed ShowMessage to target 0 and is also
                // written to the log.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 2, a);
                Plugin.Log.LogInfo("Путь: " + a);
            }
            foreach (SagaChronicle c in o.Chronicle) WriteSagaChronicle(c);
            // A seal only triggers a resend of the owner's full undelivered list, and only when
            // the owner is online. Offline owners get it on a later scan.
            foreach (SealRecord seal in o.Seals)
            {
                ZNetPeer peer = PeerByKey(seal.Owner);
                if (peer != null) SendSeals(peer, seal.Owner);
            }
        }

        /// <summary>Неврученные печати игроку в сети; без годного SealPrefab не шлёт ничего</summary>
        private static void SendSeals(ZNetPeer peer, string key)
        {
            // Trimmed config value. An empty or invalid prefab means no seal is sent at all, while
            // the seals stay undelivered in the state.
            string prefab = (PluginConfig.SealPrefab.Value ?? "").Trim();
            if (prefab == "" || !SealPrefabValid(prefab)) return;
            // Every undelivered seal of this key is sent on each call. OnSealTaken marks a seal
            // delivered when the client reports it taken.
            foreach (SealRecord seal in State.UndeliveredSeals(key))
            {
                // Payload order is uid, tier, prefab; the receiving side must read the fields in
                // this same order.
                ZPackage p = new ZPackage();
                p.Write(seal.Uid);
                p.Write(seal.Tier);
                p.Write(prefab);
                peer.m_rpc.Invoke("LanneRix_Seal", p);
            }
        }

        private static bool SealPrefabValid(string prefab)
        {
            // Skips the ObjectDB lookup only when called again at the identical
            // realtimeSinceStartup value; otherwise the prefab is checked anew.
            if (_sealCheckAt == Time.realtimeSinceStartup) return _sealValid;
            _sealCheckAt = Time.realtimeSinceStartup;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Valid only when the prefab resolves to an object with an ItemDrop whose max stack
            // size is exactly 1.
            _sealValid = drop != null && drop.m_itemData.m_shared.m_maxStackSize == 1;
            if (!_sealValid && !_sealWarned)
            {
                _sealWarned = true;
                Plugin.Log.LogWarning("Путь: SealPrefab «" + prefab + "» не найден или стакается — печати не выдаются");
            }
            return _sealValid;
        }

        private static void OnSealTaken(ZRpc rpc, string uid)
        {
            try
            {
                ZNetPeer peer; string key;
                // Identify fails for unknown or nameless senders and while the state is broken,
                // and the report is then ignored.
                if (!Identify(rpc, out peer, out key)) return;
                // MarkDelivered receives the sender's key along with the uid, and logging happens
                // only when it reports a change.
                if (State.MarkDelivered(uid, key))
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + " получил(а) печать " + uid);
            }
            catch (Exception ex) { Plugin.Log.LogError("Путь: печать: " + ex); }
        }

        /// <summary>Пройденная сага — в летопись, тем же файлом, что и подвиги.</summary>
        private static void WriteSagaChronicle(SagaChronicle c)
        {
            try
            {
                // Builds a chronicle row in the same file format as deeds. The date is UTC and
                // formatted with invariant culture, so it does not depend on server locale.
                ChronicleEntry entry = new ChronicleEntry
                {
                    Time = ZNet.instance.GetTimeSeconds(),
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "saga",
                    Id = c.Quarry >= 0 ? Quarry.Kinds[c.Quarry].Key : (c.Sea ? "sea" : Sagas.BiomeCode(c.Tier)),
                    Result = c.Quarry >= 0 ? "tier" + c.Tier.ToString(CultureInfo.InvariantCulture) : (c.Full ? "full" : "passed"),
                    Players = new List<ChroniclePlayer> { new ChroniclePlayer(c.PlayerId, c.Name) }
                };
                // The chronicle path is derived from the config directory and the current world
                // name, so each world has its own file.
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Путь: летопись не записана: " + ex.Message); }
        }

        /// <summary>Шедевры тиражируются как подвиги: объявление на сервер и летопись</summary>
        private static void AnnounceMasterpieces(Outcome o)
        {
            // Announcements are broadcast and logged just like in Dispatch. Every masterpiece then
            // gets its own chronicle row.
            foreach (string a in o.Announcements)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 2, a);
                Plugin.Log.LogInfo("Путь: " + a);
            }
            foreach (MasterpieceChronicle m in o.Masterpieces) WriteMasterpieceChronicle(m);
        }

        private static void WriteMasterpieceChronicle(MasterpieceChronicle m)
        {
            try
            {
                // The player id stays 0 when the crafter has no profile, and the row is still
                // written with the crafter's name.
                long pid = 0L;
                Profile prof;
                if (State.Profiles.TryGetValue(m.CrafterKey, out prof)) pid = prof.PlayerId;
                ChronicleEntry entry = new ChronicleEntry
                {
                    Time = ZNet.instance.GetTimeSeconds(),
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "masterpiece",
                    Id = m.Prefab + ":" + m.Name,
                    Result = "victory",
                    Players = new List<ChroniclePlayer> { new ChroniclePlayer(pid, m.CrafterName) }
                };
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Путь: летопись Шедевра не записана: " + ex.Message); }
        }

        // -------------------------------------------------------------------
        // Мост для Эха: пятеро самых известных (PathState.TopRenown) через AppDomain.
        // Уже заданного провайдера не подменяет.
        // -------------------------------------------------------------------
        public const string RenownKey = "elralix.Path.renown.v1";

        private static void EnsureRenownProvider()
        {
            // Installs the provider only when the slot does not already hold a Func<string[]>, so
            // a provider that is already set is left alone.
            if (!(AppDomain.CurrentDomain.GetData(RenownKey) is Func<string[]>))
                AppDomain.CurrentDomain.SetData(RenownKey, new Func<string[]>(
                    () => BrokenReason != null ? new string[0] : State.TopRenown(5).ToArray()));
        }

        // -------------------------------------------------------------------
        // Состояние и RPC
        // -------------------------------------------------------------------
        /// <summary>Только выделенный сервер; listen-хост не считается</summary>
        public static bool Active
        {
            // A listen host (server but not dedicated) reports false, and the deed handling gated
            // on this property then does nothing there.
            get { return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated(); }
        }

        /// <summary>Файл состояния в конфиге игры</summary>
        public static string StatePath
        {
            get { return Path.Combine(Paths.ConfigPath, "elralix.Path.state.txt"); }
        }

        private static PathState _state;

        public static PathState State
        {
            // Loads and prepares the state on first access. Load may set _broken, which
            // BrokenReason relies on.
            get { return _state ?? (_state = Prepare(Load())); }
        }

        /// <summary>Имена предметов для текстов — по префабу из ObjectDB сервера</summary>
        private static PathState Prepare(PathState st)
        {
            // Item names for texts come from the server's ObjectDB. When the prefab is not found,
            // the prefab string itself is used.
            st.ItemName = prefab =>
            {
                ItemDrop.ItemData item;
                return ItemInfo.TryPrefab(prefab, out item) ? item.m_shared.m_name : prefab;
            };
            return st;
        }

        /// <summary>
        /// Parse error of the state file. While set, Save never writes, and Identify rejects
        /// requests unless allowBroken is passed.
        /// </summary>
        private static string _broken;
        /// <summary>
        /// Earliest realtimeSinceStartup at which Tick may run a deferred Save.
        /// </summary>
        private static float _nextSave;
        private static bool _tiersLogged;
        private static bool _warned;
        /// <summary>
        /// Marks that Tick has made its first broken-state check.
        /// </summary>
        private static bool _checked;
        /// <summary>Если файл состояния не прочитан, модуль выключается на ходу, файл остаётся.
        /// Запись поверх не делаем ни при каких условиях — там вся история ранга.</summary>
        public static string BrokenReason
        {
            // Touching State forces the lazy load, so _broken is current before it is returned.
            get { var x = State; return _broken; }
        }

        public static void Register(ZNetPeer peer)
        {
            // Handlers are registered per peer connection. Each RPC's parameter types must match
            // what the client invokes, or the call will not reach the handler.
            peer.m_rpc.Register<string, string, string, string>("LanneRix_Craft",
                new ZRpc.RpcMethod<string, string, string, string>.Method(OnCraft));
            peer.m_rpc.Register<string>("LanneRix_SealTaken", OnSealTaken);
            peer.m_rpc.Register<string, int>("LanneRix_Upgrade", OnUpgrade);
            peer.m_rpc.Register<string>("LanneRix_Worn", OnWorn);
            peer.m_rpc.Register<string, string>("LanneRix_Request", OnRequest);
            peer.m_rpc.Register<string>("LanneRix_PayoutTaken", OnPayoutTaken);
            peer.m_rpc.Register<string, int, int>("LanneRix_Stack", OnStack);
        }

        public static void Tick()
        {
            // Both diagnostics are called every tick but act only once. LogTiersOnce waits until
            // ObjectDB has items and recipes.
            LogTiersOnce();
            LogSagaRewardsOnce();
            if (!_checked)
            {
                _checked = true;
                // Only the first tick returns early on a broken state. Later ticks continue, where
                // Save and ScanPlayers stay inert while SeaWatch and Hunt still tick.
                if (BrokenReason != null) return;
            }
            // отложенная запись — не чаще раза в SaveSeconds
            if (_broken == null && _state != null && _state.Dirty && Time.realtimeSinceStartup >= _nextSave)
                Save();
            // Runs on every tick, but ScanPlayers itself returns early until its own interval has
            // passed.
            ScanPlayers();
            SeaWatch.Tick();
            Hunt.Tick();
        }

        /// <summary>Немедленная запись: сначала состояние, затем журнал наград</summary>
        public static void SaveNow()
        {
            // Ignores the SaveSeconds throttle. It is used right after order and payout changes so
            // they reach disk at once.
            if (_broken == null && _state != null && _state.Dirty) Save();
            SaveLedger();
        }

        internal static PathSettings Settings()
        {
            List<string> warnings = new List<string>();
            // Settings are rebuilt from config on every call. Warnings are logged only the first
            // time any appear, and later different warnings stay silent.
            PathSettings s = PluginConfig.Settings(warnings);
            if (warnings.Count > 0 && !_warned)
            {
                _warned = true;
                foreach (string w in warnings)
                    Plugin.Log.LogWarning("Путь: настройки: " + w);
            }
            return s;
        }

        internal static void Announce(IEnumerable<ChapterEvent> events)
        {
            foreach (ChapterEvent e in events)
            {
                string text = PathTexts.Chapter(e);
                // Each chapter event is rendered to text, broadcast as a routed ShowMessage to
                // target 0, and logged.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 2, text);
                Plugin.Log.LogInfo("Путь: " + text);
            }
        }

        private static long Now
        {
            // Current UTC time in Unix seconds; every handler takes it once and passes the same
            // value down.
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        /// <summary>Номер периода с учётом сдвига и длины сброса</summary>
        private static long PeriodOf(PathSettings s, long now)
        {
            // Maps a Unix time to a period number, using the configured reset offset and reset
            // length in hours.
            return Period.Of(now, s.ResetOffsetHours, s.ResetHours);
        }

        private static PathState Load()
        {
            string path = StatePath;
            // A missing state file starts an empty state; that is not treated as broken.
            if (!File.Exists(path)) return new PathState();
            try
            {
                return StateFile.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // Recording the message disables the module: Save refuses to write, so the
                // unreadable file survives for manual repair.
                _broken = ex.Message;
                Plugin.Log.LogError("Путь: состояние не прочитано (" + ex.Message
                    + "); модуль остановлен, файл не тронут — исправьте или переименуйте его и перезапустите сервер");
                // Returns an empty state so State is never null. The broken flag keeps it from
                // being saved over the real file.
                return new PathState();
            }
        }

        private static void Save()
        {
            if (_broken != null) return;
            // Set before writing, so a failed write also waits the interval before the next
            // attempt. The floor of 1 means a configured 0 still gives 1 s.
            _nextSave = Time.realtimeSinceStartup + Mathf.Max(1, PluginConfig.SaveSeconds.Value);
            try
            {
                string path = StatePath;
                string tmp = path + ".tmp";
                // Same temp-then-replace sequence as SaveLedger, so an interrupted write cannot
                // truncate the existing state file.
                File.WriteAllText(tmp, StateFile.Serialize(_state));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Dirty is cleared only on success, so Tick or SaveNow will retry a failed write.
                _state.Dirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Путь: состояние не сохранено: " + ex.Message);
            }
        }

        /// <summary>Отправитель по ZRpc, а не по имени: ключ строится из адреса серверного сокета и имени.
        /// allowBroken пропускает и при неисправном состоянии — чтобы было чем ответить игроку.</summary>
        private static bool Identify(ZRpc rpc, out ZNetPeer peer, out string key, bool allowBroken = false)
        {
            // The sender is found by comparing the ZRpc object reference with each peer's rpc.
            // Nothing the client sends about its own identity is used.
            peer = ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.m_rpc == rpc);
            key = null;
            // When the state is broken and allowBroken is false, the peer may already be found but
            // key stays null and false is returned.
            if (!allowBroken && BrokenReason != null) return false;
            if (peer?.m_socket == null || string.IsNullOrEmpty(peer.m_playerName)) return false;
            // The key is built the same way as in ScanPlayers and PeerByKey, from the socket host
            // name and the player name.
            key = Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName);
            return true;
        }

        private static ZNetPeer PeerByKey(string key)
        {
            // Linear search over the connected peers, rebuilding each peer's key. It returns null
            // when the key's player is not online.
            return ZNet.instance.GetPeers().FirstOrDefault(p => p?.m_socket != null
                && Profile.KeyOf(p.m_socket.GetHostName(), p.m_playerName) == key);
        }

        internal static void SendProfile(string key)
        {
            ZNetPeer peer = PeerByKey(key);
            // Does nothing when the player is offline or the peer has no rpc.
            if (peer?.m_rpc == null) return;
            PathSettings s = Settings();
            long now = Now;
            peer.m_rpc.Invoke("LanneRix_Profile", ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
        }

        private static bool ValidUid(string uid)
        {
            // Accepts exactly 32 hexadecimal characters of either case; null, shorter or longer
            // strings are rejected.
            return uid != null && uid.Length == 32 && uid.All(c => Uri.IsHexDigit(c));
        }

        private static void Message(ZRpc rpc, string text)
        {
            // Null rpc (offline recipient) and empty text are both ignored, so callers can pass
            // outcomes without checking.
            if (rpc != null && !string.IsNullOrEmpty(text))
                rpc.Invoke("LanneRix_Message", text);
        }

        /// <summary>
        /// Single shared random source, passed into State.OnCraft for craft rolls.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        // -------------------------------------------------------------------
        // Приёмники RPC от клиентов.
        // -------------------------------------------------------------------
        private static void OnCraft(ZRpc rpc, string uid, string prefab, string sealUid, string masterpiece)
        {
            try
            {
                ZNetPeer peer; string key;
                ItemDrop.ItemData item;
                // An unknown sender, a malformed uid or a prefab missing from the server's item
                // table drops the request without any reply.
                if (!Identify(rpc, out peer, out key) || !ValidUid(uid)
                    || !ItemInfo.TryPrefab(prefab, out item)) return;
                PathSettings s = Settings();
                long now = Now;
                Outcome o = State.OnCraft(s, key, peer.m_playerName, uid, prefab,
                    ItemInfo.KindOf(item), ItemInfo.TierOf(item), PeriodOf(s, now), now, Rng,
                    string.IsNullOrEmpty(sealUid) ? null : sealUid, masterpiece == "1");
                if (!o.Accepted)
                {
                    // A rejected craft gets no LanneRix_Crafted reply; the message is sent only if
                    // the state gave one.
                    if (o.Message != "") Message(rpc, o.Message);
                    return;
                }
                // Reply layout: uid, stamp, grade code, affix code, value, seal used, second affix
                // code, second value, masterpiece name, trophy. The client must read fields in
                // exactly this order.
                ZPackage p = new ZPackage();
                p.Write(uid);
                p.Write(o.Stamp);
                p.Write(Grades.Code(o.Grade));
                p.Write(Affixes.Code(o.Affix));
                // The "R" round-trip format with invariant culture keeps the exact value and
                // always uses a dot as the decimal separator.
                p.Write(o.Value.ToString("R", CultureInfo.InvariantCulture));
                p.Write(o.SealUsed);
                p.Write(Affixes.Code(o.Affix2));
                p.Write(o.Value2.ToString("R", CultureInfo.InvariantCulture));
                // Null masterpiece name and trophy are sent as empty strings, so the package
                // always has the same field count.
                p.Write(o.MasterpieceName ?? "");
                p.Write(o.Trophy ?? "");
                rpc.Invoke("LanneRix_Crafted", p);
                Message(rpc, o.Message);
                if (o.SealUsed != "")
                    Message(rpc, PathTexts.SealUsed(State.Seals[o.SealUsed].Tier));
                Announce(o.Events);
                AnnounceMasterpieces(o);
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": " + prefab + " — "
                    + Grades.Name(o.Grade) + " " + Affixes.Code(o.Affix) + ", +" + o.Xp + " опыта");
            }
            catch (Exception ex) { Plugin.Log.LogError("Путь: создание: " + ex); }
        }

        private static void OnUpgrade(ZRpc rpc, string prefab, int levels)
        {
            try
            {
                ZNetPeer peer; string key;
                ItemDrop.ItemData item;
                if (!Identify(rpc, out peer, out key) || !ItemInfo.TryPrefab(prefab, out item)) return;
                PathSettings s = Settings();
                Outcome o = State.OnUpgrade(s, key, peer.m_playerName, ItemInfo.KindOf(item),
                    ItemInfo.TierOf(item), Mathf.Clamp(levels, 1, 10), PeriodOf(s, Now));
                // A rejected upgrade sends nothing back to the client.
                if (!o.Accepted) return;
                Message(rpc, o.Message);
                Announce(o.Events);
            }
            catch (Exception ex) { Plugin.Log.LogError("Путь: улучшение: " + ex); }
        }

        private static void OnWorn(ZRpc rpc, string uid)
        {
            try
            {
                ZNetPeer peer; string key;
                if (!Identify(rpc, out peer, out key) || !ValidUid(uid)) return;
                PathSettings s = Settings();
                long now = Now;
                Outcome o = State.OnWorn(s, uid, key, peer.m_playerName, PeriodOf(s, now), now);
                // DispatchOrder acts only when the outcome carries an order, that is when wearing
                // the item completed one.
                DispatchOrder(s, o, now);
                Announce(o.Events);
                // The accepted message goes to the item's crafter, looked up by key, and not to
                // the player who put it on.
                if (o.Accepted) Message(PeerByKey(o.CrafterKey)?.m_rpc, o.Message);
            }
            catch (Exception ex) { Plugin.Log.LogError("Путь: надевание: " + ex); }
        }

        private static void OnRequest(ZRpc rpc, string action, string arg)
        {
            try
            {
                ZNetPeer peer; string key;
                // при неисправном состоянии игроку отвечаем, но ничего не меняем
                if (!Identify(rpc, out peer, out key, allowBroken: true)) return;
                // The player still gets an answer, but nothing in the state is changed.
                if (_broken != null)
                {
                    // An automatic profile refresh ("profile" with "auto") is dropped silently.
                    // Every other request gets the unavailable notice.
                    if (action != "profile" || arg != "auto")
                        Message(rpc, "«Путь» временно недоступен: администратор чинит данные.");
                    return;
                }
                PathSettings s = Settings();
                long now = Now;
                // Each known action returns its reply text, and the switch falls through to a
                // fresh profile. An unknown action returns before that, so it gets no profile.
                switch (action)
                {
                    case "choose":
                        List<ChapterEvent> chapter;
                        // Crafts.Parse turns the argument into a craft. Chapter events produced by
                        // the choice are broadcast right after the reply.
                        Message(rpc, State.Choose(s, key, peer.m_playerName, Crafts.Parse(arg), now, out chapter));
                        Announce(chapter);
                        break;
                    case "title":
                        Message(rpc, State.SetTitle(key, arg));
                        break;
                    case "masterpiece":
                        Message(rpc, State.PrepareMasterpiece(s, key, peer.m_playerName, arg, now));
                        break;
                    case "masterpiece-cancel":
                        Message(rpc, State.CancelMasterpiece(key));
                        break;
                    case "rune-on":
                        Message(rpc, State.RuneOn(s, key, peer.m_playerName, arg, now));
                        break;
                    case "rune-off":
                        Message(rpc, State.RuneOff(s, key, arg, now));
                        break;
                    case "order-new":
                        OrderNew(rpc, peer, key, s, arg, now);
                        break;
                    case "order-paid":
                        OrderPaid(rpc, peer, key, s, arg, now);
                        break;
                    case "order-take":
                        // OrderId turns a bad or missing number into 0, and the state decides how
                        // to answer that.
                        Message(rpc, State.OrderTake(s, key, peer.m_playerName, OrderId(arg), now));
                        break;
                    case "order-drop":
                        Message(rpc, State.OrderDrop(s, key, OrderId(arg), now));
                        break;
                    case "order-cancel":
                        Message(rpc, State.OrderCancel(s, key, OrderId(arg), now));
                        SendPayouts(peer, key); // возмещение уходит сразу, как и оплата под ключ
                        break;
                    case "sea-consecrate":
                        SeaWatch.Consecrate(rpc, peer, key, arg);
                        break;
                    case "quarry-death":
                        SeaWatch.DeathReport(peer, arg);
                        break;
                    case "profile":
                        break;
                    default:
                        return;
                }
                // после любого известного запроса — свежий профиль
                rpc.Invoke("LanneRix_Profile",
                    ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
            }
            catch (Exception ex) { Plugin.Log.LogError("Путь: запрос окна: " + ex); }
        }

        // -------------------------------------------------------------------
        // Диагностика: один раз в лог — изделия по уровням и материалы,
        // которых нет в таблице уровней.
        // -------------------------------------------------------------------
        private static void LogTiersOnce()
        {
            // Waits until ObjectDB has both items and recipes, because ticks can start before the
            // game database is filled.
            if (_tiersLogged || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0
                || ObjectDB.instance.m_recipes.Count == 0) return;
            _tiersLogged = true;

            // Eight slots indexed by tier. Slot 0 is left out of the log line by Skip(1), so only
            // tiers 1–7 are shown.
            int[] perLevel = new int[8];
            List<string> quarry = new List<string>();
            Dictionary<string, int> unknownCount = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, List<string>> unknownList = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                if (ItemInfo.KindOf(drop.m_itemData) == ItemKind.None) continue;
                // Items without a recipe are not counted, even when their kind is known.
                if (ObjectDB.instance.GetRecipe(drop.m_itemData) == null) continue;
                int tier = ItemInfo.TierOf(drop.m_itemData);
                perLevel[tier]++;
                Recipe recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
                if (recipe.m_resources != null)
                {
                    // повтор материала в одном рецепте считается один раз
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Piece.Requirement r in recipe.m_resources)
                    {
                        if (r == null || r.m_resItem == null) continue;
                        string mat = r.m_resItem.gameObject.name;
                        // Materials with a known tier and repeats within this recipe are skipped.
                        // Only unknown ones are counted and linked to this item.
                        if (Tiers.IsKnown(mat) || !seen.Add(mat)) continue;
                        List<string> list;
                        if (!unknownList.TryGetValue(mat, out list))
                        {
                            list = new List<string>();
                            unknownList[mat] = list;
                            unknownCount[mat] = 0;
                        }
                        unknownCount[mat]++;
                        list.Add(drop.gameObject.name);
                    }
                }
                // Tier-1 items are also listed by name in the log line.
                if (tier == 1) quarry.Add(drop.gameObject.name);
            }
            Plugin.Log.LogInfo("Путь: изделий по уровням 1–7: " + string.Join(", ", perLevel.Skip(1))
                + "; уровень 1: " + string.Join(", ", quarry));
            // первыми — материалы, которые встречаются в большем числе изделий
            List<string> names = new List<string>(unknownCount.Keys);
            // Most-used materials come first, and ties are ordered by name. For example, a
            // material in 5 items comes before one in 3, and two with 3 each are ordered
            // alphabetically.
            names.Sort((a, b) =>
            {
                int c = unknownCount[b].CompareTo(unknownCount[a]);
                return c != 0 ? c : string.CompareOrdinal(a, b);
            });
            List<string> flagged = new List<string>();
            foreach (string n in names)
                flagged.Add(n + " (" + unknownCount[n] + ": " + string.Join(", ", unknownList[n].Take(3)) + ")");
            Plugin.Log.LogInfo("Путь: материалы без уровня (изделий): " + (flagged.Count == 0 ? "нет" : string.Join(", ", flagged)));
            // The stack recipe diagnostics run right after, so both reports appear together and
            // only once.
            LogStacks();
        }

        /// <summary>Партия расходников: уровень берётся по таблице сервера, не от клиента</summary>
        private static void OnStack(ZRpc rpc, string prefab, int batches, int tier)
        {
            try
            {
                ZNetPeer peer; string key;
                ItemKind kind; int serverTier;
                // TryStackRecipe supplies both the kind and the tier from the server's tables; an
                // unknown prefab ends the request silently.
                if (!Identify(rpc, out peer, out key) || !ItemInfo.TryStackRecipe(prefab, out kind, out serverTier))
                    return;
                // A tier sent by the client that differs from the server's is only logged; the
                // server value is what counts.
                if (tier != serverTier)
                {
                    Plugin.Log.LogWarning("Путь: " + peer.m_playerName + ": " + prefab + " — клиент прислал уровень "
                        + tier + ", по таблице сервера " + serverTier + "; взят серверный");
                }
                // Batches are clamped to 1–10, so a client sending 0 gets 1 and one sending 100
                // gets 10.
                batches = Mathf.Clamp(batches, 1, 10);
                PathSettings s = Settings();
                long now = Now;
                Outcome o = State.OnStack(s, key, peer.m_playerName, prefab, kind, serverTier, batches,
                    PeriodOf(s, now));
                // A rejected stack sends no reply and no profile.
                if (!o.Accepted) return;
                Message(rpc, o.Message);
                Announce(o.Events);
                rpc.Invoke("LanneRix_Profile",
                    ProfileView.Build(State, s, key, peer.m_playerName, PeriodOf(s, now), now).Serialize());
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": " + prefab + " ×" + batches
                    + " — +" + o.Xp + " опыта");
            }
            catch (Exception ex) { Plugin.Log.LogError("Путь: стопки: " + ex); }
        }

        /// <summary>Диагностика рецептов стопок: число по уровням и материалы без уровня</summary>
        private static void LogStacks()
        {
            // Counts by tier for Ammo recipes; every other stack kind is counted in alch.
            int[] smith = new int[8];
            int[] alch = new int[8];
            // SortedSet drops duplicate materials and keeps them in ordinal order for the log.
            SortedSet<string> unknownMats = new SortedSet<string>(StringComparer.Ordinal);
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                // Disabled recipes are not counted.
                if (r == null || !r.m_enabled) continue;
                ItemKind k = ItemInfo.StackKindOf(r);
                if (k == ItemKind.None) continue;
                int[] hist = k == ItemKind.Ammo ? smith : alch;
                hist[ItemInfo.TierOfRecipe(r)]++;
                if (r.m_resources != null)
                    foreach (Piece.Requirement req in r.m_resources)
                        if (req != null && req.m_resItem != null
                            && !Tiers.IsKnown(req.m_resItem.gameObject.name))
                            unknownMats.Add(req.m_resItem.gameObject.name);
            }
            Plugin.Log.LogInfo("Путь: рецепты стопок по уровням 1–7 — Оружейник: " + string.Join(", ", smith.Skip(1))
                + "; Знахарь: " + string.Join(", ", alch.Skip(1))
                + "; материалы без уровня: " + (unknownMats.Count == 0 ? "нет" : string.Join(", ", unknownMats)));
        }

        // -------------------------------------------------------------------
        // Мастерские заказы. Разбор запроса и проверка личности — здесь, правила — в PathState.
        // -------------------------------------------------------------------

        /// <summary>Заказ новый: предмет и прочее берём из ObjectDB сервера, не из присланной строки</summary>
        private static void OrderNew(ZRpc rpc, ZNetPeer peer, string key, PathSettings s, string arg, long now)
        {
            string prefab;
            Grade grade;
            int coins;
            string target;
            // The argument must parse into prefab, grade, coins and target. Otherwise the player
            // is told to update and nothing is created.
            if (!MasterOrders.TryParseNew(arg, out prefab, out grade, out coins, out target))
            {
                Message(rpc, "Заказ не понят сервером: обновите «Путь».");
                return;
            }
            Craft skill = Craft.None;
            int tier = 1;
            ItemDrop.ItemData item;
            // Skill and tier come from the server's item data. A prefab that is not orderable
            // still goes to State.OrderNew with Craft.None and tier 1, and the state decides.
            if (ItemInfo.Orderable(prefab, out item)) { skill = Crafts.Of(ItemInfo.KindOf(item)); tier = ItemInfo.TierOf(item); }
            OrderRecord order;
            Message(rpc, State.OrderNew(s, key, peer.m_playerName, prefab, skill, tier, grade, coins, target, now, out order));
            // A non-null order means it was created. SaveNow writes it to disk before the bill is
            // sent to the client.
            if (order != null)
            {
                SaveNow();
                // The bill carries id, token and coins; OrderPaid later expects the same id and
                // token back.
                rpc.Invoke("LanneRix_OrderBill", order.Id, order.Token, order.Coins);
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": заказ №" + order.Id + " " + prefab
                    + " от " + Grades.Name(grade) + " за " + coins + " — ждёт оплаты");
            }
        }

        /// <summary>Оплата открывает заказ только с меткой этого заказа; поздняя оплата возвращается выплатой.</summary>
        private static void OrderPaid(ZRpc rpc, ZNetPeer peer, string key, PathSettings s, string arg, long now)
        {
            int id;
            string token;
            // A payment without a parseable number and token is only logged; the client gets no
            // reply.
            if (!MasterOrders.TryParsePaid(arg, out id, out token))
            {
                Plugin.Log.LogWarning("Путь: " + peer.m_playerName + " (" + key + ") прислал(а) оплату без номера и метки заказа «" + arg + "» — пропущено");
                return;
            }
            OrderPayment payment;
            string m = State.OrderPaid(s, key, id, token, now, out payment);
            // Only Paid and Refunded change the state, so only those two outcomes are saved
            // immediately.
            bool recorded = payment == OrderPayment.Paid || payment == OrderPayment.Refunded;
            if (recorded) SaveNow();
            switch (payment)
            {
                case OrderPayment.Paid:
                    Message(rpc, m);
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": заказ №" + id + " оплачен");
                    break;
                case OrderPayment.Refunded:
                    Message(rpc, m);
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": оплата заказа №" + id
                        + " пришла после срока — заказ не открыт, монеты вернутся выплатой");
                    break;
                case OrderPayment.NotAwaiting:
                    Message(rpc, m);
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": повторная оплата заказа №" + id + " — без изменений");
                    break;
                // Unknown, foreign or stale-token payments get neither a message nor the
                // LanneRix_OrderPaidSeen confirmation.
                default:
                    Plugin.Log.LogWarning("Путь: " + peer.m_playerName + " (" + key + ") прислал(а) оплату неизвестного, чужого или прежнего (другая метка) заказа №" + id + " — пропущено");
                    return;
            }
            // клиенту — подтверждение, что оплата по номеру и метке учтена
            rpc.Invoke("LanneRix_OrderPaidSeen", id, token);
            // A late payment becomes a payout, which is pushed right away while the payer is still
            // connected.
            if (payment == OrderPayment.Refunded) SendPayouts(peer, key);
        }

        /// <summary>Клиент забрал монеты: строка убирается из outbox, и её больше не шлют.
        /// Снимается только выплата своего получателя.</summary>
        private static void OnPayoutTaken(ZRpc rpc, string uid)
        {
            try
            {
                ZNetPeer peer; string key;
                if (!Identify(rpc, out peer, out key)) return;
                // TakePayout is given the sender's key, and it returns null when nothing was
                // removed, for example for another player's payout or an unknown uid.
                PayoutRecord p = State.TakePayout(uid, key);
                if (p != null)
                {
                    // A taken payout is written to disk at once.
                    SaveNow();
                    Plugin.Log.LogInfo("Путь: " + peer.m_playerName + " получил(а) " + p.Coins + " монет за заказ №" + p.Order + (p.Refund ? " (возврат)" : ""));
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("Путь: выплата: " + ex); }
        }

        private static int OrderId(string arg)
        {
            int id;
            // Invariant-culture integer parse of the trimmed argument; null, empty or non-numeric
            // input gives 0.
            return int.TryParse((arg ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0;
        }

        private static void DispatchOrder(PathSettings s, Outcome o, long now)
        {
            // Outcomes without a completed order carry nothing to dispatch here.
            if (o.Order == null) return;
            // Notes are keyed by profile key and reach only players who are online.
            foreach (KeyValuePair<string, string> n in o.Notes)
                Message(PeerByKey(n.Key)?.m_rpc, n.Value);
            // A deed tier above 0 turns the completed order into a deed for the master.
            if (o.OrderDeedTier > 0) PublishOrderDeed(s, o.Order, o.OrderDeedTier, now);
            // Payouts are pushed to the master (DoneBy) at once if online; otherwise they wait for
            // a later scan.
            SendPayoutsTo(o.Order.DoneBy);
            Plugin.Log.LogInfo("Путь: заказ №" + o.Order.Id + " (" + o.Order.Prefab + ") выполнен: мастер "
                + o.Order.DoneBy + ", заказчик " + o.Order.Customer + ", " + o.Order.Coins
                + " монет, подвиг: " + (o.OrderDeedTier > 0 ? "да" : "нет"));
        }

        /// <summary>Выполненный заказ — подвиг мастера: через общую шину подвигов,
        /// а если шина его не приняла или id персонажа нет — напрямую.</summary>
        private static void PublishOrderDeed(PathSettings s, OrderRecord order, int tier, long now)
        {
            Profile master;
            if (!State.Profiles.TryGetValue(order.DoneBy, out master)) return;
            // Goes through DeedBus only when the master has a character id. A return above 0 means
            // the bus accepted it, and the direct path is skipped.
            if (master.PlayerId != 0 && DeedBus.Publish("order", "path:" + order.Id.ToString(CultureInfo.InvariantCulture),
                tier, "victory", new[] { master.PlayerId }, new[] { master.Name }, m => Plugin.Log.LogWarning(m)) > 0)
                return;
            // Fallback path: the deed is applied through State.AdminDeed and dispatched locally.
            Dispatch(State.AdminDeed(s, master, "order", tier, now));
        }

        /// <summary>Просроченные заказы: оповещение тех, кто в сети, и запись в лог</summary>
        private static void ExpireOrders(PathSettings s, long now)
        {
            // Each expiry note is keyed by profile key; it reaches online players and is always
            // logged.
            foreach (KeyValuePair<string, string> n in State.ExpireOrders(s, now))
            {
                Message(PeerByKey(n.Key)?.m_rpc, n.Value);
                Plugin.Log.LogInfo("Путь: " + n.Key + ": " + n.Value);
            }
        }

        /// <summary>Монеты клиенту: только онлайн, без очереди; offline-строки лежат в outbox до перезахода.</summary>
        private static void SendPayouts(ZNetPeer peer, string key)
        {
            // Sent every scan until the client confirms with LanneRix_PayoutTaken, so the client
            // must ignore a uid it already handled.
            foreach (PayoutRecord p in State.PayoutsFor(key))
            {
                // Payload order is uid, coins, order, refund flag; the client must read the fields
                // in this order.
                ZPackage z = new ZPackage();
                z.Write(p.Uid);
                z.Write(p.Coins);
                z.Write(p.Order);
                z.Write(p.Refund);
                // There is no queue: a player offline now gets the same records on the scan after
                // reconnecting.
                peer.m_rpc.Invoke("LanneRix_Payout", z);
            }
        }

        private static void SendPayoutsTo(string key)
        {
            ZNetPeer peer = PeerByKey(key);
            // Nothing is sent when the player is offline; the payouts stay in the state.
            if (peer != null) SendPayouts(peer, key);
        }

        /// <summary>
        /// Last titles table broadcast. It starts empty, so an empty first table is not
        /// rebroadcast, though each connection still receives it once.
        /// </summary>
        private static string _titles = "";
        /// <summary>
        /// Connection uids that already got the titles table; pruned each scan for peers that have
        /// left.
        /// </summary>
        private static readonly HashSet<long> TitlesSent = new HashSet<long>();
        /// <summary>
        /// Connection uids already warned about a character-id conflict; pruned each scan like
        /// TitlesSent.
        /// </summary>
        private static readonly HashSet<long> ConflictWarned = new HashSet<long>();

    }
}
