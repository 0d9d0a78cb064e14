// Stand-in for MagicaCloth2's MagicaCloth component: only the members the plugin calls (the
// OnRendererMeshChange event and SerializeData.sourceRenderers), plus ChangeRendererMesh, the host's
// way to do what the cloth does when it swaps a renderer's mesh.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2 {
  [Serializable]
  public class ClothSerializeData {
    public List<Renderer> sourceRenderers = new List<Renderer>();
  }

  public class MagicaCloth : MonoBehaviour {
    private ClothSerializeData serializeData = new ClothSerializeData();
    public ClothSerializeData SerializeData => serializeData;

    // (cloth, renderer, custom): custom is true when the cloth put its own mesh on the renderer.
    public event Action<MagicaCloth, Renderer, bool> OnRendererMeshChange;

    // Puts the mesh on the renderer (skinned or mesh filter) and raises OnRendererMeshChange.
    public void ChangeRendererMesh(Renderer renderer, Mesh mesh, bool custom) {
      if (renderer is SkinnedMeshRenderer smr) smr.sharedMesh = mesh;
      else if (renderer != null && renderer.GetComponent<MeshFilter>() is MeshFilter mf) mf.sharedMesh = mesh;
      OnRendererMeshChange?.Invoke(this, renderer, custom);
    }
  }
}
