using UnityEngine;
using UnityEngine.InputSystem;
using UI = Eltedor.UI;

/// <summary>
/// A door from the lobby onto a location outside it: the asteroid, or a gym floor.
///
/// Same shape as the ring and the ladder. Stand in the trigger and the shared prompt decal
/// appears, so the door says it can be used from across the room rather than waiting to be
/// walked into; the key reuses TrainingInput.InteractPressed, so a controller button follows
/// whatever the boxer rebinds.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
public sealed class LobbyDoorway : MonoBehaviour
{
    [Header("Player")]
    [SerializeField] Transform player;
    [SerializeField] BoxerMovement boxerMovement;

    [Header("Destination")]
    [SerializeField] string targetSceneName = "SampleScene";
    [Tooltip("Shown on the shared prompt decal, without the key. E.g. \"Enter the Gym Floor\".")]
    [SerializeField] string promptText = "Enter";

    [Header("Arrival")]
    [Tooltip("Where the player stands when they come back through this doorway, and which way "
           + "they face. Leave empty to arrive standing in the middle of the trigger volume, on "
           + "the floor, keeping the heading the scene authored.")]
    [SerializeField] Transform arrivalPoint;

    BoxCollider volume;
    Collider[] playerColliders;
    bool playerInRange;

    public bool PlayerInRange => playerInRange;
    public string TargetSceneName => targetSceneName;

    /// <summary>
    /// An arrival point wins if set. Otherwise the pose is the trigger's centre in x/z, the
    /// arriving transform's own height (0 if null), and its rotation, or the doorway's rotation if
    /// null.
    /// </summary>
    public void GetArrivalPose(Transform arriving, out Vector3 position, out Quaternion rotation)
    {
        if (arrivalPoint != null)
        {
            position = arrivalPoint.position;
            rotation = arrivalPoint.rotation;
            return;
        }

        // No marker: stand in the middle of the doorway itself, on the floor, which is where
        // the walk ends.
        if (volume == null) volume = GetComponent<BoxCollider>();
        Vector3 center = volume != null ? volume.bounds.center : transform.position;
        position = new Vector3(center.x, arriving != null ? arriving.position.y : 0f, center.z);
        rotation = arriving != null ? arriving.rotation : transform.rotation;
    }

    void Awake()
    {
        volume = GetComponent<BoxCollider>();
        // Forced to trigger so the doorway never blocks the walk into it.
        volume.isTrigger = true;
        ResolveReferences();

        // Every other lobby target shows the key on the decal and keeps the description to
        // the action, so a copied binding sentence would show the key twice, as in
        // "E — E to Enter the Gym Floor". Strip the prefix if it arrived from an old prefab.
        promptText = StripLegacyKeyPrefix(promptText);
    }

    void OnDisable()
    {
        UI.InteractionPromptController.Hide(this);
    }

    void Update()
    {
        // During a transition the prompt is hidden and input is ignored, so a press cannot queue a
        // second trip.
        if (UI.TransitionController.IsBusy)
        {
            UI.InteractionPromptController.Hide(this);
            return;
        }

        RefreshRange();
        if (!playerInRange)
        {
            UI.InteractionPromptController.Hide(this);
            return;
        }

        // The decal shows the key, so it comes from whichever device was last used - the same
        // controller-glyph behaviour the ring, ladder, rack and bench share.
        UI.InteractionPromptController.Show(this, "E", promptText);

        // TrainingInput rather than Keyboard.current: that one returns null with no keyboard
        // attached and crashed on a controller-only rig; the wrapper does not.
        if (TrainingInput.InteractPressed()) Travel();
    }

    /// <summary>The whole action, independent of how it was started, so the tests can walk
    /// through without synthesising keyboard state.</summary>
    public void Travel()
    {
        // This repeats the busy check because Travel is public and can be called directly. An
        // empty scene name does nothing.
        if (UI.TransitionController.IsBusy || string.IsNullOrEmpty(targetSceneName)) return;
        UI.InteractionPromptController.Hide(this);
        UI.TransitionController.TravelTo(targetSceneName);
    }

    // "E — Enter the Asteroid" as serialised on the lobby prefabs before the shared decal
    // arrived: the key and its description were strung together.
    static string StripLegacyKeyPrefix(string text)
    {
        if (string.IsNullOrEmpty(text)) return "Enter";
        // For example, "E — Enter the Asteroid" has its dash at index 2 and becomes "Enter the
        // Asteroid". A dash past index 3, as in a hyphenated word further in, leaves the text
        // unchanged.
        int dash = text.IndexOf('—');
        if (dash < 0) dash = text.IndexOf('-');
        if (dash > 0 && dash <= 3) return text.Substring(dash + 1).Trim();
        return text;
    }

    // The render copy of the player and the rig are not the same bounds, so the trigger is
    // tested against the player's own colliders rather than one of them.
    void RefreshRange()
    {
        ResolveReferences();
        // Bounds are checked every frame, and they override whatever the trigger callbacks set.
        if (playerColliders == null || playerColliders.Length == 0) { playerInRange = false; return; }

        Bounds doorway = volume.bounds;
        foreach (Collider c in playerColliders)
        {
            // Disabled colliders don't count. The test is axis-aligned bounds overlap, not exact
            // shape contact.
            if (c != null && c.enabled && doorway.Intersects(c.bounds))
            {
                playerInRange = true;
                return;
            }
        }
        playerInRange = false;
    }

    void ResolveReferences()
    {
        if (player == null)
        {
            BoxerMovement movement = boxerMovement != null
                ? boxerMovement
                : Object.FindAnyObjectByType<BoxerMovement>();
            if (movement != null) { boxerMovement = movement; player = movement.transform; }
        }

        // The colliders are cached on the first non-empty lookup, so colliders added under the
        // player later are not seen.
        if (player != null && (playerColliders == null || playerColliders.Length == 0))
            playerColliders = player.GetComponentsInChildren<Collider>();
    }

    void OnTriggerEnter(Collider other)
    {
        if (player != null && other.transform.IsChildOf(player)) playerInRange = true;
    }

    void OnTriggerExit(Collider other)
    {
        // On exit the overlap is re-tested rather than cleared, since another collider of the
        // player may still be inside.
        if (player != null && other.transform.IsChildOf(player)) RefreshRange();
    }
}
