/*
 * Keeps per-raft company records, keyed by raft key, for escort necks and fish. Crewed marks a
 * raft as crewed, and Tick, given settings and elapsed seconds, then prunes, tops up and places
 * Neck ZDOs and sometimes drops a Fish1 ZDO onto the deck. Tick clears the crewed flag after using
 * it, so Crewed has to be called again before each Tick that should count the raft as crewed.
 * Necks are created directly as tamed ZDOs tagged with the raft key, which RaftClient reads at
 * Awake. BootSweep removes tagged necks left from an earlier run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>Свита освящённого плота и рыба, запрыгивающая на борт.</summary>
    internal static class RaftWatch
    {
        /// <summary>Метка шеи свиты: ключ плота, за которым она ходит.</summary>
        public const string NeckKey = "sansara.Path.raft.neck";

        /// <summary>
        /// The same tag RaftClient.OnCreature reads to recognise escort necks.
        /// </summary>
        internal static readonly int NeckKeyHash = StringExtensionMethods.GetStableHashCode(NeckKey);
        private static readonly int NeckHash = StringExtensionMethods.GetStableHashCode("Neck");
        private static readonly int FishHash = StringExtensionMethods.GetStableHashCode("Fish1");
        /// <summary>
        /// Used only for the fish chance roll.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Ensures only the first missing-prefab warning of a session is logged.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// One raft's state: its ship ZDO id, the ids of its necks, and a crewed flag set by Crewed
        /// and cleared by Tick. LastCrew is the realtime of the last Crewed call, and FishClock
        /// holds the seconds gathered toward the next fish check.
        /// </summary>
        private sealed class Company
        {
            public ZDOID Ship;
            public readonly List<ZDOID> Necks = new List<ZDOID>();
            public bool Crewed;
            public float LastCrew;
            public double FishClock;
        }

        private static readonly Dictionary<string, Company> Companies = new Dictionary<string, Company>(StringComparer.Ordinal);

        /// <summary>
        /// Creates the record on the first call, and always stores the latest ship id and crew
        /// time.
        /// </summary>
        internal static void Crewed(ZDO ship, string key)
        {
            if (!Companies.TryGetValue(key, out Company company))
            {
                company = new Company();
                Companies[key] = company;
            }
            company.Ship = ship.m_uid;
            company.Crewed = true;
            company.LastCrew = Time.realtimeSinceStartup;
        }

        internal static void Tick(PathSettings s, float seconds)
        {
            if (Companies.Count == 0) { return; }
            // Loops over a copy of the keys, because the loop body removes companies from the
            // dictionary.
            foreach (string key in System.Linq.Enumerable.ToList(Companies.Keys))
            {
                Company company = Companies[key];
                try
                {
                    ZDO ship = ZDOMan.instance.GetZDO(company.Ship);
                    // Alive requires the ship ZDO to exist and still carry this same key;
                    // otherwise every neck is judged as if its raft were gone.
                    bool alive = ship != null && ship.GetString(SeaWatch.ShipKeyHash, "") == key;
                    double idle = Time.realtimeSinceStartup - company.LastCrew;
                    Vector3 at = alive ? ship.GetPosition() : Vector3.zero;

                    // Walks backwards for safe removal. A neck goes if its index is at or beyond
                    // the configured count, or if RaftRules.NeckStays says no. For example, with
                    // RaftNecks set to 2 and three necks held, index 2 is removed.
                    for (int i = company.Necks.Count - 1; i >= 0; i--)
                    {
                        ZDO neck = ZDOMan.instance.GetZDO(company.Necks[i]);
                        // A neck ZDO that no longer exists is only forgotten; there is nothing
                        // left to destroy.
                        if (neck == null) { company.Necks.RemoveAt(i); continue; }
                        float drift = alive ? Utils.DistanceXZ(neck.GetPosition(), at) : 0f;
                        if (i >= s.RaftNecks || !RaftRules.NeckStays(alive, idle, s.RaftNeckIdleMinutes, drift))
                        {
                            Remove(neck);
                            company.Necks.RemoveAt(i);
                        }
                    }

                    if (alive && company.Crewed)
                    {
                        int missing = RaftRules.NecksToSpawn(company.Necks.Count, s.RaftNecks, true);
                        for (int i = 0; i < missing; i++)
                        {
                            // Passing the current count as the index gives each new neck the next
                            // slot in the formation.
                            ZDO neck = SpawnNeck(at, key, company.Necks.Count, s.RaftNecks);
                            // SpawnNeck returns null only when the Neck prefab is unusable, so
                            // later attempts would fail too.
                            if (neck == null) { break; }
                            company.Necks.Add(neck.m_uid);
                        }
                        Fish(s, company, ship, seconds);
                    }
                    // Without a fresh Crewed call before the next Tick, no necks are spawned and
                    // no fish time builds up.
                    company.Crewed = false;

                    // Dropped when the ship is gone, or when it has no necks and has been idle
                    // past the limit. For example, 5 idle minutes means 300 seconds.
                    if (!alive || (company.Necks.Count == 0 && idle > s.RaftNeckIdleMinutes * 60d)) { Companies.Remove(key); }
                }
                catch (Exception error)
                {
                    // A company that throws is forgotten along with its list of necks, and the
                    // error is logged.
                    Companies.Remove(key);
                    Plugin.Log.LogError($"Путь: плот {key}: {error}");
                }
            }
        }

        /// <summary>Старт сессии: шеи с меткой, пережившие рестарт, убираются.</summary>
        internal static void BootSweep()
        {
            // Calls repeatedly until the iterator reports it is done, collecting every Neck ZDO.
            var necks = new List<ZDO>();
            int hint = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Neck", necks, ref hint)) { }
            int removed = 0;
            foreach (ZDO zdo in necks)
            {
                if (zdo.GetString(NeckKeyHash, "") == "") { continue; }
                Remove(zdo);
                removed++;
            }
            if (removed > 0) { Plugin.Log.LogInfo($"Путь: шеи освящённых плотов, оставшиеся с прошлого запуска, убраны ({removed})."); }
        }

        internal static string Describe(string key)
        {
            if (!Companies.TryGetValue(key, out Company company)) { return ""; }
            // Starts with a comma so it can be appended to another status line. The idle time is
            // clamped to zero or more.
            return $", шей {company.Necks.Count}, без экипажа {Mathf.Max(0f, Time.realtimeSinceStartup - company.LastCrew):0} с, до рыбы {company.FishClock:0} с на борту";
        }

        private static ZDO SpawnNeck(Vector3 raft, string key, int index, int total)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(NeckHash);
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null || prefab.GetComponent<Character>() == null)
            {
                Warn("в игре нет существа Neck — свиты у плотов не будет");
                return null;
            }
            // Places the neck by its slot among total, with 7 as the distance argument.
            RaftRules.NeckOffset(index, total, RaftRules.NeckRing, out float dx, out float dz);
            float x = raft.x + dx;
            float z = raft.z + dz;
            // Half a unit above whichever is higher, the terrain or the water surface.
            float y = Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.instance.m_waterLevel) + 0.5f;

            ZDO zdo = Hunt.CreateSkippingEwp(new Vector3(x, y, z), NeckHash);
            // Persistent, so the necks stay in the world save; this is why BootSweep clears tagged
            // ones when a session starts.
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(NeckHash);
            zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            zdo.Set(ZDOVars.s_level, 1, false);
            zdo.Set(ZDOVars.s_tamed, true);
            zdo.Set(NeckKeyHash, key);
            return zdo;
        }

        private static void Fish(PathSettings s, Company company, ZDO ship, float seconds)
        {
            // Only runs while the raft is alive and crewed. When the clock comes due it resets
            // whether or not the roll succeeds.
            company.FishClock += seconds;
            if (!RaftRules.FishDue(company.FishClock, s.RaftFishMinutes)) { return; }
            company.FishClock = 0d;

            Vector3 raft = ship.GetPosition();
            // Water level minus terrain height at the raft, which is larger over deeper sea. It is
            // passed to RaftRules.FishJumps with the chance and the roll.
            float depth = ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(raft.x, raft.z);
            if (!RaftRules.FishJumps(s.RaftFishChance, Rng.NextDouble(), depth)) { return; }

            GameObject prefab = ZNetScene.instance.GetPrefab(FishHash);
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
            {
                Warn("в игре нет рыбы Fish1 — рыба на плот не запрыгивает");
                return;
            }
            // Offset (0.8, 0, 1) turned by the ship's rotation and raised 2 units, so the fish
            // lands on the deck whatever the heading.
            Vector3 at = raft + ship.GetRotation() * new Vector3(0.8f, 0f, 1f) + Vector3.up * 2f;

            ZDO fish = Hunt.CreateSkippingEwp(at, FishHash);
            // Persistence is taken from the prefab, unlike necks, which are always persistent.
            fish.Persistent = view.m_persistent;
            fish.Type = view.m_type;
            fish.Distant = view.m_distant;
            fish.SetPrefab(FishHash);
            fish.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Plugin.Log.LogInfo($"Путь: на освящённый плот {ship.GetString(SeaWatch.ShipKeyHash, "")} запрыгнула рыба (Fish1) в {at.x:0}; {at.z:0}");
        }

        /// <summary>
        /// Adds the id to Hunt.Silent, takes ownership with the local session id, and then destroys
        /// the ZDO.
        /// </summary>
        private static void Remove(ZDO zdo)
        {
            Hunt.Silent.Add(zdo.m_uid);
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        private static void Warn(string text)
        {
            if (_warned) { return; }
            _warned = true;
            Plugin.Log.LogWarning("Путь: плот: " + text);
        }
    }
}
