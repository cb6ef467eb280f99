// The Player's scene table: the theater (TheaterScene): the screen on the south wall (its video player,
// audio and the YouTube embed beside the programme), the lights its picture spills into the room, two rows of
// seats facing it (drawn instanced by the seat field, taken through the seating), the doorway back to the lobby
// in the north wall, and the player in the aisle before it.
using System.Collections.Generic;
using Eltedor.Theater;
using UnityEngine;
using UnityEngine.Video;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        static void Theater()
        {
            Room("Theater", new Vector2(12f, 20f));
            PlayerRig(new Vector3(0f, 0f, 6.5f), 180f, "Theater", "T-01");

            var config = Resources.Load<TheaterConfig>(TheaterFilmCache.ResourcePath);
            var screen = Block("Screen", new Vector3(0f, 1.6f, -9.85f), new Vector3(6f, 2.4f, 0.1f));
            var picture = screen.GetComponent<MeshRenderer>();
            picture.sharedMaterial = Resources.Load<Material>("Theater/Screen");
            screen.AddComponent<VideoPlayer>();
            var theaterScreen = screen.AddComponent<TheaterScreen>();
            Set(theaterScreen, "config", config);
            Set(theaterScreen, "screenRenderer", picture);
            Set(theaterScreen, "audioSource", screen.AddComponent<AudioSource>());
            Set(screen.AddComponent<TheaterYouTubeScreen>(), "config", config);

            var spill = new GameObject("ScreenSpill");
            var lights = new Light[2];
            for (int i = 0; i < lights.Length; i++)
            {
                var light = new GameObject("SpillLight" + i);
                light.transform.SetParent(spill.transform, false);
                light.transform.localPosition = new Vector3(i == 0 ? -3f : 3f, 2.5f, -8f);
                lights[i] = light.AddComponent<Light>();
            }
            var spilling = spill.AddComponent<TheaterScreenSpill>();
            Set(spilling, "screen", theaterScreen);
            Set(spilling, "lights", lights);

            // Two rows of five, each seat's lane 0.6 m in front of it, towards the screen.
            var seats = new List<TheaterSeating.Seat>();
            var batch = new TheaterSeatField.Batch
            {
                name = "Seats", mesh = new Mesh { name = "Seat" }, materials = new[] { Resources.Load<Material>("Theater/Seat") },
                bounds = new Bounds(new Vector3(0f, 0.5f, 2.25f), new Vector3(4f, 1f, 2.5f)),
            };
            foreach (float z in new[] { 3f, 1.5f })
                for (int x = -2; x <= 2; x++)
                {
                    var sit = new Vector3(0.8f * x, 0f, z);
                    seats.Add(new TheaterSeating.Seat { sitPoint = sit, standPoint = sit + new Vector3(0f, 0f, -0.6f) });
                    batch.matrices.Add(Matrix4x4.TRS(sit, Quaternion.Euler(0f, 180f, 0f), Vector3.one));
                }
            Set(new GameObject("SeatField").AddComponent<TheaterSeatField>(), "batches", new List<TheaterSeatField.Batch> { batch });
            var seating = new GameObject("Seating").AddComponent<TheaterSeating>();
            Set(seating, "seats", seats);
            Set(seating, "sitClip", Resources.Load<AnimationClip>("Theater/Sit"));

            Doorway("LobbyScene", "Back to the Lobby", new Vector3(0f, 1.25f, 9f), 180f);
        }
    }
}
