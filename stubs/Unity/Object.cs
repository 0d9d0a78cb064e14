// Stand-in for Unity's Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject:
// only the members the plugin calls. Kept Unity semantics: a destroyed Object compares equal to null;
// a GameObject holds its components and a Transform; component lookups walk the hierarchy including
// self; Instantiate clones (GameObjects with their hierarchy and remapped internal references, Meshes,
// Materials and Textures deeply); AddComponent, Instantiate and activation call Awake on active
// MonoBehaviours once, and Destroy calls OnDestroy on awoken ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine {
  public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

  public class Object {
    private static int _lastId;
    private int _id = System.Threading.Interlocked.Increment(ref _lastId);
    private bool _destroyed;
    private string _name = "";

    public virtual string name { get => _name; set => _name = value; }
    public int GetInstanceID() => _id;
    public override int GetHashCode() => _id;
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override string ToString() => name + " (" + GetType().FullName + ")";

    internal bool IsDestroyed => _destroyed;
    private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;

    public static bool operator ==(Object a, Object b) {
      bool an = Dead(a), bn = Dead(b);
      return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object exists) => !Dead(exists);

    public static void Destroy(Object obj) {
      // The object is torn down at once here; Unity delays Destroy until the end of the current
      // frame, so code that looks at the object right after the call already finds it gone in this
      // stub.
      if (!Dead(obj)) obj.DestroyNow();
    }

    // Marks the object destroyed; GameObject and Component extend this.
    internal virtual void DestroyNow() { _destroyed = true; }

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
      T copy = (T)Clone(original, null, true, position, rotation);
      return copy;
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object {
      List<T> found = new List<T>();
      // Only components on live, active GameObjects are searched, so asking for GameObject itself
      // or an asset type such as Material finds nothing here, unlike Unity.
      foreach (GameObject g in GameObject.LiveNow())
        if (g.activeInHierarchy)
          foreach (Component c in g.Components)
            if (c is T t) found.Add(t);
      if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
      return found.ToArray();
    }

    private static Object Clone(Object original, Transform parent, bool place = false, Vector3 position = default, Quaternion rotation = default) {
      if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
      if (original is GameObject go) return Cloner.Instantiate(go, parent, place, position, rotation);
      if (original is Component c) {
        GameObject copy = Cloner.Instantiate(c.gameObject, parent, place, position, rotation);
        return copy.Components[c.gameObject.Components.IndexOf(c)];
      }
      Object asset = original.CloneAsset();
      asset.name = original.name + "(Clone)";
      return asset;
    }

    // Copy of a non-GameObject object; Mesh, Material and Texture2D copy their data deeply.
    internal virtual Object CloneAsset() {
      Object copy = (Object)MemberwiseClone();
      copy.Renew();
      return copy;
    }

    internal void Renew() {
      _id = System.Threading.Interlocked.Increment(ref _lastId);
      _destroyed = false;
    }

    // Calls a Unity message (Awake, OnDestroy) declared on the object's own class chain.
    internal static void SendMessageTo(object target, string message, Type stopAt) {
      for (Type t = target.GetType(); t != null && t != stopAt; t = t.BaseType) {
        MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
          null, Type.EmptyTypes, null);
        if (m == null) continue;
        try { m.Invoke(target, null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        return;
      }
    }
  }

  public sealed class GameObject : Object {
    // Every GameObject that is not destroyed, for FindObjectsByType and Physics.
    private static readonly List<GameObject> Live = new List<GameObject>();

    internal List<Component> Components = new List<Component>();
    internal Transform Tf;
    private bool _activeSelf = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components) {
      this.name = name;
      Tf = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
      Tf.Go = this;
      Components.Add(Tf);
      Register();
      foreach (Type t in components) AddComponent(t);
    }

    public GameObject gameObject => this;
    public Transform transform => Tf;
    public int layer { get; set; }
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (Tf.Parent == null || Tf.Parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) {
      _activeSelf = value;
      if (value) Wake();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType) {
      if (typeof(Transform).IsAssignableFrom(componentType)) {
        if (componentType == typeof(RectTransform) && !(Tf is RectTransform)) ReplaceTransform(new RectTransform());
        // Asking for a plain Transform returns the existing one; Unity refuses a second Transform
        // and returns null.
        return Tf;
      }
      Component c = (Component)Activator.CreateInstance(componentType, true);
      c.Go = this;
      Components.Add(c);
      if (activeInHierarchy && c is MonoBehaviour mb) mb.Wake();
      return c;
    }

    private void ReplaceTransform(Transform t) {
      Transform old = Tf;
      t.Go = this;
      t.CopyLocal(old);
      t.Parent = old.Parent;
      if (old.Parent != null) old.Parent.Children[old.Parent.Children.IndexOf(old)] = t;
      t.Children = old.Children;
      foreach (Transform child in t.Children) child.Parent = t;
      Components[Components.IndexOf(old)] = t;
      Tf = t;
    }

    public T GetComponent<T>() {
      foreach (Component c in Components) if (c is T t) return t;
      return default;
    }

    public Component GetComponent(Type type) {
      foreach (Component c in Components) if (type.IsInstanceOfType(c)) return c;
      return null;
    }

    public T[] GetComponents<T>() {
      List<T> list = new List<T>();
      foreach (Component c in Components) if (c is T t) list.Add(t);
      return list.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) {
      T[] all = GetComponentsInChildren<T>(includeInactive);
      return all.Length > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
      List<T> list = new List<T>();
      Collect(this, includeInactive, list);
      return list.ToArray();
    }

    private static void Collect<T>(GameObject g, bool includeInactive, List<T> list) {
      if (!includeInactive && !g.activeInHierarchy) return;
      foreach (Component c in g.Components) if (c is T t) list.Add(t);
      foreach (Transform child in g.Tf.Children.ToArray()) Collect(child.gameObject, includeInactive, list);
    }

    public T GetComponentInParent<T>(bool includeInactive = false) {
      for (Transform t = Tf; t != null; t = t.Parent) {
        if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
        T found = t.gameObject.GetComponent<T>();
        if (found != null) return found;
      }
      return default;
    }

    // Awake for every not yet awoken MonoBehaviour in the active part of this hierarchy.
    internal void Wake() {
      if (!activeInHierarchy) return;
      foreach (Component c in Components.ToArray()) if (c is MonoBehaviour mb) mb.Wake();
      foreach (Transform child in Tf.Children.ToArray()) child.gameObject.Wake();
    }

    internal override void DestroyNow() {
      base.DestroyNow();
      lock (Live) Live.Remove(this);
      foreach (Transform child in Tf.Children.ToArray()) child.gameObject.DestroyNow();
      foreach (Component c in Components.ToArray()) c.Drop();
      if (Tf.Parent != null) Tf.Parent.Children.Remove(Tf);
    }

    internal void Register() { lock (Live) Live.Add(this); }
    internal static GameObject[] LiveNow() { lock (Live) return Live.ToArray(); }
  }

  public class Component : Object {
    internal GameObject Go;

    // A component made with `new` gets a GameObject of its own on first use.
    public GameObject gameObject {
      get {
        // Unity gives a component made with new no GameObject at all; this stub builds one named
        // after the component's type.
        if (ReferenceEquals(Go, null)) {
          GameObject g = new GameObject(GetType().Name);
          Go = g;
          g.Components.Add(this);
        }
        return Go;
      }
    }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

    // Destroying a Transform destroys its GameObject; any other component leaves its GameObject.
    internal override void DestroyNow() {
      // Unity does not allow a Transform to be destroyed and leaves it in place; here the whole
      // GameObject goes.
      if (this is Transform) { gameObject.DestroyNow(); return; }
      Go?.Components.Remove(this);
      Drop();
    }

    internal void Drop() {
      if (IsDestroyed) return;
      base.DestroyNow();
      if (this is MonoBehaviour mb && mb.Awoken) SendMessageTo(this, "OnDestroy", typeof(MonoBehaviour));
    }
  }

  public class Behaviour : Component {
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour {
    internal bool Awoken;

    internal void Wake() {
      if (Awoken || IsDestroyed) return;
      Awoken = true;
      // Only Awake and OnDestroy are ever sent by this stub; Unity also sends OnEnable, Start,
      // OnDisable and the update messages, none of which run here.
      SendMessageTo(this, "Awake", typeof(MonoBehaviour));
    }
  }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject {
      T so = (T)Activator.CreateInstance(typeof(T), true);
      // Unity also calls OnEnable on a new ScriptableObject; this stub sends only Awake.
      SendMessageTo(so, "Awake", typeof(ScriptableObject));
      return so;
    }
  }

  // Clones a GameObject hierarchy the way Instantiate does: components are copied member by member,
  // references to objects inside the hierarchy point at their copies, arrays, lists and
  // [Serializable] class values are copied, UnityEvents start empty and C# events are not copied.
  internal static class Cloner {
    public static GameObject Instantiate(GameObject original, Transform parent, bool place, Vector3 position, Quaternion rotation) {
      Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
      List<Component> made = new List<Component>();
      GameObject root = CloneTree(original, map, made);
      foreach (Component c in made) Remap(c, c.GetType(), map);
      root.name = original.name + "(Clone)";
      root.Tf.Parent = null;
      if (parent != null) root.Tf.SetParent(parent, place);
      if (place) { root.Tf.position = position; root.Tf.rotation = rotation; }
      root.Wake();
      return root;
    }

    private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<Component> made) {
      GameObject dst = (GameObject)src.CloneAsset();
      dst.Components = new List<Component>();
      map[src] = dst;
      foreach (Component c in src.Components) {
        // Every field is copied here, private and non-serialized ones included; Unity's
        // Instantiate copies serialized fields only and does not copy the others.
        Component copy = (Component)c.CloneAsset();
        copy.Go = dst;
        if (copy is MonoBehaviour mb) mb.Awoken = false;
        dst.Components.Add(copy);
        map[c] = copy;
        made.Add(copy);
        if (c == src.Tf) dst.Tf = (Transform)copy;
      }
      dst.Tf.Children = new List<Transform>();
      foreach (Transform child in src.Tf.Children) {
        GameObject cc = CloneTree(child.gameObject, map, made);
        cc.Tf.Parent = dst.Tf;
        dst.Tf.Children.Add(cc.Tf);
      }
      dst.Register();
      return dst;
    }

    private static void CopyFields(object src, object dst, Type type) {
      for (Type t = type; t != null; t = t.BaseType)
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          f.SetValue(dst, f.GetValue(src));
    }

    private static readonly HashSet<string> Structural = new HashSet<string> { "Go", "Parent", "Children" };

    private static void Remap(object target, Type type, Dictionary<object, object> map) {
      for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          if (f.IsInitOnly && f.FieldType.IsValueType) continue;
          if ((t == typeof(Component) || t == typeof(Transform)) && Structural.Contains(f.Name)) continue;
          f.SetValue(target, Copy(f.GetValue(target), map));
        }
    }

    private static object Copy(object value, Dictionary<object, object> map) {
      if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
      if (value is Object o) return map.TryGetValue(o, out object m) ? m : o;
      if (value is Delegate) return null;
      // Unity copies a UnityEvent's persistent listeners into the clone; here the copy is a new,
      // empty event.
      if (value is Events.UnityEventBase ev) return Activator.CreateInstance(ev.GetType(), true);
      if (value.GetType().IsValueType) return value;
      if (map.TryGetValue(value, out object done)) return done;
      if (value is Array arr) {
        Array copy = (Array)arr.Clone();
        map[value] = copy;
        for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(copy.GetValue(i), map), i);
        return copy;
      }
      Type type = value.GetType();
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
        IList copy = (IList)Activator.CreateInstance(type);
        map[value] = copy;
        foreach (object item in (IList)value) copy.Add(Copy(item, map));
        return copy;
      }
      if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal)) {
        object copy = RuntimeHelpers.GetUninitializedObject(type);
        CopyFields(value, copy, type);
        map[value] = copy;
        Remap(copy, type, map);
        return copy;
      }
      return value;
    }
  }
}
