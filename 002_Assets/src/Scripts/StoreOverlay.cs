using System;
using Eltedor.Storefront;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;

/// <summary>
/// The store as a window over wherever the player already stands.
///
/// A single overlay serves the whole game, so two stores never fight over
/// the mouse and the cursor lock.
/// </summary>
public sealed class StoreOverlay : MonoBehaviour, IUiClaimant
{
    /// <summary>
    /// The shop prefab, loaded from Resources, for any scene - lobby or training:
    /// one prefab, one overlay.
    /// </summary>
    public const string PrefabResourcePath = "Storefront/StoreRig";

    public static StoreOverlay Instance { get; private set; }

    /// <summary>The shop this overlay shows. Null until the prefab is bound.</summary>
    public StorefrontShopController Shop { get; private set; }

    public bool IsOpen { get; private set; }

    public event Action Closed;
    public static event Action Opened;

    public UiClaimPriority Priority => UiClaimPriority.NormalGameplayWindow;
    public bool BlocksGameplay => IsOpen;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Shop != null) Shop.CloseRequested -= Close;
        if (Instance == this) Instance = null;
    }

    /// <summary>Instantiates the shop under the player rig.</summary>
    internal bool Bind(Transform rig)
    {
        var prefab = Resources.Load<GameObject>(PrefabResourcePath);
        if (prefab == null)
        {
            Debug.LogWarning($"[Storefront] No Resources/{PrefabResourcePath}; the store opens only "
                + "where a scene still has its own StorefrontShopUI.");
            return false;
        }

        var instance = Instantiate(prefab, rig);
        instance.name = "Store";
        Shop = instance.GetComponent<StorefrontShopController>();
        if (Shop == null)
        {
            Debug.LogError($"[Storefront] Resources/{PrefabResourcePath} has no StorefrontShopController.");
            Destroy(instance);
            return false;
        }

        Shop.CloseRequested += Close;
        return true;
    }

    public bool Open(StoreTab tab = StoreTab.Apparel)
    {
        if (Shop == null) return false;
        if (IsOpen)
        {
            Shop.OpenShop(tab);
            return true;
        }

        IsOpen = true;
        UIStateService.Instance?.PushClaim(this);
        Shop.SetInteractionPromptVisible(false);
        Shop.OpenShop(tab);
        Opened?.Invoke();
        return true;
    }

    public void Close()
    {
        if (!IsOpen)
        {
            Shop?.CloseShop();
            return;
        }

        Shop?.CloseShop();
        IsOpen = false;
        UIStateService.Instance?.RemoveClaim(this);
        Closed?.Invoke();
    }

    public bool HandleCancel()
    {
        if (!IsOpen) return false;
        if (Shop != null && Shop.TryHandleBack()) return true;
        Close();
        return true;
    }
}
