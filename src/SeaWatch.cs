/*
 * Runs the sea saga on the server from a repeated Tick: it hooks ZDO destruction once, runs a
 * one-time boot check of held ship rights, and confirms pending consecrations. Each scan period it
 * credits every admitted player standing inside a vessel's hull box with voyage distance, biome
 * deeds and leviathan proximity. Destroyed vessels free their rights, and destroyed or
 * reported-dead Quarry beasts credit the online players who struck them. Consecration takes two
 * steps: Consecrate validates the request and asks the client to tag the ship, then CheckPending
 * reads the tag back before recording it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>The Sea Saga's server clock. Every tick it hooks object destruction, runs the
    /// one-time boot check, settles pending consecrations, and ticks the cart and dome watches.
    /// Once per scan period it credits each admitted player standing on a ship with voyage
    /// distance and with the biome and leviathan deeds. It also credits Quarry kills, takes the
    /// clients' death reports, and handles ship consecration.</summary>
    internal static class SeaWatch
    {
        /// <summary>
        /// Radius within which a striker's character must stand from a vanished beast for its
        /// destruction to count as a death; it is compared squared, so 40 m means 1600.
        /// </summary>
        private const float DespawnPlayerMeters = 40f;

        /// <summary>
        /// Realtime after which the next scan runs; it starts at zero, so the first tick with a
        /// world scans at once.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// The object manager the destruction handler is attached to, so it is attached a single
        /// time to each; a world reloaded in the same process has a new one.
        /// </summary>
        private static ZDOMan _hookedMan;
        /// <summary>
        /// Set before the boot check body runs, so a check that throws is not retried.
        /// </summary>
        private static bool _bootChecked;

        private static readonly int BonemawHash = "BonemawSerpent".GetStableHashCode();
        /// <summary>
        /// Maps every prefab hash of every Quarry kind to its kind; ToDictionary throws during type
        /// initialisation if two kinds share a prefab.
        /// </summary>
        private static readonly Dictionary<int, QuarryKind> QuarryByHash = Quarry.Kinds
            .SelectMany(k => k.Prefabs.Select(p => new KeyValuePair<int, QuarryKind>(p.GetStableHashCode(), k))).ToDictionary(x => x.Key, x => x.Value);

        private static readonly int LeviathanHash = "Leviathan".GetStableHashCode();
        /// <summary>
        /// Keys read from and written to vessel ZDOs: the right a ship carries, its ship key and
        /// its sail pattern.
        /// </summary>
        internal static readonly int RewardKeyHash = "elralix.EventRewards.ship".GetStableHashCode();
        internal static readonly int ShipKeyHash = "elralix.Path.ship".GetStableHashCode();
        internal static readonly int SailKeyHash = "elralix.Path.sail".GetStableHashCode();
        /// <summary>
        /// Ships and rafts together; rafts are told apart later by RaftHashes.
        /// </summary>
        private static readonly string[] AllPrefabs = Sea.ShipPrefabs.Concat(Sea.RaftPrefabs).ToArray();
        private static readonly Dictionary<int, string> ShipNames = AllPrefabs.ToDictionary(n => n.GetStableHashCode(), n => n);
        private static readonly HashSet<int> RaftHashes = new HashSet<int>(Sea.RaftPrefabs.Select(n => n.GetStableHashCode()));
        /// <summary>
        /// Hull boxes per prefab hash, filled lazily by HullOf; a null entry is cached as well, so
        /// a prefab without a float collider warns only once.
        /// </summary>
        private static readonly Dictionary<int, HullBox> Hulls = new Dictionary<int, HullBox>();
        /// <summary>
        /// Scratch list shared by ShipUnder and NearestLeviathan; each clears it before filling it.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Per player key, the vessel and position seen in the last scan; a voyage step is credited
        /// only when two consecutive scans find the player on the same vessel.
        /// </summary>
        private static readonly Dictionary<string, Aboard> LastAboard = new Dictionary<string, Aboard>(StringComparer.Ordinal);

        private sealed class Aboard { public float X; public float Z; public string Ship = ""; }

        public static void Tick()
        {
            // Nothing runs until the world managers exist, and nothing runs while ServerSide
            // reports a broken state.
            if (ZDOMan.instance == null || ZNetScene.instance == null || ServerSide.BrokenReason != null) return;
            if (_hookedMan != ZDOMan.instance)
            {
                // Removing before adding keeps a single subscription even if the handler was
                // already attached.
                ZDOMan.instance.m_onZDODestroyed -= OnDestroyed;
                ZDOMan.instance.m_onZDODestroyed += OnDestroyed;
                _hookedMan = ZDOMan.instance;
            }

            // These run on every tick; only the scan below is throttled.
            BootCheck();
            CheckPending();
            CartWatch.Tick();
            DomeWatch.Tick();

            if (Time.realtimeSinceStartup < _nextScan) return;
            // The period is clamped to at least one second, and the same value is passed to Scan
            // as the elapsed time for voyage steps; with a setting of 0.2 the scan runs once per
            // second and each step assumes 1 second.
            float seconds = Mathf.Max(1f, PluginConfig.SeaScanSeconds.Value);
            _nextScan = Time.realtimeSinceStartup + seconds;
            Scan(seconds);
        }

        /// <summary>Once, on the first tick with a loaded world: sweeps rafts, carts and domes, and
        /// frees the right of every consecrated ship that is no longer in the world.</summary>
        private static void BootCheck()
        {
            // Waits until the world has objects, because an empty object table would make every
            // held ship look lost.
            if (_bootChecked || ZDOMan.instance.NrOfObjects() == 0) return;
            _bootChecked = true;
            try
            {
                RaftWatch.BootSweep();
                CartWatch.BootCheck();
                DomeWatch.BootCheck();
                var held = ServerSide.State.SeaShips();
                if (held.Count == 0) return;
                var present = new HashSet<string>(StringComparer.Ordinal);
                var found = new List<ZDO>();
                foreach (var name in AllPrefabs)
                {
                    found.Clear();
                    int cursor = 0;
                    // The iterative query returns false until it has walked all objects of the
                    // prefab, so the empty loop repeats until found holds them all.
                    do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref cursor));
                    foreach (var z in found)
                    {
                        var key = z.GetString(ShipKeyHash, "");
                        if (key != "") present.Add(key);
                    }
                }
                // Every held ship key that no vessel in the world carries is released, and the
                // resulting outcome is dispatched.
                foreach (var gone in held.Where(k => !present.Contains(k)))
                {
                    ServerSide.DispatchAdmin(ServerSide.State.SeaShipLost(gone));
                    Plugin.Log.LogInfo("Путь: освящённого корабля " + gone + " нет в мире — право свободно");
                }

                // A right without a sail pattern gets one from its ship's key.
                int filled = ServerSide.State.SeaFillSails(PluginConfig.SailColors().Count);
                if (filled > 0)
                    Plugin.Log.LogInfo($"Путь: узор паруса из ключа корабля записан в {filled} прав(а)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: Морская сага, проверка кораблей: " + e);
            }
        }

        /// <summary>Where the ship with this key is right now, read from the world.</summary>
        internal static string ShipWhere(string shipKey)
        {
            var found = new List<ZDO>();
            foreach (var name in AllPrefabs)
            {
                found.Clear();
                int cursor = 0;
                do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref cursor));
                // Walks the vessel prefabs in turn and returns on the first vessel whose stored
                // key matches.
                var z = found.FirstOrDefault(x => x.GetString(ShipKeyHash, "") == shipKey);
                if (z != null)
                {
                    var p = z.GetPosition();
                    // Formats x and z rounded to whole metres and the height to one decimal.
                    return $" в {p.x:0}; {p.z:0} (высота {p.y:0.0})";
                }
            }
            return " — в мире не найден";
        }

        /// <summary>One scan: for every admitted player whose character stands on a ship, accrue
        /// the voyage and the deeds of the ship's position.</summary>
        private static void Scan(float seconds)
        {
            var s = ServerSide.Settings();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Player keys seen this scan; LastAboard entries for anyone else are dropped at the
            // end.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var peer in ZNet.instance.GetPeers())
            {
                try
                {
                    // Peers without a socket, a name or a spawned character are skipped.
                    if (peer?.m_socket == null || string.IsNullOrEmpty(peer.m_playerName) || peer.m_characterID.IsNone())
                        continue;
                    var self = ZDOMan.instance.GetZDO(peer.m_characterID);
                    var me = self != null ? ServerSide.State.ByPlayerId(self.GetLong(ZDOVars.s_playerID, 0)) : null;
                    // The profile found by the character's player id must also match the key built
                    // from the peer's host and name, so a character is never credited to another
                    // profile.
                    if (me == null || me.Key != Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName))
                        continue;
                    seen.Add(me.Key);

                    var here = self.GetPosition();
                    var ship = ShipUnder(here);
                    // Leaving the deck drops the last position, so reboarding starts a fresh
                    // voyage without a step across the gap.
                    if (ship == null) { LastAboard.Remove(me.Key); continue; }
                    var p = ship.GetPosition();
                    // Consecutive scans are compared by this key built from the ZDO id, not by the
                    // key stored on the ship.
                    var shipKey = Sea.ShipKey(ship.m_uid.UserID, ship.m_uid.ID);

                    DeedOutcome outcome;
                    if (RaftHashes.Contains(ship.GetPrefab()))
                    {
                        // A raft counts only while its own key is a held right.
                        var raftKey = ship.GetString(ShipKeyHash, "");
                        // A raft without a stored key, or whose key is not a held right, is
                        // treated as no vessel at all.
                        if (raftKey == "" || !ServerSide.State.SeaShipHeld(raftKey)) { LastAboard.Remove(me.Key); continue; }
                        // A step is credited only when the previous scan saw the same raft, from
                        // the previous position to the current one over the scan period.
                        if (LastAboard.TryGetValue(me.Key, out var prev) && prev.Ship == shipKey)
                            ServerSide.DispatchAdmin(ServerSide.State.RaftVoyage(s, me,
                                SeaGeometry.VoyageStep(prev.X, prev.Z, p.x, p.z, seconds), now));
                        LastAboard[me.Key] = new Aboard { Ship = shipKey, X = p.x, Z = p.z };
                        RaftWatch.Crewed(ship, raftKey);
                        continue;
                    }

                    outcome = new DeedOutcome();
                    // The same step logic applies to ships, collected into one outcome with the
                    // deeds below.
                    if (LastAboard.TryGetValue(me.Key, out var last) && last.Ship == shipKey)
                        outcome.Add(ServerSide.State.SeaVoyage(s, me,
                            SeaGeometry.VoyageStep(last.X, last.Z, p.x, p.z, seconds), now));
                    LastAboard[me.Key] = new Aboard { Ship = shipKey, X = p.x, Z = p.z };

                    // Biome stages go by the ship's own position.
                    if (WorldGenerator.IsAshlands(p.x, p.z))
                        outcome.Add(ServerSide.State.SeaDeed(s, me, Sea.Ashlands, now));
                    else if (WorldGenerator.IsDeepnorth(p.x, p.z))
                        outcome.Add(ServerSide.State.SeaDeed(s, me, Sea.NorthSea, now));

                    // Distance is horizontal only, so a leviathan 30 m across and 30 m along from
                    // the ship is about 42 m away regardless of depth.
                    float leviathan = NearestLeviathan(p);
                    // Within the configured radius the leviathan deed is credited; with a
                    // leviathan found farther out, the miss is logged only while the leviathan bit
                    // (value 4) of the profile's SeaMask is clear.
                    if (leviathan <= s.SeaLeviathanMeters)
                        outcome.Add(ServerSide.State.SeaDeed(s, me, Sea.Leviathan, now));
                    else if (leviathan < float.MaxValue && (me.SeaMask & 4) == 0)
                        Plugin.Log.LogInfo($"Путь: {peer.m_playerName} на борту в {leviathan:0} м от левиафана (нужно не дальше {s.SeaLeviathanMeters:0} м)");

                    // All deeds of this player in this scan are dispatched together as one
                    // outcome.
                    ServerSide.DispatchAdmin(outcome);
                }
                catch (Exception e)
                {
                    // A failure for one player is logged and the loop goes on to the next peer.
                    Plugin.Log.LogError($"Путь: Морская сага, обход {peer?.m_playerName}: {e}");
                }
            }

            // ToList copies the keys first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var key in LastAboard.Keys.Where(k => !seen.Contains(k)).ToList()) LastAboard.Remove(key);

            // The other watches run after the player pass with the same settings and period.
            RaftWatch.Tick(s, seconds);
            CartWatch.Scan(s, seconds, now);
            DomeWatch.Reconcile(s);
        }

        /// <summary>The ZDO of a Sea Saga vessel whose hull box, turned with the ship, contains the
        /// given position; null when there is none.</summary>
        internal static ZDO ShipUnder(Vector3 pos)
        {
            Found.Clear();
            // Searches the sectors around the position's zone, so a ship whose ZDO lies in a
            // neighbouring zone is still found.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
            foreach (var z in Found)
            {
                // Only known vessel prefabs are tested, and the first whose box contains the point
                // is returned.
                if (!ShipNames.ContainsKey(z.GetPrefab())) continue;
                var box = HullOf(z.GetPrefab());
                if (box == null) continue;
                // The offset is taken relative to the ship, and OnBoard gets the ship's yaw to
                // turn the box with it.
                var local = pos - z.GetPosition();
                if (SeaGeometry.OnBoard(box, local.x, local.y, local.z, z.GetRotation().eulerAngles.y))
                    return z;
            }
            return null;
        }

        /// <summary>The prefab name of a vessel ZDO.</summary>
        internal static string PrefabName(ZDO ship) =>
            ship != null && ShipNames.TryGetValue(ship.GetPrefab(), out var name) ? name : null;

        /// <summary>The ship's float collider box, read once from its prefab and cached. Null
        /// when the prefab has no float collider.</summary>
        private static HullBox HullOf(int prefabHash)
        {
            if (Hulls.TryGetValue(prefabHash, out var box)) return box;
            var prefab = ZNetScene.instance.GetPrefab(prefabHash);
            var ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            var f = ship != null ? ship.m_floatCollider : null;
            if (f != null)
            {
                // Measured in the prefab's own space, so the box does not depend on where the ship is.
                var c = prefab.transform.InverseTransformPoint(f.transform.TransformPoint(f.center));
                // lossyScale folds in every parent scale, and Abs covers a mirrored axis.
                var size = Vector3.Scale(f.size, f.transform.lossyScale);
                // Only the horizontal extent is kept; a 4 by 10 m collider gives half sizes 2 and
                // 5.
                box = new HullBox { CenterX = c.x, CenterZ = c.z, HalfX = Mathf.Abs(size.x) / 2f, HalfZ = Mathf.Abs(size.z) / 2f };
                Plugin.Log.LogInfo($"Путь: корпус {prefab.name}: центр {c.x:0.0};{c.z:0.0}, {Mathf.Abs(size.x):0.0}×{Mathf.Abs(size.z):0.0} м");
            }
            else
                Plugin.Log.LogWarning($"Путь: у префаба корабля {prefabHash} нет m_floatCollider — «на борту» не определяется");
            Hulls[prefabHash] = box;
            return box;
        }

        /// <summary>Horizontal distance to the nearest leviathan ZDO in the surrounding sectors,
        /// or float.MaxValue when there is none.</summary>
        private static float NearestLeviathan(Vector3 pos)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
            // Stays float.MaxValue when no leviathan is in the searched sectors, which Scan treats
            // as none nearby.
            float best = float.MaxValue;
            foreach (var z in Found)
            {
                if (z.GetPrefab() != LeviathanHash) continue; // Leviathan exactly, not DvergerManLeviathan
                var off = z.GetPosition() - pos;
                best = Mathf.Min(best, Mathf.Sqrt(off.x * off.x + off.z * off.z));
            }
            return best;
        }

        private static void OnDestroyed(ZDO zdo)
        {
            try
            {
                // Destruction events are ignored while ServerSide reports a broken state.
                if (zdo == null || ServerSide.BrokenReason != null) return;

                // Carts and domes handle their own objects.
                if (CartWatch.OnDestroyed(zdo) || DomeWatch.OnDestroyed(zdo)) return;

                // A destroyed vessel frees the right it held.
                if (ShipNames.ContainsKey(zdo.GetPrefab()))
                {
                    var shipKey = zdo.GetString(ShipKeyHash, "");
                    // SeaShipLost is called even for an untagged vessel; only an outcome that
                    // carries messages is dispatched and logged.
                    var lost = ServerSide.State.SeaShipLost(shipKey);
                    if (lost.Messages.Count > 0)
                    {
                        ServerSide.DispatchAdmin(lost);
                        Plugin.Log.LogInfo($"Путь: освящённый корабль {shipKey} ({zdo.m_uid}) разбит — право свободно");
                    }
                    // A vessel is never checked as Quarry.
                    return;
                }
                // destroyed is true here, so the kill can be proven by a striker standing near the
                // vanished body.
                TryCreditQuarry(zdo, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: Морская сага, удаление объекта: " + e);
            }
        }

        // ── Quarry counter ──────────────────────────────────────────────────────

        /// <summary>Credits a Quarry beast's kill to every online striker, called when the object
        /// leaves the world or when its health drops. Returns true when the kill was credited.</summary>
        internal static bool TryCreditQuarry(ZDO zdo, bool destroyed)
        {
            if (!QuarryByHash.TryGetValue(zdo.GetPrefab(), out var kind)) return false;
            // Tamed creatures never count.
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return false;

            // Hunt beasts carry the hunt's stamp; a Hunt troll counts only for the active leader.
            bool bonemaw = zdo.GetPrefab() == BonemawHash;
            // Any non-empty hunt stamp marks a Hunt beast.
            bool hunt = zdo.GetString("elralix.Path.hunt", "") != "";
            if (hunt && kind.Key == "troll" && !Hunt.IsActiveLeader(zdo)) return false;

            var attackers = new List<KeyValuePair<ZNetPeer, Profile>>();
            bool proven = false;
            var pos = zdo.GetPosition();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer?.m_socket == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
                // Attacker marks are per-player-name flags on the ZDO; peers without a mark are
                // ignored.
                if (!zdo.GetBool(ZDOVars.s_attackers + peer.m_playerName, false)) continue;
                // A striker without a profile can still prove the death but gets no credit.
                if (ServerSide.State.Profiles.TryGetValue(Profile.KeyOf(peer.m_socket.GetHostName(), peer.m_playerName), out var profile))
                    attackers.Add(new KeyValuePair<ZNetPeer, Profile>(peer, profile));
                // A striker standing near the body proves that a destroyed beast died.
                var ch = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (ch != null) { var off = ch.GetPosition() - pos; proven |= off.sqrMagnitude <= DespawnPlayerMeters * DespawnPlayerMeters; }
            }
            // A kill is declared only with at least one credited striker and either health at or
            // below zero or, for a destroyed beast, a striker within 40 m; a beast that vanishes
            // with health left while every striker is 60 m away is not credited.
            bool declared = attackers.Count > 0 && (zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f || (destroyed && proven));

            // Hunt is told of every declared kill and of every destruction, declared or not, with
            // the striking peers.
            if (hunt && (declared || destroyed))
                Hunt.OnGone(zdo, declared, attackers.Select(m => m.Key).ToList(), destroyed);
            if (!declared) return false;

            var s = ServerSide.Settings();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Hunt beasts use the hunt weight even when they are Bonemaw; otherwise Bonemaw has
            // its own weight and other beasts count 1.
            int weight = hunt
                ? s.HuntQuarryWeight
                : bonemaw ? s.BonemawWeight : 1;

            foreach (var att in attackers)
            {
                var outcome = new DeedOutcome();
                // A kill of the kind with index 0 also credits the Serpent sea deed.
                if (kind.Index == 0) outcome.Add(ServerSide.State.SeaDeed(s, att.Value, Sea.Serpent, now));
                outcome.Add(ServerSide.State.QuarryKill(s, att.Value, kind, weight, now));
                ServerSide.DispatchAdmin(outcome);
                Plugin.Log.LogInfo($"Путь: {att.Key.m_playerName} — участник убийства ({kind.Key}{(bonemaw ? ", Костепасть" : "")}" +
                    $"{(hunt ? ", Охота" : "")}): в счёт {weight}, всего {att.Value.QuarryKills[kind.Index]}, " +
                    $"ступень {att.Value.QuarryAwarded[kind.Index]}");
            }
            return true;
        }

        /// <summary>A client's report of a Quarry beast's death: "id.uid" followed by the names of
        /// the strikers, tab-separated. Only the beast's owner is heeded; the named online strikers
        /// are written onto the ZDO and its health is set to zero, so the next check credits them.</summary>
        internal static void DeathReport(ZNetPeer peer, string arg)
        {
            // For example "123.45\tA\tB" names the beast by id 123 and uid 45, and the strikers A
            // and B.
            var parts = (arg ?? "").Split('\t');
            long id; uint uid;
            if (parts.Length < 2 || !Sea.TryParseShipKey(parts[0], out id, out uid)) return;
            var z = ZDOMan.instance.GetZDO(new ZDOID(id, uid));
            if (z == null)
            {
                Plugin.Log.LogInfo($"Путь: отчёт {peer.m_playerName} о гибели добычи {parts[0]} — объект уже удалён, отметки не дописаны");
                return;
            }
            // Reports about objects that are not Quarry beasts are dropped silently.
            if (!QuarryByHash.ContainsKey(z.GetPrefab())) return;
            // Only the owner of the beast may report its death.
            if (z.GetOwner() != peer.m_uid)
            {
                Plugin.Log.LogInfo($"Путь: отчёт {peer.m_playerName} о гибели добычи {parts[0]} — не владелец ({z.GetOwner()}), пропущен");
                return;
            }
            // Only reported names that belong to connected peers are marked, and names already
            // marked are skipped, so a repeated report does not raise the count.
            var reported = new HashSet<string>(parts.Skip(1), StringComparer.Ordinal);
            var added = new List<string>();
            int count = z.GetInt(ZDOVars.s_attackers, 0);
            foreach (var p in ZNet.instance.GetPeers())
            {
                var name = p?.m_playerName;
                if (string.IsNullOrEmpty(name) || !reported.Contains(name)) continue;
                if (z.GetBool(ZDOVars.s_attackers + name, false)) continue;
                z.Set(ZDOVars.s_attackers + name, true);
                count++;
                added.Add(name);
            }
            // The stored counter becomes the old count plus the newly marked names.
            z.Set(ZDOVars.s_attackers, count, false);
            // Zero health lets the next TryCreditQuarry call declare the kill without the distance
            // proof.
            z.Set(ZDOVars.s_health, 0f);
            Plugin.Log.LogInfo($"Путь: отчёт {peer.m_playerName} о гибели добычи {parts[0]}: ударивших {count}, дописаны отметки: {(added.Count > 0 ? string.Join(", ", added) : "—")}");
        }

        // ── Consecration ────────────────────────────────────────────────────────

        /// <summary>A client asks to consecrate the ship it stands on with one of its rights
        /// ("rightId\tid.uid"). The server checks the deck and the right, chooses a sail and asks
        /// the client to tag the ship; <see cref="CheckPending"/> confirms the tag afterwards.</summary>
        internal static void Consecrate(ZRpc rpc, ZNetPeer peer, string key, string arg)
        {
            // Without a second field, or with an id that does not parse, ship stays null and
            // onDeck is false.
            var parts = (arg ?? "").Split('\t');
            var rightId = parts[0];
            ZDO ship = null;
            if (parts.Length == 2 && Sea.TryParseShipKey(parts[1], out var id, out var uid))
                ship = ZDOMan.instance.GetZDO(new ZDOID(id, uid));

            var me = ZDOMan.instance.GetZDO(peer.m_characterID);
            var under = me != null ? ShipUnder(me.GetPosition()) : null;
            // The player's character must stand inside the hull box of exactly the named ship.
            bool onDeck = ship != null && under != null && under.m_uid == ship.m_uid;

            // An unknown player key ends the request without a reply.
            Profile profile = ServerSide.State.Profiles.TryGetValue(key, out var found) ? found : null;
            if (profile == null) return;

            // One consecration per ship at a time: a repeat of the same request is ignored, a
            // request by another player is refused.
            if (onDeck)
            {
                if (Pending.Any(x => x.Key == key && x.Ship == ship.m_uid)) return;
                if (Pending.Any(x => x.Key != key && x.Ship == ship.m_uid)) { rpc.Invoke("LanneRix_Message", "Этот корабль уже освящают."); return; }
            }

            // The ship already carries this right's tag from an earlier request whose
            // confirmation came late: record the consecration now.
            if (onDeck)
            {
                var shipKey = ship.GetString(ShipKeyHash, "");
                // Applies when the ship already carries this right and a parsable ship key that is
                // not yet held, and the consecration check passes.
                if (ship.GetString(RewardKeyHash, "") == rightId && Sea.TryParseShipKey(shipKey, out _, out _)
                    && !ServerSide.State.SeaShipHeld(shipKey)
                    && ServerSide.State.SeaCanConsecrate(profile, rightId, PrefabName(ship), shipKey, false) == null)
                {
                    var late = ServerSide.State.SeaConsecrated(profile, rightId, shipKey, ship.GetString(SailKeyHash, ""));
                    ServerSide.DispatchAdmin(late);
                    ServerSide.SendProfile(key);
                    Plugin.Log.LogInfo($"Путь: {peer.m_playerName}: метка {rightId} на {PrefabName(ship)} {ship.m_uid} ({shipKey}) пришла поздно — " +
                        (late.Applied ? "освящён" : "право не занято"));
                    return;
                }
            }

            var tagKey = "";
            if (onDeck)
            {
                tagKey = ship.GetString(ShipKeyHash, "");
                // An untagged ship gets a fresh random key here; the key reaches the ship only
                // through the client's tag.
                if (tagKey == "") tagKey = NewShipKey();
            }

            // The last argument tells the check whether the ship already carries some right's tag.
            var denial = ServerSide.State.SeaCanConsecrate(profile,
                rightId, onDeck ? PrefabName(ship) : null, tagKey, onDeck && ship.GetString(RewardKeyHash, "") != "");
            if (denial != null) { rpc.Invoke("LanneRix_Message", denial); return; }

            // The ship keeps its own sail pattern unless it is invalid or already taken.
            var sail = ship.GetString(SailKeyHash, "");
            var taken = ServerSide.State.SeaSailsUsed();
            // Keeps the ship's sail when it parses and no held right uses it; otherwise picks a
            // pattern outside the taken set from the configured colour count.
            if (Sails.Parse(sail) == null || taken.Contains(sail))
                sail = Sails.Pick(taken, PluginConfig.SailColors().Count, Rng).Text;
            // A newer request from the same player replaces their older pending one, even for
            // another ship.
            Pending.RemoveAll(x => x.Key == key); // one request per player at a time
            // Due two seconds later, when CheckPending reads the tag back from the ZDO.
            Pending.Add(new PendingTag { Key = key, RightId = rightId, ShipKey = tagKey, Sail = sail, Ship = ship.m_uid, Due = Time.realtimeSinceStartup + 2f });
            // The ZDO id goes out as its user id and its uid cast to int, with the ship key and
            // the sail joined by a tab.
            rpc.Invoke("LanneRix_SeaTag", rightId,
                ship.m_uid.UserID, (int)ship.m_uid.ID, tagKey + "\t" + sail);
            Plugin.Log.LogInfo($"Путь: {peer.m_playerName} освящает {PrefabName(ship)} {ship.m_uid} правом {rightId}, ключ {tagKey}, парус {sail}");
        }

        /// <summary>A new random ship key.</summary>
        internal static string NewShipKey() => Sea.ShipKey(
            ((long)Rng.Next() << 31 | (uint)Rng.Next()) + 2, (uint)Rng.Next());

        /// <summary>Requested tags, checked two seconds after the request.</summary>
        private static readonly List<PendingTag> Pending = new List<PendingTag>();
        /// <summary>
        /// Key is the requesting player's profile key, Ship the vessel's ZDO id, and ShipKey the
        /// key the vessel should carry.
        /// </summary>
        private sealed class PendingTag { public string Key = "", RightId = "", ShipKey = "", Sail = ""; public ZDOID Ship; public float Due; }

        private static void CheckPending()
        {
            // Walks backwards, so RemoveAt does not shift entries still to be visited.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var p = Pending[i];
                if (Time.realtimeSinceStartup < p.Due) continue;
                // Each due request is removed before it is checked, so it is judged exactly once
                // even if the check throws.
                Pending.RemoveAt(i);
                try
                {
                    var z = ZDOMan.instance.GetZDO(p.Ship);
                    Profile prof;
                    // A request whose player profile has gone is dropped silently.
                    if (!ServerSide.State.Profiles.TryGetValue(p.Key, out prof)) continue;
                    // Success needs both the right and the ship key on the ZDO exactly as sent; a
                    // destroyed ship or a missing tag sends the player the retry note.
                    if (z != null && z.GetString(RewardKeyHash, "") == p.RightId
                        && z.GetString(ShipKeyHash, "") == p.ShipKey)
                    {
                        var outcome = ServerSide.State.SeaConsecrated(prof, p.RightId, p.ShipKey, p.Sail);
                        ServerSide.DispatchAdmin(outcome);
                        ServerSide.SendProfile(p.Key);
                        Plugin.Log.LogInfo($"Путь: {prof.Name}: {p.RightId} на {p.Ship} ({p.ShipKey}, парус {p.Sail}) — " + (outcome.Applied ? "освящён" : "право не занято"));
                    }
                    else
                    {
                        ServerSide.DispatchAdmin(Note(p.Key, "Не удалось освятить корабль — попробуйте ещё раз, стоя на палубе."));
                        Plugin.Log.LogWarning($"Путь: метка {p.RightId} на {p.Ship} не появилась");
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("Путь: Морская сага, освящение: " + e); }
            }
        }

        /// <summary>
        /// Wraps one message for one player as an outcome, so it goes through the same dispatch as
        /// deeds.
        /// </summary>
        private static DeedOutcome Note(string key, string text) => new DeedOutcome { Messages = { new KeyValuePair<string, string>(key, text) } };
    }
}
