namespace Eltedor.Multiplayer.Core
{
    /// <summary>The host name the WebSocket transport presents (Host header and TLS SNI) when it connects
    /// through a proxy by address.</summary>
    public static class WebSocketHostHeader
    {
        public static string Host { get; private set; }

        public static void Set(string host) => Host = host;
    }
}
