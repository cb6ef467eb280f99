// The Player's scene table: the pieces every level scene holds, as the shared prefabs of the scene
// files would: the player's boxer rig (the boxer with its controller, movement and gloves, the main camera
// following it), the level's SceneUiContext, and the plain blocks the levels are built of.
using Eltedor.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Eltedor.Player
{
    /// <summary>Where the boxer's hands rest in its guard, from the spine.</summary>
    static class Rig
    {
        public static readonly Vector3 LeftGuard = new Vector3(-0.16f, 0.05f, 0.28f);
        public static readonly Vector3 RightGuard = new Vector3(0.16f, 0.05f, 0.22f);

        /// <summary>The hand bones' parent, from the boxer's root.</summary>
        public const string Spine = "mixamorig:Hips/mixamorig:Spine/";
    }

    public static partial class Scenes
    {
        /// <summary>The player's boxer, standing at <paramref name="position"/> facing <paramref name="heading"/>
        /// degrees, with the main camera behind it, and the level's identity for the pause menu and Cancel.</summary>
        static GameObject PlayerRig(Vector3 position, float heading, string displayName, string code,
            string returnScene = "LobbyScene", string returnLabel = "RETURN TO LOBBY")
        {
            var feel = Resources.Load<PlayerFeelProfile>("Player/PlayerFeelProfile");

            // The first boxer of the roster, as the scene was authored; PlayerCharacterService re-dresses it.
            var boxer = Model(Boxers[0]);
            boxer.name = "Player";
            boxer.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, heading, 0f));
            boxer.GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Characters/BoxerController");
            var movement = boxer.AddComponent<BoxerMovement>();
            Set(movement, "inputActions", Resources.Load<InputActionAsset>("InputSystem_Actions"));
            Set(movement, "feelProfile", feel);
            boxer.AddComponent<BoxerPunchAnimationEvents>();
            foreach (var hand in new[] { "mixamorig:LeftHand", "mixamorig:RightHand" })
            {
                var glove = new GameObject(hand.Substring("mixamorig:".Length) + "Glove");
                glove.transform.SetParent(boxer.transform.Find(Rig.Spine + hand), false);
                glove.AddComponent<SphereCollider>().radius = 0.07f;
                glove.AddComponent<FistHitDetector>();
            }

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.transform.SetPositionAndRotation(position + Quaternion.Euler(0f, heading, 0f) * new Vector3(0f, 2f, -4f), Quaternion.Euler(10f, heading, 0f));
            camera.AddComponent<Camera>();
            var follow = camera.AddComponent<PlayerCameraFollow>();
            Set(follow, "target", boxer.transform);
            Set(follow, "feelProfile", feel);

            var context = new GameObject("SceneUiContext").AddComponent<SceneUiContext>();
            Set(context, "displayName", displayName);
            Set(context, "sceneCode", code);
            Set(context, "returnSceneName", returnScene);
            Set(context, "returnLabel", returnLabel);
            return boxer;
        }

        /// <summary>A doorway to <paramref name="scene"/>: its trigger, 3 m wide and 2 m deep along the wall at
        /// <paramref name="centre"/>, and its arrival point 2.5 m further into the room, facing <paramref name="heading"/>.</summary>
        static void Doorway(string scene, string prompt, Vector3 centre, float heading)
        {
            var door = new GameObject("Doorway_" + scene);
            door.transform.SetPositionAndRotation(centre, Quaternion.Euler(0f, heading, 0f));
            door.AddComponent<BoxCollider>().size = new Vector3(3f, 2.5f, 2f);
            var doorway = door.AddComponent<LobbyDoorway>();
            Set(doorway, "targetSceneName", scene);
            Set(doorway, "promptText", prompt);
            var arrival = new GameObject("Arrival").transform;
            arrival.SetParent(door.transform, false);
            arrival.localPosition = new Vector3(0f, -1.25f, 2.5f);
            Set(doorway, "arrivalPoint", arrival);
        }

        /// <summary>A solid box: a floor, a wall, a counter.</summary>
        static GameObject Block(string name, Vector3 centre, Vector3 size, Transform parent = null)
        {
            var block = new GameObject(name);
            block.transform.SetParent(parent, false);
            block.transform.localPosition = centre;
            block.AddComponent<BoxCollider>().size = size;
            block.AddComponent<MeshFilter>();
            block.AddComponent<MeshRenderer>();
            return block;
        }

        /// <summary>A room: its floor (top at y = 0) and four walls 3 m high around <paramref name="size"/> x/z.</summary>
        static Transform Room(string name, Vector2 size)
        {
            var room = new GameObject(name).transform;
            Block("Floor", new Vector3(0f, -0.25f, 0f), new Vector3(size.x, 0.5f, size.y), room);
            Block("Wall_N", new Vector3(0f, 1.5f, size.y / 2f), new Vector3(size.x, 3f, 0.2f), room);
            Block("Wall_S", new Vector3(0f, 1.5f, -size.y / 2f), new Vector3(size.x, 3f, 0.2f), room);
            Block("Wall_E", new Vector3(size.x / 2f, 1.5f, 0f), new Vector3(0.2f, 3f, size.y), room);
            Block("Wall_W", new Vector3(-size.x / 2f, 1.5f, 0f), new Vector3(0.2f, 3f, size.y), room);
            return room;
        }
    }
}
