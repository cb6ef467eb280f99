using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eltedor.Storefront;
using UnityEngine;
using Xunit;

namespace Eltedor.Tests
{
    public class StorefrontModelTests
    {
        static IReadOnlyList<StorefrontProduct> Catalogue()
        {
            var source = new JsonStorefrontCatalogSource(Resources.Load<TextAsset>("Storefront/Catalog"));
            return source.LoadAsync(CancellationToken.None).Result;
        }

        static StorefrontProduct Product(string id) => Catalogue().Single(p => p.Id == id);

        [Fact]
        public void BrowsingNarrowsByCategorySearchAndFiltersSortsAndPages()
        {
            var state = new StorefrontShopState();
            state.SetProducts(Catalogue());
            state.SetPageSize(8);

            var all = state.Query();
            Assert.Equal((12, 2, 8), (all.TotalItems, all.TotalPages, all.Items.Count()));
            state.SetPage(5);
            Assert.Equal(1, state.PageIndex);
            Assert.Equal(4, state.Query().Items.Count());

            state.SetCategory(StorefrontCategory.TShirts);
            Assert.Equal(new[] { "ts-001", "ts-002" }, state.Query().Items.Select(p => p.Id));
            state.Filters.Availability = StorefrontAvailabilityFilter.InStock;
            Assert.Equal(new[] { "ts-001" }, state.Query().Items.Select(p => p.Id));

            state.ResetTransient();
            state.SetSearch("  roadwork ");
            state.SetSort(StorefrontSort.PriceDescending);
            Assert.Equal(new[] { "jp-001", "tt-001" }, state.Query().Items.Select(p => p.Id));

            state.ResetTransient();
            state.Filters.MinimumPriceCents = 8000;
            state.Filters.ColourName = "burgundy";
            Assert.Equal(new[] { "jk-001" }, state.Query().Items.Select(p => p.Id));

            state.ResetTransient();
            state.SetSort(StorefrontSort.NameAscending);
            Assert.Equal("Bell Tee", state.Query().Items.First().Name);
            state.Filters.Availability = StorefrontAvailabilityFilter.OutOfStock;
            Assert.Equal(new[] { "ts-002" }, state.Query().Items.Select(p => p.Id));
        }

        [Fact]
        public void AProductPricesFromItsCheapestVariantInStockAndCountsItsStock()
        {
            var jacket = Product("jk-001");
            Assert.True(jacket.IsInStock);
            Assert.Equal(8, jacket.StockQuantity);
            Assert.Equal(12900, jacket.PriceCents);
            Assert.Null(jacket.FindVariant("XXL", "Burgundy"));
            Assert.False(jacket.FindVariant("m", "black").IsAvailable);
            Assert.Equal("Tank Tops", StorefrontCategoryNames.ToDisplayName(StorefrontCategory.TankTops));
            Assert.Equal("JP", StorefrontCategoryNames.ToCode(StorefrontCategory.JoggingPants));
        }

        [Fact]
        public void TheCartKeepsOneLinePerVariantWithinStockAndTenAndRefusesWhileLocked()
        {
            var cart = new StorefrontCart();
            int changes = 0;
            cart.Changed += () => changes++;
            var hoodie = Product("hd-001");
            var jacket = Product("jk-001");

            Assert.True(cart.Add(hoodie, "M", "Black", 3).Succeeded);
            Assert.True(cart.Add(hoodie, "m", "black", 2).Succeeded);
            Assert.Single(cart.Lines);
            Assert.Equal(5, cart.ItemCount);
            Assert.False(cart.Add(hoodie, "M", "Black", 4).Succeeded);
            Assert.Equal("Only 2 of Fight Night Jacket — M / Burgundy in stock.", cart.Add(jacket, "M", "Burgundy", 3).Message);
            Assert.False(cart.Add(hoodie, "XL", "Graphite", 1).Succeeded);
            Assert.False(cart.Add(hoodie, null, null, 1).Succeeded);
            Assert.True(cart.Add(jacket, "S", "Burgundy", 2).Succeeded);
            Assert.Equal(5 * 6800 + 2 * 12900, cart.SubtotalCents);

            string hoodieLine = cart.Lines[0].Key;
            cart.SetQuantity(hoodieLine, 40);
            Assert.Equal(8, cart.Lines[0].Quantity);
            cart.SetQuantity(hoodieLine, 0);
            Assert.Single(cart.Lines);

            var coordinator = new StorefrontCheckoutCoordinator(cart);
            coordinator.SetSignedIn(true);
            coordinator.BeginCheckout();
            Assert.True(cart.IsLocked);
            Assert.False(cart.Add(hoodie, "S", "Black", 1).Succeeded);
            cart.Remove(cart.Lines[0].Key);
            Assert.Single(cart.Lines);
            Assert.Equal(6, changes);
        }

        [Fact]
        public void TheCheckoutStateMachineKeepsItsKeyOnRetryAndEndsOnEveryFinalStatus()
        {
            var cart = new StorefrontCart();
            cart.Add(Product("tt-001"), "M", "Red", 1);
            var c = new StorefrontCheckoutCoordinator(cart);
            Assert.Equal(StorefrontCommerceState.Disconnected, c.State);
            Assert.Equal(StorefrontCommerceState.SignedOut, c.State);

            c.BeginPairing();
            c.SetSignedIn(true);
            Assert.Equal(StorefrontCommerceState.SignedIn, c.State);

            string key = c.BeginCheckout();
            c.MarkNetworkRetry();
            Assert.Equal(key, c.RetryCheckout());
            Assert.Equal(StorefrontCommerceState.CreatingCheckout, c.State);
            c.CheckoutOpened("att-1");
            c.BrowserOpened();
            Assert.Equal(StorefrontCommerceState.AwaitingConfirmation, c.State);
            c.ObserveServerStatus("open");
            Assert.Equal("att-1", c.AttemptId);

            c.ObserveServerStatus("Confirmed");
            Assert.Equal((StorefrontCommerceState.Confirmed, (string)null, (string)null), (c.State, c.AttemptId, c.IdempotencyKey));
            Assert.Empty(cart.Lines);
            Assert.False(cart.IsLocked);
            c.ResetEndedCheckout();
            Assert.Equal(StorefrontCommerceState.ReadyForCheckout, c.State);

            cart.Add(Product("tt-001"), "M", "Red", 1);
            Assert.NotEqual(key, c.BeginCheckout());
            c.CheckoutOpened("att-2");
            c.ObserveServerStatus("expired");
            Assert.Equal((StorefrontCommerceState.Expired, (string)null), (c.State, c.AttemptId));
            c.BeginCheckout();
            c.ObserveServerStatus("cancelled");
            Assert.Equal(StorefrontCommerceState.Cancelled, c.State);
            Assert.Single(cart.Lines);

            c.BeginCheckout();
            c.MarkUnavailable();
            Assert.Equal(StorefrontCommerceState.UnavailableVariant, c.State);
            Assert.False(cart.IsLocked);
            c.ReviewUnavailableCart();
            Assert.Equal(StorefrontCommerceState.ReadyForCheckout, c.State);

            c.SetSignedIn(false);
            c.ResetEndedCheckout();
            Assert.Equal(StorefrontCommerceState.SignedOut, c.State);
        }

        [Fact]
        public void ACheckoutUnderWayIsRememberedPerStoreAcrossARestartAndResumed()
        {
            using var game = new TestGame();
            var saved = new NorbeRiaCommercePersistence("https://localhost:5443/norberia");
            saved.AccessToken = "tok";
            saved.PendingIdempotency = "key-1";
            saved.PendingAttempt = "att-9";

            game.Restart();
            var store = new NorbeRiaCommercePersistence("https://localhost:9999/other");
            Assert.Equal(("tok", "att-9", "key-1"), (store.AccessToken, store.PendingAttempt, store.PendingIdempotency));
            Assert.Equal("", new NorbeRiaCommercePersistence("https://www.norberia.store").AccessToken);

            var cart = new StorefrontCart();
            var c = new StorefrontCheckoutCoordinator(cart);
            c.SetSignedIn(true);
            c.RestorePending(store.PendingAttempt, store.PendingIdempotency);
            Assert.Equal((StorefrontCommerceState.Confirming, "att-9"), (c.State, c.AttemptId));
            Assert.True(cart.IsLocked);
            c.RestorePending(null, "key-2");
            Assert.Equal(StorefrontCommerceState.NetworkRetry, c.State);
            Assert.Equal("key-2", c.RetryCheckout());

            store.ClearPending();
            Assert.Equal(("tok", ""), (store.AccessToken, store.PendingAttempt));
            store.ClearSession();
            Assert.Equal("", store.AccessToken);
        }

        [Fact]
        public void TheCheckoutRequestCarriesTheKeyAndEveryLine()
        {
            var cart = new StorefrontCart();
            cart.Add(Product("ht-001"), "One Size", "Cyan", 2);
            cart.Add(Product("sh-001"), "L", "Cobalt", 1);
            Assert.Equal("{\"idempotencyKey\":\"k1\",\"lines\":[{\"variantId\":\"ht-001-cya-one-size\",\"quantity\":2},{\"variantId\":\"sh-001-cob-l\",\"quantity\":1}]}",
                StorefrontCommerceJson.SerializeCheckoutRequest("k1", cart));
        }
    }
}
