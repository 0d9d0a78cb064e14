/*
 * Holds the data behind the journal's title buttons and sorts rune views into worn, unlocked and
 * locked groups for display. It also declares the craft, grade and affix enums that the save
 * records encode.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanneRix.Core {
  /// <summary>Кнопка титула в окне журнала.</summary>
  public sealed class TitleButton {
    /// <summary>Код титула, «» — снять титул.</summary>
    public string Code = "";
    /// <summary>Подпись.</summary>
    public string Text = "";
    /// <summary>Титул уже надет.</summary>
    public bool Current;
  }

  /// <summary>Порядок рун в списке: надетые, открытые, закрытые.</summary>
  public static class RuneOrder {
    public const int Active = 0;
    public const int Open = 1;
    public const int Closed = 2;

    public static int Group(RuneView r) {
      // Active is checked first, so a worn rune counts as worn whether or not it is open.
      if (r.Active) return Active;
      return r.Open ? Open : Closed;
    }

    public static List<RuneView> Sorted(IEnumerable<RuneView> runes) {
      List<RuneView> o = new List<RuneView>();
      if (runes == null) return o;
      // One pass per group keeps the input order within each group. Null views and views with no
      // Def are dropped.
      for (int g = Active; g <= Closed; g++)
        foreach (RuneView r in runes)
          if (r != null && r.Def != null && Group(r) == g) o.Add(r);
      return o;
    }

    public static int Count(IEnumerable<RuneView> runes, int group) {
      int n = 0;
      // Counting goes through Sorted, so views with no Def are not counted.
      foreach (RuneView r in Sorted(runes))
        if (Group(r) == group) n++;
      return n;
    }
  }

  public enum Craft {
    None = 0,
    Smith = 1,
    Armorer = 2,
    /// <summary>Лукарь.</summary>
    Fletcher = 3,
    /// <summary>Зельевар.</summary>
    Herbalist = 4,
  }

  /// <summary>Качество изделия.</summary>
  public enum Grade {
    /// <summary>Обычное.</summary>
    Common = 0,
    /// <summary>Хорошее.</summary>
    Good = 1,
    /// <summary>Отменное.</summary>
    Fine = 2,
    /// <summary>Шедевр.</summary>
    Masterpiece = 3,
  }

  /// <summary>Свойство изделия.</summary>
  public enum Affix {
    None = 0,
    Sharp = 1,
    Temper = 2,
    Light = 3,
    Sturdy = 4,
  }
}
