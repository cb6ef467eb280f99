// The Player's scene table: what each scene file of the game would hold (its root objects, their
// components and serialized settings), built in code since the scene files are engine assets that are not
// in the repository. The first scene is the one the player starts in. Prefabs that the game loads from
// Resources (character models, the networked player) are here too. A level has its own file (Lobby.cs,
// ...); the player's boxer rig that every level holds is in Rig.cs.
using System.Reflection;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using Eltedor.Navigation;
using Eltedor.UI;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        public const string First = "Boot";

        static readonly string[] Boxers = { "Adam", "Rosa", "Kofi", "Mei", "Syra", "James" };

        public static void Register()
        {
            Engine.AddScene(First, Boot);
            Engine.AddScene("MainMenuScene", MainMenu);
            Engine.AddScene("LobbyScene", Lobby);
            Engine.AddScene("SampleScene", Gym);
            Engine.AddScene("StorefrontScene", Storefront);
            Engine.AddScene("PollingScene", Polling);
            Engine.AddScene("TheaterScene", Theater);
            Engine.AddScene("AnimLab", AnimLab);
            foreach (var boxer in Boxers)
                Engine.AddPrefab("Characters/" + boxer, () => Model(boxer));
            Engine.AddPrefab("Multiplayer/NetworkPlayer", NetworkPlayer);
            Engine.AddPrefab(StoreOverlay.PrefabResourcePath, StoreRig);
        }

        /// <summary>The boot scene: the services that live for the whole session.</summary>
        static void Boot()
        {
            var services = new GameObject("Boot");
            services.AddComponent<UIStateService>();
            services.AddComponent<PlayerCharacterService>();
            services.AddComponent<SyraNoAccount>();
            services.AddComponent<BoxerOwnership>();
            services.AddComponent<MultiplayerSession>();
            // The route to the tour's target outlives each scene load, with the trail drawing it.
            services.AddComponent<WayfindingService>();
            services.AddComponent<FloorTrail>();
        }

        static void MainMenu()
        {
            var menu = new GameObject("MainMenu");
            var document = menu.AddComponent<UIDocument>();
            document.panelSettings = Resources.Load<PanelSettings>("UI/ScreenPanel");
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/MainMenu");
            document.sortingOrder = -10;
            Set(menu.AddComponent<MainMenuController>(), "seasonPromo", Resources.Load<SeasonPromo>("UI/SeasonPromo"));
        }

        /// <summary>What Netcode spawns for each player in a room (MultiplayerConfig.playerPrefab).</summary>
        static GameObject NetworkPlayer()
        {
            var player = new GameObject("NetworkPlayer");
            player.AddComponent<NetworkObject>();
            player.AddComponent<NetworkPlayerLink>();
            player.AddComponent<NetworkTransform>().AuthorityMode = NetworkTransform.AuthorityModes.Owner;
            return player;
        }

        /// <summary>The shop the store overlay puts over any scene: its view, sounds and the store's address.</summary>
        static GameObject StoreRig()
        {
            var rig = new GameObject("StoreRig");
            var document = rig.AddComponent<UIDocument>();
            document.panelSettings = Resources.Load<PanelSettings>("UI/ScreenPanel");
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>("Storefront/StorefrontShop");
            rig.AddComponent<AudioSource>();
            var shop = rig.AddComponent<StorefrontShopController>();
            Set(shop, "catalogJson", Resources.Load<TextAsset>("Storefront/Catalog"));
            Set(shop, "commerceBaseUrl", "https://localhost:5443/norberia");
            return rig;
        }

        /// <summary>A boxer's model as its import makes it: a root with its Animator and humanoid avatar, a body,
        /// and a Mixamo skeleton down to the hands, posed in its guard.</summary>
        static GameObject Model(string name)
        {
            var model = new GameObject(name);
            model.AddComponent<Animator>().avatar = AnimationAssets.CreateAvatar(name + "Avatar");
            var body = new GameObject(name + "_Body");
            body.transform.SetParent(model.transform, false);
            body.AddComponent<SkinnedMeshRenderer>();
            // Head and both hands hang straight off the one spine bone. A Mixamo skeleton has
            // Spine1, Spine2 and Neck, plus shoulder, arm and forearm bones, between them. The
            // Rig.Spine path finds the hands here only because of this flat layout.
            var hips = Bone("mixamorig:Hips", model.transform, new Vector3(0f, 1f, 0f));
            var spine = Bone("mixamorig:Spine", hips, new Vector3(0f, 0.3f, 0f));
            Bone("mixamorig:Head", spine, new Vector3(0f, 0.35f, 0f));
            Bone("mixamorig:LeftHand", spine, Rig.LeftGuard);
            Bone("mixamorig:RightHand", spine, Rig.RightGuard);
            return model;
        }

        static Transform Bone(string name, Transform parent, Vector3 localPosition)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = localPosition;
            return bone;
        }

        /// <summary>Sets a serialized field (the component's own or a base class's), as the scene file would.</summary>
        public static void Set(Object component, string field, object value)
        {
            FieldInfo found = null;
            for (var type = component.GetType(); found == null; type = type.BaseType)
                found = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            found.SetValue(component, value);
        }
    }
}
