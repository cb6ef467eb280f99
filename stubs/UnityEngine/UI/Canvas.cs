// Stand-in for uGUI's screen canvas: Canvas, RectTransform (a Transform with a rect, made by
// new GameObject(name, typeof(RectTransform))) and RawImage. On a screen canvas world units are pixels.
// Nothing is drawn: a RawImage's texture is kept.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>The rect in the transform's own space, around its pivot.</summary>
        public Rect rect { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;

        public Texture texture { get; set; }
    }
}
