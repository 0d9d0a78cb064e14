/*
 * Server-side tracking for carts that players bless. Consecrate sends the client a new key to
 * write onto the cart, and CheckPending grants the right only once that key shows up on the same
 * cart. Scan follows each pulled cart by its real position and reports the distance. PortalRequest
 * checks a portal crossing and queues it, then TickTransits waits for the client's cart data,
 * takes the toll, moves the cart and writes the customs log. Tick drives both queues. The static
 * lists hold state between calls, and the shared Found buffer is cleared before every sector
 * search that uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using LanneRix.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanneRix
{
    internal static class CartWatch
    {
        /// <summary>
        /// The cart's key is stored on the cart object under this name. KeyHash below is the form
        /// actually used to read and write it.
        /// </summary>
        public const string Key = "elralix.Path.cart";

        // Портал телега берёт, если он в 20 м: считается от фактической позиции, а не с клиента.
        private const float PortalCartMeters = 20f;
        /// <summary>
        /// Horizontal radius around the requested exit point within which PortalNear accepts a
        /// portal.
        /// </summary>
        private const float ExitPortalMeters = 5f;
        /// <summary>
        /// Largest height difference between the exit point and the portal that PortalNear still
        /// accepts.
        /// </summary>
        private const float ExitPortalHeight = 4f;
        /// <summary>
        /// Greatest distance between player and cart, used both when blessing (full 3D distance)
        /// and when deciding whether the player is pulling the cart (horizontal distance only).
        /// </summary>
        private const float ConsecrateMeters = 8f;
        /// <summary>
        /// How long a queued crossing waits for the client's cart data to reach the requested
        /// revision before it is judged anyway.
        /// </summary>
        private const float RevisionWaitSeconds = 5f;
        /// <summary>
        /// Added to the cart's data revision after a move, so the server's copy carries a higher
        /// revision than anything the client sent before.
        /// </summary>
        private const uint RevisionJump = 2000u;

        /// <summary>
        /// Stable hashes of the field names. They give the same value on every machine, so server
        /// and clients read the same cart fields.
        /// </summary>
        internal static readonly int KeyHash = Key.GetStableHashCode();
        internal static readonly int SayKindHash = "elralix.Path.cart.say".GetStableHashCode();
        internal static readonly int SayAtHash = "elralix.Path.cart.sayAt".GetStableHashCode();
        internal static readonly int ArriveAtHash = "elralix.Path.cart.arriveAt".GetStableHashCode();
        internal static readonly int ArrivePosHash = "elralix.Path.cart.arrive".GetStableHashCode();
        internal static readonly int ArriveYawHash = "elralix.Path.cart.arriveYaw".GetStableHashCode();
        internal static readonly int TolledHash = "elralix.Path.cart.tolled".GetStableHashCode();
        internal static readonly int CartHash = "Cart".GetStableHashCode();
        /// <summary>
        /// Fields read from portal objects; IsTrial uses them to recognise trial portals.
        /// </summary>
        private static readonly int TrialTypeHash = "elralix.MinePortal.type".GetStableHashCode();
        private static readonly int TrialInnerHash = "elralix.MinePortal.inner".GetStableHashCode();

        /// <summary>
        /// Blessings waiting for the client to write the key onto the cart.
        /// </summary>
        private static readonly List<PendingTag> Pending = new List<PendingTag>();
        /// <summary>
        /// Portal crossings waiting for cart data or for their deadline.
        /// </summary>
        private static readonly List<Transit> Transits = new List<Transit>();
        /// <summary>
        /// Last known horizontal position of each pulled cart, keyed by profile key; the next Scan
        /// measures its step from here.
        /// </summary>
        private static readonly Dictionary<string, Pull> LastPull = new Dictionary<string, Pull>(StringComparer.Ordinal);
        /// <summary>
        /// One buffer shared by every sector search, so each user clears it before filling it.
        /// These calls must not be nested.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>
        /// Does work only while one of the two queues has entries.
        /// </summary>
        internal static void Tick()
        {
            if (Pending.Count > 0) CheckPending();
            if (Transits.Count > 0) TickTransits();
        }

        /// <summary>
        /// Освобождает право освящённых телег, которых больше нет в мире.
        /// </summary>
        internal static void BootCheck()
        {
            // Every key held as a right is compared with the keys actually present on carts in the
            // world. Each right whose cart is missing is released and reported to admins.
            var have = ServerSide.State.CartKeys();
            if (have.Count == 0) return;
            var present = new HashSet<string>(AllCarts().Select(z => z.GetString(KeyHash, "")).Where(k => k != ""), StringComparer.Ordinal);
            foreach (var k in have.Where(k => !present.Contains(k)))
            {
                ServerSide.DispatchAdmin(ServerSide.State.CartLost(k));
                Plugin.Log.LogInfo("Путь: освящённой телеги " + k + " нет в мире — право свободно");
            }
        }

        private static List<ZDO> AllCarts()
        {
            var list = new List<ZDO>();
            int index = 0;
            // The iterative call collects carts in batches and returns true once the whole world
            // has been walked, so the empty loop runs until the list is complete.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Cart", list, ref index)) { }
            return list;
        }

        /// <summary>
        /// Освящённая телега уничтожена: если в ближней зоне есть другая телега с тем же ключом,
        /// право остаётся, иначе освобождается. Возвращает, была ли это телега.
        /// </summary>
        internal static bool OnDestroyed(ZDO zdo)
        {
            // Returns false only for objects that are not carts, so the caller can tell carts
            // apart from everything else. A cart with no key, or with a key that holds no right,
            // still returns true without further work.
            if (zdo.GetPrefab() != CartHash) return false;
            var key = zdo.GetString(KeyHash, "");
            if (key == "" || !ServerSide.State.CartHeld(key)) return true;

            Found.Clear();
            // A cart object that is destroyed and recreated nearby keeps the same key. Looking for
            // another object with that key in the surrounding sectors tells a recreation apart
            // from a real loss.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(zdo.GetPosition()), new SimulationDistance(1, 0, true), Found, null);
            if (Found.Any(z => z.m_uid != zdo.m_uid && z.GetPrefab() == CartHash && z.GetString(KeyHash, "") == key))
            {
                Plugin.Log.LogInfo("Путь: освящённая телега " + key + " (" + zdo.m_uid + ") пересоздана — право остаётся");
                return true;
            }
            ServerSide.DispatchAdmin(ServerSide.State.CartLost(key));
            Plugin.Log.LogInfo("Путь: освящённая телега " + key + " (" + zdo.m_uid + ") разбита — право свободно");
            return true;
        }

        // --- обход: движение запряжённой телеги от фактической позиции ---

        internal static void Scan(PathSettings s, float seconds, long now)
        {
            // With carts turned off, the remembered positions are dropped. When tracking resumes,
            // the first sighting only records a position, so no jump is counted.
            if (s.CartRight == "" || ServerSide.State.CartOff)
            {
                LastPull.Clear();
                return;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Каждый проход в своём try: сбой одной телеги иначе останавливал бы обход всех.
            foreach (var peer in ZNet.instance.GetPeers())
            {
                try
                {
                    // Skips peers that have no socket, no name or no character yet. Such peers
                    // cannot be matched to a profile.
                    if (peer?.m_socket == null || string.IsNullOrEmpty(peer.m_playerName) || peer.m_characterID.IsNone()) continue;
                    var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    var profile = zdo != null ? ServerSide.State.ByPlayerId(zdo.GetLong(ZDOVars.s_playerID, 0L)) : null;
                    // The profile found by the character's player id must also match the key built
                    // from this peer's host and name. Otherwise the pull would be credited to a
                    // profile the connection does not belong to.
                    if (profile == null || profile.CartKey == "" || profile.Key != Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName)) continue;

                    // Uses the cart's own position on the server, not a figure sent by the client.
                    var cart = PulledCart(zdo.GetPosition(), profile.CartKey, peer.m_uid);
                    if (cart == null) continue;
                    seen.Add(profile.Key);

                    var position = cart.GetPosition();
                    if (LastPull.TryGetValue(profile.Key, out var prev))
                    {
                        // Pull is a class, so changing prev updates the stored entry directly. The
                        // step is measured from the last position to the current one over the scan
                        // interval, and handed to the state as a pull for this profile.
                        ServerSide.DispatchAdmin(ServerSide.State.CartPull(s, profile, CartRules.PullStep(prev.X, prev.Z, position.x, position.z, seconds), now));
                        prev.X = position.x; prev.Z = position.z;
                    }
                    else LastPull[profile.Key] = new Pull { X = position.x, Z = position.z };
                }
                catch (Exception e) { Plugin.Log.LogError("Путь: телега, обход " + peer?.m_playerName + ": " + e); }
            }
            // Profiles whose cart was not found pulled this pass lose their entry. A cart seen
            // again later starts from its new position, so a teleport or unhitched move is not
            // counted as pulling.
            foreach (var gone in LastPull.Keys.Where(k => !seen.Contains(k)).ToList()) LastPull.Remove(gone);
        }

        private static ZDO PulledCart(Vector3 player, string key, long owner)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(player), new SimulationDistance(1, 0, true), Found, null);
            foreach (var z in Found)
                if (z.GetPrefab() == CartHash && z.GetString(KeyHash, "") == key)
                    return z.GetBool(ZDOVars.s_attachJointHash, false) && z.GetOwner() == owner && Utils.DistanceXZ(z.GetPosition(), player) <= ConsecrateMeters ? z : null;
            return null;
        }

        // --- освящение: игрок касается своей телеги, сервер выдаёт ей ключ ---

        internal static void Consecrate(ZRpc rpc, ZNetPeer peer, string key, PathSettings s, string arg)
        {
            if (!ServerSide.State.Profiles.TryGetValue(key, out var profile)) return;
            // The argument names the touched cart as a creator/number pair; a string that cannot
            // be parsed leaves cart null.
            var cart = Sea.TryParseShipKey(arg, out var creator, out var number)
                ? ZDOMan.instance.GetZDO(new ZDOID(creator, number)) : null;
            var player = ZDOMan.instance.GetZDO(peer.m_characterID);
            var touched = cart != null && player != null && cart.GetPrefab() == CartHash
                          && Vector3.Distance(cart.GetPosition(), player.GetPosition()) <= ConsecrateMeters;
            // The key the cart already carries matters only when the player is actually next to a
            // real cart.
            var carried = touched ? cart.GetString(KeyHash, "") : "";

            var refusal = ServerSide.State.CartCanConsecrate(s, profile, touched, carried);
            if (refusal != null) { ServerSide.Message(rpc, refusal); return; }

            // Только свою телегу.
            var builder = cart.GetLong(ZDOVars.s_creator, 0L);
            if (builder == 0L || builder != player.GetLong(ZDOVars.s_playerID, 0L))
            { ServerSide.Message(rpc, "Освятить можно только телегу, которую вы построили сами."); return; }

            // Any pending blessing on this cart blocks a new one. A repeat from the same profile
            // is ignored silently; a different profile is told the cart is taken.
            if (Pending.Any(x => x.Cart == cart.m_uid))
            {
                // Того же профиля — прошлое освящение ещё идёт (двойное нажатие иначе раздало бы
                // два ключа); другого профиля — телегу уже освящает другой.
                if (Pending.Any(x => x.Cart == cart.m_uid && x.Key != key))
                    ServerSide.Message(rpc, "Эту телегу уже освящают.");
                return;
            }

            // A cart that already carries a key is blessed with that key directly, without a round
            // trip to the client. No new key is minted, so the old key stays valid.
            if (carried != "" && Sea.TryParseShipKey(carried, out var heldC, out var heldN))
            {
                var outcome = ServerSide.State.CartConsecrated(s, profile, carried);
                ServerSide.DispatchAdmin(outcome);
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": телега " + cart.m_uid + " уже несёт свободный ключ " + carried
                                   + " — " + (outcome.Applied ? "освящена" : "право не занято"));
                return;
            }

            var cartKey = SeaWatch.NewShipKey();
            // One pending blessing per profile: a request for a different cart replaces the
            // earlier one.
            Pending.RemoveAll(x => x.Key == key);
            Pending.Add(new PendingTag { Key = key, CartKey = cartKey, Cart = cart.m_uid, Due = Time.realtimeSinceStartup + 2f });
            // The client is asked to write the new key onto the cart, sending the cart id split
            // into user and id parts. About two seconds later CheckPending checks whether the key
            // arrived.
            rpc.Invoke("LanneRix_Cart", new object[] { "tag", cart.m_uid.UserID, (int)cart.m_uid.ID, cartKey });
            Plugin.Log.LogInfo("Путь: " + peer.m_playerName + " освящает телегу " + cart.m_uid + ", ключ " + cartKey);
        }

        private static void CheckPending()
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                var p = Pending[i];
                if (Time.realtimeSinceStartup < p.Due) continue;
                // Removed before the work begins, so an entry that throws is not retried on every
                // tick.
                Pending.RemoveAt(i);
                try
                {
                    if (!ServerSide.State.Profiles.TryGetValue(p.Key, out var profile)) continue;
                    var cart = ZDOMan.instance.GetZDO(p.Cart);
                    // Право выдаётся, только если ключ появился на той же телеге.
                    if (cart != null && cart.GetPrefab() == CartHash && cart.GetString(KeyHash, "") == p.CartKey)
                    {
                        // The right is granted with the settings current at this moment, not those
                        // in force when the blessing was requested.
                        var outcome = ServerSide.State.CartConsecrated(ServerSide.Settings(), profile, p.CartKey);
                        ServerSide.DispatchAdmin(outcome);
                        ServerSide.SendProfile(p.Key);
                        Plugin.Log.LogInfo("Путь: " + profile.Name + ": телега " + p.Cart + " (" + p.CartKey + ") — " + (outcome.Applied ? "освящена" : "право не занято"));
                    }
                    else
                    {
                        // The profile's owner gets a message through the admin dispatch and can
                        // ask again.
                        ServerSide.DispatchAdmin(new DeedOutcome { Messages = { new KeyValuePair<string, string>(p.Key, "Не удалось освятить телегу — попробуйте ещё раз, стоя рядом с ней.") } });
                        Plugin.Log.LogWarning("Путь: ключ телеги " + p.CartKey + " на " + p.Cart + " не появился");
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("Путь: освящение телеги: " + e); }
            }
        }

        // --- портал: телега входит в портал запряжённой и проходит, куда портал ведёт ---

        /// <summary>
        /// Запрос клиента провести освящённую телегу через портал: сервер проверяет телегу и оба
        /// портала и ставит проход в очередь.
        /// </summary>
        internal static void PortalRequest(ZRpc rpc, ZNetPeer peer, string key, PathSettings s, string arg)
        {
            // The request carries the cart and entrance portal keys, the exit point, the yaw and
            // the cart data revision the client has reached.
            var request = CartPortalRequest.Parse(arg);
            if (request == null || !Sea.TryParseShipKey(request.Cart, out var cartC, out var cartN)
                                || !Sea.TryParseShipKey(request.Portal, out var portalC, out var portalN)) return;

            var cartId = new ZDOID(cartC, cartN);
            // An off reply tells the client the feature is disabled, which differs from a fail
            // reply for a refused crossing.
            if (!s.Enabled || s.CartRight == "" || !s.CartPortal || ServerSide.State.CartOff)
            { Reply(rpc, cartId, "off"); return; }
            var cart = ZDOMan.instance.GetZDO(cartId);
            var portal = ZDOMan.instance.GetZDO(new ZDOID(portalC, portalN));
            var exit = new Vector3(request.X, request.Y, request.Z);

            // Всё проверяется на сервере: телега профиля, её владелец, портал входа рядом с ней
            // и портал у точки выхода.
            string refusal = null;
            ZDO exitPortal = null;
            // The checks run in order and the first failure becomes the reason. exitPortal is
            // assigned only when every earlier check passed.
            if (!ServerSide.State.Profiles.TryGetValue(key, out var profile) || profile.CartKey == "") refusal = "у профиля нет освящённой телеги";
            else if (cart == null || cart.GetPrefab() != CartHash || cart.GetString(KeyHash, "") != profile.CartKey) refusal = "это не телега профиля";
            else if (cart.GetOwner() != peer.m_uid) refusal = "телегой владеет другой клиент";
            else if (portal == null || !IsPortal(portal) || Vector3.Distance(portal.GetPosition(), cart.GetPosition()) > PortalCartMeters) refusal = "портала входа рядом с телегой нет";
            else if ((exitPortal = PortalNear(exit, portal.m_uid)) == null) refusal = "у точки выхода нет портала";
            if (refusal != null) { Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": телега в портал не прошла — " + refusal); Reply(rpc, cartId, "fail"); return; }

            // Испытательные порталы: телега остаётся у входа.
            var exitLink = ZDOMan.instance.GetZDO(portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (IsTrial(portal) || IsTrial(exitPortal) || IsTrial(exitLink))
            {
                ServerSide.Message(rpc, PathTexts.CartTrial(s.CartRight));
                Reply(rpc, cartId, "trial");
                Plugin.Log.LogInfo("Путь: " + peer.m_playerName + ": телега " + profile.CartKey + " осталась у портала-испытания");
                return;
            }

            // A cart already in the queue is not queued again; the earlier entry will send the
            // reply.
            if (Transits.Any(t => t.Cart == cartId)) return; // двойная отправка: проход уже ждёт
            Transits.Add(new Transit
            {
                Key = key, Name = peer.m_playerName, PeerUid = peer.m_uid, Rpc = rpc, Cart = cartId, CartKey = profile.CartKey,
                Exit = exit, Yaw = request.Yaw, Revision = request.Revision, AllowAll = AllowsAll(portal),
                Deadline = Time.realtimeSinceStartup + RevisionWaitSeconds,
                Portal = portal.GetPosition(), PortalTag = portal.GetString(ZDOVars.s_tag, ""),
            });
        }

        /// <summary>
        /// Ждёт, пока данные телеги с клиента дойдут до ревизии запроса (или выйдет срок),
        /// затем берёт пошлину, двигает телегу к выходу и отвечает клиенту.
        /// </summary>
        private static void TickTransits()
        {
            for (var i = Transits.Count - 1; i >= 0; i--)
            {
                var t = Transits[i];
                try
                {
                    var cart = ZDOMan.instance.GetZDO(t.Cart);
                    // Keeps waiting while the cart exists, its data has not reached the requested
                    // revision, and the deadline has not passed. Without this wait the toll would
                    // be counted from a cargo list older than the one the client has.
                    if (cart != null && cart.DataRevision < t.Revision && Time.realtimeSinceStartup < t.Deadline) continue;
                    Transits.RemoveAt(i);
                    var s = ServerSide.Settings();
                    // Conditions are checked again because ownership, key, right or settings may
                    // have changed while the crossing waited. The first failing condition is
                    // reported.
                    var reason = cart == null ? "телега исчезла"
                        : cart.DataRevision < t.Revision ? "данные телеги от клиента не пришли"
                        : cart.GetOwner() != t.PeerUid ? "телегой владеет другой клиент"
                        : cart.GetString(KeyHash, "") != t.CartKey || !ServerSide.State.CartHeld(t.CartKey) ? "ключ телеги изменился"
                        : !s.CartPortal || s.CartRight == "" ? "проход выключен"
                        : null;
                    var taken = new List<KeyValuePair<string, int>>();
                    var seized = new List<CustomsRecord>();
                    byte[] items = null;
                    // The toll is taken only when CartToll.Due says so, given the share, the
                    // entrance portal's allow-all flag and the world's teleport-all key. A refusal
                    // from Toll stops the crossing like any other reason.
                    if (reason == null && CartToll.Due(s.CartTollShare, t.AllowAll, ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)))
                        reason = Toll(cart, s.CartTollShare, taken, seized, out items);
                    if (reason != null)
                    {
                        Plugin.Log.LogWarning("Путь: " + t.Name + ": телега " + t.CartKey + " в портал не прошла — " + reason);
                        ServerSide.Message(t.Rpc, PathTexts.CartStays(s.CartRight));
                        Reply(t.Rpc, t.Cart, "fail");
                        continue;
                    }
                    // The cart is marked as tolled only when something was actually taken.
                    Move(cart, t, items, taken.Count > 0);
                    ServerSide.Message(t.Rpc, PathTexts.CartPassed(s.CartRight, taken));
                    Reply(t.Rpc, t.Cart, "ok");
                    // Written after the reply, so a log failure cannot stop a cart that has
                    // already passed.
                    WriteCustoms(t, seized);
                    Plugin.Log.LogInfo("Путь: " + t.Name + ": телега " + t.CartKey + " прошла портал к " + t.Exit.x.ToString("0") + "; " + t.Exit.z.ToString("0") + ", пошлина: "
                                       + (taken.Count == 0 ? "нет" : string.Join(", ", taken.Select(x => x.Key + " ×" + x.Value))));
                }
                catch (Exception e) { Transits.Remove(t); Plugin.Log.LogError("Путь: телега в портале: " + e); }
            }
        }

        /// <summary>
        /// Берёт пошлину с нетелепортируемых предметов кузова. Возвращает причину отказа или null;
        /// если пошлина взята, отдаёт новое содержимое кузова в items.
        /// </summary>
        private static string Toll(ZDO cart, double share, List<KeyValuePair<string, int>> taken, List<CustomsRecord> seized, out byte[] items)
        {
            items = null;
            // A missing or empty cargo list means nothing to toll; items stays null and the cart's
            // contents are left as they are.
            var data = cart.GetByteArray(ZDOVars.s_items, null);
            if (data == null || data.Length == 0) return null;
            var reader = new ZPackage(data);
            // Reads the stored item count from the header. Whether it is read as a ushort or an
            // int depends on the first value.
            var rows = reader.ReadInt() >= 108 ? reader.ReadUShort() : reader.ReadInt();
            var prefab = ZNetScene.instance.GetPrefab(CartHash);
            var ext = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            // The inventory takes the size of the cart prefab's container, or 6 by 3 if there is
            // no container. That way Load places items the same way the cart does.
            var bag = new Inventory("cart", null, ext != null ? ext.m_width : 6, ext != null ? ext.m_height : 3);
            bag.Load(new ZPackage(data));
            var all = bag.GetAllItems();
            // Сервер должен прочитать все предметы кузова, иначе пошлину не считать.
            if (all.Count != rows) return "сервер знает " + all.Count + " из " + rows + " предметов кузова";

            // Пошлина считается по имени предмета: стаки одного имени складываются.
            var order = new List<string>();
            var stacks = new Dictionary<string, List<ItemDrop.ItemData>>(StringComparer.Ordinal);
            foreach (var item in all)
            {
                if (item.m_shared.m_teleportable) continue;
                // order keeps the first-seen order of names, so records and messages follow the
                // cargo layout and not dictionary order.
                if (!stacks.TryGetValue(item.m_shared.m_name, out var list)) { stacks[item.m_shared.m_name] = list = new List<ItemDrop.ItemData>(); order.Add(item.m_shared.m_name); }
                list.Add(item);
            }
            foreach (var name in order)
            {
                var mine = stacks[name];
                // For example, two stacks of one item with 30 and 20 give a total of 50, which is
                // handed to CartToll.Take together with the share.
                var total = mine.Sum(x => x.m_stack);
                var due = CartToll.Take(total, share);
                if (due <= 0) continue;
                seized.Add(new CustomsRecord
                {
                    Prefab = mine[0].m_dropPrefab != null ? mine[0].m_dropPrefab.name : name,
                    Taken = due, Before = total, Quality = mine.All(x => x.m_quality == mine[0].m_quality) ? mine[0].m_quality : 0,
                });
                // CartToll.FromStacks splits the amount due across the stacks in the same order as
                // mine. Each stack then loses its own part.
                var perStack = CartToll.FromStacks(mine.Select(x => x.m_stack).ToList(), due);
                for (var i = 0; i < mine.Count; i++) if (perStack[i] > 0) bag.RemoveItem(mine[i], perStack[i]);
                taken.Add(new KeyValuePair<string, int>(name, due));
            }
            // The cargo is saved again only if something was removed, so an untouched cart keeps
            // its original bytes.
            if (taken.Count > 0)
            {
                var save = new ZPackage();
                bag.Save(save);
                items = save.GetArray();
            }
            return null;
        }

        /// <summary>
        /// Таможенный журнал: что взято с чьей телеги и у какого портала.
        /// </summary>
        private static void WriteCustoms(Transit t, List<CustomsRecord> seized)
        {
            if (seized.Count == 0) return;
            try
            {
                var path = ServerSide.CustomsPath;
                var text = new StringBuilder();
                // A missing or empty file gets the header first. Otherwise a line break is added
                // when the file does not already end with one.
                var length = File.Exists(path) ? new FileInfo(path).Length : 0L;
                if (length == 0) text.Append(CustomsFile.Header);
                else if (!EndsWithLineBreak(path)) text.Append('\n');
                // Every record from one crossing gets the same UTC time and the entrance portal's
                // position, rounded to whole metres.
                var at = CustomsFile.Stamp(DateTime.UtcNow);
                foreach (var r in seized)
                {
                    r.Time = at;
                    r.Profile = t.Key;
                    r.Name = t.Name;
                    r.X = Mathf.RoundToInt(t.Portal.x);
                    r.Z = Mathf.RoundToInt(t.Portal.z);
                    r.Tag = t.PortalTag;
                    text.Append(CustomsFile.Line(r));
                }
                File.AppendAllText(path, text.ToString());
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: журнал таможни не записан (" + e.GetType().Name + ": " + e.Message + "); телега " + t.CartKey + " прошла, пошлина взята"); }
        }

        /// <summary>
        /// Заканчивается ли файл переводом строки — без него новая запись приклеилась бы к последней строке.
        /// </summary>
        private static bool EndsWithLineBreak(string path)
        {
            // Called only when the file is non-empty, so seeking one byte back from the end is
            // valid. FileShare.ReadWrite lets the file be opened while another handle has it open.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Seek(-1, SeekOrigin.End);
                return file.ReadByte() == (byte)'\n';
            }
        }

        /// <summary>
        /// Сводка таможенного журнала.
        /// </summary>
        internal static string Customs(string who)
        {
            var path = ServerSide.CustomsPath;
            if (!File.Exists(path)) return "Таможня: журнала ещё нет — пошлину ни разу не брали (файл " + Path.GetFileName(path) + ").";
            // The whole file is read and parsed on every call, then summarised for the given name
            // with a limit of 15.
            return CustomsSummary.Text(CustomsFile.Read(File.ReadAllText(path)), who, CustomsSummary.Top);
        }

        /// <summary>
        /// Переносит телегу к выходу портала: сервер берёт её себе, отвязывает, гасит скорость,
        /// отмечает прибытие и рассылает данные.
        /// </summary>
        private static void Move(ZDO cart, Transit t, byte[] items, bool tolled)
        {
            // CartExit.Offset gives the offset and yaw at which the cart is placed, relative to
            // the exit point.
            CartExit.Offset(0, t.Yaw, out var dx, out var dz, out var dyaw);
            // The server takes ownership first. The client that pulled the cart stops being the
            // source of its position, so its physics cannot undo the move.
            cart.SetOwner(ZDOMan.GetSessionID());
            if (items != null) cart.Set(ZDOVars.s_items, items);
            // The cart is unhitched and its velocities are set to zero, so it arrives standing
            // still and not attached to the player who has just teleported.
            cart.Set(ZDOVars.s_attachJointHash, false);
            cart.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
            cart.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
            cart.SetPosition(new Vector3(t.Exit.x + dx, t.Exit.y, t.Exit.z + dz));
            cart.SetRotation(Quaternion.Euler(0f, dyaw, 0f));
            cart.Set(ArrivePosHash, t.Exit);
            cart.Set(ArriveYawHash, t.Yaw);
            // The time is kept at 1 or more, because Describe treats 0 as not waiting at a portal
            // exit.
            cart.Set(ArriveAtHash, Math.Max(1L, (long)ZNet.instance.GetTimeSeconds()));
            cart.Set(TolledHash, tolled);
            cart.DataRevision += RevisionJump;
            // Pushes the changed cart to clients at once instead of waiting for regular sync.
            ZDOMan.instance.ForceSendZDO(cart.m_uid);
        }

        private static void Reply(ZRpc rpc, ZDOID cart, string code)
        {
            // Replies are tagged with the cart id, so the client can match them to its request.
            if (rpc != null) rpc.Invoke("LanneRix_Cart", new object[] { "portal", cart.UserID, (int)cart.ID, code });
        }

        // --- порталы: любой префаб с TeleportWorld ---

        private static readonly Dictionary<int, bool> PortalPrefabs = new Dictionary<int, bool>();

        private static bool IsPortal(ZDO zdo)
        {
            return PortalOf(zdo) != null;
        }

        private static TeleportWorld PortalOf(ZDO zdo)
        {
            var hash = zdo.GetPrefab();
            // Only a cached false returns early. A cached true still looks up the prefab, because
            // the component itself is what is returned.
            if (PortalPrefabs.TryGetValue(hash, out var known) && !known) return null;
            var prefab = ZNetScene.instance.GetPrefab(hash);
            var portal = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
            PortalPrefabs[hash] = portal != null;
            return portal;
        }

        private static bool AllowsAll(ZDO portal)
        {
            var world = PortalOf(portal);
            return world != null && world.m_allowAllItems;
        }

        /// <summary>
        /// Испытательный портал: у него есть тип или внутренний номер не меньше нуля.
        /// </summary>
        private static bool IsTrial(ZDO portal)
        {
            // A null portal, such as a missing link target, is never a trial. Any non-empty type
            // or an inner number of 0 or more marks one.
            return portal != null && (portal.GetString(TrialTypeHash, "") != "" || portal.GetInt(TrialInnerHash, -1) >= 0);
        }

        /// <summary>
        /// Портал у точки выхода (не входной): до 5 м по горизонтали и до 4 м по высоте.
        /// </summary>
        private static ZDO PortalNear(Vector3 exit, ZDOID entrance)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(exit), new SimulationDistance(1, 0, true), Found, null);
            foreach (var z in Found)
            {
                // The entrance is excluded, so a request whose exit point lies at the entrance
                // does not count as reaching another portal.
                if (z.m_uid == entrance || !IsPortal(z)) continue;
                var p = z.GetPosition();
                // The first portal found within range is used, with no attempt to pick the
                // nearest.
                if (Utils.DistanceXZ(p, exit) <= ExitPortalMeters && Mathf.Abs(p.y - exit.y) <= ExitPortalHeight) return z;
            }
            return null;
        }

        internal static string Describe(string key)
        {
            // Walks every cart in the world and describes the first one carrying the key. The
            // returned text is meant to follow a label given by the caller.
            var cart = AllCarts().FirstOrDefault(x => x.GetString(KeyHash, "") == key);
            if (cart == null) return " — в мире не найдена.";
            var p = cart.GetPosition();
            return " в " + p.x.ToString("0") + "; " + p.z.ToString("0") + " (высота " + p.y.ToString("0.0") + "), запряжена: " + (cart.GetBool(ZDOVars.s_attachJointHash, false) ? "да" : "нет")
                   + (cart.GetLong(ArriveAtHash, 0L) != 0L ? ", ждёт у выхода из портала" : "") + ".";
        }

        internal static string Summary(PathSettings s)
        {
            // An empty CartRight turns the whole cart feature off; Scan and PortalRequest use the
            // same check.
            if (s.CartRight == "") return "Телеги выключены (CartRight пуст).";
            return "«" + s.CartRight + "»: без веса груза " + (s.CartWeightless ? "да" : "нет") + ", скрип " + (s.CartCreak ? "да" : "нет")
                   + ", встаёт через " + s.CartSelfRightSeconds.ToString("0.#") + " с, "
                   + "тормоз " + (s.CartBrake ? "да" : "нет") + ", подбор " + s.CartGreedyMeters.ToString("0.#") + " м, верстак " + s.CartWorkbenchRange.ToString("0.#") + " м, неуязвима для существ " + (s.CartSacred ? "да" : "нет") + ", "
                   + "ворчит раз в " + s.CartGrumbleSeconds.ToString("0.#") + " с, порталы " + (s.CartPortal ? "да" : "нет") + ", пошлина " + s.CartTollShare.ToString("0.##") + ", титул за " + s.CartTitleMeters + " м; "
                   + "в ожидании у порталов " + Transits.Count + ".";
        }

        /// <summary>
        /// Created by Consecrate and checked by CheckPending once Due, in realtimeSinceStartup
        /// seconds, is reached.
        /// </summary>
        private sealed class PendingTag
        {
            public ZDOID Cart;
            public float Due;
            public string Key = "";
            public string CartKey = "";
        }

        /// <summary>
        /// One queued crossing. It keeps the connection and RPC for the reply, the exit placement,
        /// the cart revision to wait for, and the entrance portal's position and tag for the
        /// customs log.
        /// </summary>
        private sealed class Transit
        {
            public long PeerUid;
            public ZRpc Rpc;
            public ZDOID Cart;
            public Vector3 Exit;
            public float Yaw;
            public uint Revision;
            public bool AllowAll;
            public float Deadline;
            public Vector3 Portal;
            public string Key = "";
            public string Name = "";
            public string CartKey = "";
            public string PortalTag = "";
        }

        /// <summary>
        /// A class, not a struct, so Scan can update the stored entry through the value it reads
        /// from LastPull.
        /// </summary>
        private sealed class Pull
        {
            public float X;
            public float Z;
        }
    }
}
