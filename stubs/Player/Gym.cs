// The Player's scene table: the gym (SampleScene), its training stations along the walls, the Power
// Punch cabinet, the leaderboard board and the door back to the lobby.
using Eltedor.Gym;
using Eltedor.Training;
using Eltedor.Training.PunchMachine;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        static void Gym()
        {
            Room("Gym", new Vector2(24f, 24f));
            var boxer = PlayerRig(new Vector3(0f, 0f, -8.5f), 0f, "Gym Floor", "G-02");
            var hud = Resources.Load<PanelSettings>("UI/HudPanel");

            Doorway("LobbyScene", "Back to the Lobby", new Vector3(0f, 1.25f, -11f), 0f);

            // The heavy bag 1.2 m long on its chain, left of the way in, the station's trigger in front of it. At Champion
            // it offers every combo of its library, the slips and the reflex targets among them.
            var bag = new GameObject("HeavyBag");
            bag.transform.position = new Vector3(-5.2f, 1.1f, -5f);
            bag.transform.localScale = new Vector3(0.36f, 0.6f, 0.36f);
            bag.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshFor(PrimitiveType.Cylinder);
            bag.AddComponent<MeshRenderer>();
            Set(bag.AddComponent<HeavyBagPhysics>(), "suspensionAnchor", new GameObject("HeavyBagChain") { transform = { position = new Vector3(-5.2f, 1.7f, -5f) } }.transform);
            bag.AddComponent<HeavyBagDeformer>();
            bag.AddComponent<HeavyBagAudio>();
            Set(Station<BoxerPunchTrainingController>("HeavyBagStation", new Vector3(-4f, 0f, -5f), -90f, "Training/HeavyBagCombos"), "defaultDifficulty", DrillDifficulty.Champion);

            // The speed bag on its platform, further on to the left: the boxer stands at the station, under it.
            var speedBag = Station<SpeedBagTrainingController>("SpeedBagStation", new Vector3(-4f, 0f, 2.5f), 0f, "Training/SpeedBagCombos");
            var swivel = new GameObject("SpeedBag");
            swivel.transform.SetParent(speedBag.transform, false);
            swivel.transform.localPosition = new Vector3(0f, 1.8f, 0.45f);
            swivel.AddComponent<SpeedBagPhysics>();
            Prop("Bag", swivel.transform, new Vector3(0f, -0.2f, 0f));

            // The jump rope straight ahead in the middle of the floor; the rope is its own object, held in the boxer's hands.
            var rope = Station<JumpRopeTrainingController>("JumpRopeStation", new Vector3(0f, 0f, -1.5f), 0f, "Training/JumpRopeCombos");
            var line = new GameObject("JumpRope").AddComponent<JumpRopeVisual>();
            Set(rope, "ropeVisual", line);
            Set(line, "playerRoot", boxer.transform);
            var left = boxer.transform.Find(Rig.Spine + "mixamorig:LeftHand");
            var right = boxer.transform.Find(Rig.Spine + "mixamorig:RightHand");
            Set(line, "leftHand", left);
            Set(line, "rightHand", right);
            Set(line, "leftHandle", Prop("JumpRopeHandle", left, Vector3.zero).transform);
            Set(line, "rightHandle", Prop("JumpRopeHandle", right, Vector3.zero).transform);

            // The push-up mat, opposite the speed bag.
            Station<PushUpTrainingController>("PushUpStation", new Vector3(4f, 0f, 2.5f), 0f, "Training/PushUpCombos");

            // The Power Punch cabinet right of the way in, facing it: its body, 24 bar rows, the score
            // screen, the pad hung in front and the station where the boxer stands.
            var cabinet = new GameObject("PunchMachine");
            cabinet.transform.SetPositionAndRotation(new Vector3(5.1f, 0f, -5f), Quaternion.Euler(0f, -90f, 0f));
            var model = Block("Model", new Vector3(0f, 1.2f, -0.2f), new Vector3(0.9f, 2.4f, 0.6f), cabinet.transform);
            var rows = new Renderer[PunchMachineScoring.Segments];
            for (int i = 0; i < rows.Length; i++) rows[i] = Prop("Bar" + i.ToString("00"), model.transform, new Vector3(0.3f, -0.7f + i * 0.06f, 0.31f));
            var display = cabinet.AddComponent<PunchMachineDisplay>();
            Set(display, "barRows", rows);
            Set(display, "screen", Prop("Screen", model.transform, new Vector3(0f, 0.9f, 0.31f)));
            Set(display, "themeSource", hud);
            Set(cabinet.AddComponent<PunchMachineHud>(), "panelSettings", hud);
            var pad = new GameObject("Pad");
            pad.transform.SetParent(cabinet.transform, false);
            pad.transform.localPosition = new Vector3(0f, 2f, 0.35f);
            var ball = pad.AddComponent<CapsuleCollider>();
            ball.center = new Vector3(0f, -0.63f, 0f);
            ball.radius = 0.2f;
            pad.AddComponent<PunchMachinePad>();
            var machine = Station<PunchMachineStation>("Station", new Vector3(4f, 0f, -5f), 90f, null);
            machine.transform.SetParent(cabinet.transform, true);
            Set(machine, "sfx", machine.gameObject.AddComponent<AudioSource>());

            // The leaderboard screen on the north wall, left of the middle.
            var board = new GameObject("LeaderboardBoard");
            board.transform.SetPositionAndRotation(new Vector3(-6f, 2.2f, 11.8f), Quaternion.Euler(0f, 180f, 0f));
            var leaderboard = board.AddComponent<GymLeaderboardBoard>();
            Set(leaderboard, "screen", Prop("Screen", board.transform, Vector3.zero));
            Set(leaderboard, "themeSource", hud);

            var juice = new GameObject("TrainingJuice").AddComponent<TrainingJuice>();
            var bell = Resources.Load<AudioClip>("Training/Bell");
            foreach (var field in new[] { "bellRoundStart", "bellWarning", "bellRoundEnd", "bellSessionEnd" }) Set(juice, field, bell);
            Set(juice, "countdownTick", Resources.Load<AudioClip>("Training/Tick"));
            GymAds();
        }

        /// <summary>A station where the boxer stands to train, facing <paramref name="heading"/>, with its walk-up
        /// trigger, its combo library and the Rookie combos to start on.</summary>
        static T Station<T>(string name, Vector3 at, float heading, string combos) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, heading, 0f));
            var zone = go.AddComponent<BoxCollider>();
            zone.center = Vector3.up;
            zone.size = new Vector3(1.4f, 2f, 1.4f);
            var station = go.AddComponent<T>();
            if (station is TrainingStation)
            {
                Set(station, "stationLabel", "");
                Set(station, "stationCode", "");
            }
            if (combos != null)
            {
                Set(station, "comboLibrary", Resources.Load<ComboLibrary>(combos));
                Set(station, "defaultDifficulty", DrillDifficulty.Rookie);
            }
            return station;
        }

        /// <summary>A part that is only seen: a renderer with its material.</summary>
        static MeshRenderer Prop(string name, Transform parent, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Resources.Load<Material>("Gym/" + name);
            return renderer;
        }
    }
}
