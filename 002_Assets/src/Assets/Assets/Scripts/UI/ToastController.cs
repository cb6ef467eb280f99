/*
 * Shows one HUD toast at a time. The static Post call reaches the single live instance, whose Bind
 * must first find the toast element and its label under a HUD root. Each post sets the text and
 * variant class, unhides the element and restarts a timer coroutine that fades it out and then
 * hides it, counted in real time so a zero timeScale doesn't stall it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// Single toast notification on the HUD. Supports variants via CSS classes and hides itself after a delay.
    /// </summary>
    public sealed class ToastController : MonoBehaviour
    {
        VisualElement toast;
        Label message;
        Coroutine hideRoutine;

        public static ToastController Instance { get; private set; }

        void Awake()
        {
            // A duplicate destroys only this component, not its GameObject, and the first instance
            // stays registered.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        internal void Bind(VisualElement hudRoot)
        {
            toast = hudRoot?.Q<VisualElement>("toast");
            message = hudRoot?.Q<Label>("toast-message");
        }

        public static void Post(string text, float seconds = 3f, string variant = null)
        {
            // Does nothing when no instance exists, or when Bind found no "toast" element.
            Instance?.PostInternal(text, seconds, variant);
        }

        void PostInternal(string text, float seconds, string variant)
        {
            if (toast == null)
                return;

            if (message != null)
                message.text = text;

            // Only these two variant classes are cleared before the new variant is added.
            toast.RemoveFromClassList("cb-toast--danger");
            toast.RemoveFromClassList("cb-toast--ok");
            if (!string.IsNullOrEmpty(variant))
                toast.AddToClassList(variant);
            toast.RemoveFromClassList("cb-hidden");
            toast.RemoveFromClassList("hud-fade--out");
            // Stopping the earlier timer restarts the full delay: posting 2 s into a 3 s toast
            // keeps it shown until about 5 s.
            if (hideRoutine != null)
                StopCoroutine(hideRoutine);
            hideRoutine = StartCoroutine(HideAfter(seconds));
        }

        IEnumerator HideAfter(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            toast.AddToClassList("hud-fade--out");
            // The 0.2 s gap gives the fade class time to play before the element is hidden.
            yield return new WaitForSecondsRealtime(0.2f);
            toast.AddToClassList("cb-hidden");
            hideRoutine = null;
        }
    }
}
