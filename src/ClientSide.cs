/*
 * Runs the client half of the Path protocol with the server. Register binds the RPC handlers on
 * the server link and resets all per-connection state; the Send and Request methods forward player
 * actions; the On* handlers apply server replies to the local player's inventory, custom data,
 * ships and HUD. Tick is the polling entry point: it refreshes the rune status effect, sends
 * delayed confirmations, replays unconfirmed order deposits once per connection, and re-requests
 * the profile every five seconds until one arrives. Order deposits are saved as bill records in
 * the player's custom data before they are confirmed, so a payment outlives a disconnect and is
 * confirmed again later instead of being charged twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using LanneRix.Core;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LanneRix
{
    internal static class ClientSide
    {
        /// <summary>
        /// Holds a crafting reply whose item was not in the inventory yet. Affix2, Value2 and Name
        /// only matter for masterpieces, as WriteKeys shows.
        /// </summary>
        private sealed class PendingReply
        {
            public string Stamp; public Grade Grade; public Affix Affix; public float Value;
            public Affix Affix2; public float Value2; public string Name = "";
        }
        /// <summary>
        /// Prefabs already reported as unusable seal items, so each bad prefab is logged once
        /// rather than on every seal message.
        /// </summary>
        private static readonly HashSet<string> SealWarned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the last no-room seal message. Starting at -1000 lets the first message show at
        /// once; after that OnSeal holds further ones back for 60 seconds.
        /// </summary>
        private static float _noRoomMessageAt = -1000f;
        /// <summary>
        /// Seal uids that the server answered a craft without. SealFor skips them so the same seal
        /// is not offered again. Register clears the set.
        /// </summary>
        internal static readonly HashSet<string> RejectedSeals = new HashSet<string>(StringComparer.Ordinal);
        private static float _payoutNoRoomAt = -1000f;
        /// <summary>
        /// Confirmations waiting to be sent. Every entry gets the same delay when it is added, so
        /// the list stays ordered by At and TickConfirmations can stop at the first entry that is
        /// not yet due.
        /// </summary>
        private static readonly List<Confirmation> Confirmations = new List<Confirmation>();
        private sealed class Confirmation
        {
            public bool Payout;
            public string Arg;
            public float At;
        }
        private const float ConfirmDelaySeconds = 0.5f;
        /// <summary>
        /// A paid order deposit kept in the player's custom data until the server acknowledges it.
        /// Paid is in Unix seconds and is used to forget bills older than 31 days.
        /// </summary>
        private sealed class Bill
        {
            public int Id;
            public string Token = "";
            public int Coins;
            public long Paid;
        }
        /// <summary>
        /// Custom-data key for the bill list. It is stored as comma-separated records of
        /// id:token:coins:paid, for example 12:ab:30:100.
        /// </summary>
        internal const string BillsKey = "elralix.Path.bills";
        /// <summary>
        /// Set once bills have been requeued for the current connection. Register clears it, so the
        /// replay happens once per connection.
        /// </summary>
        private static bool _billsResent;
        internal static void Notify(string text)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }
        /// <summary>
        /// Returns the shared name of the Coins item, which CountItems and RemoveItem match on. It
        /// is null before the object database exists, and callers treat that as having no coins.
        /// </summary>
        private static string CoinName()
        {
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = coins != null ? coins.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }
        internal static int CoinsInBag()
        {
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            string coinName = CoinName();
            return inventory != null && coinName != null ? inventory.CountItems(coinName) : 0;
        }

        /// <summary>
        /// Rune effect state: the player and key last applied, and the profile whose key was last
        /// computed, so KeyOf runs only when the profile object changes.
        /// </summary>
        private static Player _runesPlayer;
        private static ProfileView _runesProfile;
        private static string _runesWanted = "";
        private static string _runesApplied = "";
        /// <summary>
        /// RPC link to the server, set by Register; every send goes through it.
        /// </summary>
        private static ZRpc _server;
        /// <summary>
        /// Inventory.Changed looked up by reflection. If the lookup finds nothing, MarkChanged does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Uids already reported as worn on this connection, so each one is sent only once.
        /// </summary>
        private static readonly HashSet<string> WornSent = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// True only on a client whose current server peer still uses the RPC link captured in
        /// Register. A host, or a stale link after a reconnect, counts as not connected, and every
        /// send is then skipped.
        /// </summary>
        internal static bool Connected =>
            _server != null && ZNet.instance != null && !ZNet.instance.IsServer() &&
            ZNet.instance.GetServerPeer()?.m_rpc == _server;

        /// <summary>
        /// Latest profile from the server. It stays null until the first reply, which makes Tick
        /// keep asking and makes LockText show the waiting text.
        /// </summary>
        internal static ProfileView Profile;
        private static float _profileRequestedAt = -1000f;
        private const float ProfileRetrySeconds = 5f;
        /// <summary>
        /// Size cap for Pending and SentSeals, also reused as the upper bound for forge bonus
        /// values.
        /// </summary>
        private const int PendingCap = 50;
        private static readonly Dictionary<string, PendingReply> Pending =
            new Dictionary<string, PendingReply>(StringComparer.Ordinal);
        /// <summary>
        /// Seal uid sent with each craft, keyed by item uid, so OnCrafted can tell when the server
        /// dropped the seal.
        /// </summary>
        private static readonly Dictionary<string, string> SentSeals =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Titles from the last LanneRix_Titles message, keyed by player id and by a key built from
        /// sender parts. OnTitles rebuilds both maps on every message.
        /// </summary>
        internal static readonly Dictionary<long, string> TitlesById = new Dictionary<long, string>();
        internal static readonly Dictionary<string, string>
            TitlesBySender = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Must run with the server peer before any send, because Connected compares against the
        /// link stored here. It clears every per-connection cache so nothing from a previous server
        /// carries over, then binds the handlers. The cart and dome notes go to their own classes.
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
            _server.Register<string, long, int, string>("LanneRix_Cart", CartClient.OnNote);
            _server.Register<string, long, int, string>("LanneRix_DomeNote", DomeClient.OnNote);
        }

        /// <summary>
        /// Remembers which seal went with the craft before sending. When the map reaches 50 entries
        /// it is emptied outright rather than trimmed. A null seal or masterpiece is sent as an
        /// empty string.
        /// </summary>
        public static void SendCraft(string uid, string prefab, string sealUid, string masterpiece)
        {
            if (Connected)
            {
                if (!string.IsNullOrEmpty(sealUid) && !string.IsNullOrEmpty(uid))
                {
                    if (SentSeals.Count >= PendingCap) SentSeals.Clear();
                    SentSeals[uid] = sealUid;
                }
                _server.Invoke("LanneRix_Craft", uid, prefab, sealUid ?? "", masterpiece ?? "");
            }
        }

        public static void SendUpgrade(string prefab, int levels)
        {
            if (Connected) _server.Invoke("LanneRix_Upgrade", prefab, levels);
        }

        public static void SendStack(string prefab, int batches, int tier)
        {
            if (Connected) _server.Invoke("LanneRix_Stack", prefab, batches, tier);
        }

        public static void SendWorn(string uid)
        {
            if (Connected && WornSent.Add(uid)) _server.Invoke("LanneRix_Worn", uid);
        }

        public static void Request(string action, string arg = "")
        {
            if (Connected) _server.Invoke("LanneRix_Request", action, arg ?? "");
        }

        /// <summary>
        /// Runs the periodic work in a fixed order. It then requests the profile automatically, at
        /// most once every five seconds, while connected with a local player and no profile yet.
        /// </summary>
        public static void Tick()
        {
            DomeClient.Tick();
            CartClient.Tick();
            RaftClient.Tick();
            TickRunes();
            TickConfirmations();
            TickBills();
            if (Profile != null || Player.m_localPlayer == null || !Connected) return;
            if (Time.realtimeSinceStartup - _profileRequestedAt < ProfileRetrySeconds) return;
            _profileRequestedAt = Time.realtimeSinceStartup;
            Request("profile", "auto");
        }
        private static string _forgeBonusText;
        private static int[] _forgeBonusByRank = PathSettings.DefaultForgeBonusByRank;
        /// <summary>
        /// Returns 0 when there is no profile, no connection, the craft is disabled in config, or
        /// the prefab is unknown. Otherwise it defers to Masterpieces.ForgeBonus with the rank
        /// table from ForgeBonusByRank.
        /// </summary>
        internal static float ForgeBonus(string prefab)
        {
            ProfileView view = Profile;
            if (view == null || !Connected || !PluginConfig.CraftEnabled(view.Craft)) return 0f;
            ItemDrop.ItemData item;
            if (!ItemInfo.TryPrefab(prefab, out item)) return 0f;
            return Masterpieces.ForgeBonus(view.Craft, view.Rank, ItemInfo.KindOf(item), ForgeBonusByRank());
        }

        /// <summary>
        /// Reparses the config string only when its text changes. A result of the wrong length, or
        /// with any value below 0 or above 50, is replaced as a whole by the defaults.
        /// </summary>
        private static int[] ForgeBonusByRank()
        {
            string text = PluginConfig.ForgeBonusByRank.Value ?? "";
            if (text != _forgeBonusText)
            {
                int[] parsed = PathSettings.ParseInts(text, PathSettings.DefaultForgeBonusByRank, "ForgeBonusByRank", new List<string>());
                if (parsed.Length != PathSettings.DefaultForgeBonusByRank.Length ||
                    Array.Exists(parsed, value => value < 0 || value > PendingCap))
                    parsed = PathSettings.DefaultForgeBonusByRank;
                _forgeBonusByRank = parsed;
                _forgeBonusText = text;
            }
            return _forgeBonusByRank;
        }

        public static void MarkChanged(Inventory inventory)
        {
            if (inventory != null) InventoryChanged?.Invoke(inventory, null);
        }
        /// <summary>
        /// Reads the reply fields in a fixed order that must match the server's writer: uid, stamp,
        /// grade, affix, value, seal uid, second affix, second value, name, trophy prefab. A value
        /// that fails to parse stays 0.
        /// </summary>
        private static void OnCrafted(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                string uid = pkg.ReadString();
                string stamp = pkg.ReadString();
                Grade grade = Grades.Parse(pkg.ReadString());
                Affix affix = Affixes.Parse(pkg.ReadString());
                float value;
                float.TryParse(pkg.ReadString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                string sealUid = pkg.ReadString();
                Affix affix2 = Affixes.Parse(pkg.ReadString());
                float value2;
                float.TryParse(pkg.ReadString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value2);
                string name = pkg.ReadString();
                string trophyPrefab = pkg.ReadString();
                // Clears the profile's MasterpieceReady after a masterpiece result, ahead of the
                // refreshed profile requested below.
                if (grade == Grade.Masterpiece && Profile != null) Profile.MasterpieceReady = "";
                string sent;
                // An empty seal uid in the reply, for a craft that did send one, means the server
                // refused that seal. It is marked rejected, so SealFor will skip it.
                if (SentSeals.TryGetValue(uid, out sent))
                {
                    SentSeals.Remove(uid);
                    if (string.IsNullOrEmpty(sealUid)) RejectedSeals.Add(sent);
                }
                Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                ItemDrop.ItemData item = inventory != null
                    ? inventory.GetAllItems().FirstOrDefault(i => ItemKeys.GetUid(i.m_customData) == uid)
                    : null;
                // If the item is not in the bag yet, the reply is parked for TryApplyPending. At
                // 50 entries, whichever key enumerates first is dropped to make room. The seal and
                // trophy are consumed in either case.
                if (item == null)
                {
                    if (Pending.Count >= PendingCap) Pending.Remove(Pending.Keys.First());
                    Pending[uid] = new PendingReply {
                        Stamp = stamp, Grade = grade, Affix = affix, Value = value,
                        Affix2 = affix2, Value2 = value2, Name = name };
                    Plugin.Log.LogWarning("Путь: изделие " + uid + " не найдено в инвентаре — ответ отложен до первого показа");
                    RemoveSeal(sealUid);
                    RemoveTrophy(trophyPrefab);
                    Request("profile", "");
                    return;
                }
                // Clears any parked reply for this uid so TryApplyPending cannot stamp the item a
                // second time.
                Pending.Remove(uid);
                WriteKeys(item, stamp, grade, affix, value, affix2, value2, name);
                ItemStats.FillDurability(item);
                MarkChanged(inventory);
                RemoveSeal(sealUid);
                RemoveTrophy(trophyPrefab);
                Request("profile", "");
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: ответ на создание: " + e); }
        }

        /// <summary>
        /// Applies a parked reply when an unstamped item with a matching uid is seen. Items already
        /// stamped are left alone, and the entry is removed before writing.
        /// </summary>
        public static void TryApplyPending(ItemDrop.ItemData item)
        {
            if (item == null || Pending.Count == 0 || ItemKeys.HasStamp(item.m_customData)) return;
            string uid = ItemKeys.GetUid(item.m_customData);
            PendingReply r;
            if (uid == null || !Pending.TryGetValue(uid, out r)) return;
            Pending.Remove(uid);
            WriteKeys(item, r.Stamp, r.Grade, r.Affix, r.Value, r.Affix2, r.Value2, r.Name);
            ItemStats.FillDurability(item);
            MarkChanged(Player.m_localPlayer?.GetInventory());
        }

        /// <summary>
        /// Masterpieces store both affixes and the name; other grades keep only the first affix and
        /// its value.
        /// </summary>
        private static void WriteKeys(ItemDrop.ItemData item, string stamp, Grade grade, Affix affix, float value,
            Affix affix2, float value2, string name)
        {
            if (grade == Grade.Masterpiece)
                ItemKeys.WriteMasterpiece(item.m_customData, stamp, affix, value, affix2, value2, name);
            else
                ItemKeys.Write(item.m_customData, stamp, grade, affix, value);
        }

        /// <summary>
        /// Replaces the profile, then announces buildings that became open between the old profile
        /// and the new one. A failure in the announcement is only logged and does not undo the new
        /// profile.
        /// </summary>
        private static void OnProfile(ZRpc rpc, string text)
        {
            ProfileView previous = Profile;
            Profile = ProfileView.Parse(text);
            try { AnnounceUnlocks(previous, Profile); }
            catch (Exception e) { Plugin.Log.LogError("Путь: сообщение об открытой постройке: " + e); }
        }

        private static void OnMessage(ZRpc rpc, string text)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }
        /// <summary>
        /// Reapplies the rune effect only when the local player object changed, the wanted key
        /// changed, or the effect's presence disagrees with the key, for example when the effect is
        /// gone but the key is non-empty. When disconnected the wanted key is empty and Apply
        /// receives null.
        /// </summary>
        private static void TickRunes()
        {
            Player player = Player.m_localPlayer;
            // Forgetting the player forces a reapply once a player and the template exist again.
            if (player == null || RunesEffect.Template == null) { _runesPlayer = null; return; }
            if (!ReferenceEquals(_runesProfile, Profile))
            {
                _runesProfile = Profile;
                _runesWanted = RunesEffect.KeyOf(Profile);
            }
            string wanted = Connected ? _runesWanted : "";
            SEMan seMan = player.GetSEMan();
            bool present = seMan.HaveStatusEffect(RunesEffect.Hash);
            if (ReferenceEquals(player, _runesPlayer) && wanted == _runesApplied && present == (wanted != ""))
                return;
            _runesPlayer = player;  _runesApplied = wanted;
            RunesEffect.Apply(seMan, wanted == "" ? null : Profile);
            if (wanted != "") Plugin.Log.LogInfo("Путь: руны судьбы: " + wanted);
        }

        /// <summary>
        /// Each row is tab-separated: player id, two sender parts, title. Rows with fewer than four
        /// cells or an empty title are skipped. A row 42, u, n, T is stored under id 42 and under
        /// the key built from u and n. An id of 0, or one that fails to parse, fills only the
        /// sender map.
        /// </summary>
        private static void OnTitles(ZRpc rpc, string text)
        {
            try
            {
                TitlesById.Clear();
                TitlesBySender.Clear();
                foreach (string row in (text ?? "").Split('\n'))
                {
                    string[] cells = row.TrimEnd('\r').Split('\t');
                    if (cells.Length < 4 || cells[3] == "") continue;
                    long playerId;
                    if (long.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out playerId)
                        && playerId != 0) TitlesById[playerId] = cells[3];
                    if (cells[1] != "" && cells[2] != "") TitlesBySender[LanneRix.Core.Profile.KeyOf(cells[1], cells[2])] = cells[3];
                }
                Plugin.Log.LogInfo("Путь: титулы: " + TitlesById.Count + " записей.");
                CapeRunes.OnTitlesChanged();
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: титулы: " + e); }
        }

        /// <summary>
        /// Looks up the raw user id first, then the platform user's string form. Returns null when
        /// there is no name or no sender titles exist.
        /// </summary>
        internal static string TitleOfSender(Splatform.PlatformUserID user, string name)
        {
            if (TitlesBySender.Count == 0 || string.IsNullOrEmpty(name)) return null;
            string result;
            if (!string.IsNullOrEmpty(user.m_userID) && TitlesBySender.TryGetValue(LanneRix.Core.Profile.KeyOf(user.m_userID, name), out result))
                return result;
            return user.IsValid && TitlesBySender.TryGetValue(LanneRix.Core.Profile.KeyOf(user.ToString(), name), out result) ? result : null;
        }

        /// <summary>
        /// Gives the player a seal item for the uid and tier, then acknowledges it with
        /// LanneRix_SealTaken. If an item already carries this seal, it is acknowledged without
        /// making a second copy.
        /// </summary>
        private static void OnSeal(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                string uid = pkg.ReadString(); int tier = pkg.ReadInt(); string prefab = pkg.ReadString();
                Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                if (inventory == null) return;
                if (inventory.GetAllItems().Any(i => ItemKeys.GetSeal(i.m_customData) == uid))
                {
                    _server.Invoke("LanneRix_SealTaken", uid);
                    return;
                }
                GameObject prototype = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = prototype != null ? prototype.GetComponent<ItemDrop>() : null;
                // The seal prefab must exist and have a maximum stack size of 1, so the seal uid
                // written to custom data stays tied to one item.
                if (drop == null || drop.m_itemData.m_shared.m_maxStackSize != 1)
                {
                    if (SealWarned.Add(prefab))
                        Plugin.Log.LogWarning("Путь: SealPrefab «" + prefab + "» не найден или стакается — печать не создана");
                    return;
                }
                ItemDrop.ItemData item = inventory.AddItem(prefab, 1, 1, 0, 0L, "");
                // With a full bag no acknowledgement is sent, and the no-room message shows at
                // most once a minute.
                if (item == null)
                {
                    if (Time.realtimeSinceStartup - _noRoomMessageAt > 60f)
                    {
                        _noRoomMessageAt = Time.realtimeSinceStartup;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, PathTexts.SealNoRoom(tier));
                    }
                    return;
                }
                item.m_customData["elralix.Path.seal"] = uid;
                item.m_customData["elralix.Path.sealTier"] = tier.ToString(CultureInfo.InvariantCulture);
                MarkChanged(inventory);
                _server.Invoke("LanneRix_SealTaken", uid);
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: печать: " + e); }
        }

        /// <summary>
        /// Returns the uid of the first held seal of the given tier that the server has not
        /// rejected, or null.
        /// </summary>
        internal static string SealFor(int tier)
        {
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            ItemDrop.ItemData item = inventory?.GetAllItems().FirstOrDefault(i =>
            {
                string key = ItemKeys.GetSeal(i.m_customData);
                return key != null && !RejectedSeals.Contains(key) && ItemKeys.GetSealTier(i.m_customData) == tier;
            });
            return item == null ? null : ItemKeys.GetSeal(item.m_customData);
        }

        /// <summary>
        /// Matches items by drop prefab name. An empty prefab or a missing inventory gives false.
        /// </summary>
        internal static bool HasTrophy(string prefab)
        {
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            return !string.IsNullOrEmpty(prefab) && inventory != null && inventory.GetAllItems().Any(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Removes one trophy of the prefab after a craft. A missing trophy only logs a warning.
        /// </summary>
        private static void RemoveTrophy(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            ItemDrop.ItemData trophy = inventory?.GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (trophy != null) inventory.RemoveItem(trophy, 1);
            else Plugin.Log.LogWarning("Путь: трофей " + prefab + " для Шедевра не найден в инвентаре игрока " + (Player.m_localPlayer?.GetPlayerName() ?? ""));
        }

        /// <summary>
        /// Removes the whole seal item that carries the uid. Nothing happens for an empty uid or
        /// when the seal is not held.
        /// </summary>
        private static void RemoveSeal(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return;
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            ItemDrop.ItemData seal = inventory?.GetAllItems().FirstOrDefault(i => ItemKeys.GetSeal(i.m_customData) == uid);
            if (seal != null) inventory.RemoveItem(seal);
        }
        /// <summary>
        /// Picks the ship the player stands on, else the one they are steering, else the local
        /// ship, and asks the server to consecrate it under rightId. The argument is rightId, a
        /// tab, and the ship key built from the ship's ZDO id.
        /// </summary>
        internal static void Consecrate(string rightId)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Connected) return;
            Ship ship = player.GetStandingOnShip();
            if (ship == null && player.GetDoodadController() is ShipControlls controls) ship = controls.m_ship;
            if (ship == null) ship = Ship.GetLocalShip();
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                player.Message(MessageHud.MessageType.Center, "Встаньте на палубу корабля.");
                return;
            }
            ZDOID id = view.GetZDO().m_uid;
            Request("sea-consecrate", rightId + '\t' + Sea.ShipKey(id.UserID, id.ID));
        }

        /// <summary>
        /// keys holds the ship key, optionally followed by a tab and a sail value. The ship is
        /// found by its ZDO id, and if it is not loaded on this client nothing is written.
        /// </summary>
        private static void OnSeaTag(ZRpc rpc, string rightId, long user, int id, string keys)
        {
            try
            {
                string[] parts = (keys ?? "").Split('\t');
                string key = parts[0], sail = parts.Length > 1 ? parts[1] : "";
                GameObject ship = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(user, (uint)id)) : null;
                ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) return;
                // Takes ownership before writing, so the values set below are written by this
                // client as owner.
                view.ClaimOwnership();
                view.GetZDO().Set(SeaWatch.ShipKeyHash, key);
                view.GetZDO().Set(SeaWatch.RewardKeyHash, rightId);
                if (!string.IsNullOrEmpty(sail)) view.GetZDO().Set(SeaWatch.SailKeyHash, sail);
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: освящение корабля: " + e); }
        }

        private static string _waitingText;
        private static List<BuildUnlockView> _waiting = new List<BuildUnlockView>();
        /// <summary>
        /// Returns null when disconnected, and the profile's unlock list when a profile exists.
        /// Otherwise it returns closed entries parsed from the BuildUnlocks config, reparsed only
        /// when that text changes, so listed pieces stay locked while the profile is awaited.
        /// </summary>
        internal static List<BuildUnlockView> CurrentUnlocks()
        {
            if (!Connected) return null;
            ProfileView view = Profile;
            if (view != null) return view.Unlocks;
            string text = PluginConfig.BuildUnlocks.Value ?? "";
            if (text != _waitingText)
            {
                _waiting = BuildUnlocks.Closed(BuildUnlocks.Parse(text, null));
                _waitingText = text;
            }
            return _waiting;
        }

        private static readonly Dictionary<int, BuildUnlockView> LockCache =
            new Dictionary<int, BuildUnlockView>();
        private static List<BuildUnlockView> _lockSource;
        private static bool _lockFailed;
        /// <summary>
        /// Returns the entry that keeps the piece locked for the local player. Returns null when
        /// the piece is open or unlisted, the no-cost cheat is on, or the player is someone else.
        /// Results are cached per piece instance id, and the cache is dropped when the unlock list
        /// object changes or grows past 4096 entries.
        /// </summary>
        internal static BuildUnlockView LockOf(Player player, Piece piece)
        {
            if (_lockFailed || piece == null || player == null || player != Player.m_localPlayer) return null;
            try
            {
                List<BuildUnlockView> unlocks = CurrentUnlocks();
                if (unlocks == null || unlocks.Count == 0 || player.NoCostCheat()) return null;
                if (!ReferenceEquals(unlocks, _lockSource) || LockCache.Count > 4096) { LockCache.Clear(); _lockSource = unlocks; }
                int id = piece.GetInstanceID();
                BuildUnlockView entry;
                if (!LockCache.TryGetValue(id, out entry))
                {
                    entry = BuildUnlocks.Find(unlocks, Utils.GetPrefabName(piece.gameObject));
                    LockCache[id] = entry;
                }
                return entry != null && !entry.Open ? entry : null;
            }
            catch (Exception e)
            {
                // Any exception sets _lockFailed, after which LockOf returns null at once until
                // the game restarts.
                _lockFailed = true;
                Plugin.Log.LogError("Путь: постройки по сагам: проверка отключена до перезапуска игры: " + e);
                return null;
            }
        }

        internal static string LockText(BuildUnlockView entry)
        {
            // Before the first profile arrives, the waiting text is shown instead of the entry's
            // requirement.
            return Profile != null ? PathTexts.BuildLocked(entry) : PathTexts.BuildWaiting();
        }

        /// <summary>
        /// Returns the localized piece name for a prefab, falling back to the prefab name when no
        /// piece or name exists.
        /// </summary>
        internal static string PieceName(string prefab)
        {
            GameObject prototype = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece piece = prototype != null ? prototype.GetComponent<Piece>() : null;
            if (piece == null || string.IsNullOrEmpty(piece.m_name)) return prefab;
            return Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
        }

        private static void AnnounceUnlocks(ProfileView old, ProfileView fresh)
        {
            foreach (BuildUnlockView entry in BuildUnlocks.NewlyOpen(old, fresh))
            {
                string text = PathTexts.BuildOpened(entry, PieceName(entry.Prefab));
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
                Plugin.Log.LogInfo("Путь: " + text);
            }
        }

        /// <summary>
        /// Drops everything queued when the connection is gone; the bills remain in custom data,
        /// and TickBills requeues them after the next Register. Otherwise it sends every entry
        /// whose time has passed, oldest first.
        /// </summary>
        private static void TickConfirmations()
        {
            if (Confirmations.Count == 0) return;
            if (!Connected) { Confirmations.Clear(); return; }
            float now = Time.realtimeSinceStartup;
            while (Confirmations.Count > 0 && Confirmations[0].At <= now)
            {
                Confirmation confirmation = Confirmations[0];
                Confirmations.RemoveAt(0);
                if (confirmation.Payout) _server.Invoke("LanneRix_PayoutTaken", confirmation.Arg);
                else Request("order-paid", confirmation.Arg);
            }
        }

        /// <summary>
        /// Order confirmations go out as an order-paid request half a second after queuing; payout
        /// confirmations go out as LanneRix_PayoutTaken.
        /// </summary>
        private static void QueuePaid(int id, string token)
        {
            Confirmations.Add(new Confirmation { At = Time.realtimeSinceStartup + ConfirmDelaySeconds,
                Arg = MasterOrders.PaidArg(id, token) });
        }

        private static void QueuePayoutTaken(string uid)
        {
            Confirmations.Add(new Confirmation { Payout = true, At = Time.realtimeSinceStartup + ConfirmDelaySeconds, Arg = uid });
        }

        /// <summary>
        /// Runs once per connection, as soon as a local player exists. It forgets bills older than
        /// 31 days (2,678,400 seconds), writes the list back, and requeues a paid confirmation for
        /// every remaining bill. The flag is set before the key check, so a player with no bills is
        /// also marked done.
        /// </summary>
        private static void TickBills()
        {
            if (_billsResent || !Connected) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            _billsResent = true;
            if (!player.m_customData.ContainsKey(BillsKey)) return;
            List<Bill> bills = ReadBills(player);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int before = bills.Count;
            bills.RemoveAll(b => now - b.Paid > 31L * 24 * 3600);
            if (bills.Count != before) Plugin.Log.LogWarning("Путь: забыто старых счетов без ответа сервера: " + (before - bills.Count));
            WriteBills(player, bills);
            foreach (var bill in bills)
            {
                QueuePaid(bill.Id, bill.Token);
                Plugin.Log.LogInfo("Путь: повтор оплаты заказа №" + bill.Id + " (" + bill.Coins + " монет)");
            }
        }

        /// <summary>
        /// Scans the raw bill string without splitting it. At each record start it reads the
        /// leading digits and returns true when they equal the id and are followed by a colon. With
        /// data 12:a:30:100,7:b:5:100 and id 7, the first record gives 12 and the scan skips to the
        /// comma. The loop step then passes the comma, and 7 followed by a colon returns true.
        /// </summary>
        internal static bool HasBill(int id)
        {
            Player player = Player.m_localPlayer;
            string data;
            if (player == null || !player.m_customData.TryGetValue(BillsKey, out data) || string.IsNullOrEmpty(data)) return false;
            for (int i = 0; i < data.Length; i++)
            {
                int number = 0;
                bool digits = false;
                while (i < data.Length && data[i] >= '0' && data[i] <= '9') { number = number * 10 + (data[i] - '0'); digits = true; i++; }
                if (digits && number == id && i < data.Length && data[i] == ':') return true;
                while (i < data.Length && data[i] != ',') i++;
            }
            return false;
        }

        /// <summary>
        /// Keeps only records of exactly four colon-separated parts with a positive id, a non-empty
        /// token, and numeric coins and time. Any other non-empty record is logged and skipped.
        /// </summary>
        private static List<Bill> ReadBills(Player player)
        {
            List<Bill> bills = new List<Bill>();
            string data;
            if (!player.m_customData.TryGetValue(BillsKey, out data) || string.IsNullOrEmpty(data)) return bills;
            foreach (string record in data.Split(','))
            {
                string[] parts = record.Split(':');
                int id, coins;
                long paid;
                if (parts.Length == 4 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0
                    && parts[1] != "" && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins)
                    && long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out paid))
                    bills.Add(new Bill { Id = id, Token = parts[1], Coins = coins, Paid = paid });
                else if (record != "") Plugin.Log.LogWarning("Путь: непонятная запись счёта «" + record + "» — пропущена");
            }
            return bills;
        }

        private static void WriteBills(Player player, List<Bill> bills)
        {
            // An empty list removes the key entirely, so HasBill and TickBills treat the player as
            // having no bills.
            if (bills.Count == 0) { player.m_customData.Remove(BillsKey); return; }
            StringBuilder data = new StringBuilder();
            foreach (var bill in bills)
            {
                if (data.Length > 0) data.Append(',');
                data.Append(bill.Id.ToString(CultureInfo.InvariantCulture)).Append(':').Append(bill.Token).Append(':')
                    .Append(bill.Coins.ToString(CultureInfo.InvariantCulture)).Append(':').Append(bill.Paid.ToString(CultureInfo.InvariantCulture));
            }
            player.m_customData[BillsKey] = data.ToString();
        }

        /// <summary>
        /// Charges the order deposit from the bag. Invalid input, or a token containing a colon or
        /// comma (which would break the record format), cancels the order instead.
        /// </summary>
        private static void OnOrderBill(ZRpc rpc, int id, string token, int coins)
        {
            try
            {
                string idText = id.ToString(CultureInfo.InvariantCulture);
                Player player = Player.m_localPlayer;
                Inventory inventory = player != null ? player.GetInventory() : null;
                string coinName = CoinName();
                if (inventory == null || coinName == null || coins <= 0 || id <= 0 || string.IsNullOrEmpty(token)
                    || token.IndexOf(':') >= 0 || token.IndexOf(',') >= 0)
                {
                    Request("order-cancel", idText);
                    return;
                }
                List<Bill> bills = null;
                // If a bill with the same id and token was already paid, only the confirmation is
                // requeued and no coins are taken again. A bill with the same id but another token
                // is dropped.
                if (HasBill(id))
                {
                    bills = ReadBills(player);
                    if (bills.Exists(b => b.Id == id && b.Token == token)) { QueuePaid(id, token); return; }
                    int forgotten = bills.RemoveAll(b => b.Id == id);
                    if (forgotten > 0)
                    {
                        Plugin.Log.LogWarning("Путь: старый счёт заказа №" + id + " с другой меткой забыт (" + forgotten + "): сервер его не примет");
                        WriteBills(player, bills);
                    }
                }
                int count = inventory.CountItems(coinName);
                if (count < coins)
                {
                    Notify("Не хватает монет на заказ №" + id + ": нужно " + coins + ", в сумке " + count + ".");
                    Request("order-cancel", idText);
                    return;
                }
                // Coins leave the bag first, then the bill is saved, then the confirmation is
                // queued. The saved bill is what lets a lost confirmation be replayed later.
                inventory.RemoveItem(coinName, coins);
                if (bills == null) bills = ReadBills(player);
                bills.Add(new Bill { Id = id, Token = token, Coins = coins, Paid = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                WriteBills(player, bills);
                QueuePaid(id, token);
                Plugin.Log.LogInfo("Путь: залог " + coins + " монет за заказ №" + id);
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: оплата заказа: " + e); }
        }

        /// <summary>
        /// The server has seen the payment, so the bill with this id and token is removed. A bill
        /// with a different token stays in place.
        /// </summary>
        private static void OnOrderPaidSeen(ZRpc rpc, int id, string token)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || !HasBill(id)) return;
                List<Bill> bills = ReadBills(player);
                if (bills.RemoveAll(b => b.Id == id && b.Token == (token ?? "")) > 0) WriteBills(player, bills);
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: ответ на оплату заказа: " + e); }
        }

        /// <summary>
        /// Reads the uid, coin count, order id and a flag that is passed to the received text. Uids
        /// already recorded in the player's payouts custom data are only confirmed again, so coins
        /// are never added twice for the same uid.
        /// </summary>
        private static void OnPayout(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                string uid = pkg.ReadString();
                int coins = pkg.ReadInt();
                int id = pkg.ReadInt();
                bool refund = pkg.ReadBool();
                Player player = Player.m_localPlayer;
                Inventory inventory = player != null ? player.GetInventory() : null;
                GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (inventory == null || coinPrefab == null || string.IsNullOrEmpty(uid) || coins <= 0) return;
                string data;
                player.m_customData.TryGetValue("elralix.Path.payouts", out data);
                if (MasterOrders.HasReceived(data, uid)) { QueuePayoutTaken(uid); return; }
                // Without room for the full amount, nothing is added and nothing is confirmed; the
                // no-room notice shows at most once a minute.
                if (!inventory.CanAddItem(coinPrefab, coins))
                {
                    if (Time.realtimeSinceStartup - _payoutNoRoomAt > 60f)
                    {
                        _payoutNoRoomAt = Time.realtimeSinceStartup;
                        Notify(PathTexts.PayoutNoRoom(id, coins));
                    }
                    return;
                }
                // One AddItem makes one stack at most, so a payout above the stack size comes in stacks.
                int stack = Math.Max(1, coinPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                for (int left = coins; left > 0; left -= stack) inventory.AddItem("Coins", Math.Min(left, stack), 1, 0, 0L, "");
                player.m_customData["elralix.Path.payouts"] = MasterOrders.AddReceived(data, uid, MasterOrders.MaxReceivedPayouts);
                Notify(PathTexts.PayoutReceived(id, coins, refund));
                QueuePayoutTaken(uid);
                Plugin.Log.LogInfo("Путь: выплата " + uid + ": +" + coins + " монет за заказ №" + id);
                Request("profile", "");
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: выплата: " + e); }
        }
    }
}
