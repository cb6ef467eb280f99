// Stand-in for uGUI's UnityEngine.UI.GraphicRaycaster: the raycaster a Canvas carries for pointer events. A
// raycast hits each enabled RawImage under the canvas whose rect holds the pointer (screen canvas: world units
// are pixels), front-most (last drawn) first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : MonoBehaviour
    {
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            RawImage[] images = GetComponentsInChildren<RawImage>();
            for (int i = images.Length - 1; i >= 0; i--)
            {
                RectTransform rt = images[i].rectTransform;
                if (!images[i].isActiveAndEnabled || rt == null) continue;
                Vector3 local = rt.InverseTransformPoint(eventData.position);
                Rect r = rt.rect;
                if (local.x >= r.x && local.x < r.x + r.width && local.y >= r.y && local.y < r.y + r.height)
                    resultAppendList.Add(new RaycastResult { gameObject = images[i].gameObject });
            }
        }
    }
}
