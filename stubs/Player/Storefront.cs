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
            Doorway("LobbyScene", "Back to the Lobby", new Vector3(0f, 1.25f, -5f), 0f);
            PlayerRig(new Vector3(0f, 0f, -2.5f), 0f, "Storefront", "S-01");

            // The desk, and the counter's zone over its front and where the player stands to browse.
            Block("SM_Fixture_CounterDesk", new Vector3(0f, 0.5f, 2f), new Vector3(3f, 1f, 0.8f));
            var counter = new GameObject("StoreCounter").AddComponent<StorefrontCounterInteraction>();
            counter.transform.position = new Vector3(0f, 1f, 1.2f);
            counter.GetComponent<BoxCollider>().size = new Vector3(3f, 2f, 1.8f);
        }
    }
}
