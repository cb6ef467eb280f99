// Stand-in for the NorbeRia apparel store's commerce API (the game's NorbeRiaCommerceClient talks to it), all
// under /norberia (the game's base URL for the store is https://localhost:PORT/norberia): device pairing
// (api/game/auth/device/start, api/game/auth/device/poll, and the /norberia/pair page a person confirms in a
// browser), the account (api/game/auth/me), sign-out (api/game/auth/revoke), checkout attempts
// (api/game/checkout, api/game/checkouts/{id}[/reopen|/cancel], and the /norberia/checkout/{id} page the game
// opens) and the locker of paid orders (api/game/locker). Replies are {"data": {...}} with the client's DTO
// field names; errors are {"error": "<message>"} with a non-2xx status. Prices and stock are the game's
// catalogue's. No payment is ever taken: an attempt stays open until it expires or is cancelled, unless a
// test's own call (ConfirmCheckout) says it was paid.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server.NorbeRia
{
    public sealed class NorbeRiaApi : IEndpointGroup
    {
        public const string Prefix = "/norberia";
        const int DefaultLockerLimit = 20;
        const int MaxLockerLimit = 100;

        readonly NorbeRiaStore store;

        internal NorbeRiaApi(ServerClock clock) { store = new NorbeRiaStore(clock, NorbeRiaCatalogue.Load()); }

        // ---- what only tests call ----

        /// <summary>A store account connected already, without pairing (for a test that starts with a saved
        /// connection): returns its access token.</summary>
        public string CreateAccount() => store.Issue(store.NewAccount()).Value;

        /// <summary>Payment succeeded for this open attempt: it becomes confirmed with a paid order (NR-1001, NR-1002
        /// ...), and the catalogue's stock goes down by its quantities (not below 0). Confirming it again returns
        /// the same order; an attempt that has ended otherwise (cancelled, expired, failed) throws.</summary>
        public NorbeRiaOrder ConfirmCheckout(string attemptId) => store.Snapshot(store.Confirm(Attempt(attemptId)));

        /// <summary>Sets a catalogue variant's stock (throws for a variant the catalogue doesn't have).</summary>
        public void SetStock(string variantId, int stock) => store.Catalogue.SetStock(variantId, stock);

        public IReadOnlyList<NorbeRiaAccount> Accounts => store.AccountSnapshots();

        /// <summary>Every checkout attempt, oldest first, statuses up to date with the server clock.</summary>
        public IReadOnlyList<NorbeRiaAttempt> Attempts => store.AttemptSnapshots();

        /// <summary>The attempt by id, or null.</summary>
        public NorbeRiaAttempt FindAttempt(string attemptId)
        {
            var attempt = store.FindAttempt(attemptId);
            return attempt == null ? null : store.Snapshot(attempt);
        }

        /// <summary>True while the token would be accepted (issued, not revoked, not expired).</summary>
        public bool IsTokenActive(string accessToken) => store.Active(accessToken) != null;

        NorbeRiaStore.Attempt Attempt(string attemptId) =>
            store.FindAttempt(attemptId) ?? throw new ArgumentException("no NorbeRia checkout attempt " + attemptId, nameof(attemptId));

        // ---- HTTP ----

        public void Map(IEndpointRouteBuilder routes)
        {
            var norberia = routes.MapGroup(Prefix);
            norberia.MapPost("/api/game/auth/device/start", DeviceStart);
            norberia.MapPost("/api/game/auth/device/poll", DevicePoll);
            norberia.MapGet("/api/game/auth/me", Me);
            norberia.MapPost("/api/game/auth/revoke", Revoke);
            norberia.MapPost("/api/game/checkout", CreateCheckout);
            norberia.MapGet("/api/game/checkouts/{id}", (HttpContext ctx, string id) => GetCheckout(ctx, id));
            norberia.MapPost("/api/game/checkouts/{id}/reopen", (HttpContext ctx, string id) => ReopenCheckout(ctx, id));
            norberia.MapPost("/api/game/checkouts/{id}/cancel", (HttpContext ctx, string id) => CancelCheckout(ctx, id));
            norberia.MapGet("/api/game/locker", Locker);
            norberia.MapGet("/pair", ctx => NorbeRiaPages.ShowPair(ctx, store));
            norberia.MapPost("/pair", ctx => NorbeRiaPages.ConfirmPair(ctx, store));
            norberia.MapGet("/checkout/{id}", (HttpContext ctx, string id) => NorbeRiaPages.ShowCheckout(ctx, store, id));
        }

        static Task Data(HttpContext ctx, object data) => Http.Json(ctx, new { data });

        static Task Fail(HttpContext ctx, int status, string message) => Http.Json(ctx, new { error = message }, status);

        static string Site(HttpContext ctx) => Http.Origin(ctx) + Prefix;

        Task DeviceStart(HttpContext ctx) => Data(ctx, store.StartDevice(Site(ctx) + "/pair"));

        async Task DevicePoll(HttpContext ctx)
        {
            var body = await Http.ReadObject(ctx);
            string deviceCode = Http.String(body, "deviceCode");
            if (string.IsNullOrEmpty(deviceCode)) { await Fail(ctx, 400, "deviceCode is required."); return; }
            await Data(ctx, store.Poll(deviceCode));
        }

        /// <summary>The live token of an authenticated call; answers 401 and returns null without one.</summary>
        async Task<NorbeRiaStore.Token> Authorize(HttpContext ctx)
        {
            var token = store.Active(Http.Bearer(ctx));
            if (token != null) return token;
            await Fail(ctx, 401, "unauthorized");
            return null;
        }

        async Task Me(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var a = token.Owner;
            await Data(ctx, new { id = a.Id, email = a.Email, name = a.Name, expiresAt = ServerClock.Iso(token.ExpiresAt) });
        }

        async Task Revoke(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            store.Revoke(token);
            await Http.Json(ctx, new { success = true });
        }

        // ---- checkout ----

        async Task CreateCheckout(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var body = await Http.ReadObject(ctx);
            if (body == null) { await Fail(ctx, 400, "The request body must be a JSON object."); return; }
            string key = Http.String(body, "idempotencyKey");
            if (string.IsNullOrWhiteSpace(key)) { await Fail(ctx, 400, "idempotencyKey is required."); return; }
            if (!body.Value.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
            {
                await Fail(ctx, 400, "lines must list at least one item.");
                return;
            }
            var wanted = new List<(string, int)>();
            foreach (var line in lines.EnumerateArray())
            {
                string variantId = line.ValueKind == JsonValueKind.Object ? Http.String(line, "variantId") : null;
                int quantity = line.ValueKind == JsonValueKind.Object ? Http.Int(line, "quantity") : 0;
                if (string.IsNullOrWhiteSpace(variantId) || quantity < 1)
                {
                    await Fail(ctx, 400, "Each line needs a variantId and a quantity of at least 1.");
                    return;
                }
                wanted.Add((variantId, quantity));
            }
            var outcome = store.CreateAttempt(token.Owner, key, wanted, out var attempt, out string unavailable);
            if (outcome == NorbeRiaStore.Outcome.Unavailable)
            {
                await Fail(ctx, 409, $"Variant {unavailable} is unavailable or out of stock.");
                return;
            }
            await Data(ctx, AttemptReply(ctx, attempt));
        }

        /// <summary>The caller's own attempt by id; answers 404 and returns null for another account's or an unknown one.</summary>
        async Task<NorbeRiaStore.Attempt> OwnAttempt(HttpContext ctx, NorbeRiaStore.Token token, string id)
        {
            var attempt = store.FindAttempt(id);
            if (attempt != null && attempt.Account == token.Owner) return attempt;
            await Fail(ctx, 404, "Checkout not found.");
            return null;
        }

        async Task GetCheckout(HttpContext ctx, string id)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var attempt = await OwnAttempt(ctx, token, id);
            if (attempt == null) return;
            await Data(ctx, AttemptReply(ctx, attempt));
        }

        async Task ReopenCheckout(HttpContext ctx, string id)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var attempt = await OwnAttempt(ctx, token, id);
            if (attempt == null) return;
            object reply;
            lock (store.Gate) reply = NorbeRiaStore.IsOpen(attempt) ? AttemptReply(ctx, attempt) : null;
            if (reply == null) { await Fail(ctx, 409, $"Checkout {attempt.Id} has ended ({attempt.Status})."); return; }
            await Data(ctx, reply);
        }

        async Task CancelCheckout(HttpContext ctx, string id)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var attempt = await OwnAttempt(ctx, token, id);
            if (attempt == null) return;
            store.Cancel(attempt);
            await Data(ctx, AttemptReply(ctx, attempt));
        }

        /// <summary>An attempt as the client's CheckoutData; only an open attempt has a checkoutUrl.</summary>
        object AttemptReply(HttpContext ctx, NorbeRiaStore.Attempt attempt)
        {
            var a = store.Snapshot(attempt);
            return new
            {
                id = a.Id,
                status = a.Status,
                checkoutUrl = a.Status == "open" ? Site(ctx) + "/checkout/" + Uri.EscapeDataString(a.Id) : "",
                subtotalCents = a.SubtotalCents,
                shippingCents = a.ShippingCents,
                totalCents = a.TotalCents,
                currency = NorbeRiaStore.Currency,
                expiresAt = ServerClock.Iso(a.ExpiresAt),
                confirmedAt = a.ConfirmedAt.HasValue ? ServerClock.Iso(a.ConfirmedAt.Value) : "",
                orderId = a.OrderId,
            };
        }

        // ---- locker ----

        async Task Locker(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var query = ctx.Request.Query;

            int limit = DefaultLockerLimit;
            string limitText = query["limit"].ToString();
            if (limitText.Length > 0 && (!int.TryParse(limitText, out limit) || limit < 1))
            {
                await Fail(ctx, 400, "limit must be a whole number of at least 1.");
                return;
            }
            limit = Math.Min(limit, MaxLockerLimit);

            int? before = null;
            string cursor = query["cursor"].ToString();
            if (cursor.Length > 0)
            {
                before = ReadCursor(cursor);
                if (before == null) { await Fail(ctx, 400, "The cursor is not valid."); return; }
            }

            string variantId = query["variantId"].ToString();
            bool Has(NorbeRiaOrder o) => variantId.Length == 0 || o.Items.Any(i => string.Equals(i.VariantId, variantId, StringComparison.OrdinalIgnoreCase));

            // newest first; a cursor is the sequence of the last order on the page before
            var orders = store.OrdersOf(token.Owner).Select(o => (o.Sequence, Order: store.Snapshot(o))).Where(o => Has(o.Order)).ToArray();
            var page = orders.Where(o => before == null || o.Sequence < before.Value).Take(limit + 1).ToArray();
            bool more = page.Length > limit;
            if (more) page = page.Take(limit).ToArray();

            var owned = orders
                .SelectMany(o => o.Order.Items.Select(item => (o.Order.CreatedAt, o.Sequence, Item: item)))
                .Where(x => variantId.Length == 0 || string.Equals(x.Item.VariantId, variantId, StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Item.VariantId, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var last = g.OrderByDescending(x => x.Sequence).First();
                    return new
                    {
                        variantId = last.Item.VariantId,
                        productName = last.Item.ProductName,
                        size = last.Item.Size,
                        color = last.Item.Colour,
                        quantityOwned = g.Sum(x => x.Item.Quantity),
                        lastPurchasedAt = ServerClock.Iso(last.CreatedAt),
                        lastSequence = last.Sequence,
                    };
                })
                .OrderByDescending(x => x.lastSequence)
                .Select(x => new { x.variantId, x.productName, x.size, x.color, x.quantityOwned, x.lastPurchasedAt })
                .ToArray();

            await Data(ctx, new
            {
                ownedItems = owned,
                orders = page.Select(o => OrderReply(o.Order)).ToArray(),
                nextCursor = more ? WriteCursor(page[page.Length - 1].Sequence) : "",
                syncedAt = ServerClock.Iso(store.Now),
            });
        }

        static object OrderReply(NorbeRiaOrder o) => new
        {
            id = o.Id,
            orderNumber = o.OrderNumber,
            createdAt = ServerClock.Iso(o.CreatedAt),
            source = "game",
            status = "confirmed",
            currency = NorbeRiaStore.Currency,
            trackingNumber = "",
            subtotalCents = o.SubtotalCents,
            shippingCents = o.ShippingCents,
            totalCents = o.TotalCents,
            items = o.Items.Select(i => new
            {
                variantId = i.VariantId,
                productName = i.ProductName,
                size = i.Size,
                color = i.Colour,
                quantity = i.Quantity,
                totalPriceCents = i.TotalPriceCents,
            }).ToArray(),
        };

        static string WriteCursor(int sequence) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes("before:" + sequence));

        static int? ReadCursor(string cursor)
        {
            try
            {
                string text = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(cursor));
                return text.StartsWith("before:", StringComparison.Ordinal) && int.TryParse(text.Substring(7), out int n) ? n : null;
            }
            catch (FormatException) { return null; }
        }
    }
}
