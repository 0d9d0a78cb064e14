using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanneRix.Core {
  /// <summary>A ship's sail: one or two Elder Futhark runes over a color.</summary>
  public sealed class SailDesign {
    public string Rune = "";
    public string Rune2 = "";   // empty for a single rune
    public int Color;

    public bool IsPair { get { return Rune2 != ""; } }
    public string Text { get { return (IsPair ? Rune + "+" + Rune2 : Rune) + "/" + Color.ToString(CultureInfo.InvariantCulture); } }
  }

  /// <summary>Rune vocabulary for sails: the Elder Futhark.</summary>
  public static class Sails {
    public static readonly string[] Runes = { "fehu", "uruz", "thurisaz", "ansuz", "raido", "kenaz",
      "gebo", "wunjo", "hagalaz", "nauthiz", "isa", "jera", "eihwaz", "perthro", "algiz", "sowilo",
      "tiwaz", "berkana", "ehwaz", "mannaz", "laguz", "ingwaz", "dagaz", "othala" };
    private static readonly string[] Chars = { "\u16a0", "\u16a2", "\u16a6", "\u16a8", "\u16b1", "\u16b2",
      "\u16b7", "\u16b9", "\u16ba", "\u16be", "\u16c1", "\u16c3", "\u16c7", "\u16c8", "\u16c9", "\u16ca",
      "\u16cf", "\u16d2", "\u16d6", "\u16d7", "\u16da", "\u16dc", "\u16de", "\u16df" };
    private static readonly string[] Russian = { "феху", "уруз", "турисаз", "ансуз", "райдо", "кеназ",
      "гебо", "вуньо", "хагалаз", "наутиз", "иса", "йера", "эйваз", "перт", "альгиз", "совело",
      "тейваз", "беркана", "эваз", "манназ", "лагуз", "ингуз", "дагаз", "одал" };

    public const int DefaultColors = 5;

    public static int IndexOf(string rune) { return Array.IndexOf(Runes, rune ?? ""); }
    public static string Char(string rune) { int i = IndexOf(rune); return i < 0 ? "" : Chars[i]; }
    public static string RussianName(string rune) { int i = IndexOf(rune); return i < 0 ? "" : Russian[i]; }

    /// <summary>"fehu" or "fehu+uruz" over a color, validated: known runes, two distinct at most,
    /// color a non-negative int. Null on anything else.</summary>
    public static SailDesign Parse(string text) {
      string[] parts = (text ?? "").Split('/');
      // NumberStyles.None refuses signs, spaces and separators, so "fehu/-1" and "fehu/ 2" are
      // null before the color < 0 check.
      if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int color) || color < 0) return null;
      string[] runes = parts[0].Split('+');
      // Rejects a third rune, an unknown rune and a doubled pair such as "fehu+fehu"; an empty
      // rune name fails the lookup, so "/3" is null.
      if (runes.Length == 0 || runes.Length > 2 || IndexOf(runes[0]) < 0 || (runes.Length == 2 && (IndexOf(runes[1]) < 0 || runes[1] == runes[0]))) return null;
      return new SailDesign { Rune = runes[0], Rune2 = runes.Length == 2 ? runes[1] : "", Color = color };
    }

    /// <summary>A design not yet in use: single runes first, then rune pairs. Falls back to a
    /// random single-rune pick when every design is taken.</summary>
    public static SailDesign Pick(ICollection<string> used, int colors, Random rng) {
      // Zero or a negative count becomes one color, so rng.Next(colors) never gets 0.
      colors = Math.Max(1, colors);
      var free = new List<SailDesign>();
      foreach (string r in Runes) for (int c = 0; c < colors; c++) Add(free, used, new SailDesign { Rune = r, Color = c });
      // Pairs are listed only when every single-rune design is used, so any free single always
      // beats a pair.
      if (free.Count == 0) {
        // Single runes exhausted — fall back to pairs.
        foreach (string r in Runes) foreach (string r2 in Runes) if (r2 != r)
          for (int c = 0; c < colors; c++) Add(free, used, new SailDesign { Rune = r, Rune2 = r2, Color = c });
      }
      // With everything taken, the result may repeat a design already in use.
      if (free.Count == 0) return new SailDesign { Rune = Runes[rng.Next(Runes.Length)], Color = rng.Next(colors) };
      return free[rng.Next(free.Count)];
    }

    private static void Add(List<SailDesign> list, ICollection<string> used, SailDesign d) {
      // Designs are compared by Text, so used entries must be in the "rune+rune2/color" form Text
      // builds; a null set counts as nothing used.
      if (used == null || !used.Contains(d.Text)) list.Add(d);
    }

    /// <summary>A design derived from a ship key. 32-bit FNV-1a: platform-independent
    /// (never string.GetHashCode()).</summary>
    public static SailDesign FromKey(string shipKey, int colors) {
      colors = Math.Max(1, colors);
      uint h = 2166136261u;
      string key = shipKey ?? "";
      // FNV-1a over UTF-16 chars: XOR then multiply, wrapping on overflow. A null or empty key
      // keeps the offset basis, so it always maps to one fixed design.
      foreach (char c in key) h = unchecked((h ^ c) * 16777619u);
      // The rune takes h mod 24 and the color uses the quotient, so both come from different bits
      // of one hash; colors is at least 1, so the modulo never divides by zero.
      return new SailDesign { Rune = Runes[h % (uint)Runes.Length], Color = (int)((h / (uint)Runes.Length) % (uint)colors) };
    }

    public static string Describe(SailDesign d) {
      if (d == null) return "";
      return d.IsPair ? Char(d.Rune) + Char(d.Rune2) + " (" + RussianName(d.Rune) + " и " + RussianName(d.Rune2) + ")"
                      : Char(d.Rune) + " (" + RussianName(d.Rune) + ")";
    }
  }
}
