using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core {
  public sealed class SeaShipDef {
    public string Id = "";
    public string Prefab = "";  // Karve / VikingShip / VikingShip_Ashlands
    public string Name = "";
  }

  /// <summary>Sea vocabulary: chapter names and the two-title pair (pass and full).</summary>
  public static class Sea {
    public const int Serpent = 0, Voyage = 1, Leviathan = 2, Ashlands = 3, NorthSea = 4;
    private static readonly string[] ChapterNames = { "Змееборец", "Дальний поход", "Левиафан", "Шипящие воды", "Северное море" };

    /// <summary>Valheim's own sea-capable hulls.</summary>
    public static readonly string[] ShipPrefabs = { "Karve", "VikingShip", "VikingShip_Ashlands" };

    /// <summary>
    /// The bound 5 matches ChapterNames and the constants Serpent through NorthSea.
    /// </summary>
    public static string ChapterName(int chapter) { return chapter >= 0 && chapter < 5 ? ChapterNames[chapter] : ""; }

    public static string Title(bool full) { return full ? "Хозяин морей" : "Мореход"; }
    public static string TitleCode(bool full) { return full ? "sea:full" : "sea:pass"; }
    /// <summary>
    /// Only the two exact codes succeed; on failure full is false.
    /// </summary>
    public static bool TryParseTitle(string code, out bool full) { full = code == "sea:full"; return full || code == "sea:pass"; }

    /// <summary>The raft hull (Raft.Prefab): its right is kept apart from the sea ships.</summary>
    public static readonly string[] RaftPrefabs = { Raft.Prefab };

    public static bool IsShipPrefab(string prefab) { return Array.IndexOf(ShipPrefabs, prefab) >= 0; }
    public static bool IsRaftPrefab(string prefab) { return Array.IndexOf(RaftPrefabs, prefab) >= 0; }

    /// <summary>One entry "id:Prefab:Name" → definition, or null with a configuration
    /// warning. The prefab must be one of Valheim's own ship prefabs.</summary>
    public static SeaShipDef ParseShip(string text, string setting, List<string> warnings) {
      return ParseShip(text, setting, warnings, ShipPrefabs);
    }

    /// <summary>The same, with the prefab checked against the given list (the raft right takes RaftPrefabs).</summary>
    public static SeaShipDef ParseShip(string text, string setting, List<string> warnings, string[] prefabs) {
      text = (text ?? "").Trim();
      // Blank entries give null with no warning, unlike malformed ones.
      if (text.Length == 0) return null;
      string[] p = text.Split(':');
      // Needs exactly three fields, so a name holding ':' is rejected; the id and name must not be
      // blank and the prefab must match one of prefabs exactly after trimming.
      if (p.Length != 3 || p[0].Trim() == "" || p[2].Trim() == "" || Array.IndexOf(prefabs, p[1].Trim()) < 0) {
        warnings.Add(setting + ": «" + text + "» — нужно id:Префаб:Имя, префаб " + string.Join(", ", prefabs) + "; право не выдаётся");
        return null;
      }
      return new SeaShipDef { Id = p[0].Trim(), Prefab = p[1].Trim(), Name = p[2].Trim() };
    }

    public static string ShipKey(long user, uint id) { return user.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture); }
    public static bool TryParseShipKey(string key, out long user, out uint id) {
      user = 0; id = 0;
      string[] p = (key ?? "").Split(':');
      // The user part may be signed; the id must be plain digits, so "5:-1" fails. On failure the
      // outputs hold whatever parsing left in them.
      return p.Length == 2 && long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
          && uint.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }
  }

  public sealed class HullBox {
    public float CenterX, CenterZ;  // in the ship's frame
    public float HalfX, HalfZ;
  }

  /// <summary>Pure geometry: whether a world point lies inside a ship's XZ footprint
  /// (yaw-relative) within a height band, and whether a step is physically plausible.</summary>
  public static class SeaGeometry {
    public const float Margin = 1.5f;
    public const float Below = -2f;     // meters under the waterline
    public const float Above = 8f;
    public const float MaxSpeed = 20f;  // m/s
    public const float MinStep = 1f;

    public static bool OnBoard(HullBox hull, float dx, float dy, float dz, float yawDegrees) {
      // Points outside the height band, from 2 m below to 8 m above, are off board whatever their
      // footprint.
      if (dy < Below || dy > Above) return false;
      double yaw = yawDegrees * Math.PI / 180.0;
      double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
      // worldDelta rotated into ship-local XZ (yaw about Y)
      double lx = cos * dx - sin * dz, lz = sin * dx + cos * dz;
      return Math.Abs(lx - hull.CenterX) <= hull.HalfX + Margin && Math.Abs(lz - hull.CenterZ) <= hull.HalfZ + Margin;
    }

    /// <summary>Meters of a voyage step if plausible, else 0: distance at least MinStep and at
    /// most MaxSpeed per second since the previous sample.</summary>
    public static float VoyageStep(float x0, float z0, float x1, float z1, float seconds) {
      double step = Math.Sqrt((double)(x1 - x0) * (x1 - x0) + (double)(z1 - z0) * (z1 - z0));
      // The negated compare also turns a NaN distance into 0.
      if (!(step >= MinStep)) return 0f;
      // Gaps under one second are judged as one second: 15 m in 0.2 s passes, and 25 m in 1 s
      // gives 0.
      if (step > MaxSpeed * Math.Max(1f, seconds)) return 0f;
      return (float)step;
    }
  }
}
