// Stand-in for the Input System package's UI input module (UnityEngine.InputSystem.UI): the component that
// feeds an EventSystem pointer and navigation input. The stand-in EventSystem dispatches nothing, so it holds
// no state of its own.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
