// The stand-in server program: serves the stand-in outside services (see StandInServer) over HTTPS on
// localhost until Ctrl+C or SIGTERM.
//
//   dotnet run --project stubs/Server [--port N] [--room-server URL]
//                                     (default port 5443; rooms: the room server at ws://localhost:7777)
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Eltedor.Server
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            int port = StandInServer.DefaultPort;
            string rooms = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port) && port >= 0 && port <= 65535) { i++; continue; }
                if (args[i] == "--room-server" && i + 1 < args.Length) { rooms = args[++i]; continue; }
                Console.Error.WriteLine("usage: Server [--port N] [--room-server URL]");
                return 2;
            }

            StandInServer server;
            try { server = await StandInServer.StartAsync(port); }
            catch (System.IO.IOException e)
            {
                Console.Error.WriteLine($"Could not listen on port {port}: {e.Message}");
                return 1;
            }

            if (rooms != null) server.SyraNo.RoomServerUrl = rooms;
            var stop = new TaskCompletionSource();
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
            Console.WriteLine($"Stand-in server listening on {server.BaseUrl} (SyraNo game API, NorbeRia store, BelvoZo listings). Ctrl+C stops it.");
            await stop.Task;
            await server.DisposeAsync();
            Console.WriteLine("Stand-in server stopped.");
            return 0;
        }
    }
}
