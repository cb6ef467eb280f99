// Stand-in for the render pipeline's volume types (UnityEngine.Rendering): a VolumeProfile asset holds
// post-processing settings; nothing is drawn.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
    }
}
