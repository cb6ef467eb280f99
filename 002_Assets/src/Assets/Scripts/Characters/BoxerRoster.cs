using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Characters
{
    /// One boxer's identity on the roster.
    [Serializable]
    public sealed class BoxerRosterEntry
    {
        /// Stable key written to the profile on disk. Never localise or
        /// prettify this.
        [Tooltip("Stable key written to the profile on disk. Never localise or prettify this.")]
        public string id = "Adam";

        /// Signage code for the roster row, e.g. "SB-01".
        [Tooltip("Signage code for the roster row, e.g. \"SB-01\".")]
        public string code = "SB-01";

        /// Shown on the row and above the blurb. Uppercased for display.
        [Tooltip("Shown on the row and above the blurb. Uppercased for display.")]
        public string displayName = "Adam";

        public string stance = "Orthodox";

        public string weightClass = "Heavyweight";

        /// One line of the zine voice. The only place on this screen that
        /// voice is used.
        [TextArea(2, 4)]
        [Tooltip("One line of the zine voice. The only place on this screen that voice is used.")]
        public string blurb = "";

        /// Path under a Resources folder, without extension, e.g.
        /// "Characters/Adam".
        [Tooltip("Path under a Resources folder, without extension, e.g. \"Characters/Adam\".")]
        public string resourcePath = "Characters/Adam";

        /// Vertical offset of the camera's aim, in metres above the
        /// character's feet.
        [Tooltip("Vertical offset of the camera's aim, in metres above the character's feet.")]
        public float previewAimHeight = 1.25f;

        /// Camera distance in metres. Taller characters need a little more.
        [Tooltip("Camera distance in metres. Taller characters need a little more.")]
        public float previewDistance = 2.4f;

        /// Locked until bought (BoxerOwnership). The four stock boxers are
        /// free.
        [Tooltip("Locked until bought on boxer-store.example (BoxerOwnership). The four stock boxers are free.")]
        public bool requiresPurchase;

        /// Store asset slug of this boxer's listing. Empty where there is no
        /// listing.
        [Tooltip("boxer-store.example asset slug of this boxer's $1 listing, e.g. \"syrano-boxer-sample\".")]
        public string storeSlug = "";

        public string DisplayNameUpper
        {
            get
            {
                return string.IsNullOrWhiteSpace(displayName) ? id.ToUpperInvariant() : displayName.ToUpperInvariant();
            }
        }

        public string SubtitleUpper => $"{stance} / {weightClass}".ToUpperInvariant();
    }

    /// The boxers, in roster order.
    [CreateAssetMenu(menuName = "Eltedor/Boxer Roster", fileName = "BoxerRoster")]
    public sealed class BoxerRoster : ScriptableObject
    {
        [SerializeField] private List<BoxerRosterEntry> entries = new List<BoxerRosterEntry>();

        [Header("Preview")]
        [Tooltip("Controller driven on the preview stage. XBot_BoxerTraining is the right one: every rig is Humanoid so " +
                 "it retargets onto all four, and its Locomotion1D blend tree at speed 0 is the standing idle.")]
        [SerializeField] private RuntimeAnimatorController previewController;

        public RuntimeAnimatorController PreviewController => previewController;

        public IReadOnlyList<BoxerRosterEntry> Entries => entries;
        public int Count => entries.Count;

        public BoxerRosterEntry this[int index]
        {
            get
            {
                if (index < 0 || index >= entries.Count)
                {
                    return null;
                }
                return entries[index];
            }
        }

        public IReadOnlyList<string> Ids()
        {
            var ids = new List<string>(entries.Count);
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null && !string.IsNullOrWhiteSpace(entries[i].id))
                {
                    ids.Add(entries[i].id);
                }
            }
            return ids;
        }

        public BoxerRosterEntry Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null && string.Equals(entries[i].id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return entries[i];
                }
            }
            return null;
        }

        public int IndexOf(string id)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null && string.Equals(entries[i].id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
