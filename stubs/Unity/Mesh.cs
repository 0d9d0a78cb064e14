// Stand-in for Unity's Mesh, BoneWeight, Renderer, SkinnedMeshRenderer, MeshFilter, Material, Shader
// and UnityEngine.Rendering.IndexFormat: only the members the plugin calls. Mesh getters return fresh
// copies; `triangles` joins all submeshes; materials copy their shader, textures, colours, floats and
// keywords; Shader.PropertyToID is a stable name<->id map and HasProperty reads the shader's list.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
  public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine {
  public struct BoneWeight {
    public int boneIndex0 { get; set; }
    public int boneIndex1 { get; set; }
    public int boneIndex2 { get; set; }
    public int boneIndex3 { get; set; }
    public float weight0 { get; set; }
    public float weight1 { get; set; }
    public float weight2 { get; set; }
    public float weight3 { get; set; }
  }

  public sealed class Mesh : Object {
    private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
    private Vector4[] _tangents = new Vector4[0];
    private Color32[] _colors32 = new Color32[0];
    private Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0], _uv3 = new Vector2[0], _uv4 = new Vector2[0];
    private BoneWeight[] _boneWeights = new BoneWeight[0];
    private Matrix4x4[] _bindposes = new Matrix4x4[0];
    private List<int[]> _subMeshes = new List<int[]> { new int[0] };
    private Bounds _bounds;

    public Mesh() { name = ""; }

    private static T[] Dup<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

    public Vector3[] vertices {
      get => Dup(_vertices);
      set {
        _vertices = Dup(value);
        if (_vertices.Length == 0) { _bounds = default; return; }
        Bounds b = new Bounds(_vertices[0], Vector3.zero);
        foreach (Vector3 v in _vertices) b.Encapsulate(v);
        _bounds = b;
      }
    }
    public Vector3[] normals { get => Dup(_normals); set => _normals = Dup(value); }
    public Vector4[] tangents { get => Dup(_tangents); set => _tangents = Dup(value); }
    public Color32[] colors32 { get => Dup(_colors32); set => _colors32 = Dup(value); }
    public Vector2[] uv { get => Dup(_uv); set => _uv = Dup(value); }
    public Vector2[] uv2 { get => Dup(_uv2); set => _uv2 = Dup(value); }
    public Vector2[] uv3 { get => Dup(_uv3); set => _uv3 = Dup(value); }
    public Vector2[] uv4 { get => Dup(_uv4); set => _uv4 = Dup(value); }
    public BoneWeight[] boneWeights { get => Dup(_boneWeights); set => _boneWeights = Dup(value); }
    public Matrix4x4[] bindposes { get => Dup(_bindposes); set => _bindposes = Dup(value); }
    public int vertexCount => _vertices.Length;
    public Bounds bounds { get => _bounds; set => _bounds = value; }
    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
    // Settable by the host to stand for a mesh without CPU access.
    public bool isReadable { get; set; } = true;

    // All submeshes joined; assigning leaves a single submesh.
    public int[] triangles {
      get {
        List<int> all = new List<int>();
        foreach (int[] s in _subMeshes) all.AddRange(s);
        return all.ToArray();
      }
      // Assigning stores the indices as given, with no check against the vertex count, whereas
      // Unity reports indices that point past the last vertex as an error.
      set => _subMeshes = new List<int[]> { Dup(value) };
    }

    public int subMeshCount {
      get => _subMeshes.Count;
      set {
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
        while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
        while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
      }
    }

    public int[] GetTriangles(int submesh) {
      if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
      return Dup(_subMeshes[submesh]);
    }

    public void SetTriangles(int[] triangles, int submesh) {
      if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
      // The indices are stored as given, with no check against the vertex count or for a length
      // divisible by three; Unity checks both before it accepts the array.
      _subMeshes[submesh] = Dup(triangles);
    }

    // Deep copy of all mesh data (Instantiate and BakeMesh).
    internal void CopyFrom(Mesh m) {
      _vertices = Dup(m._vertices); _normals = Dup(m._normals); _tangents = Dup(m._tangents); _colors32 = Dup(m._colors32);
      _uv = Dup(m._uv); _uv2 = Dup(m._uv2); _uv3 = Dup(m._uv3); _uv4 = Dup(m._uv4);
      _boneWeights = Dup(m._boneWeights); _bindposes = Dup(m._bindposes);
      _subMeshes = new List<int[]>();
      foreach (int[] s in m._subMeshes) _subMeshes.Add(Dup(s));
      _bounds = m._bounds; indexFormat = m.indexFormat; isReadable = m.isReadable;
    }

    internal override Object CloneAsset() {
      Mesh copy = new Mesh();
      copy.CopyFrom(this);
      return copy;
    }
  }

  public class Renderer : Component {
    private Material[] _materials = new Material[0];
    public bool enabled { get; set; } = true;
    // Nothing is drawn here, so no renderer is ever seen by a camera.
    public bool isVisible => false;
    public bool forceRenderingOff { get; set; }
    public Material[] sharedMaterials {
      get => (Material[])_materials.Clone();
      set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
    }
  }

  public class SkinnedMeshRenderer : Renderer {
    private Transform[] _bones = new Transform[0];
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }

    // The current skinned pose in the renderer's space, without the renderer's scale: linear blend
    // skinning through the bones and bind poses, or the shared mesh as is without weights.
    public void BakeMesh(Mesh mesh) {
      Mesh src = sharedMesh;
      if (src == null) return;
      mesh.CopyFrom(src);
      Vector3[] v = src.vertices, n = src.normals;
      BoneWeight[] w = src.boneWeights;
      Matrix4x4[] bind = src.bindposes;
      if (w.Length != v.Length || bind.Length == 0) return;
      Matrix4x4 toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
      Matrix4x4[] skin = new Matrix4x4[bind.Length];
      for (int i = 0; i < bind.Length; i++)
        skin[i] = i < _bones.Length && _bones[i] != null ? toLocal * _bones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
      bool hasN = n.Length == v.Length;
      for (int i = 0; i < v.Length; i++) {
        BoneWeight bw = w[i];
        Vector3 p = Vector3.zero, q = Vector3.zero;
        Add(ref p, ref q, skin, bw.boneIndex0, bw.weight0, v[i], hasN ? n[i] : Vector3.zero);
        Add(ref p, ref q, skin, bw.boneIndex1, bw.weight1, v[i], hasN ? n[i] : Vector3.zero);
        Add(ref p, ref q, skin, bw.boneIndex2, bw.weight2, v[i], hasN ? n[i] : Vector3.zero);
        Add(ref p, ref q, skin, bw.boneIndex3, bw.weight3, v[i], hasN ? n[i] : Vector3.zero);
        v[i] = p;
        if (hasN) n[i] = q.normalized;
      }
      mesh.vertices = v;
      if (hasN) mesh.normals = n;
    }

    private static void Add(ref Vector3 p, ref Vector3 q, Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3 n) {
      if (weight == 0f || bone < 0 || bone >= skin.Length) return;
      p += skin[bone].MultiplyPoint3x4(v) * weight;
      q += skin[bone].MultiplyVector(n) * weight;
    }
  }

  public class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
  }

  public class Shader : Object {
    private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
    private static readonly List<string> Names = new List<string>();
    private static readonly List<Shader> All = new List<Shader>();

    // The shader's property names; the host fills it. Material.HasProperty answers from it.
    public List<string> properties = new List<string>();

    /// <summary>
    /// Unity has no public Shader constructor; in this stub a shader exists only once it is built
    /// here, and each one is kept in a static list that Find searches.
    /// </summary>
    public Shader(string name, params string[] properties) {
      this.name = name;
      this.properties.AddRange(properties);
      lock (All) All.Add(this);
    }

    public static int PropertyToID(string name) {
      lock (Ids) {
        if (!Ids.TryGetValue(name, out int id)) { id = Names.Count + 1; Ids[name] = id; Names.Add(name); }
        return id;
      }
    }

    internal static string NameOf(int id) {
      lock (Ids) return id >= 1 && id <= Names.Count ? Names[id - 1] : null;
    }

    public static Shader Find(string name) {
      // Only shaders made with the constructor above are searched, newest first, unlike Unity,
      // which looks among the shaders the project includes.
      lock (All)
        for (int i = All.Count - 1; i >= 0; i--)
          if (All[i] != null && All[i].name == name) return All[i];
      return null;
    }
  }

  public class Material : Object {
    private readonly List<int> _textureOrder = new List<int>();
    private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
    private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly List<string> _keywords = new List<string>();

    public Material(Shader shader) { this.shader = shader; name = ""; }

    public Material(Material source) {
      shader = source.shader;
      name = source.name;
      _textureOrder.AddRange(source._textureOrder);
      foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
      foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
      foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
      _keywords.AddRange(source._keywords);
    }

    internal override Object CloneAsset() => new Material(this);

    public Shader shader { get; set; }

    public bool HasProperty(int nameID) {
      string n = Shader.NameOf(nameID);
      return shader != null && n != null && shader.properties.Contains(n);
    }
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

    public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;
    public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    public void SetTexture(int nameID, Texture value) {
      if (!_textures.ContainsKey(nameID)) _textureOrder.Add(nameID);
      _textures[nameID] = value;
    }
    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

    // The texture properties this material has been given, in the order they were first set.
    public string[] GetTexturePropertyNames() {
      // Unity lists the texture properties the shader declares, set or not; this stub lists only
      // those that SetTexture has been called for.
      string[] names = new string[_textureOrder.Count];
      for (int i = 0; i < names.Length; i++) names[i] = Shader.NameOf(_textureOrder[i]);
      return names;
    }

    /// <summary>
    /// An unset colour is (0,0,0,0) here, whereas a Unity material starts from the shader's default
    /// values; the same holds for GetFloat, which gives 0, and GetTexture, which gives null.
    /// </summary>
    public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public void SetColor(int nameID, Color value) => _colors[nameID] = value;
    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

    public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float f) ? f : 0f;
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public void SetFloat(int nameID, float value) => _floats[nameID] = value;
    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

    // No tiling or offset is ever set here, so they keep Unity's defaults.
    public Vector2 GetTextureScale(int nameID) => Vector2.one;
    public Vector2 GetTextureOffset(int nameID) => Vector2.zero;

    public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    public string[] shaderKeywords {
      get => _keywords.ToArray();
      set { _keywords.Clear(); if (value != null) _keywords.AddRange(value); }
    }
  }
}
