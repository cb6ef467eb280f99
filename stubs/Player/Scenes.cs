// The Player's scene table: what each scene file of the game would hold (its root objects, their
// components and serialized settings), built in code since the scene files are engine assets that are not
// in the repository. The first scene is the one the player starts in.
using UnityEngine.StandIn;

namespace Eltedor.Player
{
    public static class Scenes
    {
        public const string First = "Boot";

        public static void Register()
        {
            Engine.AddScene(First, Boot);
        }

        /// <summary>The boot scene: empty until the persistent services come in.</summary>
        static void Boot()
        {
        }
    }
}
