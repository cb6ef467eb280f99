// The Player's scene table, part 3: the lobby (LobbyScene), the hub whose doorways lead to every level.
using UnityEngine;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        static void Lobby()
        {
            Room("Lobby", new Vector2(24f, 24f));
            PlayerRig(new Vector3(0f, 0f, -6f), 0f, "Gym Lobby", "G-01", "MainMenuScene", "RETURN TO MAIN MENU");
            LobbyAds();
        }
    }
}
