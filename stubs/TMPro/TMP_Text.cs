// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TMP_FontAsset and the text option enums): only
// the members the plugin calls. Plain data holders.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro {
  public class TMP_FontAsset : ScriptableObject { }

  [System.Flags]
  public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
  public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
  public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
  public enum TextAlignmentOptions {
    TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
  }

  public class TMP_Text : MaskableGraphic {
    /// <summary>
    /// Setting text here only stores the string; TextMeshPro's setter also marks the text's layout
    /// and mesh for a rebuild.
    /// </summary>
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public FontStyles fontStyle { get; set; }
    public float fontSize { get; set; } = 36f;
    public bool richText { get; set; } = true;
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    public TextOverflowModes overflowMode { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
  }

  public class TextMeshProUGUI : TMP_Text { }
}
