// Stand-in for TextMeshPro: only the members the plugin calls.
namespace TMPro {
  public class TMP_Text : UnityEngine.Object {
  }
}
