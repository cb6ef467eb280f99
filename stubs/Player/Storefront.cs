// The Player's scene table: the storefront (StorefrontScene), the store counter and the door back to the lobby.
// The shop the counter opens is the store overlay's, on the UI rig the boot scene's UIStateService makes.
using UnityEngine;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        static void Storefront()
        {
            Room("Storefront", new Vector2(12f, 12f));
            DoorToLobby(new Vector3(0f, 1f, -5.3f));
            PlayerRig(new Vector3(0f, 0f, -4f), 0f, "Storefront", "S-01");

            // The desk, and the counter's zone over its front and where the player stands to browse.
            Block("SM_Fixture_CounterDesk", new Vector3(0f, 0.5f, 2f), new Vector3(3f, 1f, 0.8f));
            var counter = new GameObject("StoreCounter").AddComponent<StorefrontCounterInteraction>();
            counter.transform.position = new Vector3(0f, 1f, 1.2f);
            counter.GetComponent<BoxCollider>().size = new Vector3(3f, 2f, 1.8f);
        }

        /// <summary>A level's doorway back to the lobby, which is also where the player lands from it.</summary>
        static void DoorToLobby(Vector3 centre)
        {
            var door = new GameObject("Door_Lobby").AddComponent<LobbyDoorway>();
            door.transform.position = centre;
            door.GetComponent<BoxCollider>().size = new Vector3(2f, 2f, 1f);
            Set(door, "targetSceneName", "LobbyScene");
            Set(door, "promptText", "Return to Lobby");
        }
    }
}
