/*
 * Drives the storefront shop end to end through a TestGame against a StandInServer that runs in
 * the same process. ShopGame boots the game with the shop prefab pointed at that server's store
 * prefix and can seed a saved access token first. It then walks the player to the counter and
 * opens the catalogue. Each test clicks and types through the UI, then checks on-screen text, the
 * server's recorded state (attempts, accounts, tokens, requests) and the values the game persists
 * for the store. Restart, Return and AdvanceClock stand for relaunching the game, refocusing it
 * from the browser and letting codes or checkouts expire.
 */
using System;
using System.IO;
using System.Linq;
using Eltedor.Player;
using Eltedor.Server;
using Eltedor.Server.NorbeRia;
using Eltedor.Storefront;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    /// <summary>The game's shop (the store overlay's), its store's address on a stand-in server of its own,
    /// opened in the storefront as the counter opens it.</summary>
    sealed class ShopGame : IDisposable
    {
        /// <summary>
        /// Each ShopGame owns its own server, so store stock, accounts and attempts are never
        /// shared between tests.
        /// </summary>
        public readonly StandInServer Server = StandInServer.Start(0, TextWriter.Null);
        public readonly TestGame Game;

        /// <summary><paramref name="connected"/>: the game was connected to a store account in an earlier session.</summary>
        public ShopGame(bool connected = false)
        {
            // The callback edits the shop prefab before the game boots, so the controller the
            // counter opens already carries this server's URL.
            Game = new TestGame(beforeBoot: () =>
            {
                var shop = Resources.Load<GameObject>(StoreOverlay.PrefabResourcePath).GetComponent<StorefrontShopController>();
                // Points the shop's commerce requests at this server's store prefix rather than at
                // its configured store.
                Scenes.Set(shop, "commerceBaseUrl", StoreUrl);
                // Seeding a token created by the server's store makes the game start as if it had
                // been connected in an earlier session.
                if (connected) Saved.AccessToken = Store.CreateAccount();
                // Clearing the captured flag means that if this callback runs again, no second
                // account is created and the saved token is kept; the restart test expects a
                // single account on the store.
                connected = false;
            });
            Open();
        }

        /// <summary>
        /// Serves as the key for the persisted store values (see Saved) and as the base of every
        /// URL the tests expect the game to open.
        /// </summary>
        public string StoreUrl => Server.BaseUrl + NorbeRiaApi.Prefix;

        /// <summary>What the game keeps for this store.</summary>
        public NorbeRiaCommercePersistence Saved => new NorbeRiaCommercePersistence(StoreUrl);

        /// <summary>
        /// Test-side handle on the server's store, used to seed stock, confirm or inspect checkouts
        /// and check tokens.
        /// </summary>
        public NorbeRiaApi Store => Server.NorbeRia;

        /// <summary>The player goes to the storefront from the main menu, walks up to the counter and presses E.</summary>
        void Open()
        {
            // Open always starts from the main menu, which is why Restart can reuse it after a
            // relaunch.
            Game.ToMainMenu();
            Game.Click("btn-storefront");
            Game.InScene("StorefrontScene");
            // Holds W until the counter reports the player within range, then checks the prompt
            // before pressing E.
            Game.Walk(Key.W, () => UnityEngine.Object.FindAnyObjectByType<StorefrontCounterInteraction>().PlayerInRange);
            Assert.Equal("BROWSE STORE", Text("prompt-label"));
            Game.Tap(Key.E);
            // Waits up to 5 seconds for the product grid, because the catalogue is only reachable
            // once the overlay has loaded it.
            Game.Until(() => Visible<VisualElement>("product-grid") != null, 5f, "the catalogue");
        }

        /// <summary>The player quits and starts the game again, and comes back to the shop.</summary>
        public void Restart()
        {
            // The relaunched game comes back at its start, so the walk to the counter is repeated
            // to reach the shop again.
            Game.Restart();
            Open();
        }

        /// <summary>The player comes back to the game from the browser.</summary>
        public void Return() => Engine.SetFocus(true);

        /// <summary>
        /// The game is disposed before the server it talks to.
        /// </summary>
        public void Dispose()
        {
            Game.Dispose();
            Server.Dispose();
        }
    }

    public class StorefrontShopTests
    {
        /// <summary>
        /// While the overlay is open the counter prompt is hidden. Escape closes the overlay and
        /// brings the prompt back. After walking back out of range, E opens nothing.
        /// </summary>
        [Fact]
        public void TheCounterOffersTheStoreWithinReachOnlyAndEscapeClosesTheStoreBackToIt()
        {
            using var shop = new ShopGame();
            var game = shop.Game;
            Assert.Null(Visible<VisualElement>("prompt"));
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("shop-overlay"));
            Assert.Equal("BROWSE STORE", Text("prompt-label"));

            game.Walk(Key.S, () => Visible<VisualElement>("prompt") == null);
            game.Tap(Key.E);
            Assert.Null(Visible<VisualElement>("shop-overlay"));
        }

        /// <summary>
        /// Maps each card's element name to its product id, e.g. "product-hd-001" becomes "hd-001",
        /// in on-screen order.
        /// </summary>
        static string[] Cards() => Visible<VisualElement>("product-grid").Children().Select(c => c.name.Substring("product-".Length)).ToArray();

        [Fact]
        public void BrowsingNarrowsByCategorySearchAndFiltersSortsAndPages()
        {
            using var shop = new ShopGame();
            var game = shop.Game;
            // Twelve products at ten cards a page give "Page 1 of 2", with the last two products
            // on page 2.
            Assert.Equal(("All Products", "12 items", "Page 1 of 2"), (Text("catalog-title"), Text("result-count"), Text("page-summary")));
            Assert.Equal(10, Cards().Length);
            game.Click("next-page-button");
            Assert.Equal(new[] { "sp-001", "sh-001" }, Cards());
            Assert.Null(Visible<Button>("next-page-button"));
            // "1" is the page-number button that returns to the first page.
            game.Click("1");
            Assert.Equal(("hd-001", "Page 1 of 2"), (Cards()[0], Text("page-summary")));

            game.Click("category-t-shirts");
            Assert.Equal(("T-Shirts", "2 items"), (Text("catalog-title"), Text("result-count")));
            Assert.Equal(new[] { "ts-001", "ts-002" }, Cards());
            game.Click("filters-button");
            // The availability filter splits the two shirts: only ts-001 is in stock and only
            // ts-002 is out.
            game.Type("availability-filter", "In stock only");
            Assert.Equal(new[] { "ts-001" }, Cards());
            game.Type("availability-filter", "Out of stock");
            Assert.Equal(new[] { "ts-002" }, Cards());

            game.Click("category-all");
            // Clearing the filters after switching back to all categories leaves price and colour
            // as the only filters; together they narrow to the jacket.
            game.Click("clear-filters-button");
            game.Type("price-filter", "$80+");
            game.Type("colour-filter", "Black");
            Assert.Equal(new[] { "jk-001" }, Cards());
            // The padded query matches no product under the price and colour filters still set, so
            // the empty state shows. Clearing the search then empties the field and restores all
            // twelve items.
            game.Type("search-field", "  hoodie ");
            Assert.NotNull(Visible<VisualElement>("no-results-state"));
            game.Click("clear-search-button");
            Assert.Equal(("12 items", ""), (Text("result-count"), Visible<TextField>("search-field").value));

            game.Type("search-field", "roadwork");
            // With search left on "roadwork", sorting by price high to low puts jp-001 before
            // tt-001.
            game.Type("sort-dropdown", "Price High–Low");
            Assert.Equal(new[] { "jp-001", "tt-001" }, Cards());
            game.Type("search-field", "");
            game.Type("sort-dropdown", "Name A–Z");
            Assert.Equal(("ts-002", "Page 1 of 2"), (Cards()[0], Text("page-summary")));

            // The store is put away while the NFT listings load; back at the counter they load again.
            game.Click("nfts-button");
            var store = UnityEngine.Object.FindAnyObjectByType<StorefrontShopController>().gameObject;
            store.SetActive(false);
            store.SetActive(true);
            game.Tap(Key.Escape);
            game.Tap(Key.E);
            game.Click("nfts-button");
            game.Until(() => (Visible<VisualElement>("nfts-error-state") ?? Visible<VisualElement>("nfts-scroll")) != null, 25f, "the NFT listings loaded again");
        }

        /// <summary>
        /// Reads the button labels of a choice row in order; every child of the row is cast to
        /// Button.
        /// </summary>
        static string[] Options(string row) => Visible<VisualElement>(row).Children().Select(b => ((Button)b).text).ToArray();

        /// <summary>
        /// Clicks the same button count times, one click after another.
        /// </summary>
        static void Times(TestGame game, int count, string button)
        {
            for (int i = 0; i < count; i++) game.Click(button);
        }

        [Fact]
        public void DetailsOfferOnlyWhatIsInStockAndTheCartKeepsEachLineWithinStockAndTen()
        {
            using var shop = new ShopGame();
            var game = shop.Game;
            // Details show only in-stock colours. Picking Graphite then lists only the sizes in
            // stock for that colour.
            game.Click("product-hd-001");
            Assert.Equal(("HOODIES", "Ring Hoodie", "$68.00", "56 available"),
                (Text("details-category"), Text("details-name"), Text("details-price"), Text("details-stock")));
            Assert.Equal(new[] { "Black", "Graphite" }, Options("details-colours"));
            game.Click("Graphite");
            Assert.Equal(new[] { "S", "M", "L" }, Options("details-sizes"));

            game.Click("product-jk-001");
            Assert.Equal(new[] { "Burgundy" }, Options("details-colours"));
            // Raising the quantity from 1 to 3 goes past the jacket's stock of 2, so adding is
            // refused with an action-needed toast. One minus brings it to 2, which is added.
            Times(game, 2, "details-quantity-plus");
            game.Click("details-add-button");
            Assert.Equal(("ACTION NEEDED", "Only 2 of Fight Night Jacket — M / Burgundy in stock."), (Text("toast-kicker"), Text("toast-label")));
            game.Click("details-quantity-minus");
            game.Click("details-add-button");
            Assert.Equal(("Added 2 × Fight Night Jacket — M / Burgundy.", "2"), (Text("toast-label"), Text("cart-count")));

            game.Click("product-ts-002");
            Assert.Equal("Out of stock", Text("details-stock"));
            // An out-of-stock product gets no add button at all.
            Assert.Null(Visible<Button>("details-add-button"));
            game.Click("details-close-button");
            game.Type("search-field", "jab");
            game.Click("product-ts-001");
            // Eleven presses from 1 stop at 10, the per-item limit. The card's ADD afterwards
            // would make 11 and is refused.
            Times(game, 11, "details-quantity-plus");
            Assert.Equal("10", Text("details-quantity"));
            game.Click("details-add-button");
            game.Click("details-close-button");
            game.Click("ADD");
            Assert.Equal("Up to 10 of each item per order.", Text("toast-label"));

            game.Click("cart-button");
            // Two jackets and ten shirts make 12 items. The later steps imply a shirt price of $32
            // and a jacket price of $129: 10×$32+2×$129=$578.
            Assert.Equal(("12 items", "$578.00"), (Text("cart-sheet-count"), Text("cart-subtotal")));
            // The first line is the shirts at the limit of 10, so "+" changes nothing and "−"
            // drops one: 9×$32+$258=$546.
            game.Click("+");
            game.Click("−");
            Assert.Equal(("11 items", "$546.00"), (Text("cart-sheet-count"), Text("cart-subtotal")));
            // Removing the shirt line leaves the jackets. Their "+" is held at the stock of 2, so
            // the count stays at 2 items and $258.
            game.Click("Remove");
            game.Click("+");
            Assert.Equal(("2 items", "$258.00"), (Text("cart-sheet-count"), Text("cart-subtotal")));
            // Two decrements take the jackets to zero, emptying the cart; an empty cart offers no
            // checkout button.
            Times(game, 2, "−");
            Assert.NotNull(Visible<VisualElement>("empty-cart-state"));
            Assert.Null(Visible<Button>("checkout-button"));
        }

        [Fact]
        public void CheckingOutSignedOutPairsTheGameInTheBrowserAndAnExpiredCodeIsRequestedAgain()
        {
            using var shop = new ShopGame();
            var game = shop.Game;
            ToCheckout(game, "ht-001");
            // Signed out, the checkout asks for a pairing code and opens the store's pair page
            // with that code in its query.
            game.Online(() => Text("checkout-pairing-code") != null, 10f, "the pairing code");
            Assert.Equal(("Approve this pairing code", "Open Pairing Page"), (Text("checkout-title"), Text("checkout-primary-button")));
            string first = Text("checkout-pairing-code");
            Assert.Equal(shop.StoreUrl + "/pair?code=" + first, Engine.LastOpenedUrl);

            // Eleven minutes on the server clock outlive the first code, so the next check reports
            // it expired and drops it from the screen.
            shop.Server.AdvanceClock(TimeSpan.FromMinutes(11));
            game.Online(() => Text("checkout-copy") == "The pairing code expired. Request a new code.", 10f, "the next check");
            Assert.Equal(("Connect your NorbeRia account", null), (Text("checkout-title"), Text("checkout-pairing-code")));
            game.Click("checkout-primary-button");
            game.Online(() => Text("checkout-pairing-code") != null, 10f, "a new code");
            string second = Text("checkout-pairing-code");
            // The code requested after expiry must differ from the expired one; only the second is
            // confirmed in the browser.
            Assert.NotEqual(first, second);
            ConfirmPairingInBrowser(shop.Server, shop.StoreUrl + "/pair", second);

            // Refocusing the game after browser approval is what lets it pick up the connected
            // account.
            shop.Return();
            game.Online(() => Text("checkout-account") == "Connected as player1@norberia.example", 10f, "the account");
            Assert.Equal(("Review secure checkout", "player1@norberia.example"), (Text("checkout-title"), Text("account-button-label")));
            string token = shop.Saved.AccessToken;
            // The token the game saved is one the store still accepts.
            Assert.True(shop.Store.IsTokenActive(token));

            game.Click("account-button");
            Assert.Equal("Player 1", Text("account-title"));
            game.Click("account-disconnect-button");
            game.Online(() => Text("account-button-label") == "Connect Account", 10f, "the sign-out");
            // Disconnecting revokes the token on the store and leaves an empty saved token.
            Assert.False(shop.Store.IsTokenActive(token));
            Assert.Equal("", shop.Saved.AccessToken);
        }

        /// <summary>Adds each product's first choice to the cart and goes on to the checkout.</summary>
        static void ToCheckout(TestGame game, params string[] products)
        {
            foreach (string product in products)
            {
                game.Click("product-" + product);
                game.Click("details-add-button");
            }
            game.Click("cart-button");
            game.Click("checkout-button");
        }

        /// <summary>
        /// Same as ToCheckout, then presses the primary checkout button to start the attempt.
        /// </summary>
        static void CheckOut(TestGame game, params string[] products)
        {
            ToCheckout(game, products);
            game.Click("checkout-primary-button");
        }

        /// <summary>
        /// Waits up to 10 seconds for the checkout title; the default is the state of an open
        /// attempt waiting for the store.
        /// </summary>
        static void Awaiting(TestGame game, string title = "Awaiting verified confirmation")
            => game.Online(() => Text("checkout-title") == title, 10f, title);

        [Fact]
        public void ACheckoutOpensInTheBrowserAndLocksTheCartUntilItIsCancelled()
        {
            using var shop = new ShopGame(connected: true);
            var game = shop.Game;
            CheckOut(game, "jk-001", "ht-001");
            Awaiting(game);
            // Exactly one attempt is created, and its browser URL is /checkout/ followed by the
            // attempt id.
            var attempt = Assert.Single(shop.Store.Attempts);
            Assert.Equal(shop.StoreUrl + "/checkout/" + attempt.Id, Engine.LastOpenedUrl);
            // Default choices become variant ids: the jacket in M / Burgundy and the cap in black,
            // one size, one of each.
            Assert.Equal(new[] { ("jk-001-bur-m", 1), ("ht-001-bla-one-size", 1) }, attempt.Lines.Select(l => (l.VariantId, l.Quantity)));
            // The attempt id and its idempotency key are persisted while the checkout is pending.
            Assert.Equal((attempt.Id, attempt.IdempotencyKey), (shop.Saved.PendingAttempt, shop.Saved.PendingIdempotency));
            Assert.Equal("Connected as player1@norberia.example", Text("checkout-account"));
            Assert.Null(Visible<Button>("checkout-primary-button"));

            game.Click("back-to-cart-button");
            Assert.Equal("View Active Checkout", Text("checkout-button"));
            // Panels.Click returns false here: line items cannot be removed while a checkout holds
            // the cart.
            Assert.False(Panels.Click("Remove"));
            game.Click("product-ts-001");
            Assert.Null(Visible<Button>("details-add-button"));
            game.Click("cart-button");
            game.Click("checkout-button");
            game.Click("checkout-reopen-button");
            // Succeeds only once the server has answered a reopen request with 200.
            game.Online(() => shop.Server.Requests.Any(r => r.Path.EndsWith("/reopen") && r.Status == 200), 10f, "the reopened checkout");

            game.Click("checkout-cancel-button");
            Awaiting(game, "Checkout cancelled");
            Assert.Equal("cancelled", shop.Store.FindAttempt(attempt.Id).Status);
            // Cancelling clears both persisted pending values, which unlocks the cart again.
            Assert.Equal(("", ""), (shop.Saved.PendingAttempt, shop.Saved.PendingIdempotency));
            game.Click("checkout-primary-button");
            Assert.Equal("Continue to Checkout", Text("checkout-button"));
            game.Click("Remove");
            Assert.Equal("1 item", Text("cart-sheet-count"));
        }

        [Fact]
        public void ASoldOutVariantOrAnExpiredCheckoutTakesNoPaymentAndANewCheckoutGetsANewKey()
        {
            using var shop = new ShopGame(connected: true);
            var game = shop.Game;
            // With the jacket's stock at 0, checkout is refused before any attempt exists on the
            // store.
            shop.Store.SetStock("jk-001-bur-m", 0);
            CheckOut(game, "jk-001");
            Awaiting(game, "A variant is unavailable");
            Assert.Equal("Fight Night Jacket — M / Burgundy is unavailable or sold out. Review the cart before trying again.", Text("checkout-copy"));
            Assert.Empty(shop.Store.Attempts);
            game.Click("checkout-primary-button");
            // Retrying without changing the cart is refused until the unavailable line is removed.
            Assert.Equal("Review or remove the unavailable cart item before checkout.", Text("toast-label"));
            game.Click("Remove");

            CheckOut(game, "ht-001");
            Awaiting(game);
            // Thirty-one minutes on the server clock outlive the open attempt. Refocusing makes
            // the game see that it ended and clear the pending attempt.
            shop.Server.AdvanceClock(TimeSpan.FromMinutes(31));
            shop.Return();
            Awaiting(game, "Checkout ended");
            Assert.Equal("", shop.Saved.PendingAttempt);
            game.Click("checkout-primary-button");
            Awaiting(game);
            var attempts = shop.Store.Attempts;
            Assert.Equal(new[] { "expired", "open" }, attempts.Select(a => a.Status));
            // The expired attempt stays on the store, and the new one is created under a different
            // idempotency key.
            Assert.NotEqual(attempts[0].IdempotencyKey, attempts[1].IdempotencyKey);
        }

        [Fact]
        public void APaidCheckoutIsConfirmedByTheStoreEmptiesTheCartAndShowsInTheLocker()
        {
            using var shop = new ShopGame(connected: true);
            var game = shop.Game;
            CheckOut(game, "jk-001", "ht-001");
            Awaiting(game);
            // Confirming on the store side stands for a paid checkout; the order it returns
            // supplies the number the history row must show.
            var order = shop.Store.ConfirmCheckout(shop.Store.Attempts[0].Id);
            shop.Return();
            Awaiting(game, "Order confirmed");
            // Confirmation empties the cart and clears the pending attempt.
            Assert.Equal(("0", ""), (Text("cart-count"), shop.Saved.PendingAttempt));

            game.Click("checkout-primary-button");
            // The primary button then leads to the locker, which must list both bought products.
            game.Online(() => Visible<VisualElement>("locker-owned-grid")?.Children().Count() == 2, 10f, "the locker");
            Assert.Equal(new[] { "Fight Night Jacket", "Coach Cap" },
                Visible<VisualElement>("locker-owned-grid").Query<Label>(null, "product-name").ToList().Select(l => l.text));
            game.Click("locker-history-tab");
            var row = Visible<VisualElement>("locker-order-list").Children().Single();
            // The order just placed is highlighted in the history list.
            Assert.True(row.ClassListContains("is-highlighted"));
            Assert.Equal(new[] { "Order " + order.OrderNumber, "CONFIRMED", "$153.00" },
                row.Query<Label>().ToList().Select(l => l.text).Where(t => !t.Contains("·")));
        }

        [Fact]
        public void TheConnectionAndACheckoutUnderWaySurviveARestartUntilTheStoreRefusesTheConnection()
        {
            using var shop = new ShopGame(connected: true);
            var game = shop.Game;
            CheckOut(game, "ht-001");
            Awaiting(game);
            var attempt = shop.Store.Attempts[0];

            // After the restart the saved token still signs in, and the pending attempt id is
            // still persisted.
            shop.Restart();
            game.Online(() => Text("account-button-label") == "player1@norberia.example", 10f, "the saved account");
            Assert.Equal(attempt.Id, shop.Saved.PendingAttempt);
            shop.Store.ConfirmCheckout(attempt.Id);
            shop.Return();
            // The attempt confirmed while the game was closed is picked up on return, which clears
            // the pending id.
            game.Online(() => shop.Saved.PendingAttempt == "", 10f, "the confirmation");
            game.Click("locker-button");
            game.Online(() => Visible<VisualElement>("locker-owned-grid")?.Children().Count() == 1, 10f, "the locker");
            // The restart did not create a second account.
            Assert.Single(shop.Store.Accounts);
            // Saved values are keyed by store URL, so a different base URL for the same port has
            // no token.
            Assert.Equal("", new NorbeRiaCommercePersistence("https://127.0.0.1:" + shop.Server.Port + NorbeRiaApi.Prefix).AccessToken);

            // Thirty-one days on the server clock make the store refuse the saved token; on the
            // next launch the game clears it and shows the disconnected state.
            shop.Server.AdvanceClock(TimeSpan.FromDays(31));
            shop.Restart();
            game.Online(() => shop.Saved.AccessToken == "", 10f, "the refused connection");
            Assert.Equal("Connect Account", Text("account-button-label"));
        }

        [Fact]
        public void ACheckoutTheGameClosedOnBeforeTheStoreAnsweredIsSentAgainUnderItsKey()
        {
            using var shop = new ShopGame(connected: true);
            var game = shop.Game;
            ToCheckout(game, "ht-001");
            // Panels.Click only presses the button, without waiting for the store, yet the
            // idempotency key is already persisted.
            Assert.True(Panels.Click("checkout-primary-button")); // and the game closes before the store answers
            string key = shop.Saved.PendingIdempotency;
            shop.Restart();
            game.Online(() => Text("account-button-label") == "player1@norberia.example", 10f, "the saved account");
            ToCheckout(game, "ht-001");
            // Returning to checkout after the restart offers a retry of the interrupted request
            // instead of a fresh start.
            Assert.Equal(("Connection interrupted", "Retry"), (Text("checkout-title"), Text("checkout-primary-button")));
            game.Click("checkout-primary-button");
            Awaiting(game);
            var attempt = Assert.Single(shop.Store.Attempts);
            // The retried request creates a single attempt under the key saved before the restart.
            Assert.Equal(key, attempt.IdempotencyKey);
        }
    }
}
