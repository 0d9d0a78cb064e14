/*
 * Watches ships and quarry on the server. Each Tick hooks object destruction once per object
 * manager, runs a one-time check of held ship rights, and settles pending ship tags. On a
 * configured period it also scans connected players standing on a hull to award voyage, region and
 * leviathan deeds. Consecration takes two steps: Consecrate asks the client to tag the ship and
 * queues a PendingTag, and CheckPending grants the right about two seconds later only if those
 * tags appear. Destroyed ships free their right, and destroyed quarry credits each profiled
 * striker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Sea saga, watched by the server alone: voyages and sea deeds of players
    /// on board, consecrated ships and their rights, and quarry kills.
    /// </summary>
    internal static class SeaWatch
    {
        private const float DespawnPlayerMeters = 40f;

        private static readonly int BonemawHash = "BonemawSerpent".GetStableHashCode();
        /// <summary>
        /// Maps the stable hash of every prefab name listed by each quarry kind to that kind, so a
        /// destroyed object's prefab hash finds its kind in one lookup; ToDictionary throws during
        /// type initialisation if two kinds list the same prefab name.
        /// </summary>
        private static readonly Dictionary<int, QuarryKind> QuarryByHash = Quarry.Kinds
            .SelectMany(k => k.Prefabs.Select(p => new KeyValuePair<int, QuarryKind>(p.GetStableHashCode(), k)))
            .ToDictionary(x => x.Key, x => x.Value);

        private static readonly int LeviathanHash = "Leviathan".GetStableHashCode();
        /// <summary>
        /// Hashed ZDO field keys for the right id tagged on a ship, the ship's own key string and
        /// its sail pattern; the key string, not the object id, is what BootCheck, OnDestroyed and
        /// CheckPending use to tie a right to a hull.
        /// </summary>
        internal static readonly int RewardKeyHash = "elralix.EventRewards.ship".GetStableHashCode();
        internal static readonly int ShipKeyHash = "elralix.Path.ship".GetStableHashCode();
        internal static readonly int SailKeyHash = "elralix.Path.sail".GetStableHashCode();
        /// <summary>
        /// Reverse lookup from prefab hash to ship prefab name; membership here is also the test
        /// for whether an object is a ship at all.
        /// </summary>
        private static readonly Dictionary<int, string> ShipNames =
            Sea.ShipPrefabs.ToDictionary(n => n.GetStableHashCode(), n => n);
        /// <summary>
        /// Hull outlines per prefab hash, with null stored for prefabs lacking a float collider so
        /// each prefab is inspected only once.
        /// </summary>
        private static readonly Dictionary<int, HullBox> Hulls = new Dictionary<int, HullBox>();
        /// <summary>
        /// Shared scratch list for sector searches; ShipUnder and NearestLeviathan both clear and
        /// refill it, so neither may be called while the other's results are still being read.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Ship key and ship position per profile key from the previous scan; a voyage step needs
        /// two consecutive scans on the same ship.
        /// </summary>
        private static readonly Dictionary<string, Aboard> LastAboard =
            new Dictionary<string, Aboard>(StringComparer.Ordinal);
        private sealed class Aboard
        {
            public string Ship = "";
            public float X;
            public float Z;
        }

        /// <summary>
        /// A consecration waiting for client-written tags to show on the ship: who asked, which
        /// right, the ship key and sail to expect, the ship's object id, and the realtime second
        /// after which it is checked.
        /// </summary>
        private sealed class PendingTag
        {
            public string Key = "";
            public string RightId = "";
            public string ShipKey = "";
            public string Sail = "";
            public ZDOID Ship;
            public float Due;
        }

        private static readonly List<PendingTag> Pending = new List<PendingTag>();

        /// <summary>
        /// Realtime second before which Scan does not run again.
        /// </summary>
        private static float _nextScan;
        private static bool _hooked;
        /// <summary>
        /// Remembers which object manager holds the subscription, so a replaced manager after a
        /// world reload is hooked anew.
        /// </summary>
        private static ZDOMan _hookedMan;
        private static bool _bootChecked;

        /// <summary>
        /// Does nothing until the object manager and scene exist and the server side is not marked
        /// broken; the boot check and pending tags are handled on every call, the player scan only
        /// once per configured period.
        /// </summary>
        public static void Tick()
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || ServerSide.BrokenReason != null)
            {
                return;
            }

            // Mind the double subscription: a quick world reload can run Awake twice.
            if (!_hooked || _hookedMan != ZDOMan.instance)
            {
                // Removing before adding keeps at most one OnDestroyed subscription on this
                // manager even if this block runs again.
                ZDOMan.instance.m_onZDODestroyed -= OnDestroyed;
                ZDOMan.instance.m_onZDODestroyed += OnDestroyed;
                _hooked = true;
                _hookedMan = ZDOMan.instance;
            }

            BootCheck();
            CheckPending();

            if (Time.realtimeSinceStartup < _nextScan)
            {
                return;
            }

            // The period is clamped to at least one second, so a setting of 0.3 gives scans one
            // second apart; the same period is passed to Scan to size voyage steps.
            float period = Mathf.Max(1f, PluginConfig.SeaScanSeconds.Value);
            _nextScan = Time.realtimeSinceStartup + period;
            Scan(period);
        }

        /// <summary>
        /// Once, when the world has objects: held ships whose key no longer
        /// meets a hull free their rights, then rights without a sail pattern
        /// get one.
        /// </summary>
        private static void BootCheck()
        {
            // Waits until the world has loaded objects; with none loaded every held key would look
            // missing and be freed.
            if (_bootChecked || ZDOMan.instance.NrOfObjects() == 0)
            {
                return;
            }
            // Set before the work, so an exception inside is logged once and the check is not
            // retried on later ticks.
            _bootChecked = true;
            try
            {
                List<string> held = ServerSide.State.SeaShips();
                if (held.Count == 0)
                {
                    return;
                }

                HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
                List<ZDO> found = new List<ZDO>();
                foreach (string prefab in Sea.ShipPrefabs)
                {
                    found.Clear();
                    int cursor = 0;
                    // The iterative query returns true when finished; each call appends more
                    // matches to found and advances cursor, so the empty loop drains them all.
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor)) { }
                    foreach (ZDO ship in found)
                    {
                        string key = ship.GetString(ShipKeyHash, "");
                        if (key != "")
                        {
                            present.Add(key);
                        }
                    }
                }

                // Every held key that no ship in the world carries is freed through SeaShipLost
                // and its outcome dispatched.
                foreach (string key in held.Where(k => !present.Contains(k)))
                {
                    ServerSide.DispatchAdmin(ServerSide.State.SeaShipLost(key));
                    Plugin.Log.LogInfo($"Путь: освящённого корабля {key} нет в мире — право свободно");
                }

                // Rights lacking a sail pattern get one, given the configured sail color count;
                // the returned number of filled rights is logged when positive.
                int wound = ServerSide.State.SeaFillSails(PluginConfig.SailColors().Count);
                if (wound > 0)
                {
                    Plugin.Log.LogInfo($"Путь: узор паруса из ключа корабля записан в {wound} прав(а)");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Путь: Морская сага, проверка кораблей: {ex}");
            }
        }

        /// <summary>Where a consecrated ship is now, or that it is not found.</summary>
        internal static string ShipWhere(string shipKey)
        {
            List<ZDO> found = new List<ZDO>();
            foreach (string prefab in Sea.ShipPrefabs)
            {
                found.Clear();
                int cursor = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor)) { }
                // Matches on the stored key string, so the first match in prefab order wins; a
                // position of (120.4, 31.27, -55.6) is rendered as " в 120; -56 (высота 31.3)".
                ZDO ship = found.FirstOrDefault(x => x.GetString(ShipKeyHash, "") == shipKey);
                if (ship != null)
                {
                    Vector3 p = ship.GetPosition();
                    return $" в {p.x:0}; {p.z:0} (высота {p.y:0.0})";
                }
            }
            return " — в мире не найден";
        }

        /// <summary>
        /// One pass over connected peers: for each peer whose character maps to the profile of that
        /// host and name, the ship under the body is found and voyage, region and leviathan deeds
        /// are merged into one outcome per player; seconds is the scan period handed to VoyageStep.
        /// </summary>
        private static void Scan(float seconds)
        {
            PathSettings settings = ServerSide.Settings();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                try
                {
                    // Peers without a socket, a name or a spawned character are skipped.
                    if (peer == null || peer.m_socket == null || string.IsNullOrEmpty(peer.m_playerName) || peer.m_characterID.IsNone())
                    {
                        continue;
                    }
                    // The saved id, not GetPlayerID(): others can sit in the zone.
                    ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
                    Profile profile = body != null ? ServerSide.State.ByPlayerId(body.GetLong(ZDOVars.s_playerID, 0L)) : null;
                    // The profile found by the body's player id must also be the profile keyed by
                    // this peer's host and name, otherwise the peer is skipped.
                    if (profile == null || profile.Key != Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName))
                    {
                        continue;
                    }
                    seen.Add(profile.Key);

                    // Ship under the player, searched in the player's zone and its neighbours.
                    ZDO ship = ShipUnder(body.GetPosition());
                    if (ship == null)
                    {
                        // Stepping off drops the last position, so the next boarding starts a
                        // fresh measurement instead of counting the distance travelled meanwhile.
                        LastAboard.Remove(profile.Key);
                        continue;
                    }

                    DeedOutcome merged = new DeedOutcome();
                    // A voyage is measured only on the same ship as last time.
                    Vector3 cur = ship.GetPosition();
                    // This key is built from the object id, not the stored ship key string, so
                    // ships that were never consecrated are tracked too.
                    string shipKey = Sea.ShipKey(ship.m_uid.UserID, ship.m_uid.ID);
                    if (LastAboard.TryGetValue(profile.Key, out Aboard last) && last.Ship == shipKey)
                    {
                        merged.Add(ServerSide.State.SeaVoyage(settings, profile,
                            SeaGeometry.VoyageStep(last.X, last.Z, cur.x, cur.z, seconds), now));
                    }
                    // Rewritten on every scan while aboard, so each voyage step spans exactly one
                    // scan period.
                    LastAboard[profile.Key] = new Aboard { Ship = shipKey, X = cur.x, Z = cur.z };

                    // The Ashlands check wins; deed 4 is only considered where the point is not in
                    // the Ashlands.
                    if (WorldGenerator.IsAshlands(cur.x, cur.z))
                    {
                        merged.Add(ServerSide.State.SeaDeed(settings, profile, 3, now));
                    }
                    else if (WorldGenerator.IsDeepnorth(cur.x, cur.z))
                    {
                        merged.Add(ServerSide.State.SeaDeed(settings, profile, 4, now));
                    }

                    // float.MaxValue means no leviathan in the searched sectors, which the else
                    // branch relies on to stay silent.
                    float dist = NearestLeviathan(cur);
                    // With SeaLeviathanMeters at 30, a leviathan 25 m away earns deed 2, while one
                    // 45 m away only logs a near miss, and only while SeaMask has bit value 4
                    // clear.
                    if (dist <= settings.SeaLeviathanMeters)
                    {
                        merged.Add(ServerSide.State.SeaDeed(settings, profile, 2, now));
                    }
                    else if (dist < float.MaxValue && (profile.SeaMask & 4) == 0)
                    {
                        // A near miss is logged, so a deed not yet earned can be explained.
                        Plugin.Log.LogInfo(
                            $"Путь: {peer.m_playerName} на борту в {dist:0} м от левиафана " +
                            $"(нужно не дальше {settings.SeaLeviathanMeters:0} м)");
                    }
                    // Dispatched once per aboard player per scan, even when nothing was added to
                    // the outcome.
                    ServerSide.DispatchAdmin(merged);
                }
                catch (Exception ex)
                {
                    // A failure for one peer is logged and the scan continues with the next peer.
                    Plugin.Log.LogError($"Путь: Морская сага, обход {peer?.m_playerName}: {ex}");
                }
            }

            // Players no longer seen lose their last position.
            foreach (string key in LastAboard.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                // Keys were copied with ToList first, since removing entries while enumerating the
                // dictionary's keys would throw.
                LastAboard.Remove(key);
            }
        }

        /// <summary>
        /// The ship whose hull outline holds this point, or null. A ship
        /// prefab without a hull never counts.
        /// </summary>
        internal static ZDO ShipUnder(Vector3 pos)
        {
            // Fills the shared Found list; the first ship whose outline contains the point is
            // returned, so overlapping hulls resolve by search order.
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
            foreach (ZDO ship in Found)
            {
                if (!ShipNames.ContainsKey(ship.GetPrefab()))
                {
                    continue;
                }
                HullBox hull = HullOf(ship.GetPrefab());
                if (hull == null)
                {
                    continue;
                }
                // The offset from the ship's origin and the ship's yaw go to OnBoard, which tests
                // the offset against the hull outline in the ship's own frame.
                Vector3 delta = pos - ship.GetPosition();
                if (SeaGeometry.OnBoard(hull, delta.x, delta.y, delta.z, ship.GetRotation().eulerAngles.y))
                {
                    return ship;
                }
            }
            return null;
        }

        /// <summary>Prefab name of a ship ZDO, or null.</summary>
        internal static string PrefabName(ZDO ship)
        {
            return ship != null && ShipNames.TryGetValue(ship.GetPrefab(), out string name) ? name : null;
        }

        /// <summary>
        /// A hull's outline: the float collider projected onto the keel plane,
        /// in the vessel's own frame. Cached per prefab; null for a prefab
        /// without a float collider.
        /// </summary>
        private static HullBox HullOf(int prefabHash)
        {
            if (Hulls.TryGetValue(prefabHash, out HullBox cached))
            {
                return cached;
            }
            // Built from the prefab rather than a live instance, so every ship of that prefab
            // shares one outline.
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            BoxCollider floatCollider = ship != null ? ship.m_floatCollider : null;
            HullBox box = null;
            if (floatCollider != null)
            {
                // The collider center goes to world space through its own transform, then back
                // into the prefab root's frame, so offsets of child objects are included.
                Vector3 center = prefab.transform.InverseTransformPoint(
                    floatCollider.transform.TransformPoint(floatCollider.center));
                // Size times world scale, halved below with Abs so mirrored scale still gives
                // positive extents; a size of 4 by 10 at scale 1.5 gives HalfX 3 and HalfZ 7.5.
                Vector3 scaled = Vector3.Scale(floatCollider.size, floatCollider.transform.lossyScale);
                box = new HullBox
                {
                    CenterX = center.x,
                    CenterZ = center.z,
                    HalfX = Mathf.Abs(scaled.x) / 2f,
                    HalfZ = Mathf.Abs(scaled.z) / 2f
                };
                Plugin.Log.LogInfo(
                    $"Путь: корпус {prefab.name}: центр {center.x:0.0};{center.z:0.0}, " +
                    $"{Mathf.Abs(scaled.x):0.0}×{Mathf.Abs(scaled.z):0.0} м");
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"Путь: у префаба корабля {prefabHash} нет m_floatCollider — «на борту» не определяется");
            }
            // Null is cached too, so a prefab without a float collider logs its warning once.
            Hulls[prefabHash] = box;
            return box;
        }

        /// <summary>
        /// Distance in the x-z plane to the nearest leviathan in the searched sectors, or
        /// float.MaxValue if there is none; height difference is ignored.
        /// </summary>
        private static float NearestLeviathan(Vector3 pos)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
            float best = float.MaxValue;
            foreach (ZDO obj in Found)
            {
                if (obj.GetPrefab() == LeviathanHash)
                {
                    Vector3 d = obj.GetPosition() - pos;
                    best = Mathf.Min(best, Mathf.Sqrt(d.x * d.x + d.z * d.z));
                }
            }
            return best;
        }

        /// <summary>
        /// A destroyed object: a consecrated ship frees its right; a killed
        /// quarry counts for every profiled player who struck it.
        /// </summary>
        private static void OnDestroyed(ZDO zdo)
        {
            try
            {
                // While the server side is marked broken, destructions are ignored: no right is
                // freed and no kill is counted.
                if (zdo == null || ServerSide.BrokenReason != null)
                {
                    return;
                }
                if (ShipNames.ContainsKey(zdo.GetPrefab()))
                {
                    // A destroyed ship frees its right.
                    string key = zdo.GetString(ShipKeyHash, "");
                    // A ship without a stored key yields an empty key here; only an outcome
                    // carrying messages is dispatched and logged.
                    DeedOutcome lost = ServerSide.State.SeaShipLost(key);
                    if (lost.Messages.Count > 0)
                    {
                        ServerSide.DispatchAdmin(lost);
                        Plugin.Log.LogInfo($"Путь: освящённый корабль {key} ({zdo.m_uid}) разбит — право свободно");
                    }
                    return;
                }
                if (!QuarryByHash.TryGetValue(zdo.GetPrefab(), out QuarryKind kind))
                {
                    return;
                }
                // Tamed animals do not count.
                if (zdo.GetBool(ZDOVars.s_tamed, false))
                {
                    return;
                }
                bool bonemaw = zdo.GetPrefab() == BonemawHash;
                // Any non-empty value in the hunt field marks the quarry as hunted.
                bool hunted = zdo.GetString("elralix.Path.hunt", "") != "";
                // A striker the server has no profile for is skipped.
                List<KeyValuePair<ZNetPeer, Profile>> participants = new List<KeyValuePair<ZNetPeer, Profile>>();
                bool live = false;
                Vector3 pos = zdo.GetPosition();
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || peer.m_socket == null || string.IsNullOrEmpty(peer.m_playerName))
                    {
                        continue;
                    }
                    // Strikers are known by per-name flags on the quarry; peers without a flag are
                    // ignored entirely, including for the distance check.
                    if (!zdo.GetBool(ZDOVars.s_attackers + peer.m_playerName, false))
                    {
                        continue;
                    }
                    if (ServerSide.State.Profiles.TryGetValue(Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName), out Profile profile))
                    {
                        participants.Add(new KeyValuePair<ZNetPeer, Profile>(peer, profile));
                    }
                    ZDO body = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (body != null)
                    {
                        Vector3 d = body.GetPosition() - pos;
                        // live turns true if any striking peer's body lies within 40 m; comparing
                        // squared lengths against 40f * 40f (1600) avoids a square root.
                        live |= d.sqrMagnitude <= 40f * 40f;
                    }
                }
                // Since | binds tighter than &&, this is participants.Count > 0 && (health <= 0 |
                // live): it needs a profiled striker and either zero health or a striker within 40
                // m; health defaults to 1 when unset.
                bool prized = participants.Count > 0 && zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f | live;
                if (hunted)
                {
                    // The hunt learns of the end either way, with every profiled striker.
                    Hunt.OnGone(zdo, prized, participants.Select(m => m.Key).ToList());
                }
                if (!prized)
                {
                    return;
                }
                PathSettings settings = ServerSide.Settings();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Hunt weight takes precedence over Bonemaw weight; any other quarry counts 1.
                int weight = hunted ? settings.HuntQuarryWeight : bonemaw ? settings.BonemawWeight : 1;
                foreach (KeyValuePair<ZNetPeer, Profile> member in participants)
                {
                    DeedOutcome merged = new DeedOutcome();
                    // A quarry of kind index 0 also earns sea deed 0 next to the kill.
                    if (kind.Index == 0)
                    {
                        merged.Add(ServerSide.State.SeaDeed(settings, member.Value, 0, now));
                    }
                    merged.Add(ServerSide.State.QuarryKill(settings, member.Value, kind, weight, now));
                    ServerSide.DispatchAdmin(merged);
                    // Reads the totals after QuarryKill ran, so the log shows the updated count
                    // and step.
                    Plugin.Log.LogInfo(
                        $"Путь: {member.Key.m_playerName} — участник убийства ({kind.Key}" +
                        $"{(bonemaw ? ", Костепасть" : "")}{(hunted ? ", Охота" : "")}): " +
                        $"в счёт {weight}, всего {member.Value.QuarryKills[kind.Index]}, " +
                        $"ступень {member.Value.QuarryAwarded[kind.Index]}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Путь: Морская сага, удаление объекта: {ex}");
            }
        }

        /// <summary>
        /// The owner's report of a quarry's death: the object's key, then the
        /// names of those who struck it, tab-separated. Missing striker marks
        /// are written and the health is set to zero; a report from anyone but
        /// the owner is skipped.
        /// </summary>
        internal static void DeathReport(ZNetPeer peer, string arg)
        {
            // For input "<key>\tAlice\tBob", parts holds the quarry key and two names; a report
            // without any name field is ignored.
            string[] parts = (arg ?? "").Split('\t');
            if (parts.Length < 2 || !Sea.TryParseShipKey(parts[0], out long userId, out uint objectId))
            {
                return;
            }
            // Quarry keys share the ship key format, carrying the object's user id and id.
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(userId, objectId));
            if (zdo == null)
            {
                // The animal is already gone by the time the report lands: nothing to mark.
                Plugin.Log.LogInfo($"Путь: отчёт {peer.m_playerName} о гибели добычи {parts[0]} — объект уже удалён, отметки не дописаны");
                return;
            }
            if (!QuarryByHash.ContainsKey(zdo.GetPrefab()))
            {
                return;
            }
            // Only the object's current owner may add marks.
            if (zdo.GetOwner() != peer.m_uid)
            {
                Plugin.Log.LogInfo($"Путь: отчёт {peer.m_playerName} о гибели добычи {parts[0]} — не владелец ({zdo.GetOwner()}), пропущен");
                return;
            }
            // Only names of currently connected peers are written; any other name in the report is
            // dropped.
            HashSet<string> named = new HashSet<string>(parts.Skip(1), StringComparer.Ordinal);
            List<string> wrote = new List<string>();
            // Starts from the stored attacker count and rises once per newly written mark; with a
            // stored 1, Alice already marked and Bob new, the count becomes 2.
            int count = zdo.GetInt(ZDOVars.s_attackers, 0);
            foreach (ZNetPeer known in ZNet.instance.GetPeers())
            {
                string name = known?.m_playerName;
                if (string.IsNullOrEmpty(name) || !named.Contains(name))
                {
                    continue;
                }
                if (!zdo.GetBool(ZDOVars.s_attackers + name, false))
                {
                    zdo.Set(ZDOVars.s_attackers + name, true);
                    count++;
                    wrote.Add(name);
                }
            }
            zdo.Set(ZDOVars.s_attackers, count, false);
            // Zero health lets OnDestroyed count the kill even when no striker is within 40 m.
            zdo.Set(ZDOVars.s_health, 0f);
            Plugin.Log.LogInfo(
                $"Путь: отчёт {peer.m_playerName} о гибели добычи {parts[0]}: ударивших {count}, дописаны отметки: {(wrote.Count > 0 ? string.Join(", ", wrote) : "—")}");
        }

        /// <summary>
        /// A request to consecrate the ship the player stands on: right id,
        /// then the ship's key, tab-separated. The ship is tagged through the
        /// client and the right is granted in CheckPending once the tag shows.
        /// </summary>
        internal static void Consecrate(ZRpc rpc, ZNetPeer peer, string key, string arg)
        {
            // parts[0] always exists because Split returns at least one element; a missing or
            // malformed ship key leaves ship null.
            string[] parts = (arg ?? "").Split('\t');
            string rightId = parts[0];
            ZDO ship = null;
            if (parts.Length == 2 && Sea.TryParseShipKey(parts[1], out long shipUser, out uint shipId))
            {
                ship = ZDOMan.instance.GetZDO(new ZDOID(shipUser, shipId));
            }
            ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
            ZDO under = body != null ? ShipUnder(body.GetPosition()) : null;
            // The stated ship and the ship found under the player's body must be the same object.
            bool onShip = ship != null && under != null && under.m_uid == ship.m_uid;
            if (!ServerSide.State.Profiles.TryGetValue(key, out Profile profile))
            {
                return;
            }
            // A repeated request for the same ship waits on the pending one;
            // another player's request for a ship already pending is refused.
            if (onShip)
            {
                if (Pending.Any(x => x.Key == key && x.Ship == ship.m_uid))
                {
                    return;
                }
                if (Pending.Any(x => x.Key != key && x.Ship == ship.m_uid))
                {
                    rpc.Invoke("LanneRix_Message", "Этот корабль уже освящают.");
                    return;
                }
            }
            // The ship already carries this right's tag and a valid key: the
            // consecration is confirmed at once.
            if (onShip)
            {
                string shipKey = ship.GetString(ShipKeyHash, "");
                bool counted = ship.GetString(RewardKeyHash, "") == rightId &&
                               Sea.TryParseShipKey(shipKey, out _, out _);
                // The key must not already be held by a right; otherwise, or when consecration is
                // refused, the request falls through to the normal tagging path.
                if (counted
                    && !ServerSide.State.SeaShipHeld(shipKey)
                    && ServerSide.State.SeaCanConsecrate(profile, rightId, PrefabName(ship), shipKey, false) == null)
                {
                    DeedOutcome redo = ServerSide.State.SeaConsecrated(profile, rightId, shipKey, ship.GetString(SailKeyHash, ""));
                    ServerSide.DispatchAdmin(redo);
                    ServerSide.SendProfile(key);
                    Plugin.Log.LogInfo($"Путь: {peer.m_playerName}: метка {rightId} на {PrefabName(ship)} {ship.m_uid} ({shipKey}) пришла поздно — {(redo.Applied ? "освящён" : "право не занято")}");
                    return;
                }
            }
            string shipKeyNow = "";
            if (onShip)
            {
                // A ship that already has a key keeps it, so its key stays stable across
                // consecrations; only an untagged ship gets a new random key.
                shipKeyNow = ship.GetString(ShipKeyHash, "");
                if (shipKeyNow == "")
                {
                    shipKeyNow = NewShipKey();
                }
            }
            // Denial text goes back to the client and ends the request; the last argument tells
            // whether the ship already carries a right tag.
            string deny = ServerSide.State.SeaCanConsecrate(profile, rightId, onShip ? PrefabName(ship) : null, shipKeyNow, onShip && ship.GetString(RewardKeyHash, "") != "");
            if (deny != null)
            {
                rpc.Invoke("LanneRix_Message", deny);
                return;
            }
            string sail = ship.GetString(SailKeyHash, "");
            List<string> used = ServerSide.State.SeaSailsUsed();
            // The ship's current sail is kept if it parses and is not in the used list; otherwise
            // a new pattern is picked against that list.
            if (Sails.Parse(sail) == null || used.Contains(sail))
            {
                sail = Sails.Pick(used, PluginConfig.SailColors().Count, Rng).Text;
            }
            // Each player has at most one pending consecration, and a new request replaces the old
            // one.
            Pending.RemoveAll(p => p.Key == key);
            // CheckPending looks at it after two seconds of real time.
            Pending.Add(new PendingTag
            {
                Key = key, RightId = rightId, ShipKey = shipKeyNow, Sail = sail,
                Ship = ship.m_uid, Due = Time.realtimeSinceStartup + 2f
            });
            // Asks the client to write the right id, key and sail onto the ship; the object id
            // travels as its user id plus its id cast to int.
            rpc.Invoke("LanneRix_SeaTag", rightId, ship.m_uid.UserID, (int)ship.m_uid.ID, shipKeyNow + '\t' + sail);
            Plugin.Log.LogInfo($"Путь: {peer.m_playerName} освящает {PrefabName(ship)} {ship.m_uid} правом {rightId}, ключ {shipKeyNow}, парус {sail}");
        }

        /// <summary>A new random key for a ship that has none yet.</summary>
        private static string NewShipKey()
        {
            // Two Next() values of up to 31 bits form a value below 2^62, plus 2; with draws 1 and
            // 5 the user part is (1 << 31) | 5 + 2 = 2147483655, and a third draw is the id.
            return Sea.ShipKey((((long)Rng.Next() << 31) | (uint)Rng.Next()) + 2, (uint)Rng.Next());
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited; each due entry
        /// is removed before it is checked, so an exception never leaves it queued.
        /// </summary>
        private static void CheckPending()
        {
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingTag pending = Pending[i];
                if (Time.realtimeSinceStartup < pending.Due)
                {
                    continue;
                }
                Pending.RemoveAt(i);
                try
                {
                    ZDO ship = ZDOMan.instance.GetZDO(pending.Ship);
                    if (!ServerSide.State.Profiles.TryGetValue(pending.Key, out Profile profile))
                    {
                        continue;
                    }
                    // Both the right id and the key must match what was requested; a vanished or
                    // differently tagged ship gets the retry message instead.
                    if (ship != null && ship.GetString(RewardKeyHash, "") == pending.RightId
                        && ship.GetString(ShipKeyHash, "") == pending.ShipKey)
                    {
                        DeedOutcome merged = ServerSide.State.SeaConsecrated(profile, pending.RightId, pending.ShipKey, pending.Sail);
                        ServerSide.DispatchAdmin(merged);
                        ServerSide.SendProfile(pending.Key);
                        Plugin.Log.LogInfo($"Путь: {profile.Name}: {pending.RightId} на {pending.Ship} ({pending.ShipKey}, парус {pending.Sail}) — {(merged.Applied ? "освящён" : "право не занято")}");
                    }
                    else
                    {
                        ServerSide.DispatchAdmin(Note(pending.Key, "Не удалось освятить корабль — попробуйте ещё раз, стоя на палубе."));
                        Plugin.Log.LogWarning($"Путь: метка {pending.RightId} на {pending.Ship} не появилась");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Путь: Морская сага, освящение: {ex}");
                }
            }
        }

        /// <summary>
        /// Wraps one message for one profile key into an outcome that DispatchAdmin can send.
        /// </summary>
        private static DeedOutcome Note(string key, string text) =>
            new DeedOutcome { Messages = { new KeyValuePair<string, string>(key, text) } };
    }
}
