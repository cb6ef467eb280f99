/*
 * Moves the player between scenes behind a loading layer cloned onto the overlay. TravelTo is the
 * static entry point: it refuses while IsBusy, records the departure and hands the work to a
 * coroutine on the single instance. That coroutine raises TravelStarting, shows the destination
 * art, loads the scene asynchronously and hides the layer one frame after the load. Without an
 * instance, the scene loads at once with no loading layer.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// Travel between scenes behind the loading screen. TravelTo raises TravelStarting,
    /// shows the loading layer with the destination's art, loads the scene and clears
    /// IsBusy once it is in.
    /// </summary>
    public sealed class TransitionController : MonoBehaviour
    {
        static TransitionController instance;

        VisualElement root;
        VisualElement art;
        Label destinationLabel;
        UiRigAssets assets;

        /// <summary>
        /// Stays true for the whole coroutine, so a second TravelTo is ignored while a load is
        /// running.
        /// </summary>
        public static bool IsBusy { get; private set; }

        /// <summary>Raised with the destination scene before anything is unloaded.</summary>
        public static event Action<string> TravelStarting;

        void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this)
            {
                // IsBusy is cleared here too, because a destroyed component's coroutine stops and
                // could never reset it.
                instance = null;
                IsBusy = false;
            }
        }

        internal void Bind(VisualElement layerRoot, UiRigAssets rigAssets)
        {
            assets = rigAssets;
            if (assets == null || assets.transitionDocument == null) return;
            assets.transitionDocument.CloneTree(layerRoot);
            root = layerRoot.Q<VisualElement>("transition-root");
            art = layerRoot.Q<VisualElement>("transition-art");
            destinationLabel = layerRoot.Q<Label>("transition-destination");
            root?.AddToClassList("cb-hidden");
        }

        public static void TravelTo(string sceneName)
        {
            if (IsBusy || string.IsNullOrEmpty(sceneName)) return;
            SceneArrival.RecordDeparture(SceneManager.GetActiveScene().name);
            if (instance == null)
            {
                // No UI rig: travel without a loading screen.
                TravelStarting?.Invoke(sceneName);
                SceneManager.LoadScene(sceneName);
                return;
            }
            // The coroutine runs on the instance, so it lasts only as long as that component does.
            instance.StartCoroutine(instance.Travel(sceneName));
        }

        IEnumerator Travel(string sceneName)
        {
            IsBusy = true;
            TravelStarting?.Invoke(sceneName);

            if (root != null)
            {
                Texture2D backdrop = assets.LoadArtFor(sceneName);
                if (art != null && backdrop != null) art.style.backgroundImage = new StyleBackground(backdrop);
                if (destinationLabel != null) destinationLabel.text = "LOADING";
                root.RemoveFromClassList("cb-hidden");
            }

            // A null operation skips both waits, and the layer is hidden again at once.
            AsyncOperation load = SceneManager.LoadSceneAsync(sceneName);
            if (load != null)
            {
                yield return load;
                // One frame for the new scene's Start before the curtain lifts.
                yield return null;
            }

            root?.AddToClassList("cb-hidden");
            IsBusy = false;
        }

        /// <summary>
        /// Runs before the first scene loads. It clears statics that would otherwise carry over
        /// between editor play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            IsBusy = false;
            TravelStarting = null;
        }
    }
}
