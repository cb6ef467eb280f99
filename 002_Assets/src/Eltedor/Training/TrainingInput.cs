using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Eltedor.UI;

/// <summary>
/// How the drill reads the keyboard and the mouse.
///
/// Everything resolves through the shared Player action map, with a keyboard
/// fallback where an action is missing or disabled. The hand comes from the
/// PunchLead/PunchRear actions and the punch from the held modifier.
///
/// Scripted punch: <see cref="PressScripted"/> lets a recorder ask for a specific
/// punch without a human at the keyboard, for exactly one frame.
/// </summary>
public static class TrainingInput
{
    private static readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();

    private static int scriptedFrame = -1;
    private static PunchType scriptedPunch;

    /// <summary>E - accept, or step the focused panel in.</summary>
    public static bool InteractPressed()
        => ActionPressed("Interact", Key.E);

    /// <summary>M - the map.</summary>
    public static bool MapPressed()
        => ActionPressed("Map", Key.M);

    /// <summary>
    /// W/A/S/D held, or the Move action past a small dead zone.
    /// </summary>
    public static bool MoveHeld()
    {
        if (Blocked)
            return false;

        var move = Resolve("Move");
        // Past 0.25 squared means a stick pushed more than half way. While the action is enabled,
        // W/A/S/D is not read directly.
        if (move != null && move.enabled)
            return move.ReadValue<Vector2>().sqrMagnitude > 0.25f;

        var keyboard = Keyboard.current;
        return keyboard != null && (keyboard.wKey.isPressed || keyboard.aKey.isPressed
            || keyboard.sKey.isPressed || keyboard.dKey.isPressed);
    }

    /// <summary>
    /// What a bind is called, for the prompt panel. <paramref name="fallback"/> shows
    /// when the action is absent or its keyboard binding has no readable name.
    /// </summary>
    public static string KeyLabel(string actionName, string fallback)
    {
        var action = Resolve(actionName);
        if (action == null)
            return fallback;

        // The first plain keyboard-and-mouse binding names the bind.
        for (int i = 0; i < action.bindings.Count; i++)
        {
            var binding = action.bindings[i];
            if (binding.isComposite || binding.isPartOfComposite)
                continue;
            if (binding.groups == null || !binding.groups.Contains("Keyboard&Mouse"))
                continue;

            var label = InputControlPath.ToHumanReadableString(
                binding.effectivePath,
                InputControlPath.HumanReadableStringOptions.OmitDevice);
            if (!string.IsNullOrEmpty(label))
                return label.ToUpperInvariant();
            // Only the first plain keyboard-and-mouse binding is tried. An empty name gives the
            // fallback, not a later binding.
            return fallback;
        }
        return fallback;
    }

    /// <summary>R - start or stop the round.</summary>
    public static bool DrillTogglePressed()
        => ActionPressed("StartRound", Key.R);

    /// <summary>Space - one beat, following a combo or calling freestyle.</summary>
    public static bool RhythmPressed()
        => ActionPressed("Beat", Key.Space);

    /// <summary>Shift held: the combo-shift modifier, for direct key checks.</summary>
    public static bool HardVariantHeld()
    {
        var keyboard = Keyboard.current;
        return keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
    }

    /// <summary>
    /// -1 to step to the previous combo, 1 to the next, 0 for neither. Tab steps
    /// forward and Shift+Tab back; the previous-combo action has no keyboard fallback.
    /// </summary>
    public static int DrillCyclePressed()
    {
        // PreviousCombo is checked first, so it wins if both fire on one frame.
        if (ActionPressed("PreviousCombo", Key.None))
            return -1;
        if (!ActionPressed("NextCombo", Key.Tab))
            return 0;
        // Shift is read from the keyboard directly, so Shift turns NextCombo into a step back even
        // when that action is bound.
        return HardVariantHeld() ? -1 : 1;
    }

    /// <summary>
    /// The recorder asks for one punch to land. The beat must be called before its
    /// punch arrives, so the punch is handed out by <see cref="ReadPunch"/> on the
    /// next frame only. Unconsumed, it reads nothing afterwards.
    /// </summary>
    public static void PressScripted(PunchType punch)
    {
        scriptedPunch = punch;
        // Called on frame 100, the punch reads only on frame 101 and never again.
        scriptedFrame = Time.frameCount + 1;
    }

    /// <summary>
    /// The punch the drill reads this frame, if one landed.
    /// </summary>
    public static PunchType? ReadPunch()
    {
        if (Blocked)
            return null;

        // A scripted punch takes that frame over any real key, but the UI block still applies.
        if (Time.frameCount == scriptedFrame)
            return scriptedPunch;

        // The hand the player presses is lead or rear on Player/PunchLead and
        // Player/PunchRear; the held modifier picks the punch that hand throws.
        ResolvePunchActions();
        bool leadDown = WasPressed(punchLead);
        bool rearDown = WasPressed(punchRear);
        // If both hands land on the same frame, the lead hand wins.
        if (leadDown || rearDown)
        {
            // Modifier precedence is body, then uppercut, then hook. With none held, the lead hand
            // throws a jab and the rear a cross.
            if (IsHeld(modBody))
                return leadDown ? PunchType.LeadBody : PunchType.RearBody;
            if (IsHeld(modUppercut))
                return leadDown ? PunchType.LeadUppercut : PunchType.RearUppercut;
            if (IsHeld(modHook))
                return leadDown ? PunchType.LeadHook : PunchType.RearHook;
            return leadDown ? PunchType.Jab : PunchType.Cross;
        }

        var slipIn = Resolve("SlipIn");
        var slipBack = Resolve("SlipBack");
        bool slipActions = slipIn != null && slipIn.enabled && slipBack != null && slipBack.enabled;
        if (slipActions)
        {
            if (slipIn.WasPressedThisFrame())
                return PunchType.SlipIn;
            if (slipBack.WasPressedThisFrame())
                return PunchType.SlipBack;
        }

        // The pressed key is a backstop until the actions load. Once the slip actions
        // are there, a key that does not land is left to them.
        var key = PunchDefinitions.ReadPressedKey(Keyboard.current);
        // A key that does not land is dropped here; a key that lands still goes through.
        if (slipActions && key != null && !PunchDefinitions.DoesLand(key.Value))
            return null;
        return key;
    }

    /// <summary>
    /// A missing or disabled action reads as not pressed, never as an error.
    /// </summary>
    private static bool WasPressed(InputAction action)
        => action != null && action.enabled && action.WasPressedThisFrame();

    private static bool IsHeld(InputAction action)
        => action != null && action.enabled && action.IsPressed();

    /// <summary>
    /// The shared map's punch actions, looked up once. A reload resolves afresh.
    /// </summary>
    static UnityEngine.InputSystem.InputAction punchLead, punchRear, modHook, modUppercut, modBody;
    static bool punchLookedUp;

    static void ResolvePunchActions()
    {
        if (punchLookedUp)
            return;
        // Set before the map check, so a missing Player map is not looked up again until
        // ResetStatics.
        punchLookedUp = true;
        var asset = InputSystem.actions;
        var map = asset != null ? asset.FindActionMap("Player", false) : null;
        if (map == null)
            return;
        punchLead = map.FindAction("PunchLead", false);
        punchRear = map.FindAction("PunchRear", false);
        modHook = map.FindAction("ModHook", false);
        modUppercut = map.FindAction("ModUppercut", false);
        modBody = map.FindAction("ModBody", false);
    }

    /// <summary>
    /// While the UI blocks gameplay (the pause menu, a modal, the results, the store, a kiosk)
    /// nothing reads here, so no station acts under the screen. A station's own claim does not block.
    /// </summary>
    private static bool Blocked
    {
        get
        {
            var gate = UIStateService.Instance;
            // With no UI state service, nothing is blocked.
            return gate != null && gate.Claims.BlocksGameplay;
        }
    }

    private static bool ActionPressed(string actionName, Key fallback)
    {
        if (Blocked)
            return false;

        var action = Resolve(actionName);
        if (action != null && action.enabled)
            return action.WasPressedThisFrame();

        var keyboard = Keyboard.current;
        // Key.None means the action has no keyboard fallback at all.
        return fallback != Key.None && keyboard != null && keyboard[fallback].wasPressedThisFrame;
    }

    private static InputAction Resolve(string actionName)
    {
        if (actions.TryGetValue(actionName, out var cached))
            return cached;

        var asset = InputSystem.actions;
        if (asset == null)
            return null;

        var map = asset.FindActionMap("Player", false);
        var action = map?.FindAction(actionName, false);
        // A missing action is cached as null and stays missing until ResetStatics. An absent asset
        // is not cached, so the lookup is retried on the next call.
        actions[actionName] = action;
        return action;
    }

    /// <summary>
    /// Unity can enter play mode without reloading the domain, so these statics would otherwise
    /// keep actions from the previous session; this runs before any scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        actions.Clear();
        modBody = modUppercut = modHook = punchRear = punchLead = null;
        punchLookedUp = false;
    }
}
