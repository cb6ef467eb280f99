/*
 * Drives the main menu's UI document. Awake sets up a two-dimensional audio source routed to the
 * shared UI mixer group. OnEnable looks up named elements, binds the navigation buttons, adds
 * hover sounds, applies the backdrop and starts the promo carousel. The navigation buttons are
 * wrapped so that a click sound plays before their action. The promo carousel, ShowSlide and the
 * promo call-to-action handler all share slideIndex, so a click always uses the slide on screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// Drives the main menu: promo hero, main navigation, backdrop, hover and
    /// click audio through the shared audio mixer.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class MainMenuController : MonoBehaviour
    {
        [Header("Scenes")]
        [SerializeField] private string gameplaySceneName = "LobbyScene";
        [SerializeField] private string storefrontSceneName = "StorefrontScene";

        [Header("Promo")]
        [SerializeField] private SeasonPromo seasonPromo;
        /// <summary>
        /// Fallback hold time, used only when the promo asset is missing or its own duration is 0.1
        /// seconds or less.
        /// </summary>
        [SerializeField] private float slideDuration = 6f;

        [Header("Audio")]
        [SerializeField] private AudioClip hoverSound;
        [SerializeField] private AudioClip clickSound;

        private UIDocument document;
        private AudioSource audioSource;

        private VisualElement backdrop;

        private Label promoHeadline;
        private Label promoBody;
        private VisualElement promoArt;
        private Button promoCta;
        private VisualElement promoIndicators;
        private readonly List<VisualElement> indicators = new();
        private Coroutine carousel;
        /// <summary>
        /// ShowSlide keeps this in the range 0 to SlideCount minus 1. The promo button reads it
        /// when clicked, not when bound.
        /// </summary>
        private int slideIndex;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        private void Awake()
        {
            document = GetComponent<UIDocument>();
            audioSource = GetComponent<AudioSource>();
            // With no AudioSource on the object, one is added that does not play on awake and has
            // no spatial falloff.
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.spatialBlend = 0f;
            }

            var state = UIStateService.Instance;
            // Without the state service, its assets or the UI group, the source keeps its default
            // output.
            if (audioSource != null && state != null && state.Assets != null && state.Assets.uiGroup != null)
            {
                audioSource.outputAudioMixerGroup = state.Assets.uiGroup;
            }
        }

        private void OnEnable()
        {
            var root = document.rootVisualElement;
            // Without a root element nothing is bound and the carousel never starts.
            if (root == null)
            {
                return;
            }

            backdrop = root.Q<VisualElement>("menu-backdrop");
            ApplyBackdrop();

            BindRow(root, "btn-start", EnterGym);
            BindRow(root, "btn-storefront", () => Travel(storefrontSceneName));
            BindRow(root, "btn-settings", () => SettingsScreenController.Instance?.Open(SettingsTab.Video));
            BindRow(root, "btn-exit", ConfirmExit);

            promoHeadline = root.Q<Label>("promo-headline");
            promoBody = root.Q<Label>("promo-body");
            promoArt = root.Q<VisualElement>("promo-art");
            promoCta = root.Q<Button>("promo-cta");
            // ShowSlide disables this button when the current slide lacks a label or scene name,
            // so a click reaches here only with a usable scene.
            BindRow(root, "promo-cta", () => Travel(seasonPromo.slides[slideIndex].ctaSceneName));
            promoIndicators = root.Q<VisualElement>("promo-indicators");

            var build = root.Q<Label>("footer-build");
            if (build != null)
            {
                build.text = "REV " + Application.version;
            }

            // Pointer hover and focus both play the hover clip, so keyboard or gamepad moves get
            // the same cue as the mouse.
            root.Query<Button>().ForEach(button =>
            {
                button.RegisterCallback<PointerEnterEvent>(_ => Play(hoverSound));
                button.RegisterCallback<FocusInEvent>(_ => Play(hoverSound));
            });

            BuildIndicators();
            ShowSlide(0);
            root.Q<Button>("btn-start")?.Focus();

            // A single slide never needs cycling, so no coroutine runs.
            if (SlideCount > 1)
            {
                carousel = StartCoroutine(CycleCarousel());
            }
        }

        private void OnDisable()
        {
            // Clearing the handle lets the next OnEnable start a fresh coroutine.
            if (carousel != null)
            {
                StopCoroutine(carousel);
                carousel = null;
            }
        }

        /// <summary>
        /// This is zero when there is no promo asset or it has no slides array.
        /// </summary>
        private int SlideCount => seasonPromo?.slides?.Length ?? 0;

        // ------------------------------------------------------------------
        // Navigation
        // ------------------------------------------------------------------

        private void BindRow(VisualElement root, string name, System.Action action)
        {
            // A missing row is logged and skipped, so the menu still works with fewer rows.
            var button = root.Q<Button>(name);
            if (button == null)
            {
                Debug.LogWarning($"[UI] Main menu row '{name}' not found.");
                return;
            }

            button.clicked += () =>
            {
                Play(clickSound);
                action();
            };
        }

        private void ApplyBackdrop()
        {
            if (backdrop == null)
            {
                return;
            }

            var state = UIStateService.Instance;
            // When no menu art is set, the backdrop keeps whatever background its style gives it.
            var art = state?.Assets?.loadArtMenu;
            if (art != null)
            {
                backdrop.style.backgroundImage = new StyleBackground(art);
            }
        }

        private void EnterGym()
        {
            // The character picker is opened only if it exists and reports itself available.
            // Otherwise the scene is loaded directly.
            var picker = CharacterSelectScreen.Instance;
            if (picker != null && picker.IsAvailable)
            {
                picker.Open(gameplaySceneName);
                return;
            }

            Travel(gameplaySceneName);
        }

        private void Travel(string sceneName)
        {
            TransitionController.TravelTo(sceneName);
        }

        private void ConfirmExit()
        {
            // The game quits only from the confirm callback; cancelling just closes the modal.
            ModalController.Confirm(
                "EXIT GAME?",
                "Any unsaved session progress will be lost.",
                confirmLabel: "EXIT",
                cancelLabel: "STAY",
                onConfirm: () => { Application.Quit(); });
        }

        // ------------------------------------------------------------------
        // Promo carousel
        // ------------------------------------------------------------------

        private void BuildIndicators()
        {
            // Both the list and the container are cleared, so repeated calls never stack extra
            // dots. Each slide gets one dot.
            indicators.Clear();
            promoIndicators?.Clear();
            if (promoIndicators == null)
            {
                return;
            }

            for (var i = 0; i < SlideCount; i++)
            {
                var dot = new VisualElement();
                dot.AddToClassList("menu-indicator");
                promoIndicators.Add(dot);
                indicators.Add(dot);
            }
        }

        private void ShowSlide(int index)
        {
            if (SlideCount == 0)
            {
                return;
            }

            // This modulo also wraps negative values. With 3 slides, index -1 gives (-1 % 3) = -1,
            // plus 3 is 2, and 2 % 3 = 2. Index 3 gives 0.
            slideIndex = ((index % SlideCount) + SlideCount) % SlideCount;
            var slide = seasonPromo.slides[slideIndex];

            if (promoHeadline != null) promoHeadline.text = slide.headline;
            if (promoBody != null) promoBody.text = slide.body;
            // A slide without art leaves the previous slide's image in place.
            if (promoArt != null && slide.art != null)
            {
                promoArt.style.backgroundImage = new StyleBackground(slide.art);
            }

            if (promoCta != null)
            {
                // With no label, the button shows "LIVE NOW" and stays disabled.
                var hasCta = !string.IsNullOrEmpty(slide.ctaLabel);
                promoCta.text = hasCta ? slide.ctaLabel : "LIVE NOW";
                promoCta.SetEnabled(hasCta && !string.IsNullOrEmpty(slide.ctaSceneName));
            }

            for (var i = 0; i < indicators.Count; i++)
            {
                // Only the dot matching the shown slide gets the "on" class; all others lose it.
                indicators[i].EnableInClassList("menu-indicator--on", i == slideIndex);
            }
        }

        private IEnumerator CycleCarousel()
        {
            // The hold time is fixed once, when the coroutine starts. For example, a promo
            // duration of 0 with a field of 0.5 gives 1 second.
            var hold = seasonPromo != null && seasonPromo.slideDuration > 0.1f
                ? seasonPromo.slideDuration
                : Mathf.Max(1f, slideDuration);

            while (true)
            {
                // Real time keeps slides advancing even when the time scale is zero.
                yield return new WaitForSecondsRealtime(hold);
                ShowSlide(slideIndex + 1);
            }
        }

        // ------------------------------------------------------------------
        // Audio
        // ------------------------------------------------------------------

        private void Play(AudioClip clip)
        {
            // A missing clip or audio source makes this a silent no-op.
            if (clip != null && audioSource != null)
            {
                audioSource.PlayOneShot(clip);
            }
        }
    }
}
