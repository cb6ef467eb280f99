// Stand-in for the UnityWebBrowser package's shared types, as the game uses them: the render resolution, the
// engine's log levels, what to do with popups, and the title-change event's delegate.
namespace VoltstroStudios.UnityWebBrowser.Shared
{
    public struct Resolution
    {
        public uint Width;
        public uint Height;

        public Resolution(uint width, uint height)
        {
            Width = width;
            Height = height;
        }
    }

    public enum LogSeverity { Debug, Info, Warn, Error }
}

namespace VoltstroStudios.UnityWebBrowser.Shared.Popups
{
    public enum PopupAction { Ignore, OpenExternalWindow, Redirect }
}

namespace VoltstroStudios.UnityWebBrowser.Events
{
    public delegate void OnTitleChange(string title);
}
