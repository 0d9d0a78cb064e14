// Stand-in for Unity's Rigidbody, Collider, BoxCollider, Physics queries, RaycastHit and LayerMask:
// only the members the plugin calls. No simulation: queries test the world-space boxes of the active,
// enabled colliders on the masked layers; layer names get stable numbers on first use.
using System;
using System.Collections.Generic;

namespace UnityEngine {
  [Flags]
  public enum RigidbodyConstraints {
    None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
    FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
    FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
  }

  public class Rigidbody : Component {
    public float mass { get; set; } = 1f;
    public bool isKinematic { get; set; }
    public RigidbodyConstraints constraints { get; set; }
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
  }

  public class Collider : Component {
    public bool enabled { get; set; } = true;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    // World-space box the queries test; a plain Collider is a point at its transform.
    internal virtual Bounds WorldBox => new Bounds(transform.position, Vector3.zero);
  }

  public class BoxCollider : Collider {
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds WorldBox {
      get {
        Matrix4x4 m = transform.localToWorldMatrix;
        Vector3 h = size * 0.5f;
        Bounds b = new Bounds(m.MultiplyPoint3x4(center - h), Vector3.zero);
        for (int i = 1; i < 8; i++)
          b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
        return b;
      }
    }
  }

  public struct RaycastHit {
    public Collider collider { get; internal set; }
    public Vector3 point { get; internal set; }
    public float distance { get; internal set; }
  }

  public static class Physics {
    private static IEnumerable<Collider> Colliders(int layerMask) {
      foreach (GameObject g in GameObject.LiveNow())
        if (g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
          foreach (Collider c in g.GetComponents<Collider>())
            if (c.enabled) yield return c;
    }

    /// <summary>
    /// A ray that starts inside a box hits it here at distance 0, because the entry distance starts
    /// at 0; Unity's raycasts do not report colliders that contain the ray's origin.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) {
      Vector3 d = direction.normalized;
      List<RaycastHit> hits = new List<RaycastHit>();
      foreach (Collider c in Colliders(layerMask)) {
        Bounds b = c.WorldBox;
        double near = 0, far = maxDistance;
        if (!Slab(origin.x, d.x, b.min.x, b.max.x, ref near, ref far) || !Slab(origin.y, d.y, b.min.y, b.max.y, ref near, ref far)
            || !Slab(origin.z, d.z, b.min.z, b.max.z, ref near, ref far)) continue;
        hits.Add(new RaycastHit { collider = c, distance = (float)near, point = origin + d * (float)near });
      }
      return hits.ToArray();
    }

    private static bool Slab(float o, float d, float lo, float hi, ref double near, ref double far) {
      if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
      double t1 = (lo - o) / d, t2 = (hi - o) / d;
      if (t1 > t2) { double t = t1; t1 = t2; t2 = t; }
      near = Math.Max(near, t1);
      far = Math.Min(far, t2);
      return near <= far;
    }

    /// <summary>
    /// Each collider is tested by its world-space bounding box (a plain Collider as a single
    /// point), so a rotated BoxCollider can be found farther out than in Unity, which tests the
    /// collider's real shape.
    /// </summary>
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) {
      int n = 0;
      foreach (Collider c in Colliders(layerMask)) {
        if (n >= results.Length) break;
        Bounds b = c.WorldBox;
        Vector3 lo = b.min, hi = b.max;
        Vector3 q = new Vector3(Mathf.Clamp(position.x, lo.x, hi.x), Mathf.Clamp(position.y, lo.y, hi.y), Mathf.Clamp(position.z, lo.z, hi.z));
        if ((q - position).sqrMagnitude <= radius * radius) results[n++] = c;
      }
      return n;
    }

    // The oriented box is tested by its world-space bounding box.
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask) {
      Bounds box = new Bounds(center, Vector3.zero);
      for (int i = 0; i < 8; i++)
        box.Encapsulate(center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x,
          (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
      int n = 0;
      foreach (Collider c in Colliders(layerMask)) {
        if (n >= results.Length) break;
        Bounds b = c.WorldBox;
        if (b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y && b.max.y >= box.min.y
            && b.min.z <= box.max.z && b.max.z >= box.min.z) results[n++] = c;
      }
      return n;
    }

    /// <summary>
    /// Empty here, while Unity pushes pending Transform changes to its physics engine; these
    /// queries read the transforms afresh on each call.
    /// </summary>
    public static void SyncTransforms() { }
  }

  public struct LayerMask {
    private static readonly List<string> Names = new List<string> {
      "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
    };

    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

    // A name not seen before takes the next free layer, up to 31.
    public static int NameToLayer(string layerName) {
      lock (Names) {
        int i = Names.IndexOf(layerName);
        if (i >= 0 && layerName != "") return i;
        if (Names.Count >= 32 || string.IsNullOrEmpty(layerName)) return -1;
        Names.Add(layerName);
        return Names.Count - 1;
      }
    }

    public static string LayerToName(int layer) {
      lock (Names) return layer >= 0 && layer < Names.Count ? Names[layer] : "";
    }

    public static int GetMask(params string[] layerNames) {
      int mask = 0;
      foreach (string n in layerNames) {
        int layer = NameToLayer(n);
        if (layer >= 0) mask |= 1 << layer;
      }
      return mask;
    }
  }
}
