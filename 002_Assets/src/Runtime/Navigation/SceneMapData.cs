using System;
using UnityEngine;

namespace Eltedor.Navigation
{
    // A scene's floor plan for the map: its named zones, its doorways to other scenes, and the height range its
    // floors span.
    [CreateAssetMenu(menuName = "Eltedor/Scene Map Data", fileName = "SceneMapData")]
    public sealed class SceneMapData : ScriptableObject
    {
        // An area of the plan, picked by its label; routes end at its anchor on the floor.
        [Serializable]
        public sealed class Zone
        {
            /// <summary>
            /// The label names the zone to pick; anchor is the world point on its floor where
            /// routes end.
            /// </summary>
            public string label;
            public Vector3 anchor;
        }

        // A doorway on the plan and the scene it opens onto.
        [Serializable]
        public sealed class Door
        {
            public string label;
            public string targetScene;
        }

        /// <summary>
        /// The world heights bounding the scene's floors.
        /// </summary>
        public float minY;
        public float maxY;
    }
}
