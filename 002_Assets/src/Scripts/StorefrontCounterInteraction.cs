/*
 * Turns a trigger box into a store counter. It tracks whether any of the player's colliders
 * overlaps the box, shows or hides an interact prompt, and opens the store when the interact key
 * is pressed. When StoreOverlay has a bound shop, open and close go through the overlay, and
 * cancel is left to the overlay. Otherwise the component drives a scene StorefrontShopController
 * itself and keeps its own storeOpen flag and UI claim. Range is recomputed every frame from
 * bounds, and trigger enter acts as a fast path. References left empty are looked up at Awake, at
 * OnEnable and on each open attempt.
 */
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;

/// <summary>
/// Opens the store from a counter when the player stands in its trigger volume.
/// </summary>
/// <remarks>
/// This keeps no second copy of the store. It uses the <see cref="StoreOverlay"/> when
/// one is bound, and otherwise the scene's single <see cref="StorefrontShopController"/>,
/// so there is one source of truth for open/closed state and the cursor lock.
/// </remarks>
[RequireComponent(typeof(BoxCollider))]
public sealed class StorefrontCounterInteraction : MonoBehaviour, IUiClaimant
{
    [SerializeField] private Transform player;
    [SerializeField] private BoxerMovement boxerMovement;
    [SerializeField] private PlayerCameraFollow cameraFollow;
    [SerializeField] private StorefrontShopController shopController;

    private bool playerInRange;
    /// <summary>
    /// Tracks only the fallback shop; on the overlay path the overlay's IsOpen is the state.
    /// </summary>
    private bool storeOpen;
    private BoxCollider interactionVolume;
    private Collider[] playerColliders;

    public bool PlayerInRange => playerInRange;
    public bool StoreOpen => UsesOverlay ? StoreOverlay.Instance.IsOpen : storeOpen;
    private static bool UsesOverlay =>
        StoreOverlay.Instance != null && StoreOverlay.Instance.Shop != null;

    private void Awake()
    {
        interactionVolume = GetComponent<BoxCollider>();
        interactionVolume.isTrigger = true;
        ResolveReferences();
    }

    private void OnEnable()
    {
        ResolveReferences();
        // Subscribes only if the overlay exists when this component is enabled. That subscription
        // is what brings the prompt back after the overlay closes.
        if (StoreOverlay.Instance != null) StoreOverlay.Instance.Closed += HandleOverlayClosed;
        if (shopController != null)
        {
            shopController.CloseRequested += CloseStore;
            shopController.SetInteractionPromptVisible(false);
        }
    }

    private void OnDisable()
    {
        if (StoreOverlay.Instance != null) StoreOverlay.Instance.Closed -= HandleOverlayClosed;
        if (shopController != null)
        {
            shopController.CloseRequested -= CloseStore;
        }
        // Disabling while the fallback store is open closes it, so its claim, or the cursor and
        // movement changes made without UIStateService, are undone.
        if (storeOpen) CloseStore();
    }

    private void Update()
    {
        RefreshPlayerRange();
        if (StoreOpen) return;

        if (!storeOpen && playerInRange && TrainingInput.InteractPressed())
        {
            TryOpenStore();
        }
    }

    public UiClaimPriority Priority => UiClaimPriority.NormalGameplayWindow;
    /// <summary>
    /// Reads the local flag, so on the overlay path this component never blocks gameplay; the
    /// overlay pushes its own claim.
    /// </summary>
    public bool BlocksGameplay => storeOpen;

    public bool HandleCancel()
    {
        // On the overlay path, cancel is left to the overlay's own claim.
        if (UsesOverlay) return false;
        if (!storeOpen) return false;
        if (shopController != null && shopController.TryHandleBack()) return true;
        CloseStore();
        return true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (IsPlayerCollider(other)) SetPlayerInRange(true);
    }

    private void OnTriggerExit(Collider other)
    {
        // Exit recomputes range instead of clearing it, because another player collider may still
        // overlap the box.
        if (IsPlayerCollider(other)) RefreshPlayerRange();
    }

    public bool TryOpenStore()
    {
        ResolveReferences();
        if (UsesOverlay)
        {
            if (StoreOverlay.Instance.IsOpen || !playerInRange) return false;
            InteractionPromptController.Hide(this);
            return StoreOverlay.Instance.Open();
        }

        if (storeOpen || !playerInRange || shopController == null) return false;

        // The flag is set before ApplyShopClaim because that method reads it to decide between
        // push and remove.
        storeOpen = true;
        ApplyShopClaim();
        shopController.SetInteractionPromptVisible(false);
        shopController.OpenShop();
        return true;
    }

    public void CloseStore()
    {
        if (UsesOverlay)
        {
            StoreOverlay.Instance.Close();
            return;
        }

        // Even when the store is not marked open, the shop UI is still told to close, and no claim
        // is touched.
        if (!storeOpen)
        {
            shopController?.CloseShop();
            return;
        }

        shopController?.CloseShop();
        storeOpen = false;
        ApplyShopClaim();

        if (playerInRange)
        {
            InteractionPromptController.Show(this, "E", "Browse Store");
        }
    }

    private void HandleOverlayClosed()
    {
        if (playerInRange) InteractionPromptController.Show(this, "E", "Browse Store");
    }

    private void ApplyShopClaim()
    {
        var uiState = UIStateService.Instance;
        if (uiState == null)
        {
            // Without UIStateService the component applies the effects itself: movement and camera
            // are off and the cursor is free while the store is open, and the reverse happens on
            // close.
            if (boxerMovement != null) boxerMovement.SetMovementEnabled(!storeOpen);
            if (cameraFollow != null) cameraFollow.enabled = !storeOpen;
            Cursor.lockState = storeOpen ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = storeOpen;
            return;
        }

        if (storeOpen) uiState.PushClaim(this);
        else uiState.RemoveClaim(this);
    }

    private bool IsPlayerCollider(Collider other)
    {
        if (other == null) return false;
        // A collider counts as the player's if it sits under the player transform or under any
        // BoxerMovement.
        if (player != null && other.transform.IsChildOf(player)) return true;
        return other.GetComponentInParent<BoxerMovement>() != null;
    }

    private void RefreshPlayerRange()
    {
        if (interactionVolume == null) interactionVolume = GetComponent<BoxCollider>();
        if (player == null || interactionVolume == null)
        {
            SetPlayerInRange(false);
            return;
        }

        // The collider list is cached, and ResolveReferences clears it when it finds a new player.
        if (playerColliders == null || playerColliders.Length == 0)
        {
            playerColliders = player.GetComponentsInChildren<Collider>();
        }

        // Only world-space bounding boxes are compared, so a player collider whose box touches the
        // volume's box counts as in range.
        var bounds = interactionVolume.bounds;
        bool inRange = false;
        for (int i = 0; i < playerColliders.Length; i++)
        {
            var candidate = playerColliders[i];
            if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (candidate.bounds.Intersects(bounds))
            {
                inRange = true;
                break;
            }
        }

        SetPlayerInRange(inRange);
    }

    private void SetPlayerInRange(bool value)
    {
        if (playerInRange == value) return;

        playerInRange = value;
        // The shop's own prompt stays hidden, and the counter shows its prompt through
        // InteractionPromptController instead.
        shopController?.SetInteractionPromptVisible(false);

        if (playerInRange && !StoreOpen)
        {
            InteractionPromptController.Show(this, "E", "Browse Store");
            return;
        }

        InteractionPromptController.Hide(this);
    }

    private void ResolveReferences()
    {
        if (player == null)
        {
            var movement = FindAnyObjectByType<BoxerMovement>();
            if (movement != null)
            {
                player = movement.transform;
                playerColliders = null;
            }
        }

        if (boxerMovement == null && player != null)
        {
            boxerMovement = player.GetComponent<BoxerMovement>();
        }

        if (cameraFollow == null)
        {
            cameraFollow = FindAnyObjectByType<PlayerCameraFollow>();
        }

        if (shopController == null)
        {
            // Prefers the overlay's shop when one is bound, so both paths refer to the same
            // controller.
            shopController = UsesOverlay
                ? StoreOverlay.Instance.Shop
                : FindAnyObjectByType<StorefrontShopController>();
        }
    }
}
