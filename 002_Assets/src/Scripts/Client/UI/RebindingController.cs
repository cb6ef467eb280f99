/*
 * Builds the rebinding table for the Player action map and saves binding overrides to a JSON file
 * under persistentDataPath. Build fills "rebind-rows" with one row per Rows entry the map
 * contains. Each row has a keyboard cell and a gamepad cell, and the gamepad cell is disabled for
 * composite parts. Clicking a cell starts an interactive rebind through StartRebind. When a rebind
 * completes, the captured path is checked against Reserved and then against the rest of the map. A
 * reserved key is reverted, a conflict is reverted and offered as a swap, and anything else is
 * committed to disk. Only one rebind runs at a time, held in operation, and Finish disposes it and
 * restores the action.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// Rebinding table for Settings > Controls, plus binding persistence.
    /// Scene scripts keep reading the same action assets: overrides are
    /// loaded into those assets and saved back to persistentDataPath on
    /// every commit, so there is no new input path to wire anything to.
    ///
    /// Conflict rules: reserved keys cannot be rebound, a key already used
    /// elsewhere offers a swap, and number keys stay fixed.
    /// </summary>
    public sealed class RebindingController
    {
        const string OverridesFileName = "bindings.json";

        /// <summary>
        /// Settings root; Build queries the rows container and the reset button from it.
        /// </summary>
        readonly VisualElement root;
        readonly UiRigAssets assets;
        /// <summary>
        /// One entry per clickable cell, cleared together with the rows on each Build.
        /// </summary>
        readonly List<(Button button, InputAction action, int index)> cells =
            new List<(Button, InputAction, int)>();
        /// <summary>
        /// Build runs again after each swap and reset. This flag keeps ResetAll from being
        /// subscribed more than once.
        /// </summary>
        bool resetHooked;

        // ------------------------------------------------------------------
        // Table
        // ------------------------------------------------------------------

        const string KeyboardScheme = "Keyboard&Mouse";
        /// <summary>
        /// Scheme names are matched against each binding's groups string in FindBindingIndex.
        /// </summary>
        const string GamepadScheme = "Gamepad";

        /// <summary>
        /// A non-null part selects a composite part by name, used for the movement directions.
        /// Entries whose action is missing from the map are skipped, and the array order is the
        /// display order.
        /// </summary>
        static readonly (string action, string part, string label)[] Rows =
        {
            ("Move", "up", "MOVE FORWARD"),
            ("Move", "down", "MOVE BACK"),
            ("Move", "left", "MOVE LEFT"),
            ("Move", "right", "MOVE RIGHT"),
            ("Sprint", null, "RUN"),
            ("Interact", null, "INTERACT"),
            ("PunchLead", null, "LEAD PUNCH"),
            ("PunchRear", null, "REAR PUNCH"),
            ("ModHook", null, "HOOK (HOLD)"),
            ("ModUppercut", null, "UPPERCUT (HOLD)"),
            ("ModBody", null, "BODY (HOLD)"),
            ("SlipIn", null, "SLIP IN"),
            ("SlipBack", null, "SLIP BACK"),
            ("Beat", null, "BEAT"),
            ("StartRound", null, "START ROUND"),
            ("NextCombo", null, "NEXT COMBO"),
            ("PreviousCombo", null, "PREVIOUS COMBO"),
            ("Map", null, "MAP"),
        };

        public RebindingController(VisualElement settingsRoot, UiRigAssets rigAssets)
        {
            root = settingsRoot;
            assets = rigAssets;
        }

        // ------------------------------------------------------------------
        // Rebind operation state
        // ------------------------------------------------------------------

        InputActionRebindingExtensions.RebindingOperation operation;
        /// <summary>
        /// Starts at -1 so it never equals a real frame count. Set on cancel so IsListening stays
        /// true through that frame, and callers can ignore the same Escape press.
        /// </summary>
        int canceledFrame = -1;

        /// <summary>True while a rebind listens for a key, and through the frame whose Escape canceled it.</summary>
        public bool IsListening => operation != null || canceledFrame == Time.frameCount;

        /// <summary>
        /// Compared case-insensitively against the captured effective path.
        /// </summary>
        static readonly string[] Reserved =
        {
            // Number keys throw punches by number.
            "<Keyboard>/1", "<Keyboard>/2", "<Keyboard>/3", "<Keyboard>/4",
            "<Keyboard>/5", "<Keyboard>/6", "<Keyboard>/7", "<Keyboard>/8",
            // Owned by the UI shell.
            "<Keyboard>/escape",
        };

        /// <summary>
        /// Pairs that share a key by design, so a binding shared between
        /// them does not count as a conflict.
        /// </summary>
        static readonly (string a, string b)[] SharedByDesign =
        {
            ("Sprint", "ModHook"),
        };

        public static string OverridesPath =>
            Path.Combine(Application.persistentDataPath, OverridesFileName);

        /// <summary>Applies saved overrides before controls are read.</summary>
        public static void LoadOverrides(InputActionAsset asset)
        {
            // A null asset or a missing file leaves the defaults in place. Any read or parse
            // exception is logged by type name only.
            if (asset == null) return;

            try
            {
                if (File.Exists(OverridesPath))
                {
                    asset.LoadBindingOverridesFromJson(File.ReadAllText(OverridesPath));
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[UI] Binding overrides unreadable ({e.GetType().Name}); using defaults.");
            }
        }

        static void SaveOverrides(InputActionAsset asset)
        {
            try
            {
                // Writes the asset's full current override set, replacing the previous file.
                File.WriteAllText(OverridesPath, asset.SaveBindingOverridesAsJson());
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[UI] Could not save bindings: {e.Message}");
            }
        }

        public void Build()
        {
            VisualElement rows = root?.Q<VisualElement>("rebind-rows");
            Button resetAll = root?.Q<Button>("btn-reset-bindings");

            // The reset button is hooked before the table checks, so it works even when no rows
            // can be built.
            if (resetAll != null && !resetHooked)
            {
                resetAll.clicked += ResetAll;
                resetHooked = true;
            }

            if (rows == null || assets == null || assets.inputActions == null) return;

            // Clearing first keeps rebuilds after a swap or reset from duplicating rows.
            rows.Clear();
            cells.Clear();

            var map = assets.inputActions.FindActionMap("Player");
            if (map == null)
            {
                Debug.LogWarning("[UI] No Player action map; rebinding table will be empty.");
                return;
            }

            foreach ((string actionName, string part, string title) in Rows)
            {
                InputAction action = map.FindAction(actionName);
                if (action == null) continue;

                var row = new VisualElement();
                row.AddToClassList("rebind-row");

                var label = new Label(title);
                label.AddToClassList("rebind-row__action");
                row.Add(label);

                row.Add(BuildCell(action, part, scheme: KeyboardScheme));
                // For composite parts, the gamepad cell gets a null scheme, which yields a
                // disabled "—" cell. Movement directions can therefore only be rebound on
                // keyboard.
                row.Add(BuildCell(action, null, scheme: part != null ? null : GamepadScheme));

                rows.Add(row);
            }

            var note = new Label(
                "Number keys 1-8 throw punches by number (1 jab, 2 cross ... 8 rear body) and Esc opens the menu. " +
                "These are fixed. Hold Shift with a beat for the hard variant, or with Next Combo to go back.");
            note.AddToClassList("rebind-note");
            rows.Add(note);
        }

        VisualElement BuildCell(InputAction action, string part, string scheme)
        {
            var cell = new VisualElement();
            cell.AddToClassList("rebind-row__cell");

            // A null scheme skips the search and yields -1, the no-binding marker.
            int index = scheme == null ? -1 : FindBindingIndex(action, part, scheme);

            // The name is built from the action, part and scheme. For example: "rebind-Move-up-kb"
            // or "rebind-Sprint-pad".
            var button = new Button
            {
                name = "rebind-" + action.name + (part != null ? "-" + part : "") + (scheme == KeyboardScheme ? "-kb" : "-pad"),
                text = index < 0 ? "—" : Describe(action, index),
            };
            button.AddToClassList("cb-key");

            // Only cells with a real binding index are clickable and tracked in cells.
            if (index >= 0)
            {
                button.clicked += () => StartRebind(action, index, scheme, button);
                cells.Add((button, action, index));
            }
            else
            {
                button.SetEnabled(false);
            }

            cell.Add(button);
            return cell;
        }

        /// <summary>Composite parts are skipped: only the part itself rebinds.</summary>
        static int FindBindingIndex(InputAction action, string part, string scheme)
        {
            // Returns the first binding that matches. It skips composite headers, and its
            // part-or-not status must agree with whether a part was requested. A part name must
            // match case-insensitively, and the groups string must contain the scheme. For
            // example, Move/"up"/Keyboard&Mouse finds the first "up" part in that group.
            for (int i = 0; i < action.bindings.Count; i++)
            {
                var binding = action.bindings[i];
                if (binding.isComposite) continue;
                if (binding.isPartOfComposite != (part != null)) continue;
                if (part != null && !string.Equals(binding.name, part, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(binding.groups) || !binding.groups.Contains(scheme)) continue;
                return i;
            }
            return -1;
        }

        static string Describe(InputAction action, int index)
        {
            // effectivePath includes any override; OmitDevice drops the device name, and an empty
            // result shows as a dash.
            string path = InputControlPath.ToHumanReadableString(
                action.bindings[index].effectivePath,
                InputControlPath.HumanReadableStringOptions.OmitDevice);
            return string.IsNullOrEmpty(path) ? "—" : path.ToUpperInvariant();
        }

        void StartRebind(InputAction action, int index, string scheme, Button button)
        {
            // Clicks on other cells are ignored while a rebind is listening.
            if (operation != null) return;

            button.text = "PRESS ANY KEY";
            button.AddToClassList("cb-key--listening");

            // The action's enabled state and existing override are captured so Finish and Revert
            // can restore them. The action is disabled because the Input System refuses to rebind
            // an enabled action.
            bool wasEnabled = action.enabled;
            string previousOverride = action.bindings[index].overridePath;
            action.Disable();

            operation = action
                .PerformInteractiveRebinding(index)
                .WithControlsExcluding("<Mouse>/position")
                .WithControlsExcluding("<Mouse>/delta")
                .WithControlsExcluding("<Mouse>/scroll")
                .WithControlsExcluding("<Pointer>/position")
                .WithControlsExcluding("<Pointer>/delta");

            if (scheme == GamepadScheme)
            {
                operation.WithControlsHavingToMatchPath("<Gamepad>");
            }
            else
            {
                // Keyboard cells accept either a keyboard or a mouse control; gamepad cells accept
                // only gamepad controls.
                operation.WithControlsHavingToMatchPath("<Keyboard>")
                         .WithControlsHavingToMatchPath("<Mouse>");
            }

            operation.WithCancelingThrough("<Keyboard>/escape")
                     .OnCancel(op => { canceledFrame = Time.frameCount; Finish(op, action, index, button, wasEnabled); })
                     .OnComplete(op =>
                     {
                         // The operation has already applied the captured path as an override, so
                         // effectivePath is the new key.
                         string path = action.bindings[index].effectivePath;

                         // A reserved key is rolled back and reported, and nothing is saved.
                         if (IsReserved(path))
                         {
                             Revert(action, index, previousOverride);
                             Finish(op, action, index, button, wasEnabled);
                             ToastController.Post($"{Readable(path)} is reserved and can't be rebound.", 3f, "cb-toast--danger");
                             UIStateService.Instance?.Audio?.Error();
                             return;
                         }

                         string conflict = FindConflict(action, index);
                         if (conflict != null)
                         {
                             // Undo the capture while asking; the swap
                             // applies it if confirmed.
                             string pressedPath = action.bindings[index].effectivePath;
                             Revert(action, index, previousOverride);
                             Finish(op, action, index, button, wasEnabled);
                             OfferSwap(action, index, pressedPath, conflict);
                             return;
                         }

                         // A clean capture keeps the override and writes the whole set to disk.
                         Finish(op, action, index, button, wasEnabled);
                         Commit();
                     });

            operation.Start();
        }

        void Finish(InputActionRebindingExtensions.RebindingOperation op, InputAction action, int index, Button button, bool wasEnabled)
        {
            // Clearing operation lets a new rebind start. The button text is read back from the
            // binding, so after a revert it shows the old key again.
            op.Dispose();
            operation = null;

            button.RemoveFromClassList("cb-key--listening");
            button.text = Describe(action, index);

            // The action is re-enabled only if it was enabled before the rebind.
            if (wasEnabled) action.Enable();
        }

        // ------------------------------------------------------------------
        // Conflicts
        // ------------------------------------------------------------------

        string FindConflict(InputAction action, int index)
        {
            // Scans every binding of every action in the same map, including this action's other
            // bindings, and skips only this exact binding. Paths are compared case-insensitively,
            // and the first match returns the owner's name. Actions paired in SharedByDesign are
            // skipped, so Sprint may share a key with ModHook.
            string path = action.bindings[index].effectivePath;

            foreach (var other in action.actionMap.actions)
            {
                for (int i = 0; i < other.bindings.Count; i++)
                {
                    if (other == action && i == index) continue;
                    if (other != action && IsSharedByDesign(action.name, other.name)) continue;
                    if (string.Equals(other.bindings[i].effectivePath, path, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return other.name;
                    }
                }
            }

            return null;
        }

        static void Revert(InputAction action, int index, string previousOverride)
        {
            // An empty previous override means the default was in use, so removing the override
            // restores it.
            if (string.IsNullOrEmpty(previousOverride))
            {
                action.RemoveBindingOverride(index);
            }
            else
            {
                action.ApplyBindingOverride(index, previousOverride);
            }
        }

        static bool IsReserved(string path)
        {
            // Exact path match only, so "<Keyboard>/1" blocks that key alone.
            foreach (string reserved in Reserved)
            {
                if (string.Equals(reserved, path, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        static bool IsSharedByDesign(string a, string b)
        {
            foreach ((string x, string y) in SharedByDesign)
            {
                if ((x == a && y == b) || (x == b && y == a)) return true;
            }
            return false;
        }

        static string Readable(string path) =>
            InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice).ToUpperInvariant();

        void OfferSwap(InputAction action, int index, string path, string conflictingAction)
        {
            // Confirming swaps, saves, and rebuilds the table so both changed cells update.
            // Cancelling changes nothing, because the capture was already reverted.
            ModalController.Confirm(
                "BINDING ALREADY IN USE",
                $"{InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice)} is bound to {conflictingAction}. Swap them?",
                "SWAP",
                "CANCEL",
                () =>
                {
                    Swap(action, index, path, conflictingAction);
                    Commit();
                    Build();
                });
            UIStateService.Instance?.Audio?.Error();
        }

        void Swap(InputAction action, int index, string path, string conflictingActionName)
        {
            // If the named action is no longer in the map, nothing is swapped.
            var conflicting = action.actionMap.FindAction(conflictingActionName);
            if (conflicting == null) return;

            // Give the other action the path this one is about to release.
            string oldPath = action.bindings[index].effectivePath;
            for (int i = 0; i < conflicting.bindings.Count; i++)
            {
                if (conflicting.bindings[i].effectivePath == path)
                {
                    conflicting.ApplyBindingOverride(i, oldPath);
                    break;
                }
            }

            action.ApplyBindingOverride(index, path);
        }

        void Commit()
        {
            // The full override set is saved before the sound and toast.
            SaveOverrides(assets.inputActions);
            UIStateService.Instance?.Audio?.RebindCaptured();
            ToastController.Post("Binding saved.", 2f, "cb-toast--ok");
        }

        public void ResetAll()
        {
            if (assets?.inputActions == null) return;

            // After all overrides are removed, the empty set is saved so the next load also falls
            // back to the defaults, and the table is rebuilt to show them.
            assets.inputActions.RemoveAllBindingOverrides();
            SaveOverrides(assets.inputActions);
            Build();
            ToastController.Post("All bindings reset.", 2.5f, null);
        }
    }
}
