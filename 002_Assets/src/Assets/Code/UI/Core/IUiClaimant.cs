namespace Eltedor.UI.Core
{
    /// <summary>
    /// Anything that takes the screen or the player's input for a while: a menu, a
    /// modal, a station. Claims are held by UIStateService, which routes Cancel to
    /// them and locks gameplay while one of them blocks it.
    /// </summary>
    public interface IUiClaimant
    {
        UiClaimPriority Priority { get; }
        bool BlocksGameplay { get; }

        /// <summary>Escape / Cancel. True when the claimant used it.</summary>
        bool HandleCancel();
    }

    /// <summary>How far up the UI a claim sits. 10 is the plain HUD level, where
    /// training happens; anything above it holds the screen.</summary>
    public enum UiClaimPriority
    {
        TrainingMode = 10,
        StationInteract = 10,
        NormalGameplayWindow = 15,
        Overlay = 18,
        Kiosk = 20,
        Menu = 22,
        RoundModal = 25,
        Online = 28,
        Modal = 30,
    }
}
