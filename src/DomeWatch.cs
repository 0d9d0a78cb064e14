/*
 * Handles a player consecrating their own nearby shield generator on the server. Consecrate checks
 * the request, then either confirms a key the generator already carries, or asks the client to
 * write a fresh dome key and queues a PendingTag. Tick and CheckPending confirm that tag once its
 * wait has passed. Confirmed keys are tracked in Generators, and Awaited gives freshly tagged
 * generators a grace window before Reconcile drops them for not showing the key. Remap rebuilds
 * the map from a scan of all generator ZDOs; BootCheck and OnDestroyed use it to free rights whose
 * generator is gone, and Reconcile pushes each holder's reward marker through the ZDO's owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix;

/// <summary>Шаг пути на сервере: освящение щитового генератора.</summary>
internal static class DomeWatch
{
    public const string Prefab = "piece_shieldgenerator";
    public const string Key = "sansara.Path.dome";
    /// <summary>
    /// ZDO field holding the dome key on a generator; hashed once so lookups reuse the hash.
    /// </summary>
    internal static readonly int KeyHash = "sansara.Path.dome".GetStableHashCode();
    /// <summary>
    /// ZDO field holding the reward marker that Reconcile compares and rewrites.
    /// </summary>
    internal static readonly int RewardKeyHash = "sansara.EventRewards.piece".GetStableHashCode();
    internal static readonly int PrefabHash = Prefab.GetStableHashCode();

    /// <summary>
    /// Largest distance between the player's and the generator's ZDO positions that still allows
    /// consecration.
    /// </summary>
    private const float ConsecrateMeters = 8f;
    /// <summary>
    /// Delay after sending the tag request before CheckPending looks for the key on the generator.
    /// </summary>
    private const float TagWaitSeconds = 2f;
    /// <summary>
    /// While some held right has no known generator, Reconcile rescans the world at most once per
    /// this interval.
    /// </summary>
    private const float RescanSeconds = 60f;
    /// <summary>
    /// Grace window during which a remembered generator not yet showing its key is kept rather than
    /// dropped.
    /// </summary>
    private const float AwaitSeconds = 600f;

    /// <summary>
    /// One consecration waiting for the client's write: the requesting profile key, the new dome
    /// key, the target generator and the realtime moment to check it.
    /// </summary>
    private sealed class PendingTag
    {
        public string Key = "";
        public string DomeKey = "";
        public ZDOID Generator;
        public float Due;
    }

    /// <summary>
    /// Holds at most one entry per profile key, because Consecrate removes a player's older entry
    /// before adding a new one.
    /// </summary>
    private static readonly List<PendingTag> Pending = new();
    private static readonly Dictionary<string, ZDOID> Generators = new(StringComparer.Ordinal);
    /// <summary>
    /// Reused buffer for the sector search in OnDestroyed; it is cleared before each use.
    /// </summary>
    private static readonly List<ZDO> Found = new();
    /// <summary>
    /// Dome key to realtime deadline; an entry means the generator is remembered but its key has
    /// not yet been seen in the ZDO.
    /// </summary>
    private static readonly Dictionary<string, float> Awaited = new(StringComparer.Ordinal);
    private static float _nextRescan;

    internal static void Tick()
    {
        if (Pending.Count > 0) CheckPending();
    }

    /// <summary>На старте: проверка наград в наборе, карта генераторов и освобождение прав за пропавшими в мире.</summary>
    internal static void BootCheck()
    {
        try
        {
            var s = ServerSide.Settings();
            // The warning is only issued when consecration is enabled; a reward whose RewardName
            // comes back unchanged is treated as absent from the set.
            if (s.DomeRight != "")
                foreach (var reward in new[] { s.DomeReward, s.DomePlusReward })
                    if (ServerSide.RewardName(reward) == reward)
                        Plugin.Log.LogWarning($"Путь: награды Event Rewards «{reward}» нет в наборе — освящённый генератор с ней не даст купола");
            // Remap must run first so the lost-right check sees the current generators.
            Remap();
            foreach (var lost in ServerSide.State.DomeKeys().Where(k => !Generators.ContainsKey(k)))
            {
                ServerSide.DispatchAdmin(ServerSide.State.DomeLost(lost));
                Plugin.Log.LogInfo($"Путь: освящённого генератора {lost} нет в мире — право свободно");
            }
        }
        catch (Exception e) { Plugin.Log.LogError("Путь: купол, проверка генераторов: " + e); }
    }

    private static void Remember(string key, ZDOID generator)
    {
        Generators[key] = generator;
        var zdo = ZDOMan.instance.GetZDO(generator);
        // A missing ZDO or a key that does not match yet starts the grace period; the client's
        // write may still be in flight.
        if (zdo == null || zdo.GetString(KeyHash, "") != key)
        {
            Awaited[key] = Time.realtimeSinceStartup + AwaitSeconds;
            return;
        }
        Awaited.Remove(key);
    }

    /// <summary>Карта «ключ → генератор» по ключу в ZDO; кандидаты только что освящённых сохраняются.</summary>
    private static void Remap()
    {
        // Awaited candidates are kept because their key may not be in the ZDO yet, so the scan
        // would miss them.
        var recent = Generators.Where(g => Awaited.ContainsKey(g.Key)).ToList();
        Generators.Clear();
        foreach (var r in recent) Generators[r.Key] = r.Value;
        foreach (var z in AllGenerators())
        {
            var key = z.GetString(KeyHash, "");
            // A scanned ZDO overrides a kept candidate with the same key; if two generators carry
            // one key, the last scanned wins.
            if (key != "") Generators[key] = z.m_uid;
        }
    }

    private static List<ZDO> AllGenerators()
    {
        var found = new List<ZDO>();
        var cursor = 0;
        // The iterative call returns false until the scan is complete, and the cursor carries its
        // position between calls.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, found, ref cursor)) { }
        return found;
    }

    internal static bool OnDestroyed(ZDO zdo)
    {
        // Returns false only for non-generators; every generator counts as handled.
        if (zdo.GetPrefab() != PrefabHash) return false;
        var key = zdo.GetString(KeyHash, "");
        if (key == "") return true;
        // With the right not held, the mapping is dropped only if it points at this exact ZDO, so
        // a mapping to another generator with the same key survives.
        if (!ServerSide.State.DomeHeld(key))
        {
            if (Generators.TryGetValue(key, out var known) && known == zdo.m_uid)
            {
                Generators.Remove(key);
                Awaited.Remove(key);
            }
            return true;
        }
        // Генератор мог быть пересоздан: ищем в той же зоне другой с тем же ключом.
        Found.Clear();
        // A rebuilt generator gets a new ZDO, so the destroyed one's zone is searched for another
        // carrying the same key.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(zdo.GetPosition()), new SimulationDistance(1, 0, true), Found, null);
        var successor = Found.FirstOrDefault(z => z.m_uid != zdo.m_uid && z.GetPrefab() == PrefabHash && z.GetString(KeyHash, "") == key);
        if (successor != null)
        {
            Generators[key] = successor.m_uid;
            Plugin.Log.LogInfo($"Путь: освящённый генератор {key} ({zdo.m_uid}) пересоздан — право остаётся");
            return true;
        }
        Generators.Remove(key);
        ServerSide.DispatchAdmin(ServerSide.State.DomeLost(key));
        Plugin.Log.LogInfo($"Путь: освящённый генератор {key} ({zdo.m_uid}) разрушен — право свободно");
        return true;
    }

    internal static void Consecrate(ZRpc rpc, ZNetPeer peer, string key, PathSettings s, string arg)
    {
        // Requests from unknown profiles are ignored without a reply.
        if (!ServerSide.State.Profiles.TryGetValue(key, out var profile)) return;
        // An unparsable argument leaves the generator null, which makes near false and leads to a
        // refusal.
        var generator = Sea.TryParseShipKey(arg, out var user, out var id)
            ? ZDOMan.instance.GetZDO(new ZDOID(user, id)) : null;
        var player = ZDOMan.instance.GetZDO(peer.m_characterID);
        var near = generator != null && player != null && generator.GetPrefab() == PrefabHash &&
                   Vector3.Distance(generator.GetPosition(), player.GetPosition()) <= ConsecrateMeters;
        // The creator and the carried key are read only when near, which guarantees the generator
        // exists; a creator of 0 never counts as the player's own.
        var creator = near ? generator!.GetLong(ZDOVars.s_creator, 0L) : 0L;
        var ownGenerator = creator != 0L && creator == player!.GetLong(ZDOVars.s_playerID, 0L);
        var carriedKey = near ? generator!.GetString(KeyHash, "") : "";
        // Null means consecration is allowed; any other value is the refusal text sent back to the
        // player.
        var refuse = ServerSide.State.DomeCanConsecrate(s, profile, near, ownGenerator, carriedKey);
        // Even when allowed, a reward marker already on the generator must pass OwnMark.
        if (refuse == null && !Dome.OwnMark(s, generator!.GetString(RewardKeyHash, "")))
            refuse = Dome.ForeignMark();
        if (refuse != null)
        {
            ServerSide.Message(rpc, refuse);
            return;
        }
        // A repeated request from the same player is ignored silently; a different player is told
        // the generator is busy.
        if (Pending.Any(x => x.Generator == generator!.m_uid))
        {
            // Один генератор — одно освящение; другому игроку сообщим.
            if (Pending.Any(x => x.Generator == generator!.m_uid && x.Key != key))
                ServerSide.Message(rpc, "Этот генератор уже освящают.");
            return;
        }
        var reward = ServerSide.State.DomeRewardFor(s, profile);
        // Only a carried key that parses takes this immediate path; an unparsable carried key
        // falls through and gets a fresh key.
        if (carriedKey != "" && Sea.TryParseShipKey(carriedKey, out _, out _))
        {
            // Генератор уже несёт ключ купола — освящаем сразу, без ожидания метки.
            var consecrated = ServerSide.State.DomeConsecrated(s, profile, carriedKey);
            ServerSide.DispatchAdmin(consecrated);
            // Remembered even when the right was not applied, so tracking follows the key.
            Remember(carriedKey, generator!.m_uid);
            if (consecrated.Applied) rpc.Invoke("LanneRix_DomeNote", "tag", generator!.m_uid.UserID, (int)generator!.m_uid.ID, Net.DomeTagText(carriedKey, reward));
            Plugin.Log.LogInfo($"Путь: {peer.m_playerName}: генератор {generator!.m_uid} уже несёт свободный ключ {carriedKey} — {(consecrated.Applied ? "освящён" : "право не занято")}");
            return;
        }
        var domeKey = SeaWatch.NewShipKey();
        // A player's earlier pending request is replaced by this one.
        Pending.RemoveAll(x => x.Key == key);
        Pending.Add(new PendingTag { Key = key, DomeKey = domeKey, Generator = generator!.m_uid, Due = Time.realtimeSinceStartup + TagWaitSeconds });
        rpc.Invoke("LanneRix_DomeNote", "tag", generator!.m_uid.UserID, (int)generator!.m_uid.ID, Net.DomeTagText(domeKey, reward));
        Plugin.Log.LogInfo($"Путь: {peer.m_playerName} освящает генератор {generator!.m_uid}, ключ {domeKey}, награда {reward}");
    }

    private static void CheckPending()
    {
        // Walks backwards so RemoveAt does not skip the next entry.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var p = Pending[i];
            if (Time.realtimeSinceStartup < p.Due) continue;
            // Removed before processing so a throwing entry is not retried every tick.
            Pending.RemoveAt(i);
            try
            {
                if (!ServerSide.State.Profiles.TryGetValue(p.Key, out var profile)) continue;
                var zdo = ZDOMan.instance.GetZDO(p.Generator);
                // Consecration happens only if the generator now carries exactly the key that was
                // sent.
                if (zdo != null && zdo.GetPrefab() == PrefabHash && zdo.GetString(KeyHash, "") == p.DomeKey)
                {
                    var outcome = ServerSide.State.DomeConsecrated(ServerSide.Settings(), profile, p.DomeKey);
                    ServerSide.DispatchAdmin(outcome);
                    ServerSide.SendProfile(p.Key);
                    Remember(p.DomeKey, p.Generator);
                    Plugin.Log.LogInfo($"Путь: {profile.Name}: генератор {p.Generator} ({p.DomeKey}) — {(outcome.Applied ? "освящён" : "право не занято")}");
                    continue;
                }
                ServerSide.DispatchAdmin(new DeedOutcome { Messages = { new KeyValuePair<string, string>(p.Key, "Не удалось освятить генератор — попробуйте ещё раз, стоя рядом с ним.") } });
                // Still remembered after a failure, so a late write is picked up within
                // AwaitSeconds; otherwise Reconcile drops the entry.
                Remember(p.DomeKey, p.Generator);
                Plugin.Log.LogWarning($"Путь: ключ купола {p.DomeKey} на {p.Generator} не появился");
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: освящение генератора: " + e); }
        }
    }

    /// <summary>Сверка освящённых генераторов: метка награды на генераторе приводится к положенной держателю права;
    /// пишет её через владельца ZDO.</summary>
    internal static void Reconcile(PathSettings s)
    {
        try
        {
            if (ServerSide.State.DomeOff) return;
            // Example: a rescan at realtime 100 sets the next to 160, so calls before 160 skip
            // Remap even while a right lacks its generator.
            if (ServerSide.State.DomeKeys().Any(k => !Generators.ContainsKey(k)) && Time.realtimeSinceStartup >= _nextRescan)
            {
                _nextRescan = Time.realtimeSinceStartup + RescanSeconds;
                Remap();
            }
            var own = s.Enabled && s.DomeRight != "";
            // Iterates a copy because entries are removed inside the loop.
            foreach (var kv in Generators.ToList())
            {
                var zdo = ZDOMan.instance.GetZDO(kv.Value);
                if (zdo == null || zdo.GetPrefab() != PrefabHash || zdo.GetString(KeyHash, "") != kv.Key)
                {
                    // A mismatch is tolerated only during the grace window and only while the ZDO
                    // still exists as a generator.
                    if (zdo != null && zdo.GetPrefab() == PrefabHash && Awaited.TryGetValue(kv.Key, out var due) && Time.realtimeSinceStartup < due) continue;
                    Generators.Remove(kv.Key);
                    Awaited.Remove(kv.Key);
                    continue;
                }
                Awaited.Remove(kv.Key);
                var holder = ServerSide.State.DomeHolder(kv.Key);
                var current = zdo.GetString(RewardKeyHash, "");
                var marker = Dome.WantedMark(s, own, holder != null ? ServerSide.State.DomeRewardFor(s, holder) : null, current);
                // Null means no marker needs writing; an unheld right also loses its mapping.
                if (marker == null)
                {
                    if (holder == null) Generators.Remove(kv.Key);
                    continue;
                }
                var owner = zdo.GetOwner();
                var peer = owner == 0L ? null : ZNet.instance.GetPeer(owner);
                // The marker is written by the peer that owns the ZDO; with no owner or peer the
                // write waits for a later Reconcile.
                if (peer?.m_rpc == null) continue;
                peer.m_rpc.Invoke("LanneRix_DomeNote", "tag", kv.Value.UserID, (int)kv.Value.ID, Net.DomeTagText(kv.Key, marker));
                Plugin.Log.LogInfo($"Путь: генератор {kv.Key} ({holder?.Name ?? "право свободно"}): награда «{current}» → «{marker}», пишет {peer.m_playerName}");
            }
        }
        catch (Exception e) { Plugin.Log.LogError("Путь: купол, сверка генераторов: " + e); }
    }

    internal static string Describe(string key)
    {
        // The known mapping is tried first, with a full scan only when it is missing or stale.
        ZDO? zdo = Generators.TryGetValue(key, out var id) ? ZDOMan.instance.GetZDO(id) : null;
        if (zdo == null || zdo.GetString(KeyHash, "") != key)
            zdo = AllGenerators().FirstOrDefault(x => x.GetString(KeyHash, "") == key);
        if (zdo == null) return " — в мире не найден.";
        var pos = zdo.GetPosition();
        var reward = zdo.GetString(RewardKeyHash, "");
        // x and z are rounded to whole metres and height to one decimal; for example (123.4,
        // 56.78, -9.6) gives 123; -10 with height 56.8.
        return $" в {pos.x:0}; {pos.z:0} (высота {pos.y:0.0}), награда Event Rewards {(reward == "" ? "нет" : $"«{reward}»")}.";
    }

    internal static string Summary(PathSettings s)
    {
        // The closing counts compare rights held, generators known to the server, and tags still
        // awaiting their key.
        var right = s.DomeRight == "" ? "Освящение генераторов выключено (DomeRight пуст), победы считаются. " : $"«{s.DomeRight}»: ";
        return right + $"испытания «{s.DomeTrial}» / «{s.DomePlusTrial}», награды {s.DomeReward} ({s.DomeRadius} м) / {s.DomePlusReward} ({s.DomePlusRadius} м), " +
               $"руна-«Хранитель» после {s.RuneKeeperWins}; освящённых генераторов {ServerSide.State.DomeKeys().Count}, известно сервером {Generators.Count}, ждут ключа {Pending.Count}.";
    }
}
