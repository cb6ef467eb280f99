/*
 * Builds a stage under this component, loads the chosen boxer's model from Resources onto it, and
 * places a pivot in front of it at the entry's aim height and distance. Show replaces whatever was
 * on the stage but skips a repeat of the same id. The render texture is created in Awake and
 * released in OnDestroy.
 */
using System;
using Eltedor.Characters;
using UnityEngine;

namespace Eltedor.UI
{
    /// <summary>
    /// The boxer-select backdrop: the chosen boxer stood on a stage out of the level's
    /// sight, framed by the entry's aim height and distance, drawn into Texture for the
    /// screen to show.
    /// </summary>
    public sealed class CharacterPreviewStage : MonoBehaviour
    {
        /// <summary>
        /// World position of the stage; every preview model and the pivot hang off it.
        /// </summary>
        static readonly Vector3 StageOrigin = new Vector3(0f, -500f, 0f);

        Transform stageRoot;
        Transform pivot;
        GameObject shown;
        string shownId;

        public RenderTexture Texture { get; private set; }

        /// <summary>True while a boxer is being loaded onto the stage.</summary>
        public event Action<bool> LoadingChanged;

        void Awake()
        {
            // A 768 by 1024 portrait target with a 24-bit depth buffer.
            Texture = new RenderTexture(768, 1024, 24) { name = "CharacterPreview" };
            stageRoot = new GameObject("CharacterPreviewStage").transform;
            stageRoot.SetParent(transform, false);
            stageRoot.position = StageOrigin;
            pivot = new GameObject("PreviewCameraPivot").transform;
            pivot.SetParent(stageRoot, false);
        }

        void OnDestroy()
        {
            if (Texture == null) return;
            Texture.Release();
            Destroy(Texture);
            Texture = null;
        }

        public void Show(BoxerRosterEntry entry)
        {
            // The id comparison ignores case. A model that failed to load leaves shownId null, so
            // showing the same entry again retries the load.
            if (entry == null || string.Equals(entry.id, shownId, StringComparison.OrdinalIgnoreCase)) return;
            Clear();
            // Resources.Load blocks, so true and false are both raised within this one call.
            LoadingChanged?.Invoke(true);
            var model = Resources.Load<GameObject>(entry.resourcePath);
            if (model != null)
            {
                shown = Instantiate(model, stageRoot);
                shown.transform.localPosition = Vector3.zero;
                // Turned half round about Y so its front faces the pivot, which sits at negative
                // Z.
                shown.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                shownId = entry.id;
            }
            else
            {
                Debug.LogWarning($"[UI] No boxer model at Resources/{entry.resourcePath}.");
            }
            // The pivot is placed even when no model loaded, so the framing follows the entry
            // either way.
            pivot.localPosition = new Vector3(0f, entry.previewAimHeight, -entry.previewDistance);
            pivot.localRotation = Quaternion.identity;
            LoadingChanged?.Invoke(false);
        }

        public void Clear()
        {
            if (shown != null) Destroy(shown);
            shown = null;
            shownId = null;
        }
    }
}
