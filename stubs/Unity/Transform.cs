// Stand-in for Unity's Transform and RectTransform: only the members the plugin calls. The hierarchy
// (parent, ordered children, Find by path) and the local/world maths are real, so TransformPoint and
// InverseTransformPoint are exact inverses.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
  public class Transform : Component, IEnumerable {
    internal Transform Parent;
    internal List<Transform> Children = new List<Transform>();
    private Vector3 _localPosition = Vector3.zero;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;

    public Transform parent { get => Parent; set => SetParent(value, true); }
    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];
    public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays) {
      if (ReferenceEquals(p, Parent)) return;
      if (p != null && p.IsChildOf(this)) throw new System.InvalidOperationException("Cannot parent a Transform to its own child.");
      Vector3 pos = position, scale = lossyScale;
      Quaternion rot = rotation;
      Parent?.Children.Remove(this);
      Parent = p;
      p?.Children.Add(this);
      if (worldPositionStays) {
        position = pos;
        rotation = rot;
        Vector3 ps = p != null ? p.lossyScale : Vector3.one;
        _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
      }
      gameObject.Wake();
    }

    private static float Div(float a, float b) => b == 0f ? 0f : a / b;

    // Path lookup among children ("a/b/c"); inactive children count too.
    public Transform Find(string n) {
      Transform t = this;
      foreach (string part in n.Split('/')) {
        Transform next = null;
        foreach (Transform c in t.Children) if (c.name == part) { next = c; break; }
        if (next == null) return null;
        t = next;
      }
      return t;
    }

    public bool IsChildOf(Transform p) {
      for (Transform t = this; t != null; t = t.Parent) if (ReferenceEquals(t, p)) return true;
      return false;
    }

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 position {
      get => Parent == null ? _localPosition : Parent.TransformPoint(_localPosition);
      set => _localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
    }

    public Quaternion rotation {
      get => Parent == null ? _localRotation : Parent.rotation * _localRotation;
      set => _localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => Parent == null ? _localScale : Vector3.Scale(Parent.lossyScale, _localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Matrix4x4 localToWorldMatrix =>
      (Parent == null ? Matrix4x4.identity : Parent.localToWorldMatrix) * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    internal void CopyLocal(Transform from) {
      _localPosition = from._localPosition;
      _localRotation = from._localRotation;
      _localScale = from._localScale;
    }
  }

  public class RectTransform : Transform {
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    /// <summary>
    /// Stored only: in this stub neither the anchors, the pivot nor anchoredPosition move the
    /// Transform's position, whereas Unity derives localPosition from them.
    /// </summary>
    public Vector2 anchoredPosition { get; set; }
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
  }
}
