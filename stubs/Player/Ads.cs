// The Player's scene table, the ads the levels hold: the Beldenix placements (billboards the ad SDK fills, the
// first one enabled starting it), the culler that turns off those well out of view, and the gym's ad space
// playing its own clip. Each level's scene method calls its part here.
using GarveBex;
using UnityEngine;
using UnityEngine.Video;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        /// <summary>A video billboard left of the gym door, a banner north of the store door and the audio ads'
        /// placement north of the theater door.</summary>
        static void LobbyAds()
        {
            Billboard("AdVideo", Beldenix.AdFormat.Video16x9, new Vector3(-4.5f, 2f, 11.895f), 0f, new Vector2(3.2f, 1.8f));
            Billboard("AdBanner", Beldenix.AdFormat.Banner300x250, new Vector3(11.895f, 1.6f, 6f), 90f, new Vector2(1.2f, 1f));
            Billboard("AdAudio", Beldenix.AdFormat.Audio300x250, new Vector3(-11.895f, 1.6f, 6f), -90f, new Vector2(1.2f, 1f));
            new GameObject("PlacementCuller").AddComponent<BeldenixPlacementCuller>();
        }

        /// <summary>The gym's ad space (a screen whose second material shows its clip) in the middle of the north
        /// wall, a video billboard on the east wall and a tall banner on the west wall.</summary>
        static void GymAds()
        {
            var screen = new GameObject("AdSpace");
            screen.transform.position = new Vector3(0f, 2f, 11.85f);
            screen.AddComponent<MeshFilter>();
            screen.AddComponent<MeshRenderer>().sharedMaterials = new[] { Resources.Load<Material>("AdSpace/Material.001"), Resources.Load<Material>("AdSpace/Material.002") };
            Set(screen.AddComponent<AdSpaceDisplay>(), "videoClip", Resources.Load<VideoClip>("AdSpace/GymLoop"));
            Billboard("AdVideo", Beldenix.AdFormat.Video4x3, new Vector3(11.895f, 1.8f, 0f), 90f, new Vector2(2f, 1.5f));
            Billboard("AdBanner", Beldenix.AdFormat.Banner160x600, new Vector3(-11.895f, 1.5f, 0f), -90f, new Vector2(0.6f, 2.2f));
            new GameObject("PlacementCuller").AddComponent<BeldenixPlacementCuller>();
        }

        /// <summary>A placement quad of <paramref name="size"/> metres just off its wall, facing away from it (its
        /// forward into it), with the SDK's placement material and a collider for taps that a boxer walks past.</summary>
        static void Billboard(string name, Beldenix.AdFormat format, Vector3 at, float heading, Vector2 size)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = name;
            quad.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, heading, 0f));
            quad.transform.localScale = new Vector3(size.x, size.y, 1f);
            quad.GetComponent<MeshRenderer>().sharedMaterial = Resources.Load<Material>("Materials/Beldenix.Placement");
            var box = quad.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 1f, 0.01f);
            box.isTrigger = true;
            quad.AddComponent<BeldenixPlacement>().adFormat = format;
        }
    }
}
