/*
 * A ScriptableObject asset, made from the Eltedor/Anim Pack Library create menu, that keeps a
 * serialized list of animation clips. Each clip carries naming, a loop flag and per-clip numeric
 * metadata.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.AnimLab
{
    [CreateAssetMenu(menuName = "Eltedor/Anim Pack Library")]
    public sealed class AnimPackLibrary : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            public string name;
            public string pack;
            public string category;
            public AnimationClip clip;
            public bool loop;
            /// <summary>
            /// A new Entry starts with "main" here, and the other strings start null.
            /// </summary>
            public string tier = "main";
            public string root;
            public float duration;
            public Vector2 travel;
            public Vector2Int sourceFrames;
            public float footPenetration;
            public float stanceSlide;
            public float sourceStanceSlide;
            public int heldFramesRepaired;
            public string filter;
            public float loopSeamDeg;
        }

        /// <summary>
        /// The list is created up front, so code can add entries without checking for null first.
        /// </summary>
        public List<Entry> entries = new List<Entry>();
    }
}
