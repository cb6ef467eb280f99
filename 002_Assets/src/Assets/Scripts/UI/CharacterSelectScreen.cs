/*
 * Runs the boxer chooser shown before travelling to a scene. Bind clones the screen document,
 * builds one row per roster entry and hides the screen; when it returns early, root stays null, so
 * IsAvailable is false and Open does nothing. Open claims the UI state, previews the current
 * selection, or the first roster entry when there is no PlayerCharacterService, and focuses its
 * row. Clicking or focusing a row only changes pendingId and the card. Confirm either sends a
 * locked boxer to the store and stays open, or commits pendingId to PlayerCharacterService, closes
 * silently and travels to the destination given to Open.
 */
using System;
using System.Collections.Generic;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using Eltedor.Storefront;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// Boxer chooser, opened before entering the gym.
    ///
    /// The screen is deliberately thin. It owns navigation, a live preview and one
    /// action; PlayerCharacterService owns the selection.
    ///
    /// Claims BlocksGameplay so training input cannot start while choosing.
    /// </summary>
    public sealed class CharacterSelectScreen : MonoBehaviour, IUiClaimant
    {
        /// <summary>
        /// A single live instance: Awake keeps the first one, and a later duplicate removes itself.
        /// </summary>
        static public CharacterSelectScreen Instance { get; private set; }
        
        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // This destroys only the duplicate component, not its GameObject.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Handlers added in Bind and Open are removed here, so the stage and the service do
            // not call into a destroyed screen.
            if (stage != null) stage.LoadingChanged -= OnLoadingChanged;
            if (ownershipSource != null) ownershipSource.OwnershipChanged -= OnOwnershipChanged;
        }

        VisualElement root;
        VisualElement rosterList;
        VisualElement stagePanel;
        Label nameLabel;
        Label subtitleLabel;
        Label blurbLabel;
        Button cancelButton;
        Button confirmButton;

        BoxerRoster roster;
        CharacterPreviewStage stage;
        UiAudio audio;

        /// <summary>
        /// The boxer being previewed, which is not committed until Confirm calls Select.
        /// </summary>
        string pendingId;
        string destinationScene;
        string confirmText;
        /// <summary>
        /// Subscribed on the first Open that finds a service, and kept so OnDestroy unsubscribes
        /// from the same instance.
        /// </summary>
        PlayerCharacterService ownershipSource;

        public UiClaimPriority Priority => UiClaimPriority.Menu;
        public bool BlocksGameplay => IsOpen;
        public bool IsOpen { get; private set; }
        
        /// <summary>
        /// Whether this screen can open at all - the document is bound and the roster is
        /// populated.
        /// </summary>
        public bool IsAvailable => root != null && roster != null && roster.Count > 0;

        /// <summary>
        /// The roster is checked before the document is cloned, so an empty roster leaves nothing
        /// in the tree and the screen unbound.
        /// </summary>
        internal void Bind(VisualElement screenRoot, UiRigAssets assets, CharacterPreviewStage previewStage)
        {
            if (assets == null || assets.characterSelectDocument == null)
            {
                Debug.LogWarning("[UI] No character select document; ENTER GYM will travel straight to the gym.");
                return;
            }

            roster = assets.boxerRoster;
            if (roster == null || roster.Count == 0)
            {
                Debug.LogWarning("[UI] No boxer roster; ENTER GYM will travel straight to the gym. Run 'Tools/Eltedor/Characters/Build Selection Roster'.");
                return;
            }

            assets.characterSelectDocument.CloneTree(screenRoot);

            root = screenRoot.Q<VisualElement>("select-root");
            rosterList = screenRoot.Q<VisualElement>("select-roster");
            stagePanel = screenRoot.Q<VisualElement>("select-stage");
            nameLabel = screenRoot.Q<Label>("select-name");
            subtitleLabel = screenRoot.Q<Label>("select-subtitle");
            blurbLabel = screenRoot.Q<Label>("select-blurb");
            cancelButton = screenRoot.Q<Button>("btn-select-cancel");
            confirmButton = screenRoot.Q<Button>("btn-select-confirm");

            if (cancelButton != null) cancelButton.clicked += () => Close(false);
            if (confirmButton != null) confirmButton.clicked += Confirm;

            // The document's own label is saved so RefreshRowsAndCard can put it back after the
            // "BUY" or "CHECK YOUR BROWSER" text.
            confirmText = confirmButton != null ? confirmButton.text : "CONFIRM";
            
            stage = previewStage;
            
            if (stage != null)
            {
                stage.LoadingChanged += OnLoadingChanged;
                if (stagePanel != null && stage.Texture != null)
                    stagePanel.style.backgroundImage = Background.FromRenderTexture(stage.Texture);
            }
            
            audio = GetComponent<UiAudio>();
            
            BuildRows();

            // Starts hidden; Open removes the class and Close adds it again.
            root?.AddToClassList("cb-hidden");
        }

        /// <summary>
        /// Rows are added in roster order, and RefreshRowsAndCard pairs rows[i] with roster[i].
        /// </summary>
        readonly List<Button> rows = new List<Button>();
        
        /// <summary>
        /// Rebuilds the list from scratch, so calling it again does not duplicate rows.
        /// </summary>
        void BuildRows()
        {
            rows.Clear();
            rosterList?.Clear();
            if (rosterList == null)
                return;

            for (int i = 0; i < roster.Count; i++)
            {
                var entry = roster[i];
                if (entry == null)
                    continue;

                var row = new Button { name = "select-row-" + entry.id };
                row.AddToClassList("cb-row");

                var index = new Label(entry.code);
                index.AddToClassList("cb-row__ix");
                index.pickingMode = PickingMode.Ignore;

                var name = new Label(entry.DisplayNameUpper);
                name.AddToClassList("cb-row__label");
                name.pickingMode = PickingMode.Ignore;

                var end = new Label(string.Empty);
                end.AddToClassList("cb-row__end");
                end.pickingMode = PickingMode.Ignore;

                row.Add(index);
                row.Add(name);
                row.Add(end);

                // A per-iteration copy, so each row's handlers preview their own entry.
                var captured = entry.id;
                row.clicked += () => Preview(captured);
                // Focus also previews, so moving through the list with keys or a pad updates the
                // card without a click.
                row.RegisterCallback<FocusInEvent>(_ => Preview(captured));

                rosterList.Add(row);
                rows.Add(row);
            }
        }

        public void Open(string destination)
        {
            // A second Open while already open is ignored, so the claim is not pushed twice.
            if (IsOpen || root == null)
                return;

            destinationScene = destination;
            IsOpen = true;

            var service = PlayerCharacterService.Instance;
            // With no service, the first roster entry is shown as the starting choice.
            pendingId = service != null ? service.SelectedId : roster[0].id;
            
            // The subscription is made once; later opens reuse it.
            if (ownershipSource == null && service != null)
            {
                ownershipSource = service;
                ownershipSource.OwnershipChanged += OnOwnershipChanged;
            }
            
            // The refresh is not awaited; the screen opens with the ownership already known.
            BoxerOwnership.Instance?.RefreshAsync(false);

            root.RemoveFromClassList("cb-hidden");
            UIStateService.Instance?.PushClaim(this);
            audio?.Open();

            Preview(pendingId);

            // For example, if pendingId is the third entry, current is 2, and the third row is
            // focused and scrolled into view.
            var current = roster.IndexOf(pendingId);
            if (current >= 0 && current < rows.Count)
            {
                var chosen = rows[current];
                chosen.Focus();
                
                // A fresh ScrollView will not exist until the first layout pass, and scrolling
                // a pane that laid out to zero height only restates 0.
                rosterList?.schedule.Execute(() => (rosterList as ScrollView)?.ScrollTo(chosen));
            }
            else if (rows.Count > 0)
            {
                // An id not in the roster still leaves focus on the first row.
                rows[0].Focus();
            }
        }

        /// <summary>
        /// Confirm passes silent so the back sound does not play on a successful pick.
        /// </summary>
        public void Close(bool silent = false)
        {
            if (!IsOpen)
                return;

            IsOpen = false;
            root?.AddToClassList("cb-hidden");
            UIStateService.Instance?.RemoveClaim(this);

            if (!silent)
                audio?.Back();

            // The preview is cleared on every close, so the next Open shows its choice again.
            stage?.Clear();
        }

        /// <summary>
        /// Returns false when closed, leaving the cancel press for whatever is handling it next.
        /// </summary>
        public bool HandleCancel()
        {
            if (!IsOpen)
                return false;

            Close();
            return true;
        }

        void Preview(string id)
        {
            // An id not in the roster is ignored, and the previous pendingId and card stay as they
            // were.
            var entry = roster.Find(id);
            if (entry == null)
                return;

            pendingId = id;
            RefreshRowsAndCard(entry);

            stage?.Show(entry);
        }

        void RefreshRowsAndCard(BoxerRosterEntry entry)
        {
            var selectedId = entry.id;
            for (int i = 0; i < rows.Count; i++)
            {
                // The ids are compared without case, so "Ace" and "ace" mark the same row.
                var chosen = i < roster.Count && roster[i] != null && string.Equals(roster[i].id, selectedId, StringComparison.OrdinalIgnoreCase);
                rows[i].EnableInClassList("cb-row--on", chosen);

                var locked = i < roster.Count && roster[i] != null && !IsUnlocked(roster[i]);
                rows[i].EnableInClassList("cb-row--locked", locked);

                var end = rows[i].Q<Label>(null, "cb-row__end");
                if (end != null)
                    end.text = locked ? (chosen ? "LOCKED · $1" : "$1") : (chosen ? "SELECTED" : string.Empty);
            }

            if (nameLabel != null) 
                nameLabel.text = entry.DisplayNameUpper;
            
            if (subtitleLabel != null) 
                subtitleLabel.text = entry.SubtitleUpper;
            
            if (blurbLabel != null)
                blurbLabel.text = entry.blurb;
            
            if (confirmButton != null)
                confirmButton.text = IsUnlocked(entry) ? confirmText : "BUY · $1";
        }

        /// <summary>
        /// A boxer is selectable unless the player demonstrably does not own it. With no
        /// PlayerCharacterService, everything counts as owned.
        /// </summary>
        static bool IsUnlocked(BoxerRosterEntry entry)
        {
            // With no service there is nothing to check ownership against, so every boxer counts
            // as unlocked.
            var service = PlayerCharacterService.Instance;
            return service == null || service.IsUnlocked(entry);
        }

        void OnOwnershipChanged()
        {
            // Changes that arrive while the screen is closed are dropped; the next Open previews
            // again and picks up current ownership.
            if (!IsOpen)
                return;

            var entry = roster.Find(pendingId);
            if (entry != null)
                RefreshRowsAndCard(entry);
        }
        
        /// <summary>
        /// Only toggles a class on the stage panel; the stage itself does the loading.
        /// </summary>
        void OnLoadingChanged(bool loading)
        {
            stagePanel?.EnableInClassList("select-stage--loading", loading);
        }

        void Confirm()
        {
            if (!IsOpen)
                return;

            var entry = roster.Find(pendingId);
            // A locked boxer is never passed to Select; the screen stays open and pendingId is
            // kept.
            if (entry != null && !IsUnlocked(entry))
            {
                // A locked boxer unlocks at the store, not here: send the player to the
                // boxer's own page and leave the screen to be reopened afterwards.
                BelvoZoStore.OpenBoxerPage(entry.storeSlug);
                ToastController.Post($"Finish buying {entry.DisplayNameUpper} on store.example. It unlocks when you come back.", 6f);
                
                // This text stays until the next preview or ownership change refreshes the card.
                if (confirmButton != null)
                    confirmButton.text = "CHECK YOUR BROWSER";
                
                return;
            }
            
            PlayerCharacterService.Instance?.Select(pendingId);

            // The destination is read before Close so travel uses the value passed to Open.
            var destination = destinationScene;
            Close(silent: true);

            // A null or empty destination only closes the screen.
            if (!string.IsNullOrEmpty(destination))
                OnlineGateScreen.TravelWhenReady(destination);
        }
    }
}
