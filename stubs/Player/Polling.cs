// The Player's scene table: the polling room (PollingScene): a voting pod (its stand, its screen and the kiosk
// station), the kiosk's view, the room's big screens showing their source materials, the window blur and the
// door back to the lobby.
using Eltedor.Polling;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        static void Polling()
        {
            Room("PollingRoom", new Vector2(16f, 16f));
            Doorway("LobbyScene", "Back to the Lobby", new Vector3(0f, 1.25f, -7f), 0f);
            PlayerRig(new Vector3(0f, 0f, -4.5f), 0f, "Voting & Events", "P-01");
            var config = Resources.Load<PollingConfig>("Polling/PollingConfig");
            var theme = Resources.Load<PanelSettings>("UI/ScreenPanel");
            var displays = new GameObject("Displays").AddComponent<PollingDisplays>();
            Set(displays, "config", config);
            Set(displays, "themeSource", theme);

            // Pod 00: TourTargets lights the screen numbered after the station's letter (A = 0).
            var pod = new GameObject("Pod_00").transform;
            pod.position = new Vector3(0f, 0f, 2f);
            Block("SM_Pod_Stand", new Vector3(0f, 0.6f, 0.5f), new Vector3(1f, 1.2f, 0.6f), pod);
            var screen = ScreenMesh(displays, "stationScreen", "SM_Pod_Screen_0", new Vector3(0f, 1.5f, 0.5f), new Vector3(0.9f, 0.6f, 0.1f), pod);
            var station = new GameObject("Kiosk_A").AddComponent<PollingKioskStation>();
            station.transform.SetParent(pod, false);
            station.transform.localPosition = new Vector3(0f, 1f, -0.3f);
            station.GetComponent<BoxCollider>().size = new Vector3(1.2f, 2f, 1f);
            Set(station, "screenRenderer", screen);

            var kiosk = new GameObject("KioskScreen");
            var document = kiosk.AddComponent<UIDocument>();
            document.panelSettings = theme;
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>("Polling/PollingKiosk");
            Set(kiosk.AddComponent<PollingKioskScreen>(), "config", config);

            ScreenMesh(displays, "resultsScreen", "SM_ResultsWall", new Vector3(0f, 1.8f, 7.8f), new Vector3(6f, 2.4f, 0.1f));
            ScreenMesh(displays, "rewardsBoard", "SM_RewardsBoard", new Vector3(7.8f, 1.8f, 0f), new Vector3(0.1f, 2f, 4f));
            ScreenMesh(displays, "entrySign", "SM_EntrySign", new Vector3(0f, 2.6f, -7.8f), new Vector3(4f, 0.5f, 0.1f));
            new GameObject("WindowBlur").AddComponent<PollingWindowBlur>();
        }

        /// <summary>A screen mesh showing the material Polling/<paramref name="surface"/>, the displays' source
        /// material for that surface.</summary>
        static MeshRenderer ScreenMesh(PollingDisplays displays, string surface, string name, Vector3 centre, Vector3 size, Transform parent = null)
        {
            var material = Resources.Load<Material>("Polling/" + surface);
            Set(displays, surface, material);
            var renderer = Block(name, centre, size, parent).GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }
    }
}
