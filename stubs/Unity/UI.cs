// Stand-in for UnityEngine.UI: only the members the plugin calls.
namespace UnityEngine.UI {
  public class Graphic : Object {
  }
}
