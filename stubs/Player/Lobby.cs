// The Player's scene table: the lobby (LobbyScene), the hub whose doorways lead to every level:
// a doorway on each wall (the gym ahead of where the player starts, the storefront east, the theater west,
// the polling hall behind), the suggestion box in the north-west corner, the poster wall right of the gym
// door, the wayfinding service with its floor trail, the ambience and a ball. The tour's director, tracker,
// marker, announcer and PA listener live on the UI rig (UIStateService).
using Eltedor.Feedback;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        static void Lobby()
        {
            Room("Lobby", new Vector2(24f, 24f));
            PlayerRig(new Vector3(0f, 0f, -6f), 0f, "Gym Lobby", "G-01", "MainMenuScene", "RETURN TO MAIN MENU");
            Doorway("SampleScene", "Enter the Gym Floor", new Vector3(0f, 1.25f, 11f), 180f);
            Doorway("StorefrontScene", "Enter the Store", new Vector3(11f, 1.25f, 0f), 270f);
            Doorway("TheaterScene", "Enter the Theater", new Vector3(-11f, 1.25f, 0f), 90f);
            Doorway("PollingScene", "Enter the Voting Hall", new Vector3(0f, 1.25f, -11f), 0f);

            var screen = new GameObject("SuggestionBoxScreen");
            var document = screen.AddComponent<UIDocument>();
            document.panelSettings = Resources.Load<PanelSettings>("UI/ScreenPanel");
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>("Feedback/SuggestionBox");
            var box = new GameObject("SuggestionBoxStation");
            box.transform.position = new Vector3(-10f, 1f, 10f);
            box.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
            Set(box.AddComponent<SuggestionBoxStation>(), "screen", screen.AddComponent<SuggestionBoxScreen>());
            Block("SuggestionBox", new Vector3(0f, -0.4f, 0f), new Vector3(0.6f, 1.2f, 0.5f), box.transform);

            // Three cards right of the gym door, each a few millimetres off the wall it hangs on, its name sign below.
            var wall = new GameObject("NFTWall").AddComponent<NFTWallDisplay>();
            var cards = new Renderer[3];
            var labels = new TextMesh[3];
            for (int i = 0; i < 3; i++)
            {
                var card = new GameObject("Card" + i);
                card.transform.SetParent(wall.transform, false);
                card.transform.SetPositionAndRotation(new Vector3(4f + 2f * i, 1.8f, 11.895f), Quaternion.Euler(0f, 180f, 0f));
                card.AddComponent<MeshFilter>();
                cards[i] = card.AddComponent<MeshRenderer>();
                card.AddComponent<LobbyZFightMarker>().applied = new Vector3(0f, 0f, -0.005f);
                var label = new GameObject("Name");
                label.transform.SetParent(card.transform, false);
                label.transform.localPosition = new Vector3(0f, -0.8f, 0f);
                labels[i] = label.AddComponent<TextMesh>();
            }
            Set(wall, "cardRenderers", cards);
            Set(wall, "nameLabels", labels);
            Set(wall, "nftMaterials", System.Array.ConvertAll(new[] { "Ada Quell", "Bruno Vance", "Cleo Marsh", "Dario Pike", "Esme Lowe" },
                n => Resources.Load<Material>("Lobby/Posters/" + n)));
            Set(wall, "uppercaseNames", true);

            var ambience = new GameObject("Ambience");
            ambience.AddComponent<AudioSource>();
            Set(ambience.AddComponent<AmbienceAudio>(), "loop", Resources.Load<AudioClip>("Lobby/AmbienceLoop"));

            var ball = new GameObject("Ball");
            ball.transform.position = new Vector3(10f, 0.5f, -10f);
            ball.AddComponent<SphereCollider>().radius = 0.5f;
            ball.AddComponent<BallController>();
            LobbyAds();
        }
    }
}
