using System.Threading;
using Eltedor.UI;
using UnityEngine.UIElements;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// Who you're signed in as, and the account actions: sign in, pick or change the name, and
    /// sign out.
    /// </summary>
    public sealed class AccountSettingsPage
    {
        readonly Label status;
        readonly Label note;
        readonly Button signIn;
        readonly Button changeHandle;
        readonly Button signOut;

        SyraNoAccount subscribed;
        bool busy;

        public AccountSettingsPage(VisualElement page)
        {
            status = page.Q<Label>("account-status");
            note = page.Q<Label>("account-note");
            signIn = page.Q<Button>("btn-account-sign-in");
            changeHandle = page.Q<Button>("btn-account-handle");
            signOut = page.Q<Button>("btn-account-sign-out");

            // The note is the longest single line on the page and must wrap, not clip.
            if (note != null)
            {
                note.style.whiteSpace = WhiteSpace.Normal;
            }

            if (signIn != null)
            {
                signIn.clicked += () =>
                    OnlineGateScreen.Instance?.OpenFromSettings(OnlineGateScreen.SettingsAction.SignIn);
            }

            if (changeHandle != null)
            {
                changeHandle.clicked += () =>
                    OnlineGateScreen.Instance?.OpenFromSettings(OnlineGateScreen.SettingsAction.ChangeHandle);
            }

            if (signOut != null)
            {
                signOut.clicked += SignOut;
            }
        }

        /// <summary>Redraw, and bring the card up to date if we have a session to ask.</summary>
        public void Refresh()
        {
            Render();

            SyraNoAccount account = SyraNoAccount.Instance;
            if (account != null && account.IsSignedIn && !busy)
            {
                _ = account.RefreshAsync(CancellationToken.None);
            }
        }

        void Render()
        {
            // Resubscribing here because this page can be constructed before the account service
            // has finished its own async start-up, and Awake order between the two is not promised.
            SyraNoAccount account = SyraNoAccount.Instance;
            if (account != subscribed)
            {
                if (subscribed != null) subscribed.Changed -= Render;
                subscribed = account;
                if (account != null) account.Changed += Render;
            }

            if (status == null)
            {
                return;
            }

            if (account == null || account.Config == null || !account.Config.enabled || account.Api == null)
            {
                status.text = "Online play isn't available in this build.";
                note.text = string.Empty;
                Show(false, false, false);
                return;
            }

            if (!account.IsSignedIn)
            {
                status.text = "Not signed in.";
                note.text = "Sign in with your SyraNo account to train alongside other boxers.";
                Show(true, false, false);
                return;
            }

            bool named = !string.IsNullOrEmpty(account.Handle);
            status.text = named ? $"Signed in as {account.Handle}" : "Signed in. You haven't picked a name yet.";

            // While the date of the next allowed name change is known, the button stays greyed out.
            changeHandle.text = named ? "CHANGE NAME" : "PICK NAME";
            System.DateTime? allowedAt = named ? account.HandleChangeAvailableAt : null;

            if (account.IsBanned)
            {
                note.text = "This account can't play online. You can still train solo.";
            }
            else if (allowedAt.HasValue)
            {
                note.text = $"You can change your name again on {allowedAt.Value.ToLocalTime():d MMM yyyy}.";
            }
            else
            {
                note.text = "Your name shows above your head to other boxers.";
            }

            Show(false, true, true);
            changeHandle.SetEnabled(!busy && !account.IsBanned && !allowedAt.HasValue);
        }

        void Show(bool showSignIn, bool showHandle, bool showSignOut)
        {
            signIn.style.display = showSignIn ? DisplayStyle.Flex : DisplayStyle.None;
            changeHandle.style.display = showHandle ? DisplayStyle.Flex : DisplayStyle.None;
            signOut.style.display = showSignOut ? DisplayStyle.Flex : DisplayStyle.None;

            signIn.SetEnabled(!busy);
            signOut.SetEnabled(!busy);
        }

        async void SignOut()
        {
            SyraNoAccount account = SyraNoAccount.Instance;
            if (account == null || busy)
            {
                return;
            }

            busy = true;
            Render();
            try
            {
                await account.SignOutAsync();
            }
            finally
            {
                busy = false;
                Render();
            }
        }
    }
}
