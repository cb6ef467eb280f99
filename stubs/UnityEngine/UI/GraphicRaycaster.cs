// Stand-in for uGUI's UnityEngine.UI.GraphicRaycaster: the raycaster a Canvas carries for pointer events.
namespace UnityEngine.UI
{
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
