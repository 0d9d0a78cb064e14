// Stand-in for Unity's UI (UnityEngine.UI: Graphic, Image, Text, Selectable, Button, InputField,
// ScrollRect, LayoutElement, layout groups, ColorBlock), UnityEngine.Events (UnityEvent) and the
// UI value types in UnityEngine (RectOffset, TextAnchor, wrap modes): only the members the plugin
// calls. Plain data holders whose events really fire, so a test can click a button or type a text.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events {
  public delegate void UnityAction();
  public delegate void UnityAction<T0>(T0 arg0);

  public abstract class UnityEventBase { }

  public class UnityEvent : UnityEventBase {
    private readonly List<UnityAction> _calls = new List<UnityAction>();
    public void AddListener(UnityAction call) => _calls.Add(call);
    public void RemoveListener(UnityAction call) => _calls.Remove(call);
    public void RemoveAllListeners() => _calls.Clear();
    public void Invoke() { foreach (UnityAction call in _calls.ToArray()) call(); }
  }

  public class UnityEvent<T0> : UnityEventBase {
    private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
    public void AddListener(UnityAction<T0> call) => _calls.Add(call);
    public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
    public void RemoveAllListeners() => _calls.Clear();
    public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _calls.ToArray()) call(arg0); }
  }
}

namespace UnityEngine {
  public class RectOffset {
    public int left { get; set; }
    public int right { get; set; }
    public int top { get; set; }
    public int bottom { get; set; }
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
  }

  public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
  public enum HorizontalWrapMode { Wrap, Overflow }
  public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI {
  public struct ColorBlock {
    public Color normalColor { get; set; }
  }

  public class Graphic : MonoBehaviour {
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
  }

  public class MaskableGraphic : Graphic { }

  public class Image : MaskableGraphic {
    public Sprite sprite { get; set; }
    public bool preserveAspect { get; set; }
  }

  public class Text : MaskableGraphic {
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public TextAnchor alignment { get; set; }
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public VerticalWrapMode verticalOverflow { get; set; }
    public bool supportRichText { get; set; } = true;
  }

  public class Selectable : MonoBehaviour {
    public bool interactable { get; set; } = true;
    /// <summary>
    /// Empty here, while Unity makes this the selected object of the current EventSystem.
    /// </summary>
    public virtual void Select() { }
  }

  public class Button : Selectable {
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
  }

  public class InputField : Selectable {
    public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
    public class OnChangeEvent : UnityEvent<string> { }
    public class SubmitEvent : UnityEvent<string> { }

    private string _text = "";
    private bool _focused;

    public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
    public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
    public ContentType contentType { get; set; }
    public Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    public int characterLimit { get; set; }
    public int caretPosition { get; set; }
    public bool isFocused => _focused;

    // Like Unity: one line, characters the content type forbids are dropped, the limit cuts the
    // rest, and a changed value fires onValueChanged.
    public string text {
      get => _text;
      set {
        string v = (value ?? "").Replace("\n", "").Replace("\r", "");
        // Only IntegerNumber is filtered; here DecimalNumber, Alphanumeric, Pin and the other
        // types keep every character, whereas Unity validates those too.
        if (contentType == ContentType.IntegerNumber) {
          System.Text.StringBuilder kept = new System.Text.StringBuilder();
          foreach (char c in v) if (char.IsDigit(c) || (c == '-' && kept.Length == 0)) kept.Append(c);
          v = kept.ToString();
        }
        if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
        if (v == _text) return;
        _text = v;
        if (caretPosition > v.Length) caretPosition = v.Length;
        onValueChanged.Invoke(v);
      }
    }

    /// <summary>
    /// Focus takes effect at once here, while in Unity isFocused turns true only on a later frame.
    /// </summary>
    public void ActivateInputField() => _focused = true;

    // Leaving the field ends the edit.
    public void DeactivateInputField() {
      if (!_focused) return;
      _focused = false;
      onEndEdit.Invoke(_text);
    }

    public void MoveTextEnd(bool shift) => caretPosition = _text.Length;
  }

  public class ScrollRect : MonoBehaviour {
    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    /// <summary>
    /// Stored only: setting it does not scroll the content, while in Unity it is derived from the
    /// content's position and moves the content when set.
    /// </summary>
    public float verticalNormalizedPosition { get; set; } = 1f;
  }

  public class LayoutElement : MonoBehaviour {
    public float minHeight { get; set; } = -1f;
    public float preferredHeight { get; set; } = -1f;
  }

  public class LayoutGroup : MonoBehaviour {
    public RectOffset padding { get; set; } = new RectOffset();
  }

  public class HorizontalOrVerticalLayoutGroup : LayoutGroup {
    public float spacing { get; set; }
    public bool childForceExpandWidth { get; set; } = true;
    public bool childForceExpandHeight { get; set; } = true;
    public bool childControlWidth { get; set; } = true;
    public bool childControlHeight { get; set; } = true;
  }

  public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
  public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}
