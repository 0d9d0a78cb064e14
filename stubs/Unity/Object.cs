// Stand-in for UnityEngine.Object: only the members the plugin calls.
namespace UnityEngine {
  public class Object {
  }
}
