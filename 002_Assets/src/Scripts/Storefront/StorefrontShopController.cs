/*
 * Drives a UI Toolkit shop screen with several parts: a product catalogue with search, filters,
 * sort and paging, product details and a cart, and three other main views (paid boxers, a locker
 * of purchases and order history, and remote NFT listings), plus an account and checkout flow run
 * through a remote commerce client. The bind methods look up named elements once per root and wire
 * handlers. The render methods rebuild element trees from shopState, cart, lockerSnapshot or
 * nftListings. overlayStack decides which sheets are visible, and mainView decides which area is
 * shown. The async commerce calls share commerceCancellation and report through
 * checkoutCoordinator, whose State sets the checkout sheet's text and what its primary button
 * does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltedor.Storefront;
using Eltedor.Storefront.Unity.MonoBehaviours;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
[RequireComponent(typeof(AudioSource))]
public sealed class StorefrontShopController : MonoBehaviour
{
    /// <summary>
    /// Values pushed onto overlayStack. Filters, Checkout, LockerDetails, Account and NftDetails
    /// are visible only while on top. Details and Cart stay visible while anywhere in the stack
    /// (see RefreshOverlayVisibility).
    /// </summary>
    private enum StorefrontOverlay
    {
        Filters,
        Details,
        Cart,
        Checkout,
        LockerDetails,
        Account,
        NftDetails,
    }

    /// <summary>
    /// Only one main area is visible at a time. ShowMainView switches between them, hiding the
    /// other areas, and hides the search field outside Catalogue.
    /// </summary>
    private enum StorefrontMainView
    {
        Catalogue,
        Locker,
        Boxers,
        Nfts,
    }

    /// <summary>
    /// RenderLocker reads this to choose between the owned-items grid and the order history list.
    /// </summary>
    private enum StorefrontLockerTab
    {
        Owned,
        History,
    }

    /// <summary>
    /// Boxers view elements, looked up in BindBoxersUI; any of them may be null when the document
    /// lacks them.
    /// </summary>
    private VisualElement boxersArea;
    private VisualElement boxersGrid;
    private Label boxersStatus;
    private Button boxersButton;
    private Button boxersRefreshButton;
    private Button boxersSignInButton;
    /// <summary>
    /// Set only after handlers were attached to both singletons, so a failed subscribe is retried
    /// on the next OpenBoxers and handlers are never attached twice.
    /// </summary>
    private bool boxersSubscribed;
    /// <summary>
    /// Locker and account elements, looked up in BindLockerUI. lockerDetailSheet and its labels are
    /// shared by the owned-item sheet and the order details sheet.
    /// </summary>
    private VisualElement catalogArea;
    private VisualElement lockerArea;
    private VisualElement lockerLoadingState;
    private VisualElement lockerDisconnectedState;
    private VisualElement lockerErrorState;
    private VisualElement lockerEmptyState;
    private ScrollView lockerOwnedScroll;
    private ScrollView lockerHistoryScroll;
    private VisualElement lockerOwnedGrid;
    private VisualElement lockerOrderList;
    private VisualElement lockerDetailSheet;
    private VisualElement lockerDetailItems;
    private VisualElement accountSheet;
    private Label lockerSyncedAt;
    private Label lockerErrorMessage;
    private Label lockerDetailTitle;
    private Label lockerDetailMeta;
    private Label lockerDetailStatus;
    private Label lockerDetailTotals;
    private Label lockerDetailTracking;
    private Label accountButtonLabel;
    private Label accountTitle;
    private Label accountCopy;
    private Label accountPairingCode;
    private Button lockerButton;
    private Button lockerRefreshButton;
    private Button lockerOwnedTabButton;
    private Button lockerHistoryTabButton;
    private Button lockerLoadMoreButton;
    private Button lockerDetailCloseButton;
    private Button accountButton;
    private Button accountCloseButton;
    private Button accountPrimaryButton;
    private Button accountSwitchButton;
    private Button accountDisconnectButton;
    private StorefrontMainView mainView = StorefrontMainView.Catalogue;
    private StorefrontLockerTab lockerTab = StorefrontLockerTab.Owned;
    /// <summary>
    /// Last locker data from the server. null means nothing has been loaded yet or the session was
    /// cleared, and RenderLocker shows that as the loading panel.
    /// </summary>
    private StorefrontLockerData lockerSnapshot;
    private bool isLockerLoading;
    /// <summary>
    /// Incremented for each locker request and compared after the await, so a response older than
    /// the latest request is dropped.
    /// </summary>
    private int lockerRequestVersion;
    /// <summary>
    /// Order id from the most recently confirmed checkout. CreateOrderRow highlights the matching
    /// row, and CompleteLocalDisconnect clears it.
    /// </summary>
    private string lastConfirmedOrderId = string.Empty;
    /// <summary>
    /// Cached listings younger than this many unscaled seconds (five minutes) are reused unless a
    /// refresh is forced.
    /// </summary>
    private const float NftListingsTtlSeconds = 300f;
    /// <summary>
    /// Unscaled time of the last successful fetch. The first load is forced by nftListings being
    /// null, not by this starting value.
    /// </summary>
    private float nftListingsAt = -999f;
    /// <summary>
    /// NFT view and NFT details sheet elements, looked up in BindNftsUI.
    /// </summary>
    private VisualElement nftsArea;
    private VisualElement nftsGrid;
    private VisualElement nftsLoadingState;
    private VisualElement nftsErrorState;
    private ScrollView nftsScroll;
    private Label nftsStatus;
    private Label nftsErrorMessage;
    private Button nftsButton;
    private Button nftsRefreshButton;
    private VisualElement nftSheet;
    private Image nftImage;
    private Image nftVideo;
    private Label nftEyebrow;
    private Label nftCollection;
    private Label nftName;
    private Label nftPrice;
    private Label nftStock;
    private Label nftDescription;
    private Button nftCloseButton;
    private Button nftBuyButton;
    /// <summary>
    /// null until the first successful fetch. A failed refresh keeps the earlier list.
    /// </summary>
    private IReadOnlyList<BelvoZoListing> nftListings;
    private bool nftsLoading;
    /// <summary>
    /// Listing currently shown in the details sheet; the buy button opens its page.
    /// </summary>
    private BelvoZoListing selectedNft;
    /// <summary>
    /// Created on first use by PlayNftVideo and reused for every later listing.
    /// </summary>
    private UnityEngine.Video.VideoPlayer nftPlayer;
    /// <summary>
    /// Render target for the video. It is recreated only when the prepared clip's clamped size
    /// differs from the current one.
    /// </summary>
    private RenderTexture nftVideoTexture;
    /// <summary>
    /// Downloaded textures keyed by URL, shared by grid thumbnails and the details sheet.
    /// ReleaseNftResources destroys them.
    /// </summary>
    private readonly Dictionary<string, Texture2D> nftImageCache = new Dictionary<string, Texture2D>();

    private bool IsBoxersVisible
    {
        get { return mainView == StorefrontMainView.Boxers; }
    }

    /// <summary>
    /// Looks up the boxers view and wires its buttons. When the area or its tab button is missing,
    /// nothing is wired. Once those two exist, the refresh and sign-in buttons are used without
    /// null checks, so they must be present too.
    /// </summary>
    private void BindBoxersUI()
    {
        boxersArea = root.Q<VisualElement>("boxers-area");
        boxersGrid = root.Q<VisualElement>("boxers-grid");
        boxersStatus = root.Q<Label>("boxers-status");
        boxersButton = root.Q<Button>("boxers-button");
        boxersRefreshButton = root.Q<Button>("boxers-refresh-button");
        boxersSignInButton = root.Q<Button>("boxers-signin-button");

        if (boxersArea == null || boxersButton == null)
        {
            return;
        }

        boxersButton.clicked += delegate
        {
            PlayClick();
            OpenBoxers();
        };

        // Forces an ownership refresh. The new status comes back through StatusChanged, which
        // re-renders the grid via HandleBoxerOwnershipChanged.
        boxersRefreshButton.clicked += delegate
        {
            PlayClick();
            if (Eltedor.Characters.BoxerOwnership.Instance != null)
            {
                Eltedor.Characters.BoxerOwnership.Instance.RefreshAsync(true);
            }
        };

        boxersSignInButton.clicked += delegate
        {
            PlayClick();
            if (Eltedor.Multiplayer.OnlineGateScreen.Instance != null)
            {
                Eltedor.Multiplayer.OnlineGateScreen.Instance.OpenFromSettings(
                    Eltedor.Multiplayer.OnlineGateScreen.SettingsAction.SignIn);
            }
        };
    }

    /// <summary>
    /// Attaches one handler to both the character service's OwnershipChanged and the ownership
    /// StatusChanged event. If either singleton is missing, nothing is attached and the flag stays
    /// false, so OpenBoxers can try again later.
    /// </summary>
    private void SubscribeBoxerOwnership()
    {
        if (boxersSubscribed)
        {
            return;
        }

        Eltedor.Characters.PlayerCharacterService characters = Eltedor.Characters.PlayerCharacterService.Instance;
        Eltedor.Characters.BoxerOwnership ownership = Eltedor.Characters.BoxerOwnership.Instance;
        if (characters == null || ownership == null)
        {
            return;
        }

        characters.OwnershipChanged += HandleBoxerOwnershipChanged;
        ownership.StatusChanged += HandleBoxerOwnershipChanged;
        boxersSubscribed = true;
    }

    /// <summary>
    /// Detaches from whichever singleton still exists and clears the flag. OnDisable calls this so
    /// handlers don't outlive the enabled component.
    /// </summary>
    private void UnsubscribeBoxerOwnership()
    {
        if (!boxersSubscribed)
        {
            return;
        }

        if (Eltedor.Characters.PlayerCharacterService.Instance != null)
        {
            Eltedor.Characters.PlayerCharacterService.Instance.OwnershipChanged -= HandleBoxerOwnershipChanged;
        }

        if (Eltedor.Characters.BoxerOwnership.Instance != null)
        {
            Eltedor.Characters.BoxerOwnership.Instance.StatusChanged -= HandleBoxerOwnershipChanged;
        }

        boxersSubscribed = false;
    }

    /// <summary>
    /// Events can arrive while the shop is closed or on another view. The grid is rebuilt only when
    /// it is actually on screen.
    /// </summary>
    private void HandleBoxerOwnershipChanged()
    {
        if (IsOpen && IsBoxersVisible)
        {
            RenderBoxers();
        }
    }

    /// <summary>
    /// Switches to the boxers view, subscribes, renders from the ownership known now, and then asks
    /// for a non-forced refresh. Rendering comes before the refresh, so cards appear at once and
    /// the refresh result redraws them through the status event.
    /// </summary>
    private void OpenBoxers()
    {
        if (!IsOpen)
        {
            return;
        }

        ShowMainView(StorefrontMainView.Boxers);
        SubscribeBoxerOwnership();
        RenderBoxers();
        if (Eltedor.Characters.BoxerOwnership.Instance != null)
        {
            Eltedor.Characters.BoxerOwnership.Instance.RefreshAsync(false);
        }

        // Focus is deferred by one scheduler tick so the cards just added to the grid are in the
        // panel when Focus runs.
        root.schedule.Execute(delegate ()
        {
            VisualElement grid = boxersGrid;
            if (grid == null)
            {
                return;
            }

            Button first = grid.Q<Button>(className: "card-add-button");
            if (first != null)
            {
                first.Focus();
            }
        }).StartingIn(1);
    }

    /// <summary>
    /// Rebuilds the grid from the roster. Only entries that require purchase are listed, and the
    /// method counts how many of them the character service reports unlocked. Example: a roster
    /// with six paid entries, two of them unlocked, produces six cards and a status of "2 of 6
    /// owned" once ownership has loaded.
    /// </summary>
    private void RenderBoxers()
    {
        if (boxersGrid == null)
        {
            return;
        }

        boxersGrid.Clear();

        Eltedor.Characters.PlayerCharacterService characters = Eltedor.Characters.PlayerCharacterService.Instance;
        Eltedor.Characters.BoxerRoster roster = characters != null ? characters.Roster : null;
        // With no roster, the grid stays empty and only the status text explains why.
        if (roster == null)
        {
            boxersStatus.text = "The boxer roster isn't loaded.";
            return;
        }

        int total = 0;
        int owned = 0;
        foreach (Eltedor.Characters.BoxerRosterEntry entry in roster.Entries)
        {
            // Null entries and free boxers are skipped, so they count toward neither the owned nor
            // the for-sale total.
            if (entry == null || !entry.requiresPurchase)
            {
                continue;
            }

            total += 1;
            bool unlocked = characters.IsUnlocked(entry);
            if (unlocked)
            {
                owned += 1;
            }

            boxersGrid.Add(CreateBoxerCard(entry, unlocked, characters));
        }

        RenderBoxersStatus(owned, total);
    }

    /// <summary>
    /// Picks the status text and button states from the ownership State; a missing ownership
    /// singleton counts as SignedOut. The sign-in button shows only when signed out. Refresh is
    /// disabled while loading or signed out. The Unavailable state still reports the counts
    /// computed from the last known ownership.
    /// </summary>
    private void RenderBoxersStatus(int owned, int forSale)
    {
        Eltedor.Characters.BoxerOwnership.State state =
            Eltedor.Characters.BoxerOwnership.Instance != null
                ? Eltedor.Characters.BoxerOwnership.Instance.Status
                : Eltedor.Characters.BoxerOwnership.State.SignedOut;

        if (boxersSignInButton != null)
        {
            boxersSignInButton.EnableInClassList("is-hidden", state != Eltedor.Characters.BoxerOwnership.State.SignedOut);
        }

        if (boxersRefreshButton != null)
        {
            boxersRefreshButton.SetEnabled(
                state != Eltedor.Characters.BoxerOwnership.State.Loading
                && state != Eltedor.Characters.BoxerOwnership.State.SignedOut);
        }

        switch (state)
        {
            case Eltedor.Characters.BoxerOwnership.State.SignedOut:
                boxersStatus.text = "$1 each on belvozo.io. Sign in to SyraNo to unlock the ones you buy.";
                break;

            case Eltedor.Characters.BoxerOwnership.State.Loading:
                boxersStatus.text = "Checking your boxers on belvozo.io…";
                break;

            case Eltedor.Characters.BoxerOwnership.State.Unavailable:
                boxersStatus.text = string.Format(
                    "Couldn't reach belvozo.io; showing your last known boxers ({0} of {1}).",
                    owned,
                    forSale);
                break;

            default:
                boxersStatus.text = string.Format(
                    "{0} of {1} owned. $1 each on belvozo.io.",
                    owned,
                    forSale);
                break;
        }
    }

    /// <summary>
    /// Builds one boxer card. The action wears an unlocked boxer or opens the external purchase
    /// page for a locked one. The button is disabled only for the boxer currently selected, with
    /// ids compared case-insensitively.
    /// </summary>
    private VisualElement CreateBoxerCard(Eltedor.Characters.BoxerRosterEntry entry, bool unlocked,
        Eltedor.Characters.PlayerCharacterService characters)
    {
        bool wearing = unlocked && string.Equals(characters.SelectedId, entry.id, StringComparison.OrdinalIgnoreCase);
        // Three labels: WEARING for the selected boxer, WEAR for other unlocked ones, and a buy
        // label for locked ones.
        string buttonText = wearing ? "WEARING" : (unlocked ? "WEAR" : "BUY $1");

        Image image;
        VisualElement card = CreateDigitalCard(
            "boxer-" + entry.id,
            entry.DisplayNameUpper,
            entry.SubtitleUpper,
            unlocked ? "OWNED" : "$1.00",
            unlocked ? "OWNED" : "LOCKED",
            unlocked,
            buttonText,
            !wearing,
            delegate
            {
                // unlocked and entry are captured when the card is built. The choice therefore
                // reflects the ownership seen at render time, and RenderBoxers rebuilds the cards
                // whenever ownership changes.
                if (unlocked)
                {
                    WearBoxer(entry, characters);
                }
                else
                {
                    // Purchase happens outside the game. The unlock shows up later through the
                    // ownership events, not from this click.
                    BelvoZoStore.OpenBoxerPage(entry.storeSlug);
                    ShowToast("Finish buying " + entry.DisplayNameUpper + " on belvozo.io. It unlocks when you come back.", false);
                }
            },
            out image);

        card.AddToClassList("digital-card--light");

        // Artwork is loaded from Resources by entry id. When no texture is found, the image
        // element is hidden.
        Texture2D artwork = Resources.Load<Texture2D>("Storefront/Boxers/" + entry.id);
        image.image = artwork;
        image.EnableInClassList("is-hidden", artwork == null);

        return card;
    }

    /// <summary>
    /// Selects the boxer, applies it to the scene, and re-renders, so the WEARING state and the
    /// disabled button move to this card.
    /// </summary>
    private void WearBoxer(Eltedor.Characters.BoxerRosterEntry entry,
        Eltedor.Characters.PlayerCharacterService characters)
    {
        characters.Select(entry.id);
        characters.ApplyToScene();
        ShowToast("Now wearing " + entry.DisplayNameUpper + ".", false);
        RenderBoxers();
    }

    /// <summary>
    /// Shared card builder for the boxer and NFT grids. It returns the card and passes out the
    /// thumbnail Image so callers can fill in artwork afterwards. onAction may be null, in which
    /// case the button only plays the click sound.
    /// </summary>
    private VisualElement CreateDigitalCard(string elementName, string title, string subtitle, string priceText,
        string badgeText, bool owned, string buttonText, bool buttonEnabled, Action onAction, out Image image)
    {
        VisualElement card = new VisualElement { name = elementName };
        // Focusable with tabIndex 0 so cards join keyboard and gamepad navigation. The focus
        // callbacks below toggle is-focused for styling.
        card.focusable = true;
        card.tabIndex = 0;
        card.tooltip = title;

        card.AddToClassList("product-card");
        card.AddToClassList("product-card--four");
        card.AddToClassList("digital-card");
        card.EnableInClassList("is-owned", owned);

        VisualElement thumbnail = new VisualElement();
        thumbnail.AddToClassList("product-thumbnail");

        image = new Image
        {
            scaleMode = ScaleMode.ScaleAndCrop,
            pickingMode = PickingMode.Ignore
        };
        image.AddToClassList("product-image");
        thumbnail.Add(image);

        // The badge is optional. It gets the locked style whenever owned is false, which is always
        // the case for NFT cards.
        if (!string.IsNullOrEmpty(badgeText))
        {
            Label badge = new Label(badgeText) { pickingMode = PickingMode.Ignore };
            badge.AddToClassList("digital-badge");
            badge.EnableInClassList("digital-badge--locked", !owned);
            thumbnail.Add(badge);
        }

        Label titleLabel = new Label(title);
        titleLabel.AddToClassList("product-name");

        Label subtitleLabel = new Label(subtitle);
        subtitleLabel.AddToClassList("product-collection");

        VisualElement bottom = new VisualElement();
        bottom.AddToClassList("product-bottom-row");

        Label priceLabel = new Label(priceText);
        priceLabel.AddToClassList("product-price");

        Button add = new Button { text = buttonText };
        add.AddToClassList("card-add-button");
        add.AddToClassList("digital-buy-button");
        add.SetEnabled(buttonEnabled);
        // This button is created after BindUI attached hover audio to the buttons that existed
        // then, so hover audio is wired here explicitly.
        WireButtonAudio(add);
        add.RegisterCallback<ClickEvent>(delegate(ClickEvent evt)
        {
            // Keeps the click from reaching a card-level ClickEvent handler, such as the one
            // RenderNfts adds, so the action runs once.
            evt.StopPropagation();
            PlayClick();
            if (onAction != null)
            {
                onAction();
            }
        });

        bottom.Add(priceLabel);
        bottom.Add(add);

        // Child order sets the layout: thumbnail, then subtitle above title, then the price and
        // button row.
        card.Add(thumbnail);
        card.Add(subtitleLabel);
        card.Add(titleLabel);
        card.Add(bottom);

        card.RegisterCallback<FocusInEvent>(delegate { card.AddToClassList("is-focused"); });
        card.RegisterCallback<FocusOutEvent>(delegate { card.RemoveFromClassList("is-focused"); });

        return card;
    }

    private bool IsLockerVisible
    {
        get { return mainView == StorefrontMainView.Locker; }
    }

    /// <summary>
    /// Looks up the locker and account elements and wires their buttons. Every button here,
    /// including the connect and retry buttons found inline, is used without a null check, so all
    /// of these names must exist in the document.
    /// </summary>
    private void BindLockerUI()
    {
        catalogArea = root.Q<VisualElement>("catalog-area");
        lockerArea = root.Q<VisualElement>("locker-area");
        lockerLoadingState = root.Q<VisualElement>("locker-loading-state");
        lockerDisconnectedState = root.Q<VisualElement>("locker-disconnected-state");
        lockerErrorState = root.Q<VisualElement>("locker-error-state");
        lockerEmptyState = root.Q<VisualElement>("locker-empty-state");
        lockerOwnedScroll = root.Q<ScrollView>("locker-owned-scroll");
        lockerHistoryScroll = root.Q<ScrollView>("locker-history-scroll");
        lockerOwnedGrid = root.Q<VisualElement>("locker-owned-grid");
        lockerOrderList = root.Q<VisualElement>("locker-order-list");
        lockerDetailSheet = root.Q<VisualElement>("locker-detail-sheet");
        lockerDetailItems = root.Q<VisualElement>("locker-detail-items");
        accountSheet = root.Q<VisualElement>("account-sheet");
        lockerSyncedAt = root.Q<Label>("locker-synced-at");
        lockerErrorMessage = root.Q<Label>("locker-error-message");
        lockerDetailTitle = root.Q<Label>("locker-detail-title");
        lockerDetailMeta = root.Q<Label>("locker-detail-meta");
        lockerDetailStatus = root.Q<Label>("locker-detail-status");
        lockerDetailTotals = root.Q<Label>("locker-detail-totals");
        lockerDetailTracking = root.Q<Label>("locker-detail-tracking");
        accountButtonLabel = root.Q<Label>("account-button-label");
        accountTitle = root.Q<Label>("account-title");
        accountCopy = root.Q<Label>("account-copy");
        accountPairingCode = root.Q<Label>("account-pairing-code");
        lockerButton = root.Q<Button>("locker-button");
        lockerRefreshButton = root.Q<Button>("locker-refresh-button");
        lockerOwnedTabButton = root.Q<Button>("locker-owned-tab");
        lockerHistoryTabButton = root.Q<Button>("locker-history-tab");
        lockerLoadMoreButton = root.Q<Button>("locker-load-more-button");
        lockerDetailCloseButton = root.Q<Button>("locker-detail-close-button");
        accountButton = root.Q<Button>("account-button");
        accountCloseButton = root.Q<Button>("account-close-button");
        accountPrimaryButton = root.Q<Button>("account-primary-button");
        accountSwitchButton = root.Q<Button>("account-switch-button");
        accountDisconnectButton = root.Q<Button>("account-disconnect-button");

        lockerButton.clicked += delegate { PlayClick(); OpenLocker(); };
        // The refresh tasks are started without awaiting. RefreshLockerAsync catches its own
        // request errors and shows them in the locker.
        lockerRefreshButton.clicked += delegate { PlayClick(); RefreshLockerAsync(false, string.Empty); };
        lockerOwnedTabButton.clicked += delegate { PlayClick(); lockerTab = StorefrontLockerTab.Owned; RenderLocker(); };
        lockerHistoryTabButton.clicked += delegate { PlayClick(); lockerTab = StorefrontLockerTab.History; RenderLocker(); };
        // Load More passes append=true, so the request uses the snapshot's nextCursor and the new
        // orders are merged into the existing history.
        lockerLoadMoreButton.clicked += delegate { PlayClick(); RefreshLockerAsync(true, string.Empty); };
        lockerDetailCloseButton.clicked += delegate { PlayClick(); PopOverlay(); };
        // Opens the account sheet and starts pairing unless an account is connected or pairing is
        // already under way.
        root.Q<Button>("locker-connect-button").clicked += delegate { PlayClick(); OpenAccountPanel(true); };
        root.Q<Button>("locker-retry-button").clicked += delegate { PlayClick(); RefreshLockerAsync(false, string.Empty); };
        accountButton.clicked += delegate { PlayClick(); OpenAccountPanel(false); };
        accountCloseButton.clicked += delegate { PlayClick(); PopOverlay(); };
        accountPrimaryButton.clicked += delegate { PlayClick(); HandleAccountPrimary(); };
        // Switch revokes the session and then starts pairing again. Disconnect only revokes.
        accountSwitchButton.clicked += delegate { PlayClick(); RevokeAndDisconnectAsync(true); };
        accountDisconnectButton.clicked += delegate { PlayClick(); RevokeAndDisconnectAsync(false); };
    }

    /// <summary>
    /// Returns to the catalogue and re-highlights the active category, which ShowMainView had
    /// cleared while another view was shown.
    /// </summary>
    private void ShowCatalogueMode()
    {
        ShowMainView(StorefrontMainView.Catalogue);
        UpdateCategorySelection();
    }

    /// <summary>
    /// Sets mainView and toggles the is-hidden and is-active classes. Leaving the catalogue closes
    /// every overlay and unhighlights the category buttons. Any view other than NFTs stops video
    /// playback. Each element is null-checked because the optional views may not be bound.
    /// </summary>
    private void ShowMainView(StorefrontMainView view)
    {
        // Overlays belong to the catalogue and are closed on entering another view. Returning to
        // the catalogue leaves the overlay stack as it is.
        if (view != StorefrontMainView.Catalogue)
        {
            ClearOverlays();
        }

        mainView = view;
        if (catalogArea != null) catalogArea.EnableInClassList("is-hidden", view != StorefrontMainView.Catalogue);
        if (lockerArea != null) lockerArea.EnableInClassList("is-hidden", view != StorefrontMainView.Locker);
        if (boxersArea != null) boxersArea.EnableInClassList("is-hidden", view != StorefrontMainView.Boxers);
        if (nftsArea != null) nftsArea.EnableInClassList("is-hidden", view != StorefrontMainView.Nfts);
        if (searchField != null) searchField.EnableInClassList("is-hidden", view != StorefrontMainView.Catalogue);
        if (lockerButton != null) lockerButton.EnableInClassList("is-active", view == StorefrontMainView.Locker);
        if (boxersButton != null) boxersButton.EnableInClassList("is-active", view == StorefrontMainView.Boxers);
        if (nftsButton != null) nftsButton.EnableInClassList("is-active", view == StorefrontMainView.Nfts);

        if (view != StorefrontMainView.Catalogue)
        {
            foreach (KeyValuePair<StorefrontCategory?, Button> pair in categoryButtons)
            {
                pair.Value.RemoveFromClassList("is-active");
            }
        }

        if (view != StorefrontMainView.Nfts)
        {
            StopNftVideo();
        }
    }

    /// <summary>
    /// Shows the locker with whatever is cached, then refreshes from the server if an account is
    /// connected and no locker request is in flight. RenderLocker runs first, so the disconnected
    /// or loading panel appears before any network reply.
    /// </summary>
    private void OpenLocker()
    {
        if (!IsOpen)
        {
            return;
        }

        ShowMainView(StorefrontMainView.Locker);
        RenderLocker();
        if (connectedAccount != null && !isLockerLoading)
        {
            RefreshLockerAsync(false, string.Empty);
        }

        root.schedule.Execute(delegate () { if (lockerOwnedTabButton != null) lockerOwnedTabButton.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Used by the checkout sheet's primary button after confirmation. It closes the cart and
    /// checkout sheets and opens the locker, which HandleCheckoutConfirmed has already started
    /// refreshing.
    /// </summary>
    private void OpenLockerFromConfirmation()
    {
        ClearOverlays();
        OpenLocker();
    }

    /// <summary>
    /// Fetches one locker page. With no client or persistence it does nothing. With no stored token
    /// it drops to the signed-out state and renders. Only one request runs at a time
    /// (isLockerLoading), and a response is dropped if a newer request has started. A 401 clears
    /// the stored session. Other errors show the error panel, and cancellation exits quietly.
    /// </summary>
    private async Task RefreshLockerAsync(bool append, string variantId)
    {
        if (commerceClient == null || commercePersistence == null)
        {
            return;
        }

        // Checked before the in-flight guard, so a cleared token is shown as signed out even while
        // a request is pending.
        if (string.IsNullOrWhiteSpace(commercePersistence.AccessToken))
        {
            connectedAccount = null;
            if (checkoutCoordinator != null) checkoutCoordinator.SetSignedIn(false);
            RenderLocker();
            RenderAccountPanel();
            return;
        }

        if (isLockerLoading)
        {
            return;
        }

        // The version is captured before the await and compared after it to recognise a stale
        // response.
        int requestVersion = ++lockerRequestVersion;
        isLockerLoading = true;
        if (lockerRefreshButton != null) lockerRefreshButton.SetEnabled(false);
        if (lockerLoadMoreButton != null) lockerLoadMoreButton.SetEnabled(false);
        // The loading panel replaces content only on a first, non-append load. Refreshes and Load
        // More keep the current content visible.
        if (lockerSnapshot == null && !append)
        {
            ShowLockerContent(lockerLoadingState);
        }

        try
        {
            // A fresh load sends an empty cursor. Append sends the snapshot's nextCursor, or null
            // when there is no snapshot.
            string cursor = append ? lockerSnapshot?.nextCursor : string.Empty;
            StorefrontLockerData next = await commerceClient.GetLockerAsync(cursor, variantId, commerceCancellation.Token);
            if (requestVersion != lockerRequestVersion)
            {
                return;
            }

            // Null arrays from the server become empty arrays, so the renderers and the merge
            // below can enumerate them directly.
            if (next.ownedItems == null)
            {
                next.ownedItems = Array.Empty<StorefrontLockerOwnedItem>();
            }

            if (next.orders == null)
            {
                next.orders = Array.Empty<StorefrontLockerOrder>();
            }

            // Example merge: existing orders [A, B] plus a new page [B, C] give [A, B, C]. GroupBy
            // keeps first-seen order, and First() keeps the earlier copy of B. Owned items come
            // from the new page alone.
            if (append && lockerSnapshot != null)
            {
                next.orders = (lockerSnapshot.orders ?? Array.Empty<StorefrontLockerOrder>())
                    .Concat(next.orders)
                    .GroupBy(delegate (StorefrontLockerOrder order)
                    {
                        return order.id;
                    })
                    .Select(delegate (IGrouping<string, StorefrontLockerOrder> group)
                    {
                        return group.First();
                    })
                    .ToArray();
            }

            // The snapshot is replaced as a whole, so syncedAt and nextCursor come from the newest
            // page.
            lockerSnapshot = next;
            RenderLocker();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (NorbeRiaCommerceException error) when (error.StatusCode == 401)
        {
            commercePersistence.ClearSession();
            commerceClient.SetAccessToken(string.Empty);
            if (checkoutCoordinator != null) checkoutCoordinator.SetSignedIn(false);
            connectedAccount = null;
            lockerSnapshot = null;
            RenderLocker();
            RenderAccountPanel();
        }
        catch (Exception error)
        {
            Debug.LogWarning("[Storefront] Locker sync will retry: " + error.Message);
            if (lockerErrorMessage != null) lockerErrorMessage.text = error.Message;
            ShowLockerContent(lockerErrorState);
        }
        finally
        {
            isLockerLoading = false;
            if (lockerRefreshButton != null) lockerRefreshButton.SetEnabled(true);
            if (lockerLoadMoreButton != null) lockerLoadMoreButton.SetEnabled(true);
        }
    }

    /// <summary>
    /// Chooses what the locker shows: the disconnected panel without an account, the loading panel
    /// without data, otherwise the active tab. Tab highlighting is set first so it is right in
    /// every branch. The tab buttons and lockerSyncedAt are used without null checks.
    /// </summary>
    private void RenderLocker()
    {
        if (lockerArea == null)
        {
            return;
        }

        lockerOwnedTabButton.EnableInClassList("is-active", lockerTab == StorefrontLockerTab.Owned);
        lockerHistoryTabButton.EnableInClassList("is-active", lockerTab == StorefrontLockerTab.History);

        if (connectedAccount == null)
        {
            lockerSyncedAt.text = "A NorbeRia account is required";
            ShowLockerContent(lockerDisconnectedState);
            return;
        }

        if (lockerSnapshot == null)
        {
            // While a request is in flight, the panel already on screen is left alone.
            if (!isLockerLoading)
            {
                ShowLockerContent(lockerLoadingState);
            }

            return;
        }

        lockerSyncedAt.text = FormatSyncedAt(lockerSnapshot.syncedAt);
        if (lockerTab == StorefrontLockerTab.Owned)
        {
            RenderOwnedGear();
        }
        else
        {
            RenderOrderHistory();
        }
    }

    /// <summary>
    /// Rebuilds the owned-items grid. An empty list shows the empty panel shared with the history
    /// tab.
    /// </summary>
    private void RenderOwnedGear()
    {
        lockerOwnedGrid.Clear();
        StorefrontLockerOwnedItem[] items = lockerSnapshot.ownedItems ?? Array.Empty<StorefrontLockerOwnedItem>();
        if (items.Length == 0)
        {
            ShowLockerContent(lockerEmptyState);
            return;
        }

        ShowLockerContent(lockerOwnedScroll);
        foreach (StorefrontLockerOwnedItem item in items)
        {
            lockerOwnedGrid.Add(CreateLockerItemCard(item));
        }
    }

    /// <summary>
    /// Builds a locker card. It prefers the local catalogue product found by variant id for the
    /// name, image and collection, and falls back to the server's productName and a generic
    /// collection label. A click or Return/Space opens the item's linked-orders sheet.
    /// </summary>
    private VisualElement CreateLockerItemCard(StorefrontLockerOwnedItem item)
    {
        FindLocalVariant(item.variantId, out StorefrontProduct product, out StorefrontVariant variant);
        string name = product?.Name ?? item.productName;
        VisualElement card = new VisualElement();
        card.focusable = true;
        card.tabIndex = 0;
        card.tooltip = "View purchase details for " + name;
        card.AddToClassList("product-card");
        card.AddToClassList("locker-card");
        // Uses the same four- or five-column class as catalogue cards, so locker cards follow
        // compactGrid.
        card.AddToClassList(compactGrid ? "product-card--four" : "product-card--five");

        VisualElement thumbnail = new VisualElement();
        thumbnail.AddToClassList("product-thumbnail");
        Image image = new Image { scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
        image.AddToClassList("product-image");
        // Placeholder text that LoadProductImage hides once a texture loads. When no local product
        // matches, it stays visible.
        Label code = new Label("CB") { pickingMode = PickingMode.Ignore };
        code.AddToClassList("details-code");
        thumbnail.Add(image);
        thumbnail.Add(code);
        if (product != null)
        {
            LoadProductImage(product, image, code);
        }

        // Example: quantityOwned 1 shows OWNED; 3 shows OWNED ×3.
        Label badge = new Label(item.quantityOwned == 1 ? "OWNED" : string.Format("OWNED ×{0}", item.quantityOwned));
        badge.AddToClassList("locker-owned-badge");
        thumbnail.Add(badge);

        Label collection = new Label(product?.CollectionLabel ?? "NORBERIA PURCHASE");
        collection.AddToClassList("product-collection");
        Label title = new Label(name);
        title.AddToClassList("product-name");
        Label options = new Label(item.size + "  ·  " + item.color);
        options.AddToClassList("locker-item-options");
        Label meta = new Label("Last purchased " + FormatDate(item.lastPurchasedAt));
        meta.AddToClassList("product-category");

        card.Add(thumbnail);
        card.Add(collection);
        card.Add(title);
        card.Add(options);
        card.Add(meta);
        card.RegisterCallback<ClickEvent>(delegate (ClickEvent evt)
        {
            evt.StopPropagation();
            // The returned Task is not awaited. OpenOwnedItemDetailsAsync catches its request
            // errors and reports them in the sheet.
            OpenOwnedItemDetailsAsync(item);
        });
        card.RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.Space)
            {
                evt.StopPropagation();
                OpenOwnedItemDetailsAsync(item);
            }
        });
        card.RegisterCallback<PointerEnterEvent>(delegate { PlayHover(); });
        return card;
    }

    /// <summary>
    /// Lists orders in snapshot order and shows Load More only while the server returned a
    /// nextCursor. An empty history returns before the Load More button is touched.
    /// </summary>
    private void RenderOrderHistory()
    {
        lockerOrderList.Clear();
        StorefrontLockerOrder[] orders = lockerSnapshot.orders ?? Array.Empty<StorefrontLockerOrder>();
        if (orders.Length == 0)
        {
            ShowLockerContent(lockerEmptyState);
            return;
        }

        ShowLockerContent(lockerHistoryScroll);
        foreach (StorefrontLockerOrder order in orders)
        {
            lockerOrderList.Add(CreateOrderRow(order));
        }

        lockerLoadMoreButton.EnableInClassList("is-hidden", string.IsNullOrWhiteSpace(lockerSnapshot.nextCursor));
    }

    /// <summary>
    /// Builds one order row, used both in the history list and in the owned item's linked-orders
    /// sheet. The unit count is the sum of item quantities; for example, items with quantities 2
    /// and 1 show "3 items". The row for the last confirmed order is highlighted.
    /// </summary>
    private VisualElement CreateOrderRow(StorefrontLockerOrder order)
    {
        int units = (order.items ?? Array.Empty<StorefrontLockerOrderItem>()).Sum(delegate (StorefrontLockerOrderItem item) { return item.quantity; });
        VisualElement row = new VisualElement();
        row.focusable = true;
        row.tabIndex = 0;
        row.tooltip = "View order " + order.orderNumber;
        row.AddToClassList("locker-order-row");
        // Ordinal match against the id stored by HandleCheckoutConfirmed. The whitespace check
        // keeps an empty id from matching anything.
        if (!string.IsNullOrWhiteSpace(lastConfirmedOrderId)
            && string.Equals(lastConfirmedOrderId, order.id, StringComparison.Ordinal))
        {
            row.AddToClassList("is-highlighted");
        }

        VisualElement details = new VisualElement();
        details.AddToClassList("locker-order-main");
        Label number = new Label("Order " + ShortOrderNumber(order.orderNumber));
        number.AddToClassList("locker-order-number");
        Label meta = new Label(string.Format("{0}  ·  {1} {2}  ·  {3}",
            FormatDate(order.createdAt), units, units == 1 ? "item" : "items",
            order.source == "game" ? "SyraNo" : "NorbeRia Web"));
        meta.AddToClassList("locker-order-meta");
        details.Add(number);
        details.Add(meta);

        Label status = new Label(FormatStatus(order.status).ToUpperInvariant());
        status.AddToClassList("locker-status-badge");
        // Cancelled and refunded orders get the is-ended style. This test is an exact,
        // case-sensitive match, while FormatStatus lower-cases first.
        status.EnableInClassList("is-ended", order.status == "cancelled" || order.status == "refunded");
        Label total = new Label(FormatLockerMoney(order.totalCents, order.currency));
        total.AddToClassList("locker-order-total");

        row.Add(details);
        row.Add(status);
        row.Add(total);
        row.RegisterCallback<ClickEvent>(delegate { OpenOrderDetails(order); });
        row.RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.Space)
            {
                evt.StopPropagation();
                OpenOrderDetails(order);
            }
        });
        return row;
    }

    /// <summary>
    /// Opens the detail sheet at once with the owned item's summary and a loading message. It then
    /// asks the server for locker data filtered by this variant and lists the returned orders as
    /// rows. A 401 does a full local disconnect; other errors go to the status line. lockerSnapshot
    /// and the in-flight flag are left untouched.
    /// </summary>
    private async Task OpenOwnedItemDetailsAsync(StorefrontLockerOwnedItem item)
    {
        lockerDetailTitle.text = item.productName;
        lockerDetailMeta.text = string.Format("{0}  ·  {1}  ·  Owned ×{2}", item.size, item.color, item.quantityOwned);
        lockerDetailStatus.text = "Loading related orders…";
        lockerDetailItems.Clear();
        lockerDetailTotals.text = string.Empty;
        lockerDetailTracking.text = string.Empty;
        // Pushed before the await so the sheet is visible while the orders load.
        PushOverlay(StorefrontOverlay.LockerDetails);
        try
        {
            StorefrontLockerOrder[] orders = (await commerceClient.GetLockerAsync(string.Empty, item.variantId, commerceCancellation.Token)).orders
                ?? Array.Empty<StorefrontLockerOrder>();
            // Example: one order shows "1 linked order"; three show "3 linked orders".
            lockerDetailStatus.text = orders.Length == 0 ? "No linked order details are available." : string.Format("{0} linked {1}", orders.Length, orders.Length == 1 ? "order" : "orders");
            foreach (StorefrontLockerOrder order in orders)
            {
                lockerDetailItems.Add(CreateOrderRow(order));
            }
        }
        catch (NorbeRiaCommerceException error) when (error.StatusCode == 401)
        {
            CompleteLocalDisconnect();
            lockerDetailStatus.text = "This connection expired. Connect your NorbeRia account again.";
        }
        catch (Exception error)
        {
            lockerDetailStatus.text = "Could not load order details: " + error.Message;
        }
    }

    /// <summary>
    /// Fills the shared detail sheet from the order without any network call: one line per item,
    /// using the local product name when the variant is known, then totals and tracking text. The
    /// sheet is pushed after it is filled, and focus moves to its close button one tick later.
    /// </summary>
    private void OpenOrderDetails(StorefrontLockerOrder order)
    {
        lockerDetailTitle.text = "Order " + ShortOrderNumber(order.orderNumber);
        lockerDetailMeta.text = FormatDate(order.createdAt) + "  ·  " + (order.source == "game" ? "SyraNo" : "NorbeRia Web");
        lockerDetailStatus.text = FormatStatus(order.status);
        lockerDetailItems.Clear();
        foreach (StorefrontLockerOrderItem orderItem in order.items ?? Array.Empty<StorefrontLockerOrderItem>())
        {
            FindLocalVariant(orderItem.variantId, out StorefrontProduct product, out _);
            VisualElement line = new VisualElement();
            line.AddToClassList("locker-detail-line");
            Label name = new Label(product?.Name ?? orderItem.productName);
            name.AddToClassList("locker-detail-line-title");
            Label options = new Label(string.Format("{0}  ·  {1}  ·  Qty {2}  ·  {3}",
                orderItem.size, orderItem.color, orderItem.quantity,
                FormatLockerMoney(orderItem.totalPriceCents, order.currency)));
            options.AddToClassList("locker-item-options");
            line.Add(name);
            line.Add(options);
            lockerDetailItems.Add(line);
        }

        // The totals come from the server's cent fields, not from summing the lines, so shipping
        // is included as reported.
        lockerDetailTotals.text = "Subtotal " + FormatLockerMoney(order.subtotalCents, order.currency)
            + "\nShipping " + FormatLockerMoney(order.shippingCents, order.currency)
            + "\nTotal " + FormatLockerMoney(order.totalCents, order.currency);
        lockerDetailTracking.text = string.IsNullOrWhiteSpace(order.trackingNumber)
            ? "Tracking will appear when NorbeRia ships the order."
            : "Tracking number: " + order.trackingNumber;
        PushOverlay(StorefrontOverlay.LockerDetails);
        root.schedule.Execute(delegate () { if (lockerDetailCloseButton != null) lockerDetailCloseButton.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Shows exactly one of the six locker panels and hides the rest. Passing an element that isn't
    /// in the list hides all six.
    /// </summary>
    private void ShowLockerContent(VisualElement visible)
    {
        VisualElement[] all = new VisualElement[]
        {
            lockerLoadingState, lockerDisconnectedState, lockerErrorState,
            lockerEmptyState, lockerOwnedScroll, lockerHistoryScroll
        };
        foreach (VisualElement element in all)
        {
            if (element != null) element.EnableInClassList("is-hidden", element != visible);
        }
    }

    /// <summary>
    /// Shows the account sheet. When opened from the locker's Connect button, it also starts
    /// pairing unless an account is connected or pairing is already running.
    /// </summary>
    private void OpenAccountPanel(bool beginPairing)
    {
        PushOverlay(StorefrontOverlay.Account);
        RenderAccountPanel();
        if (beginPairing && connectedAccount == null &&
            checkoutCoordinator.State != StorefrontCommerceState.Pairing)
        {
            StartPairingAsync();
        }

        root.schedule.Execute(delegate () { if (accountCloseButton != null) accountCloseButton.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Updates the account button label and the account sheet from connectedAccount and whether the
    /// coordinator is Pairing. The code shown is the argument when one is given, otherwise the
    /// stored pairingUserCode, and it is visible only while pairing. Switch and Disconnect appear
    /// only when connected.
    /// </summary>
    private void RenderAccountPanel(string pairingCode = "")
    {
        if (accountButtonLabel == null || checkoutCoordinator == null)
        {
            return;
        }

        bool connected = connectedAccount != null;
        bool pairing = checkoutCoordinator.State == StorefrontCommerceState.Pairing;
        accountButtonLabel.text = connected ? connectedAccount.email : "Connect Account";
        // The title falls back to the email when the account has no name.
        accountTitle.text = connected
            ? (string.IsNullOrWhiteSpace(connectedAccount.name) ? connectedAccount.email : connectedAccount.name)
            : (pairing ? "Approve this pairing code" : "Connect your NorbeRia account");
        accountCopy.text = connected
            ? "Signed in as " + connectedAccount.email + ". Locker and Checkout use this account."
            : (pairing
                ? "Complete approval in the browser. SyraNo checks every five seconds."
                : "Pair securely in your browser. SyraNo never sees your password.");

        string code = string.IsNullOrWhiteSpace(pairingCode) ? pairingUserCode : pairingCode;
        accountPairingCode.text = code;
        accountPairingCode.EnableInClassList("is-hidden", !pairing || string.IsNullOrWhiteSpace(code));
        accountPrimaryButton.text = connected ? "Refresh Locker" : (pairing ? "Open Pairing Page" : "Connect Account");
        accountSwitchButton.EnableInClassList("is-hidden", !connected);
        accountDisconnectButton.EnableInClassList("is-hidden", !connected);
        // A pending checkout attempt id disables Switch and Disconnect. RevokeAndDisconnectAsync
        // repeats this check before acting.
        bool hasActiveCheckout = checkoutCoordinator != null && !string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId);
        accountSwitchButton.SetEnabled(!hasActiveCheckout);
        accountDisconnectButton.SetEnabled(!hasActiveCheckout);
    }

    /// <summary>
    /// Connected: reload the account and the locker. Pairing with a known URL: reopen the browser
    /// page. Otherwise: start pairing.
    /// </summary>
    private void HandleAccountPrimary()
    {
        if (connectedAccount != null)
        {
            LoadConnectedAccountAsync();
            RefreshLockerAsync(false, string.Empty);
        }
        else if (checkoutCoordinator.State == StorefrontCommerceState.Pairing && !string.IsNullOrWhiteSpace(pairingUrl))
        {
            Application.OpenURL(pairingUrl);
        }
        else
        {
            StartPairingAsync();
        }
    }

    /// <summary>
    /// Refuses while a checkout attempt exists. Otherwise it disables the account buttons, revokes
    /// the server session, clears local state and, for Switch, starts pairing again. A 401 from
    /// revoke is treated like success because the session is already invalid. Other errors leave
    /// the account connected and show the message. finally re-enables only the primary button;
    /// RenderAccountPanel then sets Switch and Disconnect from the checkout state.
    /// </summary>
    private async Task RevokeAndDisconnectAsync(bool startPairing)
    {
        if (checkoutCoordinator != null && !string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
        {
            ShowToast("Finish or cancel the active checkout before switching accounts.", true);
            return;
        }

        if (accountPrimaryButton != null) accountPrimaryButton.SetEnabled(false);
        if (accountSwitchButton != null) accountSwitchButton.SetEnabled(false);
        if (accountDisconnectButton != null) accountDisconnectButton.SetEnabled(false);
        try
        {
            await commerceClient.RevokeAsync(commerceCancellation.Token);
            CompleteLocalDisconnect();
            if (startPairing) StartPairingAsync();
        }
        catch (NorbeRiaCommerceException error) when (error.StatusCode == 401)
        {
            CompleteLocalDisconnect();
            if (startPairing) StartPairingAsync();
        }
        catch (Exception error)
        {
            accountCopy.text = "Disconnect was interrupted: " + error.Message;
        }
        finally
        {
            if (accountPrimaryButton != null) accountPrimaryButton.SetEnabled(true);
            RenderAccountPanel(string.Empty);
        }
    }

    /// <summary>
    /// Clears the stored session, the client token, the coordinator's sign-in, the account, the
    /// locker snapshot and the highlighted order. It then re-renders the account panel, the locker
    /// (when visible) and the checkout sheet.
    /// </summary>
    private void CompleteLocalDisconnect()
    {
        commercePersistence.ClearSession();
        commerceClient.SetAccessToken(string.Empty);
        checkoutCoordinator.SetSignedIn(false);
        connectedAccount = null;
        lockerSnapshot = null;
        lastConfirmedOrderId = string.Empty;
        HandleAccountDisconnected();
        RenderCommerceState();
    }

    /// <summary>
    /// Runs after account data loads. The locker is refreshed only when it is on screen; otherwise
    /// OpenLocker fetches it later.
    /// </summary>
    private void HandleAccountConnected()
    {
        RenderAccountPanel();
        if (IsLockerVisible) RefreshLockerAsync(false, string.Empty);
    }

    /// <summary>
    /// Drops the cached locker data and re-renders a visible locker, which then shows the
    /// disconnected panel.
    /// </summary>
    private void HandleAccountDisconnected()
    {
        lockerSnapshot = null;
        RenderAccountPanel();
        if (IsLockerVisible) RenderLocker();
    }

    /// <summary>
    /// Remembers the order for highlighting and refreshes the locker even when it is hidden, so the
    /// data is already loading when OpenLockerFromConfirmation shows it.
    /// </summary>
    private void HandleCheckoutConfirmed(string orderId)
    {
        if (!string.IsNullOrWhiteSpace(orderId)) lastConfirmedOrderId = orderId;
        RefreshLockerAsync(false, string.Empty);
    }

    /// <summary>
    /// Matches a server variant id against the loaded catalogue, ignoring case. Both outputs are
    /// null when no product has that variant, including before the catalogue has loaded.
    /// </summary>
    private void FindLocalVariant(string variantId, out StorefrontProduct product, out StorefrontVariant variant)
    {
        product = shopState.Products.FirstOrDefault(delegate (StorefrontProduct candidate)
        {
            return candidate.Variants.Any(delegate (StorefrontVariant value) { return string.Equals(value.Id, variantId, StringComparison.OrdinalIgnoreCase); });
        });
        variant = product?.Variants.FirstOrDefault(delegate (StorefrontVariant value) { return string.Equals(value.Id, variantId, StringComparison.OrdinalIgnoreCase); });
    }

    /// <summary>
    /// Parses the timestamp with the invariant culture; RoundtripKind keeps any UTC or offset
    /// marker so ToLocalTime converts correctly. The output is abbreviated month, day and
    /// four-digit year. Null or unparseable input gives "Unknown date".
    /// </summary>
    private static string FormatDate(string value)
    {
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
        {
            return "Unknown date";
        }

        return parsed.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same parsing as FormatDate. string.Format here has no culture argument, so the month name
    /// and AM/PM marker follow the current culture. Unparseable input gives a generic synced
    /// message.
    /// </summary>
    private static string FormatSyncedAt(string value)
    {
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
        {
            return "Synced with NorbeRia";
        }

        return string.Format("Synced {0:MMM d, h:mm tt}", parsed.ToLocalTime());
    }

    /// <summary>
    /// Keeps the last 12 characters of a long order number; a 20-character number shows characters
    /// 9 to 20. A blank number shows Pending.
    /// </summary>
    private static string ShortOrderNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Pending";
        return value.Length > 12 ? value.Substring(value.Length - 12) : value;
    }

    /// <summary>
    /// Maps server status strings to display text after trimming and lower-casing. Null and unknown
    /// values get a generic "unavailable" message.
    /// </summary>
    private static string FormatStatus(string status)
    {
        switch ((status ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "confirmed": return "Confirmed";
            case "processing": return "Preparing for shipment";
            case "shipped": return "Shipped";
            case "delivered": return "Delivered";
            case "cancelled": return "Cancelled";
            case "refunded": return "Refunded";
            case "pending": return "Payment processing";
            default: return "Order status unavailable";
        }
    }

    /// <summary>
    /// Prefixes the upper-cased currency code unless it is blank or USD. FormatPrice always adds a
    /// dollar sign, so 1250 cents in "eur" gives "EUR $12.50".
    /// </summary>
    private static string FormatLockerMoney(int cents, string currency)
    {
        string value = FormatPrice(cents);
        return !string.IsNullOrWhiteSpace(currency) && !string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase)
            ? currency.ToUpperInvariant() + " " + value
            : value;
    }

    private bool IsNftsVisible
    {
        get { return mainView == StorefrontMainView.Nfts; }
    }

    /// <summary>
    /// Looks up the NFT view and the details sheet. If the area, its tab button or the sheet is
    /// missing, nothing is wired. Past that check, the refresh, retry, close and buy buttons and
    /// both images are used without null checks.
    /// </summary>
    private void BindNftsUI()
    {
        nftsArea = root.Q<VisualElement>("nfts-area");
        nftsGrid = root.Q<VisualElement>("nfts-grid");
        nftsLoadingState = root.Q<VisualElement>("nfts-loading-state");
        nftsErrorState = root.Q<VisualElement>("nfts-error-state");
        nftsScroll = root.Q<ScrollView>("nfts-scroll");
        nftsStatus = root.Q<Label>("nfts-status");
        nftsErrorMessage = root.Q<Label>("nfts-error-message");
        nftsButton = root.Q<Button>("nfts-button");
        nftsRefreshButton = root.Q<Button>("nfts-refresh-button");
        nftSheet = root.Q<VisualElement>("nft-sheet");
        nftImage = root.Q<Image>("nft-image");
        nftVideo = root.Q<Image>("nft-video");
        nftEyebrow = root.Q<Label>("nft-eyebrow");
        nftCollection = root.Q<Label>("nft-collection");
        nftName = root.Q<Label>("nft-name");
        nftPrice = root.Q<Label>("nft-price");
        nftStock = root.Q<Label>("nft-stock");
        nftDescription = root.Q<Label>("nft-description");
        nftCloseButton = root.Q<Button>("nft-close-button");
        nftBuyButton = root.Q<Button>("nft-buy-button");

        if (nftsArea == null || nftsButton == null || nftSheet == null)
        {
            return;
        }

        nftImage.scaleMode = ScaleMode.ScaleAndCrop;
        nftVideo.scaleMode = ScaleMode.ScaleAndCrop;

        nftsButton.clicked += delegate { PlayClick(); OpenNfts(); };
        nftsRefreshButton.clicked += delegate { PlayClick(); LoadNftListings(true); };
        root.Q<Button>("nfts-retry-button").clicked += delegate { PlayClick(); LoadNftListings(true); };
        nftCloseButton.clicked += delegate { PlayClick(); PopOverlay(); };
        // Purchase happens on an external page. OpenNftDetails disables this button for sold-out
        // listings.
        nftBuyButton.clicked += delegate
        {
            PlayClick();
            if (selectedNft != null)
            {
                BelvoZoStore.OpenAssetPage(selectedNft.Slug);
                ShowToast("Opened " + selectedNft.Name + " on belvozo.io.", false);
            }
        };
    }

    /// <summary>
    /// Switches views, then reuses or fetches listings. The grid is drawn by RenderNfts when data
    /// is ready.
    /// </summary>
    private void OpenNfts()
    {
        if (!IsOpen)
        {
            return;
        }

        ShowMainView(StorefrontMainView.Nfts);
        LoadNftListings(false);
    }

    /// <summary>
    /// Skips while a fetch is running. Cached listings are reused when younger than the TTL unless
    /// force is set. Example: reopening 200 s after the last fetch renders from cache; after 301 s
    /// it fetches again.
    /// </summary>
    private void LoadNftListings(bool force)
    {
        if (nftsLoading)
        {
            return;
        }

        if (nftListings != null && Time.unscaledTime - nftListingsAt < NftListingsTtlSeconds && !force)
        {
            RenderNfts();
            return;
        }

        StartCoroutine(LoadNftListingsRoutine());
    }

    /// <summary>
    /// Coroutine that fetches up to 100 listings with a 20-second timeout. The loading panel
    /// appears only when nothing is cached. On failure, a first load shows the error panel, while a
    /// later refresh keeps the old grid and shows a toast. On success, the list and timestamp are
    /// replaced, and the grid is drawn if the NFT view is still showing.
    /// </summary>
    private IEnumerator LoadNftListingsRoutine()
    {
        nftsLoading = true;
        if (nftsRefreshButton != null) nftsRefreshButton.SetEnabled(false);
        if (nftListings == null)
        {
            ShowNftsState(nftsLoadingState);
        }

        using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequest.Get(BelvoZoStore.ListingsUrl(100)))
        {
            request.timeout = 20;
            request.SetRequestHeader("Accept", "application/json");
            yield return request.SendWebRequest();

            // Cleared as soon as the request returns, before the result is checked, so a failed
            // fetch can be retried.
            nftsLoading = false;
            if (nftsRefreshButton != null) nftsRefreshButton.SetEnabled(true);
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[Storefront] belvozo listings failed: " + request.error);
                if (nftListings == null)
                {
                    if (nftsErrorMessage != null) nftsErrorMessage.text = request.error;
                    ShowNftsState(nftsErrorState);
                }
                else
                {
                    ShowToast("Couldn't refresh NFTs from belvozo.io.", true);
                }

                yield break;
            }

            // The cached list and its timestamp change only after a successful response.
            nftListings = BelvoZoStore.ParseListings(request.downloadHandler.text);
            nftListingsAt = Time.unscaledTime;
        }

        if (IsOpen && IsNftsVisible)
        {
            RenderNfts();
        }
    }

    /// <summary>
    /// Rebuilds the NFT grid from the cached listings, skipping listings flagged IsBoxer. Each card
    /// opens the details sheet from both its VIEW button and the card body; the button's click
    /// stops at the button, so the sheet opens once. The status counts only the cards rendered, and
    /// the first card's button is focused a tick later.
    /// </summary>
    private void RenderNfts()
    {
        if (nftsGrid == null)
        {
            return;
        }

        nftsGrid.Clear();
        int count = 0;
        Button first = null;
        foreach (BelvoZoListing listing in nftListings ?? Array.Empty<BelvoZoListing>())
        {
            if (listing.IsBoxer)
            {
                continue;
            }

            // Captured for this card's delegates so each card opens its own listing.
            BelvoZoListing captured = listing;
            // Zero or negative remaining stock counts as sold out.
            bool soldOut = listing.RemainingStock <= 0;
            Image thumbnail;
            VisualElement card = CreateDigitalCard(
                "nft-" + listing.Slug,
                listing.Name.ToUpperInvariant(),
                listing.CollectionName.ToUpperInvariant(),
                BelvoZoStore.FormatPrice(listing.Price),
                soldOut ? "SOLD OUT" : "VIDEO",
                false,
                "VIEW",
                true,
                delegate { OpenNftDetails(captured); },
                out thumbnail);
            card.RegisterCallback<ClickEvent>(delegate
            {
                PlayClick();
                OpenNftDetails(captured);
            });

            LoadRemoteImage(listing.ImageUrl, thumbnail);
            nftsGrid.Add(card);
            if (first == null)
            {
                // The card's only Button is the VIEW button from CreateDigitalCard.
                first = card.Q<Button>();
            }

            count += 1;
        }

        if (nftsStatus != null)
        {
            nftsStatus.text = count == 0
                ? "No NFTs are listed right now."
                : string.Format(CultureInfo.InvariantCulture,
                    "{0} live on belvozo.io. Bought on the site.", count);
        }

        ShowNftsState(nftsScroll);
        root.schedule.Execute(delegate () { if (first != null) first.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Shows one of the loading, error or grid panels and hides the other two.
    /// </summary>
    private void ShowNftsState(VisualElement visible)
    {
        VisualElement[] all = new VisualElement[] { nftsLoadingState, nftsErrorState, nftsScroll };
        foreach (VisualElement element in all)
        {
            if (element != null)
            {
                element.EnableInClassList("is-hidden", element != visible);
            }
        }
    }

    /// <summary>
    /// Fills the sheet from the listing, resets the media to the still image, pushes the overlay,
    /// and then starts preparing the video. OnNftVideoPrepared shows the video only if NftDetails
    /// is still the top overlay when preparation ends. A null listing is ignored.
    /// </summary>
    private void OpenNftDetails(BelvoZoListing listing)
    {
        if (listing == null)
        {
            return;
        }

        selectedNft = listing;
        nftEyebrow.text = "NFT";
        nftCollection.text = listing.CollectionName;
        nftName.text = listing.Name;
        nftPrice.text = BelvoZoStore.FormatPrice(listing.Price);
        // Example: 1500 remaining shows "1,500 available" (N0 with invariant group separators).
        nftStock.text = listing.RemainingStock > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0:N0} available", listing.RemainingStock)
            : "Sold out";
        nftDescription.text = listing.Description;
        nftBuyButton.SetEnabled(listing.RemainingStock > 0);

        // The still shows right away; the video swaps in over it once it prepares.
        nftImage.image = null;
        nftImage.RemoveFromClassList("is-hidden");
        nftVideo.AddToClassList("is-hidden");
        LoadRemoteImage(listing.ImageUrl, nftImage);

        PushOverlay(StorefrontOverlay.NftDetails);
        PlayNftVideo(listing.VideoUrl);
        root.schedule.Execute(delegate () { if (nftCloseButton != null) nftCloseButton.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Stops any current video, then prepares the new URL on a VideoPlayer child created on first
    /// use. Playback starts in OnNftVideoPrepared. A blank URL leaves only the still. The player
    /// loops with no audio and runs on unscaled time, so it keeps playing when timeScale is 0.
    /// </summary>
    private void PlayNftVideo(string url)
    {
        StopNftVideo();
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        if (nftPlayer == null)
        {
            GameObject holder = new GameObject("NFT Video");
            // Parented to this object, so the player is destroyed along with the controller.
            holder.transform.SetParent(transform, false);
            nftPlayer = holder.AddComponent<UnityEngine.Video.VideoPlayer>();
            nftPlayer.playOnAwake = false;
            nftPlayer.isLooping = true;
            nftPlayer.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.None;
            nftPlayer.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
            nftPlayer.timeUpdateMode = UnityEngine.Video.VideoTimeUpdateMode.UnscaledGameTime;
            nftPlayer.skipOnDrop = true;
            // Handlers are attached once, when the player is created, so reusing it for later
            // listings doesn't stack them.
            nftPlayer.prepareCompleted += OnNftVideoPrepared;
            nftPlayer.errorReceived += delegate(UnityEngine.Video.VideoPlayer failed, string message)
            {
                // A playback error stops the player, which puts the still image back in place of
                // the video.
                Debug.LogWarning("[Storefront] NFT video can't play here (" + message + "); showing the still.");
                StopNftVideo();
            };
        }

        nftPlayer.source = UnityEngine.Video.VideoSource.Url;
        nftPlayer.url = url;
        // Prepare is asynchronous; prepareCompleted calls OnNftVideoPrepared when the clip is
        // ready.
        nftPlayer.Prepare();
    }

    /// <summary>
    /// If the sheet was closed or covered during preparation, the video is stopped instead of
    /// shown. Otherwise a render texture the size of the clip, clamped to 16–1920 per side, is
    /// reused or recreated, the video image replaces the still, and playback starts. Example: a
    /// 3840×2160 clip gets a 1920×1920 texture; one reporting 0×0 gets 16×16.
    /// </summary>
    private void OnNftVideoPrepared(UnityEngine.Video.VideoPlayer player)
    {
        if (TopOverlay != StorefrontOverlay.NftDetails)
        {
            StopNftVideo();
            return;
        }

        int width = Mathf.Clamp((int)player.width, 16, 1920);
        int height = Mathf.Clamp((int)player.height, 16, 1920);
        if (nftVideoTexture == null || nftVideoTexture.width != width || nftVideoTexture.height != height)
        {
            // The old texture is released and destroyed before its replacement is created.
            if (nftVideoTexture != null)
            {
                nftVideoTexture.Release();
                Destroy(nftVideoTexture);
            }

            nftVideoTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            nftVideoTexture.name = "NFT Video";
            nftVideoTexture.Create();
        }

        player.targetTexture = nftVideoTexture;
        nftVideo.image = nftVideoTexture;
        nftVideo.RemoveFromClassList("is-hidden");
        nftImage.AddToClassList("is-hidden");
        player.Play();
    }

    /// <summary>
    /// Stops playback, clears the URL and shows the still in place of the video. Each step is
    /// null-checked, so this can run before binding and before any player exists, as it does from
    /// ShowMainView and RefreshOverlayVisibility.
    /// </summary>
    private void StopNftVideo()
    {
        if (nftPlayer != null)
        {
            nftPlayer.Stop();
            nftPlayer.url = string.Empty;
        }

        if (nftVideo != null)
        {
            nftVideo.AddToClassList("is-hidden");
        }

        if (nftImage != null)
        {
            nftImage.RemoveFromClassList("is-hidden");
        }
    }

    /// <summary>
    /// Called from OnDestroy. Stops the video, frees the render texture, and destroys every cached
    /// downloaded texture before emptying the cache.
    /// </summary>
    private void ReleaseNftResources()
    {
        StopNftVideo();
        if (nftVideoTexture != null)
        {
            nftVideoTexture.Release();
            Destroy(nftVideoTexture);
            nftVideoTexture = null;
        }

        foreach (Texture2D texture in nftImageCache.Values)
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }

        nftImageCache.Clear();
    }

    /// <summary>
    /// Uses a cached texture for the URL when there is one, otherwise starts a download coroutine.
    /// A blank URL or null target leaves the image as it was.
    /// </summary>
    private void LoadRemoteImage(string url, Image target)
    {
        if (string.IsNullOrWhiteSpace(url) || target == null)
        {
            return;
        }

        if (nftImageCache.TryGetValue(url, out Texture2D cached) && cached != null)
        {
            target.image = cached;
            return;
        }

        StartCoroutine(LoadRemoteImageRoutine(url, target));
    }

    /// <summary>
    /// Downloads a non-readable texture with a 30-second timeout and gives up silently on failure.
    /// If two downloads of the same URL overlap, the one finishing second destroys its own texture
    /// and uses the cached one, so the cache holds one texture per URL.
    /// </summary>
    private IEnumerator LoadRemoteImageRoutine(string url, Image target)
    {
        using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(url, true))
        {
            request.timeout = 30;
            yield return request.SendWebRequest();
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                yield break;
            }

            Texture2D texture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(request);
            if (texture == null)
            {
                yield break;
            }

            if (nftImageCache.TryGetValue(url, out Texture2D existing) && existing != null)
            {
                Destroy(texture);
                texture = existing;
            }
            else
            {
                nftImageCache[url] = texture;
            }

            if (target != null)
            {
                target.image = texture;
            }
        }
    }

    /// <summary>
    /// The first controller to wake becomes Instance. Later ones leave it unchanged, and OnDestroy
    /// clears it only if it points at this controller.
    /// </summary>
    public static StorefrontShopController Instance { get; private set; }
    /// <summary>
    /// The close button only raises this event; it doesn't call CloseShop itself.
    /// </summary>
    public event Action CloseRequested;

    /// <summary>
    /// Set by OpenShop before the catalogue loads and cleared by CloseShop. View openers and async
    /// completions check it before touching the UI.
    /// </summary>
    public bool IsOpen { get; private set; }

    public int LoadedProductCount
    {
        get { return shopState.Products.Count; }
    }

    public StorefrontShopState State
    {
        get { return shopState; }
    }

    public StorefrontCart Cart
    {
        get { return cart; }
    }

    /// <summary>
    /// Name of the top overlay, or "None" when the stack is empty.
    /// </summary>
    public string CurrentOverlayName
    {
        get { return overlayStack.Count == 0 ? "None" : overlayStack[overlayStack.Count - 1].ToString(); }
    }

    [Header("Local Catalogue Snapshot")]
    [SerializeField] private TextAsset catalogJson;

    [Header("NorbeRia Commerce")]
    [SerializeField] private string commerceBaseUrl = "https://www.norberia.store";

    [Header("UI Audio")]
    [SerializeField] private AudioClip hoverSound;
    [SerializeField] private AudioClip clickSound;
    /// <summary>
    /// When left empty, BindUI fills this with the AudioSource on this object.
    /// </summary>
    [SerializeField] private AudioSource audioSource;

    /// <summary>
    /// Catalogue, sheet, checkout and toast elements, looked up by name in BindUI.
    /// </summary>
    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement interactionPrompt;
    private VisualElement shopOverlay;
    private VisualElement productGrid;
    private VisualElement sheetHost;
    private VisualElement filtersPopover;
    private VisualElement loadingState;
    private VisualElement emptyCategoryState;
    private VisualElement noResultsState;
    private VisualElement errorState;
    private VisualElement pageButtons;
    private VisualElement detailsSheet;
    private VisualElement detailsThumbnail;
    private Image detailsImage;
    private VisualElement detailsColours;
    private VisualElement detailsSizes;
    private VisualElement cartSheet;
    private VisualElement emptyCartState;
    private ScrollView cartList;
    private VisualElement checkoutSheet;
    private VisualElement toast;
    private TextField searchField;
    private DropdownField sortDropdown;
    private DropdownField availabilityFilter;
    private DropdownField priceFilter;
    private DropdownField colourFilter;
    private Label catalogTitle;
    private Label resultCount;
    private Label pageSummary;
    private Label cartCount;
    private Label errorMessage;
    private Label detailsCode;
    private Label detailsCategory;
    private Label detailsName;
    private Label detailsPrice;
    private Label detailsDescription;
    private Label detailsStock;
    private Label detailsQuantity;
    private Label cartSubtotal;
    private Label cartSheetCount;
    private Label cartSummaryItems;
    private Label checkoutSubtotal;
    private Label checkoutTitle;
    private Label checkoutCopy;
    private Label checkoutAccount;
    private Label checkoutPairingCode;
    private Label toastKicker;
    private Label toastLabel;
    private Button previousPageButton;
    private Button nextPageButton;
    private Button detailsAddButton;
    private Button checkoutButton;
    private Button toastCartButton;
    private Button detailsCloseButton;
    private Button cartCloseButton;
    private Button checkoutCloseButton;
    private Button checkoutPrimaryButton;
    private Button checkoutCancelButton;
    private Button checkoutReopenButton;

    /// <summary>
    /// Holds products, filters, search text, category, sort and paging; Query() returns the page to
    /// draw.
    /// </summary>
    private readonly StorefrontShopState shopState = new StorefrontShopState();
    private readonly StorefrontCart cart = new StorefrontCart();
    /// <summary>
    /// Overlays in order, with the last one on top. PushOverlay only ignores a push of the current
    /// top, so the same overlay could appear twice if another lies between.
    /// </summary>
    private readonly List<StorefrontOverlay> overlayStack = new List<StorefrontOverlay>();
    private readonly List<KeyValuePair<StorefrontCategory?, Button>> categoryButtons =
        new List<KeyValuePair<StorefrontCategory?, Button>>();
    /// <summary>
    /// Catalogue cards on the current page, kept so FocusFirstProduct can focus the first one.
    /// </summary>
    private readonly List<VisualElement> renderedCards = new List<VisualElement>();
    private readonly IStorefrontProductImageProvider imageProvider =
        new ResourcesStorefrontProductImageProvider();

    private StorefrontProduct selectedProduct;
    private string selectedColour;
    private string selectedSize;
    /// <summary>
    /// Quantity on the details sheet, kept within 1..MaxQuantityPerLine by SetDetailsQuantity.
    /// </summary>
    private int selectedQuantity = 1;
    /// <summary>
    /// True when the root is narrower than 1500 px. This selects four-column cards and 8 products
    /// per page.
    /// </summary>
    private bool compactGrid;
    /// <summary>
    /// Set once BindUI has found the required elements. Most render methods return early until
    /// then.
    /// </summary>
    private bool isBound;
    private Coroutine toastRoutine;
    /// <summary>
    /// Cancels an in-progress catalogue load when OpenShop starts another, when CloseShop runs, or
    /// on disable.
    /// </summary>
    private CancellationTokenSource loadCancellation;
    /// <summary>
    /// Shared by every commerce request and poll delay. OnDisable cancels, disposes and nulls it,
    /// and InitializeCommerce creates a new one.
    /// </summary>
    private CancellationTokenSource commerceCancellation;

    private StorefrontCheckoutCoordinator checkoutCoordinator;
    private NorbeRiaCommerceClient commerceClient;
    private NorbeRiaCommercePersistence commercePersistence;
    /// <summary>
    /// Non-null once account details have loaded for the stored token. It drives the account UI and
    /// whether the locker shows data.
    /// </summary>
    private NorbeRiaCommerceClient.AccountData connectedAccount;

    /// <summary>
    /// Device-code pairing state set by StartPairingAsync and cleared when pairing is approved or
    /// expires.
    /// </summary>
    private string pairingDeviceCode = string.Empty;
    private string pairingUrl = string.Empty;
    private string pairingUserCode = string.Empty;

    /// <summary>
    /// Each flag keeps at most one pairing loop and one checkout poll loop running.
    /// </summary>
    private bool isPairingPolling;
    private bool isCheckoutPolling;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    private void OnDestroy()
    {
        ReleaseNftResources();

        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Binds the UI, subscribes to cart changes and renders the counts once, then sets up commerce
    /// from stored state. Binding comes first because HandleCartChanged and the commerce renders
    /// return early while unbound.
    /// </summary>
    private void OnEnable()
    {
        BindUI();
        cart.Changed += HandleCartChanged;
        HandleCartChanged();
        InitializeCommerce();
    }

    /// <summary>
    /// Cancelling commerceCancellation ends the pairing and checkout loops at their next request or
    /// delay, and nulling it lets InitializeCommerce create a fresh source on the next enable.
    /// nftsLoading is reset here so a fetch that never reached its own reset doesn't block later
    /// loads.
    /// </summary>
    private void OnDisable()
    {
        cart.Changed -= HandleCartChanged;
        UnsubscribeBoxerOwnership();
        nftsLoading = false;
        if (loadCancellation != null)
        {
            loadCancellation.Cancel();
            loadCancellation.Dispose();
            loadCancellation = null;
        }
        if (commerceCancellation != null)
        {
            commerceCancellation.Cancel();
            commerceCancellation.Dispose();
            commerceCancellation = null;
        }
    }

    public void OpenShop()
    {
        OpenShop(StoreTab.Apparel);
    }

    /// <summary>
    /// async void entry point. It binds, resets transient state and controls, closes overlays,
    /// shows the catalogue, and then switches to the requested tab. On the first open it loads
    /// products from the local JSON snapshot, cancelling any earlier load; the results are dropped
    /// if the shop closed or the load was cancelled meanwhile. It then renders the catalogue and
    /// focuses the first card only if the catalogue view is still active.
    /// </summary>
    public async void OpenShop(StoreTab tab)
    {
        BindUI();
        if (!isBound)
        {
            Debug.LogError("StorefrontShopController could not bind its UI document.");
            return;
        }

        IsOpen = true;
        shopState.ResetTransient();
        ResetControlsWithoutNotify();
        ClearOverlays();
        ShowCatalogueMode();
        shopOverlay.RemoveFromClassList("is-hidden");
        interactionPrompt.AddToClassList("is-hidden");
        // The tab switch happens before the catalogue load, so the boxers or NFT view appears at
        // once while products load behind it.
        if (tab == StoreTab.Boxers)
        {
            OpenBoxers();
        }
        else if (tab == StoreTab.Nfts)
        {
            OpenNfts();
        }

        if (shopState.Products.Count == 0)
        {
            ShowCatalogueState(loadingState);
            loadCancellation?.Cancel();
            loadCancellation?.Dispose();
            loadCancellation = new CancellationTokenSource();

            try
            {
                // Returns control to the caller before the load begins, letting the loading panel
                // show first.
                await Task.Yield();
                IStorefrontCatalogSource source = new JsonStorefrontCatalogSource(catalogJson);
                IReadOnlyList<StorefrontProduct> products = await source.LoadAsync(loadCancellation.Token);
                // Checked after the await because CloseShop sets IsOpen to false and cancels
                // loadCancellation while the load is pending.
                if (!IsOpen || loadCancellation.IsCancellationRequested)
                {
                    return;
                }

                shopState.SetProducts(products);
                // Rebuilds the colour filter choices from the loaded products, replacing the fixed
                // list set in ConfigureDropdowns.
                ConfigureColourChoices(products);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                Debug.LogError("Storefront catalogue load failed: " + error.Message);
                if (errorMessage != null)
                {
                    errorMessage.text = error.Message;
                }

                ShowCatalogueState(errorState);
                return;
            }
        }

        RenderCatalogue();
        if (mainView == StorefrontMainView.Catalogue)
        {
            root.schedule.Execute(FocusFirstProduct).StartingIn(1);
        }
    }

    /// <summary>
    /// Hides the shop and resets transient state. The catalogue load is cancelled but not disposed,
    /// so a pending OpenShop can still read IsCancellationRequested and exit.
    /// </summary>
    public void CloseShop()
    {
        if (!isBound)
        {
            IsOpen = false;
            return;
        }

        IsOpen = false;
        if (loadCancellation != null)
        {
            loadCancellation.Cancel();
        }
        ClearOverlays();
        StopNftVideo();
        shopOverlay.AddToClassList("is-hidden");
        HideToast();
        shopState.ResetTransient();
        ResetControlsWithoutNotify();
    }

    /// <summary>
    /// Lets a caller's back input close the top overlay. Returns false when no overlay is open.
    /// </summary>
    public bool TryHandleBack()
    {
        if (overlayStack.Count == 0)
        {
            return false;
        }

        PopOverlay();
        return true;
    }

    /// <summary>
    /// The prompt stays hidden while the shop is open, whatever visible says.
    /// </summary>
    public void SetInteractionPromptVisible(bool visible)
    {
        BindUI();
        if (interactionPrompt == null)
        {
            return;
        }

        interactionPrompt.EnableInClassList("is-hidden", !visible || IsOpen);
    }

    /// <summary>
    /// From checkout, the cart button pops back to the cart already below it. From filters, it
    /// closes the popover first. Otherwise the cart is pushed unless it is already on top, then
    /// re-rendered and its close button focused.
    /// </summary>
    public void OpenCart()
    {
        if (!IsOpen)
        {
            return;
        }

        HideToast();
        if (TopOverlay == StorefrontOverlay.Checkout)
        {
            PopOverlay();
            return;
        }
        if (TopOverlay == StorefrontOverlay.Filters)
        {
            PopOverlay();
        }
        if (TopOverlay != StorefrontOverlay.Cart)
        {
            PushOverlay(StorefrontOverlay.Cart);
        }

        RenderCart();
        root.schedule.Execute(delegate () { if (cartCloseButton != null) cartCloseButton.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Exact, case-sensitive id match. Returns false when the catalogue isn't loaded or no product
    /// matches.
    /// </summary>
    public bool OpenProductById(string productId)
    {
        StorefrontProduct product = shopState.Products.FirstOrDefault(delegate (StorefrontProduct item)
        {
            return item.Id == productId;
        });
        if (product == null)
        {
            return false;
        }

        OpenDetails(product);
        return true;
    }

    /// <summary>
    /// Requires a non-empty cart. Puts the cart sheet underneath, pushes checkout, clears any ended
    /// attempt, and renders. A signed-out coordinator starts pairing at once. One that is
    /// Confirming polls once right away instead of waiting for the loop's next tick.
    /// </summary>
    public void OpenCheckout()
    {
        if (cart.Lines.Count == 0)
        {
            ShowToast("Add an item before checkout.", true);
            return;
        }

        // Checkout is pushed above the cart, so the close and back-to-cart buttons (PopOverlay)
        // return to the cart.
        if (TopOverlay != StorefrontOverlay.Cart)
        {
            OpenCart();
        }

        PushOverlay(StorefrontOverlay.Checkout);
        checkoutCoordinator.ResetEndedCheckout();
        RenderCommerceState();
        if (checkoutCoordinator.State == StorefrontCommerceState.SignedOut)
        {
            StartPairingAsync();
        }
        else if (checkoutCoordinator.State == StorefrontCommerceState.Confirming)
        {
            PollCheckoutOnceAsync();
        }

        root.schedule.Execute(delegate () { if (checkoutCloseButton != null) checkoutCloseButton.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Runs on every enable. An existing coordinator and cancellation source are kept, but the
    /// persistence and client are rebuilt from commerceBaseUrl and the stored token. A stored token
    /// marks the coordinator signed in before the account is verified; LoadConnectedAccountAsync
    /// then confirms it or clears it on a 401. A restored pending attempt restarts the checkout
    /// poll loop.
    /// </summary>
    private void InitializeCommerce()
    {
        checkoutCoordinator = checkoutCoordinator ?? new StorefrontCheckoutCoordinator(cart);
        commerceCancellation = commerceCancellation ?? new CancellationTokenSource();
        commercePersistence = new NorbeRiaCommercePersistence(commerceBaseUrl);
        string token = commercePersistence.AccessToken;
        commerceClient = new NorbeRiaCommerceClient(commerceBaseUrl, token);
        checkoutCoordinator.SetSignedIn(!string.IsNullOrWhiteSpace(token));
        checkoutCoordinator.RestorePending(commercePersistence.PendingAttempt, commercePersistence.PendingIdempotency);
        if (!string.IsNullOrWhiteSpace(token))
        {
            LoadConnectedAccountAsync();
        }

        if (!string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
        {
            PollCheckoutLoopAsync();
        }
    }

    /// <summary>
    /// Fetches account details for the current token. On success it marks the coordinator signed in
    /// unless a checkout attempt is pending, leaving the checkout state alone in that case, then
    /// renders. A 401 clears the stored session and signs out. Cancellation is ignored. Other
    /// failures mark a network retry, which the primary button later resolves by calling this
    /// method again.
    /// </summary>
    private async Task LoadConnectedAccountAsync()
    {
        try
        {
            connectedAccount = await commerceClient.GetAccountAsync(commerceCancellation.Token);
            if (string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
            {
                checkoutCoordinator.SetSignedIn(true);
            }
            HandleAccountConnected();
            RenderCommerceState();
        }
        catch (NorbeRiaCommerceException error) when (error.StatusCode == 401)
        {
            commercePersistence.ClearSession();
            checkoutCoordinator.SetSignedIn(false);
            connectedAccount = null;
            HandleAccountDisconnected();
            RenderCommerceState();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning("[Storefront] Account validation will retry: " + error.Message);
            checkoutCoordinator.MarkNetworkRetry();
            RenderCommerceState();
        }
    }

    /// <summary>
    /// Device-code pairing. The coordinator enters Pairing, the server issues a device code, a user
    /// code and a verification URL, the URL opens in the browser, and the method then awaits the
    /// polling loop until pairing ends. It does nothing while a pairing loop is already polling.
    /// </summary>
    private async Task StartPairingAsync()
    {
        if (isPairingPolling)
        {
            return;
        }

        try
        {
            checkoutCoordinator.BeginPairing();
            RenderCommerceState();
            NorbeRiaCommerceClient.DeviceStartData pairing = await commerceClient.StartPairingAsync(commerceCancellation.Token);
            pairingDeviceCode = pairing.deviceCode;
            pairingUrl = pairing.verificationUriComplete;
            pairingUserCode = pairing.userCode;
            RenderCommerceState(pairing.userCode);
            Application.OpenURL(pairingUrl);
            // Awaited so that errors from polling, other than cancellation, reach the catch below
            // and mark a network retry.
            await PollPairingLoopAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning("[Storefront] Pairing failed: " + error.Message);
            checkoutCoordinator.MarkNetworkRetry();
            RenderCommerceState(string.Empty, error.Message);
        }
    }

    /// <summary>
    /// Polls every five seconds while the coordinator stays in Pairing. It returns at once without
    /// a device code or when a loop is already running. It ends on a state change, an exception or
    /// a cancelled delay, and isPairingPolling is cleared in each case.
    /// </summary>
    private async Task PollPairingLoopAsync()
    {
        if (isPairingPolling || string.IsNullOrWhiteSpace(pairingDeviceCode))
        {
            return;
        }

        isPairingPolling = true;
        try
        {
            while (checkoutCoordinator.State == StorefrontCommerceState.Pairing)
            {
                await PollPairingOnceAsync();
                if (checkoutCoordinator.State != StorefrontCommerceState.Pairing)
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(5), commerceCancellation.Token);
            }
        }
        finally
        {
            isPairingPolling = false;
        }
    }

    /// <summary>
    /// One pairing poll. Approved with a token: store and apply the token, clear the pairing
    /// fields, mark signed in, and load the account. Expired: clear the pairing fields and return
    /// to signed out with a message. Any other status changes nothing, so the loop waits and polls
    /// again.
    /// </summary>
    private async Task PollPairingOnceAsync()
    {
        if (string.IsNullOrWhiteSpace(pairingDeviceCode))
        {
            return;
        }

        NorbeRiaCommerceClient.PollData poll = await commerceClient.PollPairingAsync(pairingDeviceCode, commerceCancellation.Token);
        if (string.Equals(poll.status, "approved", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(poll.accessToken))
        {
            commercePersistence.AccessToken = poll.accessToken;
            commerceClient.SetAccessToken(poll.accessToken);
            pairingDeviceCode = string.Empty;
            pairingUrl = string.Empty;
            pairingUserCode = string.Empty;
            checkoutCoordinator.SetSignedIn(true);
            await LoadConnectedAccountAsync();
        }
        else if (string.Equals(poll.status, "expired", StringComparison.OrdinalIgnoreCase))
        {
            pairingDeviceCode = string.Empty;
            pairingUrl = string.Empty;
            pairingUserCode = string.Empty;
            checkoutCoordinator.SetSignedIn(false);
            RenderCommerceState(string.Empty, "The pairing code expired. Request a new code.");
        }
    }

    /// <summary>
    /// The checkout sheet's single primary button does whatever suits the coordinator's state. For
    /// NetworkRetry it works out the step that failed from what is stored: no token means pair
    /// again; no attempt and no idempotency key means re-check the account; a key without an
    /// attempt means retry creating the checkout; an existing attempt means poll its status.
    /// </summary>
    private void HandleCommercePrimary()
    {
        switch (checkoutCoordinator.State)
        {
            case StorefrontCommerceState.SignedOut:
                StartPairingAsync();
                break;
            case StorefrontCommerceState.Pairing:
                if (!string.IsNullOrWhiteSpace(pairingUrl)) Application.OpenURL(pairingUrl);
                break;
            case StorefrontCommerceState.ReadyForCheckout:
                CreateCheckoutAsync();
                break;
            // Pops checkout back to the cart so the unavailable line can be changed or removed.
            case StorefrontCommerceState.VariantUnavailable:
                checkoutCoordinator.ReviewUnavailableCart();
                PopOverlay();
                RenderCart();
                ShowToast("Review or remove the unavailable cart item before checkout.", true);
                break;
            case StorefrontCommerceState.NetworkRetry:
                if (string.IsNullOrWhiteSpace(commercePersistence.AccessToken))
                {
                    checkoutCoordinator.SetSignedIn(false);
                    StartPairingAsync();
                }
                else if (string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId)
                    && string.IsNullOrWhiteSpace(checkoutCoordinator.IdempotencyKey))
                {
                    LoadConnectedAccountAsync();
                }
                else if (string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
                {
                    CreateCheckoutAsync();
                }
                else
                {
                    PollCheckoutOnceAsync();
                }
                break;
            case StorefrontCommerceState.Confirmed:
                // After confirmation the button takes the player to the locker.
                OpenLockerFromConfirmation();
                break;
            case StorefrontCommerceState.CheckoutCancelled:
                checkoutCoordinator.ResetEndedCheckout();
                PopOverlay();
                break;
            // Clears the ended attempt and starts a new one with a new key.
            case StorefrontCommerceState.CheckoutExpired:
                checkoutCoordinator.ResetEndedCheckout();
                CreateCheckoutAsync();
                break;
        }
    }

    /// <summary>
    /// Creates a server checkout for the cart. If the server replies with an ended attempt, the old
    /// one is discarded and one more request is made with a fresh key; a second ended reply clears
    /// the pending data and stops with a message. An opened attempt is persisted, its payment URL
    /// is opened in the browser, and polling starts.
    /// </summary>
    private async Task CreateCheckoutAsync()
    {
        try
        {
            // On NetworkRetry the coordinator's key is reused, so the server can recognise a
            // repeated request; otherwise a new checkout begins with a new key. The key is
            // persisted before sending, and RestorePending reads it back in the next
            // InitializeCommerce.
            string key = checkoutCoordinator.State == StorefrontCommerceState.NetworkRetry
                ? checkoutCoordinator.RetryCheckout()
                : checkoutCoordinator.BeginCheckout();
            commercePersistence.PendingIdempotency = key;
            RenderCommerceState();
            string body = StorefrontCommerceJson.SerializeCheckoutRequest(key, cart);
            NorbeRiaCommerceClient.CheckoutData attempt = await commerceClient.CreateCheckoutAsync(body, commerceCancellation.Token);
            // Ended reply (cancelled, expired or failed): record it, reset, and retry once with a
            // fresh key.
            if (IsEndedCheckoutStatus(attempt.status))
            {
                checkoutCoordinator.ObserveServerStatus(attempt.status);
                checkoutCoordinator.ResetEndedCheckout();
                key = checkoutCoordinator.BeginCheckout();
                commercePersistence.PendingIdempotency = key;
                body = StorefrontCommerceJson.SerializeCheckoutRequest(key, cart);
                attempt = await commerceClient.CreateCheckoutAsync(body, commerceCancellation.Token);
                if (IsEndedCheckoutStatus(attempt.status))
                {
                    commercePersistence.ClearPending();
                    checkoutCoordinator.ObserveServerStatus(attempt.status);
                    RenderCommerceState(string.Empty, "NorbeRia could not open Stripe Checkout. No payment was taken. Try again in a moment.");
                    return;
                }
            }
            checkoutCoordinator.CheckoutOpened(attempt.id);
            commercePersistence.PendingAttempt = attempt.id;
            RenderCommerceState();
            if (!string.IsNullOrWhiteSpace(attempt.checkoutUrl))
            {
                Application.OpenURL(attempt.checkoutUrl);
                checkoutCoordinator.BrowserOpened();
                RenderCommerceState();
            }
            // Started without awaiting. isCheckoutPolling keeps a second loop from starting while
            // one is running.
            PollCheckoutLoopAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (NorbeRiaCommerceException error) when (error.StatusCode == 409)
        {
            commercePersistence.ClearPending();
            checkoutCoordinator.MarkUnavailable();
            RenderCommerceState(string.Empty, DescribeUnavailableCartLine(error.Message));
        }
        catch (Exception error)
        {
            Debug.LogWarning("[Storefront] Checkout creation will retry: " + error.Message);
            checkoutCoordinator.MarkNetworkRetry();
            RenderCommerceState(string.Empty, error.Message);
        }
    }

    /// <summary>
    /// Trimmed and case-insensitive; null counts as not ended.
    /// </summary>
    private static bool IsEndedCheckoutStatus(string status)
    {
        string normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == "cancelled" || normalized == "expired" || normalized == "failed";
    }

    /// <summary>
    /// Polls every five seconds while the coordinator holds an attempt id, and stops once the id is
    /// cleared or commerceCancellation fires during a delay. PollCheckoutOnceAsync catches its own
    /// errors, so a network failure marks NetworkRetry while the loop keeps polling for as long as
    /// the id remains.
    /// </summary>
    private async Task PollCheckoutLoopAsync()
    {
        if (isCheckoutPolling || string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
        {
            return;
        }

        isCheckoutPolling = true;
        try
        {
            while (!string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
            {
                await PollCheckoutOnceAsync();
                if (string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(5), commerceCancellation.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            isCheckoutPolling = false;
        }
    }

    /// <summary>
    /// Fetches the attempt's status and lets the coordinator interpret it. On Confirmed, the order
    /// id is recorded and the locker refreshed. Confirmed, expired and cancelled all clear the
    /// persisted pending attempt. Errors mark a network retry and show a retry message.
    /// </summary>
    private async Task PollCheckoutOnceAsync()
    {
        if (string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
        {
            return;
        }

        try
        {
            NorbeRiaCommerceClient.CheckoutData attempt = await commerceClient.GetCheckoutAsync(checkoutCoordinator.AttemptId, commerceCancellation.Token);
            checkoutCoordinator.ObserveServerStatus(attempt.status);
            if (checkoutCoordinator.State == StorefrontCommerceState.Confirmed)
            {
                HandleCheckoutConfirmed(attempt.orderId);
            }
            if (checkoutCoordinator.State == StorefrontCommerceState.Confirmed
                || checkoutCoordinator.State == StorefrontCommerceState.CheckoutExpired
                || checkoutCoordinator.State == StorefrontCommerceState.CheckoutCancelled)
            {
                commercePersistence.ClearPending();
            }
            RenderCommerceState();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning("[Storefront] Checkout status retry scheduled: " + error.Message);
            checkoutCoordinator.MarkNetworkRetry();
            RenderCommerceState(string.Empty, "Network unavailable. Confirmation will retry.");
        }
    }

    /// <summary>
    /// Asks the server for a fresh payment URL for the current attempt and opens it. A reply
    /// without a URL leaves the state unchanged. Any exception, including cancellation, marks a
    /// network retry.
    /// </summary>
    private async Task ReopenCheckoutAsync()
    {
        if (string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
        {
            return;
        }

        try
        {
            NorbeRiaCommerceClient.CheckoutData attempt = await commerceClient.ReopenCheckoutAsync(checkoutCoordinator.AttemptId, commerceCancellation.Token);
            if (!string.IsNullOrWhiteSpace(attempt.checkoutUrl))
            {
                Application.OpenURL(attempt.checkoutUrl);
                checkoutCoordinator.BrowserOpened();
                RenderCommerceState();
            }
        }
        catch (Exception error)
        {
            checkoutCoordinator.MarkNetworkRetry();
            RenderCommerceState(string.Empty, error.Message);
        }
    }

    /// <summary>
    /// Cancels the attempt on the server, applies the returned status, clears the persisted pending
    /// data, and re-renders both the checkout sheet and the cart so the cart's lock state shows on
    /// its buttons.
    /// </summary>
    private async Task CancelCheckoutAsync()
    {
        if (string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
        {
            return;
        }

        try
        {
            NorbeRiaCommerceClient.CheckoutData attempt = await commerceClient.CancelCheckoutAsync(checkoutCoordinator.AttemptId, commerceCancellation.Token);
            checkoutCoordinator.ObserveServerStatus(attempt.status);
            commercePersistence.ClearPending();
            RenderCommerceState();
            RenderCart();
        }
        catch (Exception error)
        {
            RenderCommerceState(string.Empty, error.Message);
        }
    }

    /// <summary>
    /// Writes the checkout sheet from the coordinator state: the subtotal, the pairing code, the
    /// connected account, the cancel and reopen buttons (visible only with an attempt id), and the
    /// title, copy and primary label for each state. messageOverride replaces the copy text. The
    /// primary button is disabled while preparing, opened or confirming. The account panel is then
    /// re-rendered with the same pairing code.
    /// </summary>
    private void RenderCommerceState(string pairingCode = "", string messageOverride = "")
    {
        if (!isBound || checkoutCoordinator == null || checkoutTitle == null)
        {
            return;
        }

        // Uses the cart's own cents total; the result of checkout creation can differ from it.
        checkoutSubtotal.text = "Estimated local subtotal  " + FormatPrice(cart.SubtotalCents);
        // An empty pairingCode hides this label. Only StartPairingAsync passes a code, so any
        // other render clears it.
        checkoutPairingCode.text = pairingCode;
        checkoutPairingCode.EnableInClassList("is-hidden", string.IsNullOrWhiteSpace(pairingCode));
        checkoutAccount.text = connectedAccount == null ? string.Empty : "Connected as " + connectedAccount.email;
        checkoutAccount.EnableInClassList("is-hidden", connectedAccount == null);
        checkoutCancelButton.EnableInClassList("is-hidden", string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId));
        checkoutReopenButton.EnableInClassList("is-hidden", string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId));

        switch (checkoutCoordinator.State)
        {
            case StorefrontCommerceState.SignedOut:
                checkoutTitle.text = "Connect your NorbeRia account";
                checkoutCopy.text = "A browser window will ask you to sign in or register. The game never sees your password.";
                checkoutPrimaryButton.text = "Connect Account";
                break;
            case StorefrontCommerceState.Pairing:
                checkoutTitle.text = "Approve this pairing code";
                checkoutCopy.text = "Complete approval in your browser. This screen checks every five seconds.";
                checkoutPrimaryButton.text = "Open Pairing Page";
                break;
            case StorefrontCommerceState.ReadyForCheckout:
                checkoutTitle.text = "Review secure checkout";
                checkoutCopy.text = "NorbeRia will verify live prices and stock, then open Stripe Checkout in your browser.";
                checkoutPrimaryButton.text = "Open Secure Checkout";
                break;
            case StorefrontCommerceState.Preparing:
                checkoutTitle.text = "Creating secure checkout";
                checkoutCopy.text = "Validating variants, live prices, shipping and stock with NorbeRia.";
                checkoutPrimaryButton.text = "Please Wait";
                break;
            case StorefrontCommerceState.CheckoutOpened:
            case StorefrontCommerceState.Confirming:
                checkoutTitle.text = "Awaiting verified confirmation";
                checkoutCopy.text = "Complete payment in Stripe Checkout. Your cart stays locked until the signed webhook is processed.";
                checkoutPrimaryButton.text = "Waiting for NorbeRia";
                break;
            case StorefrontCommerceState.Confirmed:
                checkoutTitle.text = "Order confirmed";
                checkoutCopy.text = "NorbeRia verified payment, created your order, and refreshed your Locker.";
                checkoutPrimaryButton.text = "View Locker";
                break;
            case StorefrontCommerceState.VariantUnavailable:
                checkoutTitle.text = "A variant is unavailable";
                checkoutCopy.text = "Review the cart and choose another available size or colour.";
                checkoutPrimaryButton.text = "Review Cart";
                break;
            case StorefrontCommerceState.NetworkRetry:
                checkoutTitle.text = "Connection interrupted";
                checkoutCopy.text = "Your idempotency key and pending checkout are preserved for a safe retry.";
                checkoutPrimaryButton.text = "Retry";
                break;
            case StorefrontCommerceState.CheckoutExpired:
                checkoutTitle.text = "Checkout ended";
                checkoutCopy.text = "The Stripe session expired or could not be opened. No payment was taken.";
                checkoutPrimaryButton.text = "Start New Checkout";
                break;
            // Covers CheckoutCancelled and any state not listed above.
            default:
                checkoutTitle.text = "Checkout cancelled";
                checkoutCopy.text = "No payment was taken. You can update the cart and check out again.";
                checkoutPrimaryButton.text = "Back to Cart";
                break;
        }

        if (!string.IsNullOrWhiteSpace(messageOverride))
        {
            checkoutCopy.text = messageOverride;
        }

        checkoutPrimaryButton.SetEnabled(checkoutCoordinator.State != StorefrontCommerceState.Preparing
            && checkoutCoordinator.State != StorefrontCommerceState.Confirming
            && checkoutCoordinator.State != StorefrontCommerceState.CheckoutOpened);

        RenderAccountPanel(pairingCode);
    }

    /// <summary>
    /// Finds the first cart line whose variant id occurs in the server message (ordinal substring
    /// match) and names its product, size and colour. If none matches, it returns a generic
    /// message. Lines without a variant id are skipped.
    /// </summary>
    private string DescribeUnavailableCartLine(string serverMessage)
    {
        foreach (StorefrontCartLine line in cart.Lines)
        {
            if (string.IsNullOrWhiteSpace(line.VariantId))
            {
                continue;
            }

            if ((serverMessage ?? string.Empty).IndexOf(line.VariantId, StringComparison.Ordinal) >= 0)
            {
                return line.Product.Name + " — " + line.Size + " / " + line.Colour
                    + " is unavailable or sold out. Review the cart before trying again.";
            }
        }

        return "One or more cart items are unavailable or sold out. Review the cart before trying again.";
    }

    /// <summary>
    /// When the game regains focus, checks pending work once in priority order: a pairing in
    /// progress, then an open checkout attempt, otherwise a refresh of a visible locker.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus || checkoutCoordinator == null)
        {
            return;
        }

        if (checkoutCoordinator.State == StorefrontCommerceState.Pairing)
        {
            PollPairingOnceAsync();
        }
        else if (!string.IsNullOrWhiteSpace(checkoutCoordinator.AttemptId))
        {
            PollCheckoutOnceAsync();
        }
        else if (IsLockerVisible)
        {
            RefreshLockerAsync(false, string.Empty);
        }
    }

    /// <summary>
    /// Looks up every named element and wires the handlers. It returns early when already bound to
    /// the same root, so repeated calls from OnEnable, OpenShop and SetInteractionPromptVisible
    /// cost little, while a new rootVisualElement causes a full rebind. The four required elements
    /// decide isBound. Hover audio is attached to every button present at this point.
    /// </summary>
    private void BindUI()
    {
        if (isBound && uiDocument != null && root == uiDocument.rootVisualElement)
        {
            return;
        }

        uiDocument = GetComponent<UIDocument>();
        root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null)
        {
            return;
        }

        interactionPrompt = root.Q<VisualElement>("interaction-prompt");
        shopOverlay = root.Q<VisualElement>("shop-overlay");
        productGrid = root.Q<VisualElement>("product-grid");
        sheetHost = root.Q<VisualElement>("sheet-host");
        filtersPopover = root.Q<VisualElement>("filters-popover");
        loadingState = root.Q<VisualElement>("loading-state");
        emptyCategoryState = root.Q<VisualElement>("empty-category-state");
        noResultsState = root.Q<VisualElement>("no-results-state");
        errorState = root.Q<VisualElement>("error-state");
        pageButtons = root.Q<VisualElement>("page-buttons");
        detailsSheet = root.Q<VisualElement>("details-sheet");
        detailsThumbnail = root.Q<VisualElement>("details-thumbnail");
        detailsImage = root.Q<Image>("details-image");
        detailsColours = root.Q<VisualElement>("details-colours");
        detailsSizes = root.Q<VisualElement>("details-sizes");
        cartSheet = root.Q<VisualElement>("cart-sheet");
        emptyCartState = root.Q<VisualElement>("empty-cart-state");
        cartList = root.Q<ScrollView>("cart-list");
        checkoutSheet = root.Q<VisualElement>("checkout-sheet");
        toast = root.Q<VisualElement>("toast");
        searchField = root.Q<TextField>("search-field");
        sortDropdown = root.Q<DropdownField>("sort-dropdown");
        availabilityFilter = root.Q<DropdownField>("availability-filter");
        priceFilter = root.Q<DropdownField>("price-filter");
        colourFilter = root.Q<DropdownField>("colour-filter");
        catalogTitle = root.Q<Label>("catalog-title");
        resultCount = root.Q<Label>("result-count");
        pageSummary = root.Q<Label>("page-summary");
        cartCount = root.Q<Label>("cart-count");
        errorMessage = root.Q<Label>("error-message");
        detailsCode = root.Q<Label>("details-code");
        detailsCategory = root.Q<Label>("details-category");
        detailsName = root.Q<Label>("details-name");
        detailsPrice = root.Q<Label>("details-price");
        detailsDescription = root.Q<Label>("details-description");
        detailsStock = root.Q<Label>("details-stock");
        detailsQuantity = root.Q<Label>("details-quantity");
        cartSubtotal = root.Q<Label>("cart-subtotal");
        cartSheetCount = root.Q<Label>("cart-sheet-count");
        cartSummaryItems = root.Q<Label>("cart-summary-items");
        checkoutSubtotal = root.Q<Label>("checkout-subtotal");
        checkoutTitle = root.Q<Label>("checkout-title");
        checkoutCopy = root.Q<Label>("checkout-copy");
        checkoutAccount = root.Q<Label>("checkout-account");
        checkoutPairingCode = root.Q<Label>("checkout-pairing-code");
        toastKicker = root.Q<Label>("toast-kicker");
        toastLabel = root.Q<Label>("toast-label");
        previousPageButton = root.Q<Button>("previous-page-button");
        nextPageButton = root.Q<Button>("next-page-button");
        detailsAddButton = root.Q<Button>("details-add-button");
        checkoutButton = root.Q<Button>("checkout-button");
        toastCartButton = root.Q<Button>("toast-cart-button");
        detailsCloseButton = root.Q<Button>("details-close-button");
        cartCloseButton = root.Q<Button>("cart-close-button");
        checkoutCloseButton = root.Q<Button>("checkout-close-button");
        checkoutPrimaryButton = root.Q<Button>("checkout-primary-button");
        checkoutCancelButton = root.Q<Button>("checkout-cancel-button");
        checkoutReopenButton = root.Q<Button>("checkout-reopen-button");
        // The sub-view binders only need root and run before the required-element check, so they
        // are wired even when that check fails.
        BindLockerUI();
        BindBoxersUI();
        BindNftsUI();

        if (shopOverlay == null || productGrid == null || searchField == null || sortDropdown == null)
        {
            Debug.LogError("StorefrontShopController: required UI elements are missing from StorefrontShop.uxml.");
            return;
        }

        audioSource = audioSource != null ? audioSource : GetComponent<AudioSource>();
        UIStateService uiService = UIStateService.Instance;
        // Routes UI sounds through the shared UI mixer group when the UI state service provides
        // one.
        if (audioSource != null && uiService != null && uiService.Assets != null && uiService.Assets.uiGroup != null)
        {
            audioSource.outputAudioMixerGroup = uiService.Assets.uiGroup;
        }
        if (audioSource != null)
        {
            // A 2D source that doesn't autoplay, used only for one-shot UI sounds.
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
        }

        ConfigureDropdowns();
        ConfigureCategories();
        BindStaticActions();

        // Width changes switch grid density and page size; see HandleRootGeometryChanged.
        root.RegisterCallback<GeometryChangedEvent>(HandleRootGeometryChanged);
        root.Query<Button>().ForEach(WireButtonAudio);
        searchField.tooltip = "Search products";
        searchField.textEdition.placeholder = "Search fighter gear…";
        searchField.textEdition.hidePlaceholderOnFocus = false;

        isBound = true;
        // The shop starts hidden; OpenShop reveals the overlay.
        shopOverlay.AddToClassList("is-hidden");
        interactionPrompt.AddToClassList("is-hidden");
        RefreshOverlayVisibility();
    }

    /// <summary>
    /// The order of choices matters. BindStaticActions casts the sort and availability indexes
    /// straight to StorefrontSort and StorefrontAvailabilityFilter, and uses the price index as a
    /// band number.
    /// </summary>
    private void ConfigureDropdowns()
    {
        sortDropdown.choices = new List<string>
        {
            "Featured",
            "Name A–Z",
            "Price Low–High",
            "Price High–Low"
        };
        sortDropdown.index = 0;

        availabilityFilter.choices = new List<string>
        {
            "All availability",
            "In stock only",
            "Out of stock"
        };
        availabilityFilter.index = 0;

        priceFilter.choices = new List<string>
        {
            "Any price",
            "Under $40",
            "$40–$79",
            "$80+"
        };
        priceFilter.index = 0;

        // Starting colour list, replaced by ConfigureColourChoices once products have loaded.
        colourFilter.choices = new List<string>
        {
            "Any colour",
            "Black",
            "White",
            "Graphite",
            "Cyan",
            "Cobalt",
            "Burgundy",
            "Steel",
            "Stone",
            "Red",
            "Ice"
        };
        colourFilter.index = 0;
    }

    /// <summary>
    /// Registers the category buttons in display order, with null standing for All. Buttons missing
    /// from the document are skipped.
    /// </summary>
    private void ConfigureCategories()
    {
        categoryButtons.Clear();
        AddCategoryButton(null, "category-all");
        AddCategoryButton(StorefrontCategory.Hoodies, "category-hoodies");
        AddCategoryButton(StorefrontCategory.TankTops, "category-tank-tops");
        AddCategoryButton(StorefrontCategory.ArmSleeves, "category-arm-sleeves");
        AddCategoryButton(StorefrontCategory.Jackets, "category-jackets");
        AddCategoryButton(StorefrontCategory.Hats, "category-hats");
        AddCategoryButton(StorefrontCategory.TShirts, "category-t-shirts");
        AddCategoryButton(StorefrontCategory.LongSleeves, "category-long-sleeves");
        AddCategoryButton(StorefrontCategory.JoggingPants, "category-jogging-pants");
        AddCategoryButton(StorefrontCategory.StretchPants, "category-stretch-pants");
        AddCategoryButton(StorefrontCategory.Shorts, "category-shorts");
    }

    /// <summary>
    /// Builds "Any colour" plus each distinct, non-blank colour name across all products,
    /// de-duplicated and sorted without regard to case, keeping the first spelling seen. Example:
    /// Black, black and Red give Any colour, Black, Red.
    /// </summary>
    private void ConfigureColourChoices(IReadOnlyList<StorefrontProduct> products)
    {
        List<string> colours = new List<string> { "Any colour" };
        colours.AddRange(
            products
                .SelectMany(delegate (StorefrontProduct product)
                {
                    return product.Colours;
                })
                .Select(delegate (StorefrontColour colour)
                {
                    return colour.Name;
                })
                .Where(delegate (string name)
                {
                    return !string.IsNullOrWhiteSpace(name);
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(delegate (string name)
                {
                    return name;
                }, StringComparer.OrdinalIgnoreCase));

        colourFilter.choices = colours;
        colourFilter.index = 0;
    }

    /// <summary>
    /// A category click first switches back to the catalogue view, so it also works from the
    /// locker, boxers or NFT views, then sets the category and re-renders.
    /// </summary>
    private void AddCategoryButton(StorefrontCategory? category, string elementName)
    {
        Button button = root.Q<Button>(elementName);
        if (button == null)
        {
            return;
        }

        categoryButtons.Add(new KeyValuePair<StorefrontCategory?, Button>(category, button));
        button.clicked += delegate
        {
            PlayClick();
            ShowCatalogueMode();
            shopState.SetCategory(category);
            RenderCatalogue();
        };
    }

    /// <summary>
    /// Wires search, sort and the filters to shopState and re-renders after each change. The filter
    /// callbacks reset to the first page explicitly; the search and sort callbacks don't call
    /// SetPage.
    /// </summary>
    private void BindStaticActions()
    {
        searchField.RegisterValueChangedCallback(delegate (ChangeEvent<string> evt)
        {
            shopState.SetSearch(evt.newValue);
            RenderCatalogue();
        });

        sortDropdown.RegisterValueChangedCallback(delegate
        {
            // The index is clamped to the four sort entries, so -1 (no selection) becomes
            // Featured.
            shopState.SetSort((StorefrontSort)Mathf.Clamp(sortDropdown.index, 0, 3));
            RenderCatalogue();
        });

        availabilityFilter.RegisterValueChangedCallback(delegate
        {
            shopState.Filters.Availability = (StorefrontAvailabilityFilter)
                Mathf.Clamp(availabilityFilter.index, 0, 2);
            shopState.SetPage(0);
            RenderCatalogue();
        });

        // Price bands in cents, inclusive: index 1 is 0–3999, index 2 is 4000–7999, index 3 is
        // 8000 and up, and any other index removes the bounds. Example: an item at 3999 cents
        // falls only in the first band.
        priceFilter.RegisterValueChangedCallback(delegate
        {
            switch (priceFilter.index)
            {
                case 1:
                    shopState.Filters.MinimumPriceCents = 0;
                    shopState.Filters.MaximumPriceCents = 3999;
                    break;
                case 2:
                    shopState.Filters.MinimumPriceCents = 4000;
                    shopState.Filters.MaximumPriceCents = 7999;
                    break;
                case 3:
                    shopState.Filters.MinimumPriceCents = 8000;
                    shopState.Filters.MaximumPriceCents = int.MaxValue;
                    break;
                default:
                    shopState.Filters.MinimumPriceCents = 0;
                    shopState.Filters.MaximumPriceCents = int.MaxValue;
                    break;
            }

            shopState.SetPage(0);
            RenderCatalogue();
        });

        colourFilter.RegisterValueChangedCallback(delegate
        {
            // Index 0 is "Any colour" and clears the filter. Other entries filter by the chosen
            // name.
            shopState.Filters.ColourName = colourFilter.index <= 0
                ? string.Empty
                : colourFilter.value;
            shopState.SetPage(0);
            RenderCatalogue();
        });

        BindButton("shop-close-button", delegate { if (CloseRequested != null) CloseRequested(); });
        BindButton("cart-button", OpenCart);
        BindButton("filters-button", ToggleFilters);
        BindButton("clear-filters-button", ClearFilters);
        BindButton("clear-search-button", ClearSearchAndFilters);
        // Retry runs OpenShop again, which reloads the catalogue because a failed load set no
        // products.
        BindButton("retry-button", OpenShop);
        BindButton("details-close-button", PopOverlay);
        BindButton("cart-close-button", PopOverlay);
        BindButton("checkout-close-button", PopOverlay);
        BindButton("back-to-cart-button", PopOverlay);
        BindButton("checkout-button", OpenCheckout);
        BindButton("checkout-primary-button", HandleCommercePrimary);
        BindButton("checkout-cancel-button", delegate { CancelCheckoutAsync(); });
        BindButton("checkout-reopen-button", delegate { ReopenCheckoutAsync(); });
        BindButton("continue-shopping-button", ReturnToCatalogue);
        BindButton("toast-cart-button", delegate { HideToast(); OpenCart(); });
        BindButton("details-quantity-minus", delegate { SetDetailsQuantity(selectedQuantity - 1); });
        BindButton("details-quantity-plus", delegate { SetDetailsQuantity(selectedQuantity + 1); });
        BindButton("details-add-button", AddSelectedProduct);

        previousPageButton.clicked += delegate
        {
            PlayClick();
            shopState.SetPage(shopState.PageIndex - 1);
            RenderCatalogue();
        };
        nextPageButton.clicked += delegate
        {
            PlayClick();
            shopState.SetPage(shopState.PageIndex + 1);
            RenderCatalogue();
        };
    }

    /// <summary>
    /// Finds the button by name and, on click, plays the click sound and runs the action. Missing
    /// buttons are skipped.
    /// </summary>
    private void BindButton(string name, Action action)
    {
        Button button = root.Q<Button>(name);
        if (button == null)
        {
            return;
        }

        button.clicked += delegate
        {
            PlayClick();
            if (action != null)
            {
                action();
            }
        };
    }

    /// <summary>
    /// Below 1500 px wide the grid uses four-column cards and 8 items per page, otherwise five
    /// columns and 10 per page. Zero width, seen before layout, is ignored. Nothing happens when
    /// density and page size already match, so ordinary layout passes don't re-render. Example:
    /// going from 1600 to 1400 px switches to 8 per page and re-renders if the shop is open with
    /// products.
    /// </summary>
    private void HandleRootGeometryChanged(GeometryChangedEvent evt)
    {
        if (evt.newRect.width <= 0f)
        {
            return;
        }

        bool shouldBeCompact = evt.newRect.width < 1500f;
        int newPageSize = shouldBeCompact ? 8 : 10;
        if (shouldBeCompact == compactGrid && shopState.PageSize == newPageSize)
        {
            return;
        }

        compactGrid = shouldBeCompact;
        shopState.SetPageSize(newPageSize);
        if (IsOpen && shopState.Products.Count > 0)
        {
            RenderCatalogue();
        }
    }

    /// <summary>
    /// Runs the current query, sets the title and count, and shows the grid, the empty-category
    /// panel or the no-results panel. The empty-category panel means no product at all is in the
    /// active category, not that filters or search hid them. Pagination is rendered in every case.
    /// </summary>
    private void RenderCatalogue()
    {
        if (!isBound || shopState.Products.Count == 0)
        {
            return;
        }

        StorefrontQueryResult query = shopState.Query();
        UpdateCategorySelection();

        catalogTitle.text = shopState.ActiveCategory.HasValue
            ? StorefrontCategoryNames.ToDisplayName(shopState.ActiveCategory.Value)
            : "All Products";
        resultCount.text = string.Format("{0} {1}", query.TotalItems, query.TotalItems == 1 ? "item" : "items");

        bool categoryEmpty = shopState.ActiveCategory.HasValue
            && !shopState.Products.Any(delegate (StorefrontProduct product)
            {
                return product.Category == shopState.ActiveCategory.Value;
            });

        if (query.TotalItems == 0)
        {
            ShowCatalogueState(categoryEmpty ? emptyCategoryState : noResultsState);
        }
        else
        {
            ShowCatalogueState(productGrid);
            productGrid.Clear();
            renderedCards.Clear();
            foreach (StorefrontProduct product in query.Items)
            {
                VisualElement card = CreateProductCard(product);
                productGrid.Add(card);
                renderedCards.Add(card);
            }
        }

        RenderPagination(query);
    }

    /// <summary>
    /// Builds a catalogue card: a thumbnail with fallback art (category code, last three id
    /// characters and a colour band), an optional badge, name, collection, category, colour dots,
    /// price and an ADD button. The card opens details on click or Return/Space. ADD adds the
    /// default variant and stops propagation so details don't open as well.
    /// </summary>
    private VisualElement CreateProductCard(StorefrontProduct product)
    {
        VisualElement card = new VisualElement { name = "product-" + product.Id };
        card.focusable = true;
        card.tabIndex = 0;
        card.tooltip = "View " + product.Name;

        card.AddToClassList("product-card");
        card.AddToClassList(compactGrid ? "product-card--four" : "product-card--five");
        if (!product.IsInStock)
        {
            card.AddToClassList("is-out-of-stock");
        }

        VisualElement thumbnail = new VisualElement();
        thumbnail.AddToClassList("product-thumbnail");

        Image image = new Image
        {
            scaleMode = ScaleMode.ScaleAndCrop,
            pickingMode = PickingMode.Ignore
        };
        image.AddToClassList("product-image");
        thumbnail.Add(image);

        VisualElement topLine = new VisualElement();
        topLine.AddToClassList("thumbnail-topline");
        Label code = new Label(StorefrontCategoryNames.ToCode(product.Category));
        code.AddToClassList("thumbnail-code");
        // Substring needs an Id at least three characters long.
        Label index = new Label(product.Id.Substring(product.Id.Length - 3));
        index.AddToClassList("thumbnail-index");
        topLine.Add(code);
        topLine.Add(index);

        VisualElement colourBand = new VisualElement();
        colourBand.AddToClassList("thumbnail-band");
        // Needs at least one colour. Unparseable hex falls back to a cyan tint.
        colourBand.style.backgroundColor = new StyleColor(
            ParseColour(product.Colours[0].Hex, new Color(0.2f, 0.87f, 0.92f)));

        VisualElement fallback = new VisualElement { pickingMode = PickingMode.Ignore };
        fallback.AddToClassList("product-image-fallback");
        fallback.Add(topLine);
        fallback.Add(colourBand);
        thumbnail.Add(fallback);
        LoadProductImage(product, image, fallback);

        // Out-of-stock replaces the product's own badge text.
        string badgeText = !product.IsInStock ? "OUT OF STOCK" : product.Badge;
        if (!string.IsNullOrEmpty(badgeText))
        {
            Label badge = new Label(badgeText.ToUpperInvariant());
            badge.AddToClassList("status-badge");
            thumbnail.Add(badge);
        }

        Label nameLabel = new Label(product.Name);
        nameLabel.AddToClassList("product-name");

        Label collectionLabel = new Label(product.CollectionLabel);
        collectionLabel.AddToClassList("product-collection");

        VisualElement meta = new VisualElement();
        meta.AddToClassList("product-meta-row");
        Label category = new Label(StorefrontCategoryNames.ToDisplayName(product.Category));
        category.AddToClassList("product-category");
        Label price = new Label(FormatPrice(product.PriceCents));
        price.AddToClassList("product-price");
        meta.Add(category);
        meta.Add(CreateColourDots(product.Colours));

        VisualElement bottom = new VisualElement();
        bottom.AddToClassList("product-bottom-row");
        Button addButton = new Button { text = product.IsInStock ? "ADD" : "SOLD" };
        addButton.AddToClassList("card-add-button");
        addButton.SetEnabled(product.IsInStock);
        WireButtonAudio(addButton);
        addButton.RegisterCallback<ClickEvent>(delegate (ClickEvent evt)
        {
            evt.StopPropagation();
            if (!product.IsInStock)
            {
                ShowToast(product.Name + " is out of stock.", true);
                return;
            }

            PlayClick();
            QuickAdd(product, addButton);
        });

        bottom.Add(price);
        bottom.Add(addButton);

        card.Add(thumbnail);
        card.Add(collectionLabel);
        card.Add(nameLabel);
        card.Add(meta);
        card.Add(bottom);

        card.RegisterCallback<ClickEvent>(delegate { OpenDetails(product); });
        card.RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.Space)
            {
                evt.StopPropagation();
                OpenDetails(product);
            }
        });
        card.RegisterCallback<FocusInEvent>(delegate { card.AddToClassList("is-focused"); });
        card.RegisterCallback<FocusOutEvent>(delegate { card.RemoveFromClassList("is-focused"); });
        card.RegisterCallback<PointerEnterEvent>(delegate
        {
            card.AddToClassList("is-hovered");
            PlayHover();
        });
        card.RegisterCallback<PointerLeaveEvent>(delegate
        {
            card.RemoveFromClassList("is-hovered");
            card.RemoveFromClassList("is-pressed");
        });
        card.RegisterCallback<PointerDownEvent>(delegate { card.AddToClassList("is-pressed"); });
        card.RegisterCallback<PointerUpEvent>(delegate { card.RemoveFromClassList("is-pressed"); });

        return card;
    }

    /// <summary>
    /// Shows at most the first three colours; unparseable hex shows grey.
    /// </summary>
    private static VisualElement CreateColourDots(IReadOnlyList<StorefrontColour> colours)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("colour-dots");
        int count = Math.Min(3, colours.Count);
        for (int index = 0; index < count; index++)
        {
            VisualElement dot = new VisualElement { tooltip = colours[index].Name };
            dot.AddToClassList("colour-dot");
            dot.style.backgroundColor = new StyleColor(ParseColour(colours[index].Hex, Color.gray));
            row.Add(dot);
        }

        return row;
    }

    /// <summary>
    /// Shows a window of up to five page buttons around the current page, shifted to stay in range.
    /// Example: with 10 pages and page index 8, start is 6 and end 9, then start becomes 5, so
    /// buttons 6 to 10 show. With zero pages, end is -1 and no buttons are made.
    /// </summary>
    private void RenderPagination(StorefrontQueryResult query)
    {
        pageButtons.Clear();
        int start = Math.Max(0, query.PageIndex - 2);
        int end = Math.Min(query.TotalPages - 1, start + 4);
        start = Math.Max(0, end - 4);
        for (int page = start; page <= end; page++)
        {
            int pageIndex = page;
            Button button = new Button { text = (page + 1).ToString(CultureInfo.InvariantCulture) };
            button.AddToClassList("page-button");
            button.EnableInClassList("is-active", page == query.PageIndex);
            button.clicked += delegate
            {
                PlayClick();
                shopState.SetPage(pageIndex);
                RenderCatalogue();
            };
            WireButtonAudio(button);
            pageButtons.Add(button);
        }

        previousPageButton.SetEnabled(query.TotalPages > 0 && query.PageIndex > 0);
        nextPageButton.SetEnabled(query.TotalPages > 0 && query.PageIndex < query.TotalPages - 1);
        pageSummary.text = query.TotalPages == 0
            ? "No pages"
            : string.Format("Page {0} of {1}", query.PageIndex + 1, query.TotalPages);
    }

    /// <summary>
    /// Closes every overlay without restoring focus, picks the product's default variant and a
    /// quantity of 1, renders the sheet, then pushes it and focuses its close button.
    /// </summary>
    private void OpenDetails(StorefrontProduct product)
    {
        if (TopOverlay == StorefrontOverlay.Filters)
        {
            PopOverlay();
        }
        while (overlayStack.Count > 0)
        {
            PopOverlay(false);
        }
        selectedProduct = product;

        StorefrontVariant variant = GetDefaultVariant(product);
        selectedColour = variant?.Colour ?? string.Empty;
        selectedSize = variant?.Size ?? string.Empty;
        selectedQuantity = 1;
        RenderDetails();
        PushOverlay(StorefrontOverlay.Details);
        root.schedule.Execute(delegate () { if (detailsCloseButton != null) detailsCloseButton.Focus(); }).StartingIn(1);
    }

    /// <summary>
    /// Redraws the whole details sheet from selectedProduct, selectedColour and selectedSize;
    /// option clicks change those fields and call this method again. The price uses the selected
    /// variant when one matches. Only colours with at least one available variant are listed, and
    /// sizes come from the available variants in the selected colour. Add is enabled only for a
    /// matching variant while the cart isn't locked.
    /// </summary>
    private void RenderDetails()
    {
        if (selectedProduct == null)
        {
            return;
        }

        detailsCode.text = StorefrontCategoryNames.ToCode(selectedProduct.Category);
        detailsCategory.text = StorefrontCategoryNames.ToDisplayName(selectedProduct.Category).ToUpperInvariant();
        detailsName.text = selectedProduct.Name;
        StorefrontVariant selectedVariant = selectedProduct.FindVariant(selectedSize, selectedColour);
        detailsPrice.text = FormatPrice(selectedVariant != null ? selectedVariant.PriceCents : selectedProduct.PriceCents);
        detailsDescription.text = selectedProduct.Description;
        detailsStock.text = selectedProduct.IsInStock
            ? string.Format("{0} available", selectedProduct.StockQuantity)
            : "Out of stock";
        detailsStock.EnableInClassList("is-out-of-stock", !selectedProduct.IsInStock);
        detailsQuantity.text = selectedQuantity.ToString(CultureInfo.InvariantCulture);
        detailsCode.EnableInClassList("is-hidden", false);
        detailsImage.EnableInClassList("is-hidden", true);
        detailsImage.image = null;
        LoadProductImage(selectedProduct, detailsImage, detailsCode);

        detailsColours.Clear();
        foreach (StorefrontColour colour in selectedProduct.Colours.Where(delegate (StorefrontColour colour)
        {
            return selectedProduct.Variants.Any(delegate (StorefrontVariant variant)
            {
                return variant.IsAvailable && string.Equals(variant.Colour, colour.Name, StringComparison.OrdinalIgnoreCase);
            });
        }))
        {
            Button button = new Button { text = colour.Name };
            button.AddToClassList("option-button");
            button.EnableInClassList("is-selected", string.Equals(selectedColour, colour.Name, StringComparison.OrdinalIgnoreCase));
            button.style.borderBottomColor = new StyleColor(ParseColour(colour.Hex, Color.gray));
            // Keeps the current size when the new colour offers it, otherwise takes that colour's
            // first available size. First can't throw here because a colour is listed only when
            // such a variant exists.
            button.clicked += delegate
            {
                PlayClick();
                selectedColour = colour.Name;
                StorefrontVariant selected = selectedProduct.Variants.FirstOrDefault(delegate (StorefrontVariant variant)
                {
                    return variant.IsAvailable
                        && string.Equals(variant.Colour, selectedColour, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(variant.Size, selectedSize, StringComparison.OrdinalIgnoreCase);
                }) ?? selectedProduct.Variants.First(delegate (StorefrontVariant variant)
                {
                    return variant.IsAvailable && string.Equals(variant.Colour, selectedColour, StringComparison.OrdinalIgnoreCase);
                });
                selectedSize = selected.Size;
                RenderDetails();
            };
            WireButtonAudio(button);
            detailsColours.Add(button);
        }

        detailsSizes.Clear();
        foreach (string size in selectedProduct.Variants
            .Where(delegate (StorefrontVariant variant)
            {
                return variant.IsAvailable
                    && string.Equals(variant.Colour, selectedColour, StringComparison.OrdinalIgnoreCase);
            })
            .Select(delegate (StorefrontVariant variant)
            {
                return variant.Size;
            })
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string capturedSize = size;
            Button button = new Button { text = size };
            button.AddToClassList("option-button");
            // Size highlighting uses exact string equality, while variant matching elsewhere in
            // the sheet ignores case.
            button.EnableInClassList("is-selected", selectedSize == size);
            button.clicked += delegate
            {
                PlayClick();
                selectedSize = capturedSize;
                RenderDetails();
            };
            WireButtonAudio(button);
            detailsSizes.Add(button);
        }

        bool canAdd = selectedVariant != null && !cart.IsLocked;
        detailsAddButton.SetEnabled(canAdd);
        detailsAddButton.text = cart.IsLocked ? "Checkout Active" : (selectedVariant != null ? "Add to Cart" : "Out of Stock");
    }

    /// <summary>
    /// Adds one unit of the default variant: size M if available, else the first available one. On
    /// success the button shows ADDED and is disabled for 1.1 seconds. A product with no available
    /// variant passes null size and colour. The cart's result message is shown either way.
    /// </summary>
    private void QuickAdd(StorefrontProduct product, Button sourceButton)
    {
        StorefrontVariant variant = GetDefaultVariant(product);
        StorefrontCartMutation result = cart.Add(product, variant?.Size, variant?.Colour, 1);
        if (result.Succeeded && sourceButton != null)
        {
            sourceButton.text = "ADDED";
            sourceButton.AddToClassList("is-added");
            sourceButton.SetEnabled(false);
            sourceButton.schedule.Execute(delegate ()
            {
                sourceButton.text = "ADD";
                sourceButton.RemoveFromClassList("is-added");
                sourceButton.SetEnabled(true);
            }).StartingIn(1100);
        }

        ShowToast(result.Message, !result.Succeeded);
    }

    private void AddSelectedProduct()
    {
        if (selectedProduct == null)
        {
            return;
        }

        StorefrontCartMutation result = cart.Add(selectedProduct, selectedSize, selectedColour, selectedQuantity);
        ShowToast(result.Message, !result.Succeeded);
    }

    /// <summary>
    /// Clamped to 1..MaxQuantityPerLine; only the quantity label is updated, without a full
    /// re-render.
    /// </summary>
    private void SetDetailsQuantity(int value)
    {
        selectedQuantity = Mathf.Clamp(value, 1, StorefrontCart.MaxQuantityPerLine);
        if (detailsQuantity != null)
        {
            detailsQuantity.text = selectedQuantity.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Updates the count labels, pulses is-updated on the header count for 320 ms, and rebuilds the
    /// cart list. It returns before binding, so OnEnable binds first.
    /// </summary>
    private void HandleCartChanged()
    {
        if (!isBound)
        {
            return;
        }

        cartCount.text = cart.ItemCount.ToString(CultureInfo.InvariantCulture);
        if (cartSheetCount != null)
        {
            cartSheetCount.text = cart.ItemCount == 1 ? "1 item" : string.Format("{0} items", cart.ItemCount);
        }

        if (cartSummaryItems != null)
        {
            cartSummaryItems.text = cart.ItemCount == 1 ? "1 item" : string.Format("{0} items", cart.ItemCount);
        }

        if (cartCount != null)
        {
            cartCount.AddToClassList("is-updated");
            cartCount.schedule.Execute(delegate () { cartCount.RemoveFromClassList("is-updated"); }).StartingIn(320);
        }

        RenderCart();
    }

    /// <summary>
    /// Rebuilds the cart lines and subtotal. The checkout button stays enabled while the cart is
    /// locked, relabelled to reopen the active checkout.
    /// </summary>
    private void RenderCart()
    {
        if (!isBound || cartList == null)
        {
            return;
        }

        cartList.contentContainer.Clear();
        bool empty = cart.Lines.Count == 0;
        emptyCartState.EnableInClassList("is-hidden", !empty);
        cartList.EnableInClassList("is-hidden", empty);
        foreach (StorefrontCartLine line in cart.Lines)
        {
            cartList.Add(CreateCartLine(line));
        }

        cartSubtotal.text = FormatPrice(cart.SubtotalCents);
        checkoutButton.SetEnabled(!empty);
        checkoutButton.text = cart.IsLocked ? "View Active Checkout" : "Continue to Checkout";
    }

    /// <summary>
    /// The line controls act on the line key captured when the row is built. Each change raises
    /// cart.Changed, which rebuilds the whole list. Decrement, increment and remove are disabled
    /// while the cart is locked. What a quantity of zero does is up to cart.SetQuantity.
    /// </summary>
    private VisualElement CreateCartLine(StorefrontCartLine line)
    {
        string lineKey = line.Key;
        VisualElement row = new VisualElement();
        row.AddToClassList("cart-line");

        VisualElement thumb = new VisualElement();
        thumb.AddToClassList("cart-line-thumb");
        Image image = new Image
        {
            scaleMode = ScaleMode.ScaleAndCrop,
            pickingMode = PickingMode.Ignore
        };
        image.AddToClassList("cart-line-image");
        Label code = new Label(StorefrontCategoryNames.ToCode(line.Product.Category));
        code.AddToClassList("cart-line-code");
        code.pickingMode = PickingMode.Ignore;
        thumb.Add(image);
        thumb.Add(code);
        LoadProductImage(line.Product, image, code);

        VisualElement details = new VisualElement();
        details.AddToClassList("cart-line-main");
        Label name = new Label(line.Product.Name);
        name.AddToClassList("cart-line-name");
        Label options = new Label(line.Size + "  ·  " + line.Colour);
        options.AddToClassList("cart-line-options");

        VisualElement controls = new VisualElement();
        controls.AddToClassList("cart-line-controls");
        Button decrement = new Button { text = "−" };
        decrement.AddToClassList("quantity-button");
        decrement.clicked += delegate
        {
            PlayClick();
            cart.SetQuantity(lineKey, line.Quantity - 1);
        };

        Label quantity = new Label(line.Quantity.ToString(CultureInfo.InvariantCulture));
        quantity.AddToClassList("quantity-value");

        Button increment = new Button { text = "+" };
        increment.AddToClassList("quantity-button");
        increment.clicked += delegate
        {
            PlayClick();
            cart.SetQuantity(lineKey, line.Quantity + 1);
        };

        Button remove = new Button { text = "Remove" };
        remove.AddToClassList("remove-button");
        remove.clicked += delegate
        {
            PlayClick();
            cart.Remove(lineKey);
        };

        WireButtonAudio(decrement);
        WireButtonAudio(increment);
        WireButtonAudio(remove);
        decrement.SetEnabled(!cart.IsLocked);
        increment.SetEnabled(!cart.IsLocked);
        remove.SetEnabled(!cart.IsLocked);

        controls.Add(decrement);
        controls.Add(quantity);
        controls.Add(increment);
        controls.Add(remove);
        details.Add(name);
        details.Add(options);
        details.Add(controls);

        VisualElement priceBlock = new VisualElement();
        priceBlock.AddToClassList("cart-line-price-block");
        Label priceCaption = new Label("LINE TOTAL");
        priceCaption.AddToClassList("cart-line-price-caption");
        Label price = new Label(FormatPrice(line.LineTotalCents));
        price.AddToClassList("cart-line-price");
        priceBlock.Add(priceCaption);
        priceBlock.Add(price);

        row.Add(thumb);
        row.Add(details);
        row.Add(priceBlock);
        return row;
    }

    /// <summary>
    /// Filters open only when no other overlay is open, and close when the popover is on top.
    /// </summary>
    private void ToggleFilters()
    {
        if (TopOverlay == StorefrontOverlay.Filters)
        {
            PopOverlay();
            return;
        }

        if (overlayStack.Count == 0)
        {
            PushOverlay(StorefrontOverlay.Filters);
        }
    }

    /// <summary>
    /// Resets the filter state and the three filter dropdowns, then renders once. The values are
    /// set without notify first, so the index assignments find nothing changed and fire no
    /// callbacks. Sort and search are left as they are.
    /// </summary>
    private void ClearFilters()
    {
        shopState.Filters.Reset();
        availabilityFilter.SetValueWithoutNotify(availabilityFilter.choices[0]);
        priceFilter.SetValueWithoutNotify(priceFilter.choices[0]);
        colourFilter.SetValueWithoutNotify(colourFilter.choices[0]);
        availabilityFilter.index = 0;
        priceFilter.index = 0;
        colourFilter.index = 0;
        shopState.SetPage(0);
        RenderCatalogue();
    }

    private void ClearSearchAndFilters()
    {
        searchField.SetValueWithoutNotify(string.Empty);
        shopState.SetSearch(string.Empty);
        ClearFilters();
    }

    /// <summary>
    /// Closes every overlay without restoring focus to any sheet, then focuses the first product
    /// card a tick later.
    /// </summary>
    private void ReturnToCatalogue()
    {
        while (overlayStack.Count > 0)
        {
            PopOverlay(false);
        }
        root.schedule.Execute(FocusFirstProduct).StartingIn(1);
    }

    /// <summary>
    /// Pushing the overlay already on top does nothing, so repeated open calls don't stack it.
    /// </summary>
    private void PushOverlay(StorefrontOverlay overlay)
    {
        if (TopOverlay == overlay)
        {
            return;
        }

        overlayStack.Add(overlay);
        RefreshOverlayVisibility();
    }

    private void PopOverlay()
    {
        PopOverlay(true);
    }

    /// <summary>
    /// Removes the top overlay. With restoreFocus, one tick later it focuses the close button of
    /// the overlay now on top. Filters, Checkout and an empty stack fall through to the first
    /// product card.
    /// </summary>
    private void PopOverlay(bool restoreFocus)
    {
        if (overlayStack.Count == 0)
        {
            return;
        }

        overlayStack.RemoveAt(overlayStack.Count - 1);
        RefreshOverlayVisibility();
        if (!restoreFocus)
        {
            return;
        }

        root.schedule.Execute(delegate ()
        {
            if (TopOverlay == StorefrontOverlay.Details)
            {
                if (detailsCloseButton != null) detailsCloseButton.Focus();
            }
            else if (TopOverlay == StorefrontOverlay.Cart)
            {
                if (cartCloseButton != null) cartCloseButton.Focus();
            }
            else if (TopOverlay == StorefrontOverlay.Account)
            {
                if (accountCloseButton != null) accountCloseButton.Focus();
            }
            else if (TopOverlay == StorefrontOverlay.LockerDetails)
            {
                if (lockerDetailCloseButton != null) lockerDetailCloseButton.Focus();
            }
            else if (TopOverlay == StorefrontOverlay.NftDetails)
            {
                if (nftCloseButton != null) nftCloseButton.Focus();
            }
            else
            {
                FocusFirstProduct();
            }
        }).StartingIn(1);
    }

    private StorefrontOverlay? TopOverlay
    {
        get
        {
            return overlayStack.Count == 0 ? (StorefrontOverlay?)null : overlayStack[overlayStack.Count - 1];
        }
    }

    private void ClearOverlays()
    {
        overlayStack.Clear();
        RefreshOverlayVisibility();
    }

    /// <summary>
    /// Filters, checkout, locker detail, account and NFT sheets show only while on top; details and
    /// cart show while anywhere in the stack, so checkout over the cart shows both. The sheet host
    /// takes pointer input only while a sheet is in the stack, and the filters popover alone
    /// doesn't count. The NFT video stops once its sheet leaves the stack.
    /// </summary>
    private void RefreshOverlayVisibility()
    {
        if (!isBound && root == null)
        {
            return;
        }

        if (filtersPopover != null) filtersPopover.EnableInClassList("is-hidden", TopOverlay != StorefrontOverlay.Filters);
        if (detailsSheet != null) detailsSheet.EnableInClassList("is-hidden", !overlayStack.Contains(StorefrontOverlay.Details));
        if (cartSheet != null) cartSheet.EnableInClassList("is-hidden", !overlayStack.Contains(StorefrontOverlay.Cart));
        if (checkoutSheet != null) checkoutSheet.EnableInClassList("is-hidden", TopOverlay != StorefrontOverlay.Checkout);
        if (lockerDetailSheet != null) lockerDetailSheet.EnableInClassList("is-hidden", TopOverlay != StorefrontOverlay.LockerDetails);
        if (accountSheet != null) accountSheet.EnableInClassList("is-hidden", TopOverlay != StorefrontOverlay.Account);
        if (nftSheet != null) nftSheet.EnableInClassList("is-hidden", TopOverlay != StorefrontOverlay.NftDetails);
        if (!overlayStack.Contains(StorefrontOverlay.NftDetails))
        {
            StopNftVideo();
        }
        bool anySheet = overlayStack.Contains(StorefrontOverlay.Details)
            || overlayStack.Contains(StorefrontOverlay.Cart)
            || overlayStack.Contains(StorefrontOverlay.Checkout)
            || overlayStack.Contains(StorefrontOverlay.LockerDetails)
            || overlayStack.Contains(StorefrontOverlay.Account)
            || overlayStack.Contains(StorefrontOverlay.NftDetails);
        if (sheetHost != null)
        {
            sheetHost.EnableInClassList("is-hidden", !anySheet);
            sheetHost.pickingMode = anySheet ? PickingMode.Position : PickingMode.Ignore;
        }
    }

    /// <summary>
    /// Loads the thumbnail through the provider coroutine. The callback shows the image and hides
    /// the fallback when a texture arrives, or the reverse when it is null.
    /// </summary>
    private void LoadProductImage(StorefrontProduct product, Image image, VisualElement fallback)
    {
        if (product == null || image == null)
        {
            return;
        }

        StartCoroutine(imageProvider.Load(product.ThumbnailResourcePath, delegate (Texture2D texture)
        {
            if (image == null)
            {
                return;
            }

            image.image = texture;
            image.EnableInClassList("is-hidden", texture == null);
            if (fallback != null)
            {
                fallback.EnableInClassList("is-hidden", texture != null);
            }
        }));
    }

    /// <summary>
    /// Shows one of the catalogue's loading, empty-category, no-results, error or grid panels and
    /// hides the rest.
    /// </summary>
    private void ShowCatalogueState(VisualElement visibleElement)
    {
        VisualElement[] elements = new VisualElement[]
        {
            loadingState,
            emptyCategoryState,
            noResultsState,
            errorState,
            productGrid
        };
        foreach (VisualElement element in elements)
        {
            if (element != null)
            {
                element.EnableInClassList("is-hidden", element != visibleElement);
            }
        }
    }

    /// <summary>
    /// Highlights the button whose category equals the active one (null for All), and does so only
    /// while the catalogue view is shown.
    /// </summary>
    private void UpdateCategorySelection()
    {
        foreach (KeyValuePair<StorefrontCategory?, Button> pair in categoryButtons)
        {
            Button button = pair.Value;
            button.EnableInClassList("is-active", mainView == StorefrontMainView.Catalogue
                && pair.Key == shopState.ActiveCategory);
        }
    }

    /// <summary>
    /// Returns the search field and the dropdowns to their first entries and re-syncs the category
    /// highlighting. Does nothing before binding.
    /// </summary>
    private void ResetControlsWithoutNotify()
    {
        if (!isBound)
        {
            return;
        }

        searchField.SetValueWithoutNotify(string.Empty);
        sortDropdown.index = 0;
        availabilityFilter.index = 0;
        priceFilter.index = 0;
        colourFilter.index = 0;
        UpdateCategorySelection();
    }

    private void FocusFirstProduct()
    {
        if (renderedCards.Count > 0)
        {
            renderedCards[0].Focus();
        }
    }

    /// <summary>
    /// Replaces any visible toast and restarts its 3.4-second realtime timer. Errors show the
    /// action-needed kicker and hide the cart shortcut, which is also hidden when the cart is
    /// empty.
    /// </summary>
    private void ShowToast(string message, bool isError)
    {
        if (toast == null || toastLabel == null)
        {
            return;
        }

        if (toastRoutine != null)
        {
            StopCoroutine(toastRoutine);
        }

        toastLabel.text = message;
        if (toastKicker != null)
        {
            toastKicker.text = isError ? "ACTION NEEDED" : "CART UPDATED";
        }
        toast.EnableInClassList("is-error", isError);
        if (toastCartButton != null)
        {
            toastCartButton.EnableInClassList("is-hidden", isError || cart.ItemCount == 0);
        }
        toast.RemoveFromClassList("is-hidden");
        toastRoutine = StartCoroutine(HideToastAfterDelay());
    }

    /// <summary>
    /// A realtime wait, so the toast still hides when timeScale is 0.
    /// </summary>
    private IEnumerator HideToastAfterDelay()
    {
        yield return new WaitForSecondsRealtime(3.4f);
        HideToast();
    }

    private void HideToast()
    {
        if (toast != null)
        {
            toast.AddToClassList("is-hidden");
            toast.RemoveFromClassList("is-error");
        }

        toastRoutine = null;
    }

    private void WireButtonAudio(Button button)
    {
        button.RegisterCallback<PointerEnterEvent>(delegate { PlayHover(); });
    }

    private void PlayHover()
    {
        if (audioSource != null && hoverSound != null)
        {
            audioSource.PlayOneShot(hoverSound);
        }
    }

    private void PlayClick()
    {
        if (audioSource != null && clickSound != null)
        {
            audioSource.PlayOneShot(clickSound);
        }
    }

    /// <summary>
    /// Prefers an available variant of size "M" (exact case), then the first available variant.
    /// Returns null when none is available.
    /// </summary>
    private static StorefrontVariant GetDefaultVariant(StorefrontProduct product)
    {
        StorefrontVariant variant = product.Variants.FirstOrDefault(delegate (StorefrontVariant candidate)
        {
            return candidate.IsAvailable && candidate.Size == "M";
        });
        if (variant == null)
        {
            variant = product.Variants.FirstOrDefault(delegate (StorefrontVariant candidate)
            {
                return candidate.IsAvailable;
            });
        }

        return variant;
    }

    /// <summary>
    /// Example: 4999 gives "$49.99"; -50 gives "$-0.50".
    /// </summary>
    private static string FormatPrice(int cents)
    {
        decimal dollars = cents / 100m;
        return string.Format(CultureInfo.InvariantCulture, "${0:0.00}", dollars);
    }

    /// <summary>
    /// Blends the first colour 48% of the way toward a dark tone. Needs at least one colour.
    /// </summary>
    private static Color GetThumbnailColour(StorefrontProduct product)
    {
        Color primary = ParseColour(product.Colours[0].Hex, new Color(0.13f, 0.17f, 0.19f));
        return Color.Lerp(primary, new Color(0.07f, 0.1f, 0.12f), 0.48f);
    }

    /// <summary>
    /// Accepts the HTML colour strings that ColorUtility understands; anything else returns the
    /// fallback.
    /// </summary>
    private static Color ParseColour(string hex, Color fallback)
    {
        Color colour;
        return ColorUtility.TryParseHtmlString(hex, out colour) ? colour : fallback;
    }
}
