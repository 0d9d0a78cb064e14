/*
 * Runs a recurring server-side hunt. On a timer it takes the next quarry kind from a configured
 * rotation, finds a spot in a ring around a player on the surface, creates a tagged leader with an
 * optional retinue, and announces it to everyone. Tick runs at most once per second: it loads the
 * per-world state file on first use, publishes the current hunt to ProfileView, spawns when due,
 * records hunters and fight activity, and ends the hunt on expiry or when the leader goes missing.
 * OnGone handles destruction of the tagged leader, and a kill leads to rewards, a chronicle entry
 * and a deed event. All of this shares the static _state, which is written to a text file after
 * each change and is also used by the admin commands Start, Stop and Status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Elralix.Chronicle;
using Elralix.Deeds;
using LanneRix.Core;
using Splatform;
using UnityEngine;

namespace LanneRix;

internal static class Hunt
{
  /// <summary>
  /// Custom ZDO keys. TagKey holds the start tag that ties a leader to the running hunt. RetinueKey
  /// marks retinue members. The health and damage multipliers from config are written under the
  /// other two keys.
  /// </summary>
  public const string TagKey = "elralix.Path.hunt";
  public const string HealthKey = "elralix.Path.hunt.hp";
  public const string DamageKey = "elralix.Path.hunt.dmg";
  public const string RetinueKey = "elralix.Path.hunt.retinue";

  /// <summary>
  /// Retinue members stand on a circle of this radius, in meters, around the leader; flying members
  /// are raised this high above ground or water.
  /// </summary>
  private const float RetinueRing = 10f;
  private const float RetinueFlyHeight = 12f;
  /// <summary>
  /// KillWindow is how many seconds after the last fight the fight still counts as ongoing when
  /// expiry is checked; FightGrace is passed to HuntPlanner.Expired as its grace argument. A player
  /// within FightMeters on the XZ plane of the leader counts as fighting.
  /// </summary>
  private const double KillWindow = 30d;
  private const double FightGrace = 1800d;
  private const float FightMeters = 60f;

  /// <summary>
  /// The hashes are computed once from the key strings and used for every ZDO read and write below.
  /// </summary>
  internal static readonly int TagKeyHash = StringExtensionMethods.GetStableHashCode(TagKey);
  internal static readonly int HealthKeyHash = StringExtensionMethods.GetStableHashCode(HealthKey);
  internal static readonly int DamageKeyHash = StringExtensionMethods.GetStableHashCode(DamageKey);
  internal static readonly int RetinueKeyHash = StringExtensionMethods.GetStableHashCode(RetinueKey);

  /// <summary>
  /// Objects removed by the hunt itself; their destruction is not reported as a kill.
  /// </summary>
  internal static readonly HashSet<ZDOID> Silent = new HashSet<ZDOID>();

  /// <summary>
  /// Sender id for chat and ping messages. Rng is shared by ring sampling, shuffling and reward
  /// draws. Found is a reusable buffer that NearPlayerThings clears on each call. ThingKinds caches
  /// how each prefab hash is classified.
  /// </summary>
  private static readonly PlatformUserID ServerUser = new PlatformUserID("Steam_0");
  private static readonly System.Random Rng = new System.Random();
  private static readonly List<ZDO> Found = new List<ZDO>();
  private static readonly Dictionary<int, ThingKind> ThingKinds = new Dictionary<int, ThingKind>();

  /// <summary>
  /// _state stays null until the first Load. The _next* fields are throttles measured in Time.time.
  /// _lastFightAt and _missingSince are in world seconds, where 0 means unset.
  /// </summary>
  private static HuntState _state;
  private static string _path;
  private static float _nextTick;
  private static float _nextPing;
  private static float _nextSearch;
  private static double _lastFightAt;
  private static double _missingSince;
  /// <summary>
  /// Player-name or host-name filters; they are set only while Start runs TrySpawn and are cleared
  /// in its finally block.
  /// </summary>
  private static string _onlyPlayer;
  private static string _onlyId;
  /// <summary>
  /// Results of reflection lookups, with flags so each lookup runs only once even when the target
  /// type is absent.
  /// </summary>
  private static MethodInfo _enqueue;
  private static bool _enqueueChecked;
  private static FieldInfo _ewpSkip;
  private static bool _ewpChecked;
  /// <summary>
  /// _rotation is cached together with the config text it was parsed from. _lastWait is the last
  /// delay reason logged.
  /// </summary>
  private static string _rotationText;
  private static List<QuarryKind> _rotation;
  private static string _lastWait = "";

  private static double Now => ZNet.instance.GetTimeSeconds();

  /// <summary>
  /// Every game singleton must exist and ServerSide must report no broken reason before Tick,
  /// Status or Start touch the world.
  /// </summary>
  private static bool Ready =>
    ZNet.instance != null &&
    ZDOMan.instance != null &&
    ZNetScene.instance != null &&
    ZoneSystem.instance != null &&
    WorldGenerator.instance != null &&
    ServerSide.BrokenReason == null;

  /// <summary>
  /// The hunt interval in seconds. Hours are clamped to at least 0.05, so 0.01 h becomes 180 s and
  /// 2 h becomes 7200 s.
  /// </summary>
  private static double Interval => Mathf.Max(0.05f, PluginConfig.HuntIntervalHours.Value) * 3600d;

  /// <summary>
  /// The rotation is parsed again only when the config text changes, so its parse warnings are
  /// logged once per change rather than on every access. A null config value is treated as empty
  /// text.
  /// </summary>
  private static List<QuarryKind> Rotation
  {
    get
    {
      string text = PluginConfig.HuntRotation.Value ?? "";
      if (_rotation == null || _rotationText != text)
      {
        List<string> warnings = new List<string>();
        _rotation = Quarry.ParseRotation(text, warnings);
        _rotationText = text;
        foreach (string warning in warnings)
        {
          Plugin.Log.LogWarning("Охота: [Hunt] " + warning);
        }
      }
      return _rotation;
    }
  }

  /// <summary>
  /// Null when no hunt is active or when the stored key is unknown to Quarry.ByKey.
  /// </summary>
  private static QuarryKind ActiveKind
  {
    get
    {
      if (_state == null || !_state.Active)
      {
        return null;
      }
      return Quarry.ByKey(_state.Kind);
    }
  }

  /// <summary>
  /// Per-kind config is indexed by the kind's Index.
  /// </summary>
  private static PluginConfig.HuntKindConfig Cfg(QuarryKind kind)
  {
    return PluginConfig.HuntKinds[kind.Index];
  }

  /// <summary>
  /// Called often, but throttled to one pass per second of Time.time. Exceptions are logged and not
  /// rethrown, so the next pass simply tries again.
  /// </summary>
  public static void Tick()
  {
    if (!Ready || Time.time < _nextTick)
    {
      return;
    }
    _nextTick = Time.time + 1f;
    try
    {
      if (_state == null)
      {
        Load();
      }
      // Publish runs before the Enabled check, so switching the hunt off also clears what
      // ProfileView shows.
      Publish();
      if (!PluginConfig.HuntEnabled.Value)
      {
        return;
      }

      double now = Now;
      // While no hunt is active, a spawn is tried once NextAt is reached. TrySpawn either starts a
      // hunt or pushes NextAt forward through Wait.
      if (!_state.Active)
      {
        if (now >= _state.NextAt)
        {
          TrySpawn(now, null);
        }
        return;
      }

      QuarryKind kind = ActiveKind;
      // A kind key in the state file that the code doesn't know ends the hunt without a victory.
      if (kind == null)
      {
        Plugin.Log.LogWarning("Охота: неизвестный вид «" + _state.Kind + "» в файле состояния — охота окончена.");
        Finish(now, false, new List<KeyValuePair<long, string>>());
        return;
      }

      ZDO quarry = Find(kind);
      // The first miss starts a timer, and the hunt ends only after more than 20 s of misses. Find
      // runs its full search only every 10 s, so a short gap does not end the hunt.
      if (quarry == null)
      {
        if (_missingSince == 0d)
        {
          _missingSince = now;
        }
        else if (now - _missingSince > 20d)
        {
          Plugin.Log.LogInfo("Охота: «" + _state.Name + "» не найден в мире — охота окончена без победы.");
          Finish(now, false, new List<KeyValuePair<long, string>>());
        }
        return;
      }

      // The leader was found, so the missing timer is reset.
      _missingSince = 0d;
      Vector3 position = quarry.GetPosition();
      // Strikes runs before the expiry check, so fighting seen on this tick already counts.
      Strikes(quarry, now);

      // The flag is true when the last fight was at most 30 s ago; for example, a fight 25 s
      // before now passes true.
      if (HuntPlanner.Expired(now, _state.ExpiresAt, now - _lastFightAt <= KillWindow, FightGrace))
      {
        Plugin.Log.LogInfo("Охота: срок «" + _state.Name + "» вышел — главарь убран.");
        Remove(quarry);
        Finish(now, false, new List<KeyValuePair<long, string>>());
        return;
      }

      // Pings repeat every HuntPingSeconds, at least 1 s. Spawn sets _nextPing to 0, so the first
      // ping goes out on the next tick.
      if (Time.time >= _nextPing)
      {
        _nextPing = Time.time + Mathf.Max(1f, PluginConfig.HuntPingSeconds.Value);
        Ping(position, "Охота · " + _state.Name);
      }
    }
    catch (Exception e)
    {
      Plugin.Log.LogError("Охота: " + e);
    }
  }

  /// <summary>
  /// The remaining minutes are clamped at 0 and truncated by the cast; for example, 5399 s left
  /// shows as 89.
  /// </summary>
  private static void Publish()
  {
    if (_state != null && _state.Active && PluginConfig.HuntEnabled.Value)
    {
      ProfileView.CurrentHuntKind = _state.Kind;
      ProfileView.CurrentHuntName = _state.Name;
      ProfileView.CurrentHuntMinutes = (int)Math.Max(0d, (_state.ExpiresAt - Now) / 60d);
      return;
    }
    ProfileView.CurrentHuntKind = "";
    ProfileView.CurrentHuntName = "";
    ProfileView.CurrentHuntMinutes = 0;
  }

  /// <summary>
  /// The state file sits in config/elralix.Path, named after the world with invalid filename
  /// characters removed. The legacy file is read and re-saved under the new name only when no new
  /// file exists yet, and the legacy file is left in place.
  /// </summary>
  private static void Load()
  {
    string dir = Path.Combine(Paths.ConfigPath, "elralix.Path");
    Directory.CreateDirectory(dir);
    string world = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
    _path = Path.Combine(dir, world + ".hunt.txt");
    string legacyPath = Path.Combine(dir, world + ".serpent-hunt.txt");

    if (!File.Exists(_path) && File.Exists(legacyPath))
    {
      _state = HuntState.Parse(File.ReadAllText(legacyPath));
      Save();
      Plugin.Log.LogInfo("Охота: состояние перенесено из " + Path.GetFileName(legacyPath) + " в " + Path.GetFileName(_path) + ".");
    }
    else
    {
      _state = File.Exists(_path) ? HuntState.Parse(File.ReadAllText(_path)) : new HuntState();
    }

    double now = Now;
    // NextAt is reset when it is unset or lies more than one interval plus 60 s ahead. With an
    // interval of 7200 s, a NextAt past now+7260 becomes now+3600, since Math.Min picks 3600.
    if (_state.NextAt <= 0d || _state.NextAt > now + Interval + 60d)
    {
      _state.NextAt = now + Math.Min(3600d, Interval);
      Save();
    }

    Plugin.Log.LogInfo(_state.Active
      ? string.Format("Охота: идёт охота на «{0}» ({1}), осталось {2:0} мин.", _state.Name, _state.Kind, (_state.ExpiresAt - now) / 60d)
      : string.Format("Охота: следующая ({0}) через {1:0} мин.", NextKind().Key, (_state.NextAt - now) / 60d));
  }

  /// <summary>
  /// Write errors are only logged; the in-memory state stays as it is.
  /// </summary>
  private static void Save()
  {
    try
    {
      File.WriteAllText(_path, _state.Serialize());
    }
    catch (Exception e)
    {
      Plugin.Log.LogError("Охота: состояние не сохранено: " + e.Message);
    }
  }

  /// <summary>
  /// Falls back to the first rotation entry when the stored next kind is not in the current
  /// rotation.
  /// </summary>
  private static QuarryKind NextKind()
  {
    List<QuarryKind> rotation = Rotation;
    return rotation.FirstOrDefault(k => k.Key == _state.NextKind) ?? rotation[0];
  }

  /// <summary>
  /// The stored ZDOID is tried first and accepted only when the object's tag matches this hunt's
  /// start, so a different object under that id is not taken for the leader. After that comes a
  /// full scan over the kind's first prefab, run at most every 10 s. A match found by the scan
  /// replaces the stored id and is saved.
  /// </summary>
  private static ZDO Find(QuarryKind kind)
  {
    ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(_state.QuarryUser, _state.QuarryId));
    string tag = HuntPlanner.Tag(_state.StartedAt);
    if (zdo != null && zdo.GetString(TagKeyHash, "") == tag)
    {
      return zdo;
    }
    if (Time.time < _nextSearch)
    {
      return null;
    }
    _nextSearch = Time.time + 10f;

    List<ZDO> candidates = new List<ZDO>();
    int index = 0;
    // The empty loop keeps calling the iterative query, which fills candidates and advances index,
    // until the query reports completion.
    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(kind.Prefabs[0], candidates, ref index))
    {
    }

    zdo = candidates.FirstOrDefault(z => z.GetString(TagKeyHash, "") == tag);
    if (zdo != null)
    {
      _state.QuarryUser = zdo.m_uid.UserID;
      _state.QuarryId = zdo.m_uid.ID;
      Save();
      Plugin.Log.LogInfo(string.Format("Охота: «{0}» найден после перезапуска ({1}).", _state.Name, zdo.m_uid));
    }
    return zdo;
  }

  /// <summary>
  /// Only peers with a socket, a name and an existing character ZDO are included. PlayerId is 0
  /// when the character ZDO has no player id.
  /// </summary>
  private static List<PlayerInfo> Players()
  {
    List<PlayerInfo> players = new List<PlayerInfo>();
    foreach (ZNetPeer peer in ZNet.instance.GetPeers())
    {
      if (peer?.m_socket != null && !string.IsNullOrEmpty(peer.m_playerName))
      {
        ZDO character = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
        if (character != null)
        {
          players.Add(new PlayerInfo
          {
            Peer = peer,
            PlayerId = character.GetLong(ZDOVars.s_playerID, 0L),
            Pos = character.GetPosition()
          });
        }
      }
    }
    return players;
  }

  /// <summary>
  /// A player with a player id becomes a hunter when the leader carries the attacker flag keyed by
  /// the s_attackers hash text followed by that player's name. The hunter list is saved once per
  /// call, and only if someone new was added.
  /// </summary>
  private static void Strikes(ZDO quarry, double now)
  {
    bool changed = false;
    Vector3 quarryPos = quarry.GetPosition();
    foreach (PlayerInfo info in Players())
    {
      if (info.PlayerId != 0L)
      {
        if (quarry.GetBool(ZDOVars.s_attackers.ToString() + info.Peer.m_playerName, false))
        {
          // The fight time is refreshed to now only when the leader has a health value of 0 or
          // more; Math.Max keeps it from ever moving backwards.
          _lastFightAt = Math.Max(_lastFightAt, quarry.GetFloat(ZDOVars.s_health, -1f) >= 0f ? now : _lastFightAt);
          if (!_state.Hunters.ContainsKey(info.PlayerId))
          {
            _state.Hunters[info.PlayerId] = info.Peer.m_playerName;
            changed = true;
            _lastFightAt = now;
            Plugin.Log.LogInfo(string.Format("Охота: {0} ранил «{1}» в {2:0} м.", info.Peer.m_playerName, _state.Name, Utils.DistanceXZ(info.Pos, quarryPos)));
          }
        }
      }
      // Being close counts as fighting even for players without a player id or attacker flag.
      if (Utils.DistanceXZ(info.Pos, quarryPos) <= FightMeters)
      {
        _lastFightAt = now;
      }
    }
    if (changed)
    {
      Save();
    }
  }

  /// <summary>The object carries the start tag of the hunt that is running now.</summary>
  internal static bool IsActiveLeader(ZDO zdo)
  {
    return _state != null && _state.Active && zdo.GetString(TagKeyHash, "") == HuntPlanner.Tag(_state.StartedAt);
  }

  /// <summary>
  /// Objects that don't carry the running hunt's tag are ignored, so retinue members and leaders
  /// from earlier hunts do nothing here. On a kill, each marked peer that resolves to a player with
  /// an id is added to the hunters. The list is then sorted ordinally by name. Without a kill the
  /// list stays empty and Finish announces that the quarry escaped.
  /// </summary>
  internal static void OnGone(ZDO zdo, bool killed, List<ZNetPeer> marked, bool destroyed)
  {
    if (!IsActiveLeader(zdo))
    {
      return;
    }

    double now = Now;
    List<PlayerInfo> players = Players();
    List<KeyValuePair<long, string>> hunters = new List<KeyValuePair<long, string>>();
    if (killed)
    {
      foreach (ZNetPeer peer in marked)
      {
        PlayerInfo info = players.FirstOrDefault(x => x.Peer == peer);
        if (info != null && info.PlayerId != 0L)
        {
          _state.Hunters[info.PlayerId] = peer.m_playerName;
        }
      }
      hunters = _state.Hunters.OrderBy(h => h.Value, StringComparer.Ordinal).ToList();
    }

    Plugin.Log.LogInfo("Охота: объект «" + _state.Name + "» уничтожен — " + (killed ? "убит" : "пропал без охотников") + ", " +
      string.Format("ударивших {0}, здоровье {1:0}.", zdo.GetInt(ZDOVars.s_attackers, 0), zdo.GetFloat(ZDOVars.s_health, -1f)));
    Finish(now, killed, hunters);
  }

  /// <summary>
  /// The name and kind are read first because _state is replaced near the end. The retinue is
  /// removed before that while _state still lists its prefabs. Rewards, the chronicle entry and the
  /// deed event happen only for a kill of a known kind.
  /// </summary>
  private static void Finish(double now, bool kill, List<KeyValuePair<long, string>> hunters)
  {
    string name = _state.Name;
    QuarryKind kind = ActiveKind;
    RemoveRetinue();

    if (kill && kind != null)
    {
      List<string> rewarded = new List<string>();
      foreach (KeyValuePair<long, string> hunter in hunters)
      {
        // Only names that got at least one reward queued go into the rewarded list for the log.
        if (Reward(kind, hunter.Key, _state.StartedAt))
        {
          rewarded.Add(hunter.Value);
        }
      }

      string names = string.Join(", ", hunters.Select(h => h.Value));
      string text = "Охота: «" + name + "» — победа! Охотники: " + names + ".";
      MessageAll(text);
      Chat(text);
      Plugin.Log.LogInfo("Охота: итог «" + name + "» — убит; охотники " + names + "; награждены " + string.Join(", ", rewarded) + ".");
      WriteChronicle(now, kind, hunters);
      DeedBus.Publish(
        kind.Key,
        kind.Prefabs[0],
        ServerSide.Settings().SeaSagaTier,
        "victory",
        hunters.Select(h => h.Key).ToArray(),
        hunters.Select(h => h.Value).ToArray(),
        m => Plugin.Log.LogWarning(m));
    }
    else
    {
      string text = "Охота: «" + name + "» скрылся — охота окончена.";
      MessageAll(text);
      Chat(text);
    }

    // The next hunt is one interval away and uses the kind that follows the current one in the
    // rotation. The fight and missing timers are cleared so they don't carry over.
    string next = Quarry.NextInRotation(Rotation, _state.Kind).Key;
    _state = _state.Next(now + Interval, next);
    _lastFightAt = 0d;
    _missingSince = 0d;
    Save();
    Publish();
    Plugin.Log.LogInfo(string.Format("Охота: следующая ({0}) через {1:0.##} ч.", next, PluginConfig.HuntIntervalHours.Value));
  }

  /// <summary>
  /// Failures are logged as warnings, so Finish carries on. Date is the UTC calendar date in
  /// invariant format.
  /// </summary>
  private static void WriteChronicle(double now, QuarryKind kind, List<KeyValuePair<long, string>> hunters)
  {
    try
    {
      ChronicleEntry entry = new ChronicleEntry
      {
        Time = now,
        Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Kind = "hunt",
        Id = kind.Prefabs[0],
        Result = "victory",
        Players = hunters.Select(h => new ChroniclePlayer(h.Key, h.Value)).ToList()
      };
      ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
    }
    catch (Exception e)
    {
      Plugin.Log.LogWarning("Охота: летопись не записана: " + e.Message);
    }
  }

  /// <summary>
  /// Reward items are split on commas, semicolons and spaces with empty entries dropped, so
  /// "a,b;;c" yields three items. Enqueue(long, string, string) is looked up by reflection once and
  /// is expected to return an error string, or null on success. The number of draws is clamped to
  /// 1–10, and each draw picks an item at random, repeats allowed.
  /// </summary>
  private static bool Reward(QuarryKind kind, long playerId, double startedAt)
  {
    string[] items = (Cfg(kind).Rewards.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    if (items.Length == 0)
    {
      return false;
    }

    if (!_enqueueChecked)
    {
      _enqueueChecked = true;
      Type type = AccessTools.TypeByName("EventRewards.ExternalRewards");
      _enqueue = type == null ? null : AccessTools.Method(type, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
    }
    if (_enqueue == null)
    {
      Plugin.Log.LogError(string.Format("Охота: награда игроку {0} не выдана — нет Event Rewards (ExternalRewards.Enqueue).", playerId));
      return false;
    }

    bool any = false;
    for (int i = 1; i <= Mathf.Clamp(PluginConfig.HuntRewardCount.Value, 1, 10); i++)
    {
      string item = items[Rng.Next(items.Length)];
      // The draw index is part of the reason, so every draw for the same hunt gets its own reason
      // string.
      string reason = HuntPlanner.Reason(kind.Key, startedAt, i);
      string error = (string)_enqueue.Invoke(null, new object[] { playerId, item, reason });
      if (error != null)
      {
        Plugin.Log.LogError(string.Format("Охота: награда {0} игроку {1} не выдана: {2}.", item, playerId, error));
      }
      else
      {
        any = true;
        Plugin.Log.LogInfo(string.Format("Охота: игроку {0} поставлена награда {1} ({2}).", playerId, item, reason));
      }
    }
    return any;
  }

  /// <summary>
  /// Pushes NextAt back and logs only when the reason changes, so retries every minute don't repeat
  /// the log line.
  /// </summary>
  private static void Wait(double now, double seconds, string why)
  {
    _state.NextAt = now + seconds;
    if (why != _lastWait)
    {
      _lastWait = why;
      Plugin.Log.LogInfo("Охота: откладывается — " + why + ".");
    }
  }

  /// <summary>
  /// A candidate must have a player id, a height under 1000, and match the name filter
  /// (case-insensitive) and host-name filter when these are set. Retry delays are 60 s when there
  /// are no candidates, 3600 s when the prefab is missing and 300 s when no place is found.
  /// </summary>
  private static void TrySpawn(double now, QuarryKind kind)
  {
    kind = kind ?? NextKind();
    List<PlayerInfo> players = Players();
    List<PlayerInfo> candidates = players.Where(p =>
    {
      if (p.PlayerId != 0L && p.Pos.y < 1000f)
      {
        if (_onlyPlayer == null || string.Equals(p.Peer.m_playerName, _onlyPlayer, StringComparison.OrdinalIgnoreCase))
        {
          return _onlyId == null || p.Peer.m_socket.GetHostName() == _onlyId;
        }
      }
      return false;
    }).ToList();

    if (candidates.Count == 0)
    {
      Wait(now, 60d, "нет игроков на поверхности мира");
      return;
    }

    string prefab = kind.Prefabs[0];
    if (ZNetScene.instance.GetPrefab(prefab) == null)
    {
      Wait(now, 3600d, "в игре нет префаба " + prefab);
      return;
    }

    // Ordering by random keys shuffles the candidates, and up to three of them are tried as ring
    // centers.
    foreach (PlayerInfo near in candidates.OrderBy(_ => Rng.Next()).Take(3))
    {
      if (FindPlace(kind, near.Pos, players, out Vector3 place))
      {
        Spawn(now, kind, place, near);
        return;
      }
    }

    Wait(now, 300d, kind.Biome == "Ocean"
      ? "не нашлось глубокой воды в кольце вокруг игроков"
      : "не нашлось суши биома " + kind.Biome + " в кольце вокруг игроков");
  }

  /// <summary>
  /// The minimum distance is at least 50 and the maximum at least min+50; config values of 30 and
  /// 60 become 50 and 100. Each of the 80 samples is rejected when any player, not just the center,
  /// is closer than half the minimum.
  /// </summary>
  private static bool FindPlace(QuarryKind kind, Vector3 center, List<PlayerInfo> players, out Vector3 place)
  {
    float min = Mathf.Max(50f, PluginConfig.HuntMinDistance.Value);
    float max = Mathf.Max(min + 50f, PluginConfig.HuntMaxDistance.Value);
    for (int attempt = 0; attempt < 80; attempt++)
    {
      HuntPlanner.RingPoint(Rng, center.x, center.z, min, max, out double x, out double z);
      Vector3 p = new Vector3((float)x, 0f, (float)z);
      if (!players.Any(o => Utils.DistanceXZ(o.Pos, p) < min * 0.5f))
      {
        if (kind.Biome == "Ocean" ? SeaPlace(ref p) : LandPlace(kind, ref p))
        {
          place = p;
          return true;
        }
      }
    }
    place = Vector3.zero;
    return false;
  }

  /// <summary>
  /// The point must be Ocean biome outside Ashlands and Deep North, and the water must be at least
  /// minDepth (never less than 2) deep there and at eight points 20 m out, spaced 45° apart. On
  /// success p.y is water level.
  /// </summary>
  private static bool SeaPlace(ref Vector3 p)
  {
    float water = ZoneSystem.instance.m_waterLevel;
    float minDepth = Mathf.Max(2f, PluginConfig.HuntMinDepth.Value);
    p.y = water;
    if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Ocean || WorldGenerator.IsAshlands(p.x, p.z) || WorldGenerator.IsDeepnorth(p.x, p.z))
    {
      return false;
    }
    if (water - WorldGenerator.instance.GetHeight(p.x, p.z) < minDepth)
    {
      return false;
    }
    for (int i = 0; i < 8; i++)
    {
      float angle = i * Mathf.PI / 4f;
      if (water - WorldGenerator.instance.GetHeight(p.x + 20f * Mathf.Cos(angle), p.z + 20f * Mathf.Sin(angle)) < minDepth)
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// The ground must be at least 2 above water, its biome name must equal kind.Biome, eight points
  /// 12 m out must also be above that shore line, and no player things may be nearby. Flying kinds
  /// are placed 6 above ground, the rest 0.5.
  /// </summary>
  private static bool LandPlace(QuarryKind kind, ref Vector3 p)
  {
    float shore = ZoneSystem.instance.m_waterLevel + 2f;
    float height = WorldGenerator.instance.GetHeight(p.x, p.z);
    if (height < shore)
    {
      return false;
    }
    p.y = height;
    if (WorldGenerator.instance.GetBiome(p).ToString() != kind.Biome)
    {
      return false;
    }
    for (int i = 0; i < 8; i++)
    {
      float angle = i * Mathf.PI / 4f;
      if (WorldGenerator.instance.GetHeight(p.x + 12f * Mathf.Cos(angle), p.z + 12f * Mathf.Sin(angle)) < shore)
      {
        return false;
      }
    }
    if (NearPlayerThings(p))
    {
      return false;
    }
    p.y = height + (kind.Flying ? 6f : 0.5f);
    return true;
  }

  /// <summary>
  /// Looks at objects found for the position's zone through SimulationDistance(1, 0, true). Pieces
  /// count only when they have a creator, item stands only when holding an item, and characters
  /// only when tamed; tombstones and players always count.
  /// </summary>
  private static bool NearPlayerThings(Vector3 pos)
  {
    Found.Clear();
    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), Found, null);
    foreach (ZDO zdo in Found)
    {
      switch (ThingOf(zdo.GetPrefab()))
      {
        case ThingKind.Piece:
          if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
          {
            return true;
          }
          break;
        case ThingKind.Tombstone:
        case ThingKind.Player:
          return true;
        case ThingKind.ItemStand:
          if (zdo.GetInt(ZDOVars.s_item, 0) != 0)
          {
            return true;
          }
          break;
        case ThingKind.Character:
          if (zdo.GetBool(ZDOVars.s_tamed, false))
          {
            return true;
          }
          break;
      }
    }
    return false;
  }

  /// <summary>
  /// The order of checks matters: an item stand that is also a piece is classed as Piece. Unknown
  /// prefabs are cached as Other too, so each hash is resolved only once.
  /// </summary>
  private static ThingKind ThingOf(int hash)
  {
    if (!ThingKinds.TryGetValue(hash, out ThingKind kind))
    {
      GameObject prefab = ZNetScene.instance.GetPrefab(hash);
      if (prefab == null)
      {
        kind = ThingKind.Other;
      }
      else if (prefab.GetComponent<Player>() != null)
      {
        kind = ThingKind.Player;
      }
      else if (prefab.GetComponent<TombStone>() != null)
      {
        kind = ThingKind.Tombstone;
      }
      else if (prefab.GetComponent<ItemStand>() != null && prefab.GetComponent<Piece>() == null)
      {
        kind = ThingKind.ItemStand;
      }
      else if (prefab.GetComponent<Piece>() != null)
      {
        kind = ThingKind.Piece;
      }
      else if (prefab.GetComponent<Character>() != null)
      {
        kind = ThingKind.Character;
      }
      else
      {
        kind = ThingKind.Other;
      }
      ThingKinds[hash] = kind;
    }
    return kind;
  }

  /// <summary>
  /// Looks up the static Skip field by reflection once; it stays null when that type isn't loaded.
  /// </summary>
  private static FieldInfo EwpSkip
  {
    get
    {
      if (!_ewpChecked)
      {
        _ewpChecked = true;
        Type type = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
        _ewpSkip = type == null ? null : AccessTools.Field(type, "Skip");
      }
      return _ewpSkip;
    }
  }

  /// <summary>
  /// Skip is set to true around ZDO creation, and the value read beforehand is put back when one
  /// was read. Without the field this is a plain CreateNewZDO.
  /// </summary>
  internal static ZDO CreateSkippingEwp(Vector3 pos, int hash)
  {
    object previous = EwpSkip?.GetValue(null);
    try
    {
      EwpSkip?.SetValue(null, true);
      return ZDOMan.instance.CreateNewZDO(pos, hash);
    }
    finally
    {
      if (previous != null)
      {
        EwpSkip.SetValue(null, previous);
      }
    }
  }

  /// <summary>
  /// The prefab must have a ZNetView, since its network type and distant flag are copied onto the
  /// ZDO. The object is persistent, gets a random yaw, a level of at least 1, patrols around the
  /// given point, and doesn't despawn in daytime.
  /// </summary>
  private static ZDO Create(int hash, GameObject prefab, Vector3 pos, int level, Vector3 patrol)
  {
    ZNetView view = prefab.GetComponent<ZNetView>();
    ZDO zdo = CreateSkippingEwp(pos, hash);
    zdo.Persistent = true;
    zdo.Type = view.m_type;
    zdo.Distant = view.m_distant;
    zdo.SetPrefab(hash);
    zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
    zdo.Set(ZDOVars.s_level, Mathf.Max(1, level), false);
    zdo.Set(ZDOVars.s_patrolPoint, patrol);
    zdo.Set(ZDOVars.s_patrol, true);
    zdo.Set(ZDOVars.s_despawnInDay, false);
    return zdo;
  }

  /// <summary>
  /// The start time comes from HuntState.UniqueStart given the later of the last and current start.
  /// Its tag links the leader and its retinue to this hunt. A blank configured name falls back to
  /// the kind's default hunt name.
  /// </summary>
  private static void Spawn(double now, QuarryKind kind, Vector3 place, PlayerInfo near)
  {
    PluginConfig.HuntKindConfig cfg = Cfg(kind);
    double start = HuntState.UniqueStart(now, Math.Max(_state.LastStart, _state.StartedAt));
    int hash = StringExtensionMethods.GetStableHashCode(kind.Prefabs[0]);
    ZDO zdo = Create(hash, ZNetScene.instance.GetPrefab(hash), place, cfg.Level.Value, place);

    string name = (cfg.Name.Value ?? "").Trim();
    if (name == "")
    {
      name = kind.HuntName;
    }
    zdo.Set(ZDOVars.s_overrideHoverName, name);
    zdo.Set(TagKeyHash, HuntPlanner.Tag(start));
    zdo.Set(HealthKeyHash, Mathf.Max(0.1f, cfg.Health.Value));
    zdo.Set(DamageKeyHash, Mathf.Max(0.1f, cfg.Damage.Value));

    // Lifetime in hours is clamped to at least 0.05; 2 h gives ExpiresAt = now + 7200.
    double lifetime = Mathf.Max(0.05f, PluginConfig.HuntLifetimeHours.Value);
    // The new state keeps only the schedule fields NextAt and NextKind from the old one. It has to
    // be assigned before SpawnRetinue, which adds prefab names to _state.RetinuePrefabs.
    _state = new HuntState
    {
      NextAt = _state.NextAt,
      NextKind = _state.NextKind,
      Active = true,
      Kind = kind.Key,
      Name = name,
      StartedAt = start,
      ExpiresAt = now + lifetime * 3600d,
      X = place.x,
      Z = place.z,
      QuarryUser = zdo.m_uid.UserID,
      QuarryId = zdo.m_uid.ID,
      LastStart = start
    };

    string retinue = SpawnRetinue(kind, place, start);
    _lastFightAt = 0d;
    _missingSince = 0d;
    _nextPing = 0f;
    _lastWait = "";
    Save();
    Publish();

    Plugin.Log.LogInfo(
      string.Format("Охота: «{0}» ({1} ур.{2}, здоровье ×{3:0.##}, урон ×{4:0.##}", name, kind.Prefabs[0], cfg.Level.Value, cfg.Health.Value, cfg.Damage.Value) +
      (retinue == "" ? "" : ", свита " + retinue) + ") " +
      string.Format("в ({0:0}, {1:0}, {2:0}), в {3:0} м от {4}; срок {5:0.##} ч.", place.x, place.y, place.z, Utils.DistanceXZ(near.Pos, place), near.Peer.m_playerName, lifetime));

    string text = string.Format("Охота: {0} замечен «{1}»{2}! Метка на карте, срок {3:0.##} ч.", kind.Where, name, retinue == "" ? "" : " со свитой", lifetime);
    MessageAll(text);
    Chat(text);
  }

  /// <summary>
  /// Members are spread evenly on the ring by slot. With 4 in total, the slots sit at 45°, 135°,
  /// 225° and 315°. Members whose creature is missing still use up their slots, so the rest keep
  /// their places. Returns a summary for messages, which is empty when nothing was spawned.
  /// </summary>
  private static string SpawnRetinue(QuarryKind kind, Vector3 place, double start)
  {
    List<string> warnings = new List<string>();
    List<HuntRetinue> retinue = HuntRetinue.Parse(Cfg(kind).Retinue.Value, warnings);
    foreach (string warning in warnings)
    {
      Plugin.Log.LogWarning("Охота: [Hunt." + kind.Key + "] " + warning);
    }

    int total = retinue.Sum(s => s.Count);
    List<string> summary = new List<string>();
    int slot = 0;
    foreach (HuntRetinue member in retinue)
    {
      int hash = StringExtensionMethods.GetStableHashCode(member.Prefab);
      GameObject prefab = ZNetScene.instance.GetPrefab(hash);
      Character character = prefab == null ? null : prefab.GetComponent<Character>();
      if (character == null || prefab.GetComponent<ZNetView>() == null)
      {
        Plugin.Log.LogWarning("Охота: [Hunt." + kind.Key + "] Retinue: в игре нет существа " + member.Prefab + " — пропущено.");
        slot += member.Count;
        continue;
      }

      for (int i = 0; i < member.Count; i++)
      {
        float angle = (slot + 0.5f) * 2f * Mathf.PI / total;
        float x = place.x + RetinueRing * Mathf.Cos(angle);
        float z = place.z + RetinueRing * Mathf.Sin(angle);
        // Placement height is taken from terrain or water level, whichever is higher, so members
        // over water aren't put under the surface.
        float ground = Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.instance.m_waterLevel);
        Vector3 pos = new Vector3(x, ground + (character.m_flying ? RetinueFlyHeight : 0.5f), z);
        ZDO zdo = Create(hash, prefab, pos, member.Level, place);
        zdo.Set(RetinueKeyHash, HuntPlanner.Tag(start));
        // A health multiplier is written only when it differs from 1 by more than 0.001.
        if (Math.Abs(member.Health - 1d) > 0.001)
        {
          zdo.Set(HealthKeyHash, (float)member.Health);
        }
        slot++;
      }

      if (!_state.RetinuePrefabs.Contains(member.Prefab))
      {
        _state.RetinuePrefabs.Add(member.Prefab);
      }
      summary.Add(string.Format("{0} × {1} ур.{2}", member.Count, member.Prefab, member.Level) +
        (Math.Abs(member.Health - 1d) > 0.001 ? string.Format(" ×{0:0.##}", member.Health) : ""));
    }
    return string.Join(", ", summary);
  }

  /// <summary>
  /// Scans every object of each recorded retinue prefab and removes the ones with any non-empty
  /// retinue tag, not just tags from the current hunt. The recorded prefab list is cleared
  /// afterwards.
  /// </summary>
  private static void RemoveRetinue()
  {
    if (_state == null || _state.RetinuePrefabs.Count == 0)
    {
      return;
    }

    int removed = 0;
    foreach (string prefab in _state.RetinuePrefabs)
    {
      List<ZDO> zdos = new List<ZDO>();
      int index = 0;
      while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref index))
      {
      }
      foreach (ZDO zdo in zdos)
      {
        if (zdo.GetString(RetinueKeyHash, "") != "")
        {
          Remove(zdo);
          removed++;
        }
      }
    }
    _state.RetinuePrefabs.Clear();
    if (removed > 0)
    {
      Plugin.Log.LogInfo(string.Format("Охота: свита «{0}» убрана ({1}).", _state.Name, removed));
    }
  }

  /// <summary>
  /// The id goes into Silent before destruction so the removal isn't reported as a kill. Ownership
  /// is taken before DestroyZDO is called.
  /// </summary>
  private static void Remove(ZDO zdo)
  {
    Silent.Add(zdo.m_uid);
    zdo.SetOwner(ZDOMan.GetSessionID());
    ZDOMan.instance.DestroyZDO(zdo);
  }

  private static void MessageAll(string text)
  {
    // Target 0 sends the centered message to every peer.
    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, text);
  }

  private static void Chat(string text)
  {
    // Plain chat at the origin, sent under the name "Путь" with the server user id.
    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", Vector3.zero, (int)Talker.Type.Normal, new UserInfo { Name = "Путь", UserId = ServerUser }, text);
  }

  private static void Ping(Vector3 pos, string name)
  {
    // A ping-type chat at the leader's position, sent under the hunt's name, with empty text.
    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", pos, (int)Talker.Type.Ping, new UserInfo { Name = name, UserId = ServerUser }, "");
  }

  /// <summary>
  /// When a hunt is active this may call Find, which can run a full scan. If the leader isn't
  /// found, the position falls back to the stored spawn X/Z.
  /// </summary>
  internal static string Status()
  {
    if (!PluginConfig.HuntEnabled.Value)
    {
      return "Охота выключена в настройках ([Hunt] Enabled = false)";
    }
    if (_state == null || !Ready)
    {
      return "охота ещё не запущена: мир загружается";
    }

    double now = Now;
    if (!_state.Active)
    {
      return string.Format("охоты сейчас нет; следующая — {0} через {1:0} мин; круг: {2}",
        NextKind().Key,
        Math.Max(0d, (_state.NextAt - now) / 60d),
        string.Join(", ", Rotation.Select(k => k.Key)));
    }

    QuarryKind kind = ActiveKind;
    ZDO quarry = kind == null ? null : Find(kind);
    Vector3 pos = quarry != null ? quarry.GetPosition() : new Vector3((float)_state.X, 0f, (float)_state.Z);
    string health = quarry == null
      ? ""
      : string.Format(", здоровье {0:0}/{1:0}", quarry.GetFloat(ZDOVars.s_health, -1f), quarry.GetFloat(ZDOVars.s_maxHealth, 0f));

    return string.Format("идёт охота на «{0}» ({1}): {2} ({3:0}, {4:0}){5}, ",
             _state.Name, _state.Kind, quarry != null ? "главарь в" : "главарь не найден, место", pos.x, pos.z, health) +
           string.Format("осталось {0:0} мин, охотников {1}", Math.Max(0d, (_state.ExpiresAt - now) / 60d), _state.Hunters.Count) +
           (_state.RetinuePrefabs.Count == 0 ? "" : ", свита: " + string.Join(", ", _state.RetinuePrefabs));
  }

  internal static string Start(string args, string admin)
  {
    if (!PluginConfig.HuntEnabled.Value)
    {
      return "Охота выключена в настройках ([Hunt] Enabled = false)";
    }
    if (_state == null || !Ready)
    {
      return "охота ещё не запущена: мир загружается";
    }
    if (_state.Active)
    {
      return "уже идёт охота на «" + _state.Name + "» — сначала hunt stop";
    }

    double now = Now;
    double previousNextAt = _state.NextAt;
    List<string> parts = (args ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    QuarryKind kind = parts.Count > 0 ? Quarry.ByKey(parts[0].ToLowerInvariant()) : null;
    if (kind != null)
    {
      parts.RemoveAt(0);
    }

    string target = string.Join(" ", parts);
    if (target.StartsWith("@") && target.Length > 1)
    {
      _onlyId = target.Substring(1);
    }
    else
    {
      _onlyPlayer = target == "" ? null : target;
    }

    try
    {
      TrySpawn(now, kind);
    }
    finally
    {
      _onlyPlayer = null;
      _onlyId = null;
    }

    Plugin.Log.LogInfo("Охота: " + admin + ": hunt start " + args);
    if (!_state.Active)
    {
      _state.NextAt = previousNextAt;
      Save();
      return "главарь не появился: " + _lastWait + "; расписание не изменено";
    }
    return string.Format("«{0}» ({1}) в ({2:0}, {3:0}), срок {4:0.##} ч", _state.Name, _state.Kind, _state.X, _state.Z, PluginConfig.HuntLifetimeHours.Value);
  }

  /// <summary>
  /// Removes the leader if found, along with the retinue, and moves the schedule on as Finish does,
  /// but without rewards or announcements.
  /// </summary>
  internal static string Stop(string admin)
  {
    if (_state == null || !_state.Active)
    {
      return "охоты сейчас нет";
    }

    QuarryKind kind = ActiveKind;
    ZDO quarry = kind == null ? null : Find(kind);
    if (quarry != null)
    {
      Remove(quarry);
    }
    RemoveRetinue();

    string name = _state.Name;
    string next = Quarry.NextInRotation(Rotation, _state.Kind).Key;
    _state = _state.Next(Now + Interval, next);
    _lastFightAt = 0d;
    _missingSince = 0d;
    Save();
    Publish();
    Plugin.Log.LogInfo("Охота: " + admin + ": «" + name + "» убран по команде.");
    return string.Format("«{0}» убран{1}; следующая ({2}) через {3:0.##} ч", name, quarry == null ? " (объект не найден)" : "", next, PluginConfig.HuntIntervalHours.Value);
  }

  /// <summary>
  /// A snapshot of one connected player, taken when Players runs.
  /// </summary>
  private sealed class PlayerInfo
  {
    public ZNetPeer Peer;
    public long PlayerId;
    public Vector3 Pos;
  }

  /// <summary>
  /// Categories used by NearPlayerThings to decide whether a spot is near player belongings.
  /// </summary>
  private enum ThingKind
  {
    Other = 0,
    Piece = 1,
    Tombstone = 2,
    ItemStand = 3,
    Player = 4,
    Character = 5,
  }
}
