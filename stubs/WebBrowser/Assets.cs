// Stand-in for the UnityWebBrowser package's assets, as the game uses them: the engine configuration (the
// Resources asset "Cef Engine Configuration"; it names the engine build, which here is the stand-in in
// WebBrowserClient.cs, so it holds nothing) and the TCP communication layer with its two loopback ports.
using UnityEngine;

namespace VoltstroStudios.UnityWebBrowser.Core.Engines
{
    public class Engine : ScriptableObject
    {
    }
}

namespace VoltstroStudios.UnityWebBrowser.Communication
{
    public sealed class TCPCommunicationLayer : ScriptableObject
    {
        public int inPort = 5555;
        public int outPort = 5556;
    }
}
