/*
 * Base class for UI screens that open and close through UIStateService. Open and Close only push
 * or pop this screen on the service's claim and screen stacks. IsOpen changes only in the internal
 * Show and Hide. OnCovered and OnRevealed save focus and restore it around another screen.
 */
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    public abstract class UiScreen : MonoBehaviour, IUiClaimant
    {
        Focusable rememberedFocus;

        public abstract UiClaimPriority Priority { get; }

        public virtual bool BlocksGameplay => true;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Returns false when closed, so a cancel is reported as not handled here.
        /// </summary>
        public virtual bool HandleCancel()
        {
            if (!IsOpen) return false;
            Close();
            return true;
        }

        public virtual void Open()
        {
            // Open doesn't set IsOpen itself, so without a UIStateService instance nothing happens
            // and the screen stays closed.
            if (IsOpen) return;
            // The claim is pushed before the screen, and Close undoes them in the reverse order.
            UIStateService.Instance?.PushClaim(this);
            UIStateService.Instance?.PushScreen(this);
        }

        public virtual void Close()
        {
            if (!IsOpen) return;
            UIStateService.Instance?.PopScreen(this);
            UIStateService.Instance?.RemoveClaim(this);
        }

        internal void Show()
        {
            // IsOpen is set before OnShown, so overrides already see the screen as open, and focus
            // moves only after they have run.
            IsOpen = true;
            if (Root != null) Root.RemoveFromClassList("cb-hidden");
            OnShown();
            FocusFirst();
        }

        internal void Hide()
        {
            IsOpen = false;
            // Hiding only adds the "cb-hidden" class, so the element stays in the visual tree.
            if (Root != null) Root.AddToClassList("cb-hidden");
            OnHidden();
        }

        internal void OnCovered()
        {
            // Gives null if the root has no panel yet, and OnRevealed then falls back to
            // FirstFocus.
            rememberedFocus = Root?.panel?.focusController?.focusedElement;
        }

        internal void OnRevealed()
        {
            if (rememberedFocus != null)
            {
                rememberedFocus.Focus();
                // Cleared after use, so a later reveal doesn't refocus a stale element.
                rememberedFocus = null;
            }
            else
            {
                FocusFirst();
            }
        }

        protected abstract Focusable FirstFocus { get; }

        protected abstract VisualElement Root { get; }

        protected void FocusFirst()
        {
            // A null FirstFocus leaves focus where it was.
            FirstFocus?.Focus();
        }

        protected virtual void OnShown() { }
        protected virtual void OnHidden() { }
    }
}
