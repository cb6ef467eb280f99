// Stand-in for the game's dedicated room server build: boots the game headless on the engine stand-in with
// the Player's scene table, starts GameServerHost (every room, on one port of this machine) and runs the
// frame loop at 60 frames a second until stopped (Ctrl+C). The game's log goes to standard output.
//
//   dotnet run --project stubs/GameServer [--port N]      (default port 7777)
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Eltedor.Multiplayer;
using UnityEngine.StandIn;

namespace Eltedor.GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ushort port = 7777;
            if (args.Length != 0 && !(args.Length == 2 && args[0] == "--port" && ushort.TryParse(args[1], out port)))
            {
                Console.Error.WriteLine("usage: GameServer [--port N]");
                return 2;
            }

            Player.Scenes.Register();
            Engine.AddScene("RoomServer", () => { });   // the server build's first scene: GameServerHost loads the rooms beside it
            Engine.Boot(Assembly.Load("Eltedor"), "RoomServer");
            if (!GameServerHost.Start(port)) return 1;
            Console.WriteLine($"Room server listening on ws://localhost:{port} (every scene's room). Ctrl+C stops it.");

            return Player.Program.Run(new BlockingCollection<string>());   // no commands: it runs until stopped
        }
    }
}
