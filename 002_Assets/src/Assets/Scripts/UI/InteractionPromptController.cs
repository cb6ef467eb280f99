using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// One-liner prompt near trainers, the gym door and the interactables.
    ///
    /// Everything in a scene shares a single panel, so scenes never grow hand-drawn
    /// "press E" text of their own.
    ///
    /// Show/Hide is keyed on a requesting object, so only the object that claimed the
    /// panel can take it away.
    /// </summary>
    public sealed class InteractionPromptController : MonoBehaviour
    {
        VisualElement prompt;
        Label keyLabel;
        Label labelLabel;
        Object owner;

        public static InteractionPromptController Instance { get; private set; }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        internal void Bind(VisualElement hudRoot)
        {
            prompt = hudRoot?.Q<VisualElement>("prompt");
            keyLabel = hudRoot?.Q<Label>("prompt-key");
            labelLabel = hudRoot?.Q<Label>("prompt-label");
        }

        public static void Show(Object requester, string key, string label)
        {
            Instance?.ShowInternal(requester, key, label);
        }

        public static void Hide(Object requester)
        {
            Instance?.HideInternal(requester);
        }

        void ShowInternal(Object requester, string key, string label)
        {
            if (prompt == null)
                return;

            // Honour the toggle here rather than in every caller.
            var ui = UIStateService.Instance;
            if (ui != null && !ui.Settings.showInteractionPrompts)
            {
                HideInternal(owner);
                return;
            }

            owner = requester;

            if (keyLabel != null)
                keyLabel.text = string.IsNullOrEmpty(key) || key == "E" ? TrainingInput.KeyLabel("Interact", "E") : key.ToUpperInvariant();

            if (labelLabel != null)
                labelLabel.text = (label ?? string.Empty).ToUpperInvariant();

            prompt.RemoveFromClassList("cb-hidden");
            prompt.RemoveFromClassList("hud-fade--out");
        }

        void HideInternal(Object requester)
        {
            if (prompt == null)
                return;

            // A non-owner leaving a trigger they never claimed changes nothing.
            if (owner != null && requester != owner)
                return;

            owner = null;
            prompt.AddToClassList("hud-fade--out");
            prompt.AddToClassList("cb-hidden");
        }
    }
}
