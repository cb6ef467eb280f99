/*
 * Drives a suggestion-box panel whose elements are found by name in the UIDocument tree. Bind
 * wires the tabs, text field and buttons and hides the root; Open binds if needed, shows the
 * panel, fills the sender line and resets the form through ShowForm. RefreshCount enables the send
 * button from the trimmed length and the sending state, and Send submits the category, trimmed
 * text, active scene name and Application.version, then swaps to the done view on success. The
 * sending token is shared by Send, IsSending, RefreshCount and OnDisable, which cancels it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Eltedor.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Eltedor.Feedback
{
    /// The suggestion-box screen, built on this object's UIDocument. It has a
    /// row of category tabs, a message field and a send button, then a "sent"
    /// card.
    ///
    /// The only network call is SyraNoApi.SubmitFeedbackAsync, and it runs
    /// only from the player's click. A rejected note leaves the composed
    /// text in the box, so the player can retry without retyping it.
    [RequireComponent(typeof(UIDocument))]
    public sealed class SuggestionBoxScreen : MonoBehaviour
    {
        /// <summary>
        /// Both limits apply to trimmed text: "  hi  " trims to 2 characters, so the button stays
        /// disabled and Send returns early.
        /// </summary>
        public const int MinLength = 3;
        public const int MaxLength = 1000;

        /// Order is the order the tabs sit in.
        public static readonly (string id, string label)[] Categories =
        {
            ("suggestion", "SUGGESTION"),
            ("bug", "BUG REPORT"),
            ("other", "OTHER"),
        };

        public event Action Closed;
        public bool IsOpen { get; private set; }
        public bool IsSending => sending != null;
        public string Category => category;

        private readonly Dictionary<string, Button> tabs = new Dictionary<string, Button>();

        private VisualElement root;
        private VisualElement formView;
        private VisualElement doneView;
        private TextField message;
        private Label count;
        private Label status;
        private Label signedAs;
        private Button send;
        /// <summary>
        /// Starts on the first tab's id and survives reopening, because ShowForm reapplies it
        /// rather than resetting it.
        /// </summary>
        private string category = Categories[0].id;
        /// <summary>
        /// Non-null only while a submit is running; IsSending reads it and OnDisable cancels it.
        /// </summary>
        private CancellationTokenSource sending;
        private bool bound;

        private void OnEnable()
        {
            Bind();
        }

        /// Disabling the screen cancels an in-flight send.
        private void OnDisable()
        {
            sending?.Cancel();
            bound = false;
        }

        private void Bind()
        {
            var document = GetComponent<UIDocument>();
            var tree = document != null ? document.rootVisualElement : null;
            // If the tree is not ready yet, nothing is wired and bound stays false, so a later
            // Open can try again.
            if (tree == null || bound)
            {
                return;
            }

            root = tree.Q("sbox-root");
            // On this early return every other field stays null, and Open then stops at its own
            // root check.
            if (root == null)
            {
                Debug.LogError("[Feedback] Suggestion box UXML is missing sbox-root.", this);
                return;
            }

            formView = tree.Q("sbox-form");
            doneView = tree.Q("sbox-done");
            message = tree.Q<TextField>("sbox-message");
            count = tree.Q<Label>("sbox-count");
            status = tree.Q<Label>("sbox-status");
            signedAs = tree.Q<Label>("sbox-signed-as");
            send = tree.Q<Button>("sbox-send");

            foreach (var entry in Categories)
            {
                var tab = tree.Q<Button>("sbox-tab-" + entry.id);
                if (tab == null)
                {
                    continue;
                }
                // Copied into a local so each click handler captures its own tab's id.
                var id = entry.id;
                // Tabs missing from the UXML are skipped, and SetCategory only highlights the tabs
                // found here.
                tabs[id] = tab;
                tab.clicked += () => SetCategory(id);
            }

            // maxLength caps typed input and paste alike; the Trim in Send
            // keeps pasted whitespace from counting toward the floor.
            message.maxLength = MaxLength;
            message.multiline = true;
            message.selectAllOnFocus = false;
            message.selectAllOnMouseUp = false;
            // Every edit recounts and re-decides whether the send button is enabled.
            message.RegisterValueChangedCallback(_ => RefreshCount());

            send.clicked += Send;
            tree.Q<Button>("sbox-close").clicked += Close;
            tree.Q<Button>("sbox-again").clicked += ShowForm;
            tree.Q<Button>("sbox-done-close").clicked += Close;

            // The screen starts hidden until Open is called.
            root.AddToClassList("sbox-hidden");
            bound = true;
        }

        public void Open()
        {
            Bind();
            if (root == null)
            {
                return;
            }
            IsOpen = true;
            root.RemoveFromClassList("sbox-hidden");

            // The note carries the player's handle when they are signed in.
            var account = SyraNoAccount.Instance;
            // The note is labelled anonymous unless the player is signed in with a non-empty
            // handle.
            signedAs.text = account != null && account.IsSignedIn && !string.IsNullOrEmpty(account.Handle)
                ? "SENDING AS " + account.Handle.ToUpperInvariant()
                : "SENDING ANONYMOUSLY - SIGN IN TO SYRANO TO PUT YOUR NAME ON IT";
            ShowForm();
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            IsOpen = false;
            root?.AddToClassList("sbox-hidden");
            Closed?.Invoke();
        }

        public void SetCategory(string id)
        {
            category = id;
            foreach (var pair in tabs)
            {
                // Only the tab whose key equals id gets the highlight class; an unknown id still
                // becomes the category, with no tab highlighted.
                pair.Value.EnableInClassList("sbox-tab--on", pair.Key == id);
            }
        }

        public void SetMessage(string text)
        {
            // Null becomes an empty string; a changed value fires the change callback, which
            // recounts.
            message.value = text ?? "";
        }

        private void ShowForm()
        {
            formView.RemoveFromClassList("sbox-hidden");
            doneView.AddToClassList("sbox-hidden");
            SetCategory(category);
            SetStatus("");
            RefreshCount();

            // Land the caret: the player is here to type. One frame later, so
            // the click that opened the screen cannot immediately take the
            // focus again.
            message.schedule.Execute(() => message.Focus()).StartingIn(16);
        }

        private void RefreshCount()
        {
            // For example, "  abc " trims to 3, so the label reads "3 / 1000" and sending is
            // allowed.
            var length = (message.value ?? "").Trim().Length;
            count.text = $"{length} / {MaxLength}";
            // Disabled while a send runs, so a second click cannot start another request.
            send.SetEnabled(!IsSending && length >= MinLength);
        }

        public async void Send()
        {
            var text = (message.value ?? "").Trim();
            var account = SyraNoAccount.Instance;
            // This repeats the button's own checks, because Send is public and can be called
            // without the button.
            if (IsSending || text.Length < MinLength)
            {
                return;
            }
            if (account == null || account.Api == null)
            {
                SetStatus("SYRANO ISN'T CONFIGURED IN THIS BUILD.", error: true);
                return;
            }

            // Each send gets a fresh token, which is stored so OnDisable can cancel this request.
            var cts = new CancellationTokenSource();
            sending = cts;
            send.text = "SENDING...";
            // IsSending is now true, so this recount disables the button during the request.
            RefreshCount();
            SetStatus("");

            try
            {
                // The active scene name and the app version go along with the note.
                await account.Api.SubmitFeedbackAsync(
                    category, text, SceneManager.GetActiveScene().name, Application.version, cts.Token);
                // The text is cleared only after a successful submit; this also recounts it to 0.
                message.value = "";
                formView.AddToClassList("sbox-hidden");
                doneView.RemoveFromClassList("sbox-hidden");
            }
            catch (OperationCanceledException)
            {
                // The screen was disabled mid-send; nothing to report.
            }
            catch (SyraNoApiException exception)
            {
                Debug.LogWarning($"[Feedback] Suggestion not sent ({exception.Status} {exception.Code}).");
                SetStatus(exception.Code switch
                {
                    "rate_limited" => "THAT'S A LOT OF NOTES - TRY AGAIN IN A FEW MINUTES.",
                    "invalid_body" => $"WRITE BETWEEN {MinLength} AND {MaxLength} CHARACTERS.",
                    "network" => "COULDN'T REACH SYRANO. YOUR NOTE IS KEPT - TRY AGAIN.",
                    _ => "SOMETHING WENT WRONG. YOUR NOTE IS KEPT - TRY AGAIN.",
                }, error: true);
            }
            finally
            {
                // The field is cleared only if it still holds this send's token.
                if (sending == cts)
                {
                    sending = null;
                }
                cts.Dispose();
                if (send != null)
                {
                    // Restores the label and re-enables the button if the kept text still meets
                    // the minimum.
                    send.text = "SEND";
                    RefreshCount();
                }
            }
        }

        private void SetStatus(string text, bool error = false)
        {
            status.text = text;
            // The error class is switched off for plain messages, so clearing the status with ""
            // also removes the error styling.
            status.EnableInClassList("sbox-status--error", error);
        }
    }
}
