// Stand-in for the UnityEngine enums that the game's UI code sets or reads: TextAnchor and FontStyle
// (text styles), ScaleMode (Image) and KeyCode (KeyDownEvent.keyCode), with Unity's values.
namespace UnityEngine
{
    /// <summary>
    /// Unity's TextAnchor has nine values; only these four exist here.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    public enum FontStyle { Normal, Bold }

    public enum ScaleMode { StretchToFill, ScaleAndCrop }

    public enum KeyCode { None = 0, Return = 13, Space = 32 }
}
