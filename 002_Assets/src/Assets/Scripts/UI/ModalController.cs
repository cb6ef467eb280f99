/*
 * Shows a single confirmation dialog with a title, a body and two buttons, and runs a callback
 * only when the player accepts. The static Confirm call goes to Show, which stores the callback,
 * fills in the texts, reveals the root, pushes a UI claim and focuses cancel. Both Accept and
 * Dismiss go through HideInternal, which hides the root, clears the callback and removes the
 * claim. Accept copies the callback before hiding, so it runs after the modal has closed.
 */
using System;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// The one place the game asks "are you sure?".
    ///
    /// Claims BlocksGameplay, so gameplay input cannot act for the player while the
    /// prompt is up.
    /// </summary>
    public sealed class ModalController : MonoBehaviour, IUiClaimant
    {
        /// <summary>
        /// A single live instance: a later duplicate removes itself in Awake.
        /// </summary>
        static public ModalController Instance { get; private set; }
        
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

        VisualElement root;
        Label title;
        Label body;
        Button confirmButton;
        Button cancelButton;
        
        /// <summary>
        /// Held only while the dialog is open; HideInternal clears it so an old answer cannot fire
        /// later.
        /// </summary>
        Action onConfirm;

        public UiClaimPriority Priority => UiClaimPriority.Modal;
        public bool BlocksGameplay => IsOpen;
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Without the document, root stays null and Show ignores every request, so no callback
        /// ever runs.
        /// </summary>
        internal void Bind(VisualElement overlayRoot, UiRigAssets assets)
        {
            if (assets == null || assets.modalDocument == null)
            {
                Debug.LogWarning("[UI] No modal document; confirmations will fall through.");
                return;
            }

            assets.modalDocument.CloneTree(overlayRoot);

            root = overlayRoot.Q<VisualElement>("modal-root");
            title = overlayRoot.Q<Label>("modal-title");
            body = overlayRoot.Q<Label>("modal-body");
            confirmButton = overlayRoot.Q<Button>("modal-confirm");
            cancelButton = overlayRoot.Q<Button>("modal-cancel");

            if (confirmButton != null) confirmButton.clicked += Accept;
            if (cancelButton != null) cancelButton.clicked += Dismiss;
        }

        /// <summary>
        /// Ask a question. Escape and the cancel button dismiss without calling onConfirm.
        /// </summary>
        static public void Confirm(string titleText, string bodyText, string confirmLabel, string cancelLabel, Action onConfirm)
        {
            // With no instance, nothing is shown and onConfirm is never invoked.
            Instance?.Show(titleText, bodyText, confirmLabel, cancelLabel, onConfirm);
        }

        void Show(string titleText, string bodyText, string confirmLabel, string cancelLabel, Action confirmed)
        {
            if (root == null)
            {
                Debug.LogWarning("[UI] Confirmation requested with no modal bound; ignoring.");
                return;
            }

            // A Show while already open replaces the pending callback with the new one.
            onConfirm = confirmed;
            
            if (title != null) title.text = titleText;
            if (body != null) body.text = bodyText;
            
            if (confirmButton != null) confirmButton.text = confirmLabel;
            if (cancelButton != null) cancelButton.text = cancelLabel;

            IsOpen = true;
            root.RemoveFromClassList("cb-hidden");
            UIStateService.Instance?.PushClaim(this);
            UIStateService.Instance?.Audio?.Open();
            
            // Cancel is the focused button: something a player backs into with a stray
            // Enter should default to the safe answer.
            cancelButton?.Focus();
        }

        /// <summary>
        /// Escape counts as a dismissal: the callback is dropped and the back sound plays.
        /// </summary>
        public bool HandleCancel()
        {
            if (!IsOpen)
                return false;

            Dismiss();
            return true;
        }

        void Accept()
        {
            // Copied first because HideInternal nulls the field; invoking it afterwards lets the
            // callback open another confirmation without it being hidden at once.
            var callback = onConfirm;
            HideInternal();
            UIStateService.Instance?.Audio?.Confirm();
            callback?.Invoke();
        }

        void Dismiss()
        {
            HideInternal();
            UIStateService.Instance?.Audio?.Back();
        }

        void HideInternal()
        {
            // A repeated hide does nothing, so the claim is removed only once.
            if (!IsOpen)
                return;

            IsOpen = false;
            onConfirm = null;
            root?.AddToClassList("cb-hidden");
            UIStateService.Instance?.RemoveClaim(this);
        }
    }
}
