// Stand-in for the NorbeRia store's back office, kept in memory: store accounts, their device pairings and access
// tokens (DevicePairings.cs: a pairing lives 10 minutes and is polled every 5 seconds, a token lives 30 days, an
// approval makes a new store account), checkout attempts
// (lines priced from the catalogue, shipping, idempotency key per account, open/confirmed/cancelled/expired/
// failed, a 30-minute expiry) and the paid orders that confirmed attempts become. Nothing here takes a payment:
// an attempt is confirmed only by a test's own call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Eltedor.Server.NorbeRia
{
    /// <summary>A store account as tests see it: a snapshot, not live.</summary>
    public sealed record NorbeRiaAccount(string Id, string Name, string Email);

    /// <summary>A line of a checkout attempt or an order, priced when the attempt was made.</summary>
    public sealed record NorbeRiaLine(string VariantId, string ProductName, string Size, string Colour, int Quantity, int UnitPriceCents)
    {
        public int TotalPriceCents => UnitPriceCents * Quantity;
    }

    /// <summary>A checkout attempt as tests see it: a snapshot, not live. Status is open, confirmed, cancelled,
    /// expired or failed; ConfirmedAt and OrderId are set once it is confirmed.</summary>
    public sealed record NorbeRiaAttempt(
        string Id, string AccountId, string IdempotencyKey, string Status, IReadOnlyList<NorbeRiaLine> Lines,
        int SubtotalCents, int ShippingCents, int TotalCents, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt,
        DateTimeOffset? ConfirmedAt, string OrderId);

    /// <summary>A paid order (a confirmed attempt) as tests see it.</summary>
    public sealed record NorbeRiaOrder(
        string Id, string OrderNumber, string AccountId, string AttemptId, DateTimeOffset CreatedAt, IReadOnlyList<NorbeRiaLine> Items,
        int SubtotalCents, int ShippingCents, int TotalCents);

    internal sealed class NorbeRiaStore : DevicePairings<NorbeRiaStore.Account>
    {
        public static readonly TimeSpan CheckoutLifetime = TimeSpan.FromMinutes(30);
        public const int FlatShippingCents = 500;
        public const int FreeShippingFromCents = 10000;
        public const string Currency = "USD";
        public const int FirstOrderNumber = 1001;

        internal sealed class Account
        {
            public string Id, Name, Email;
        }

        internal sealed class Attempt
        {
            public string Id, IdempotencyKey, Status = "open";
            public Account Account;
            public List<NorbeRiaLine> Lines;
            public int SubtotalCents, ShippingCents, TotalCents;
            public DateTimeOffset CreatedAt, ExpiresAt;
            public DateTimeOffset? ConfirmedAt;
            public Order Order;
        }

        internal sealed class Order
        {
            public string Id, OrderNumber;
            public int Sequence;
            public Account Account;
            public Attempt Attempt;
            public DateTimeOffset CreatedAt;
        }

        readonly List<Account> accounts = new List<Account>();
        readonly List<Attempt> attempts = new List<Attempt>();
        readonly Dictionary<string, Attempt> attemptsById = new Dictionary<string, Attempt>(StringComparer.Ordinal);
        readonly List<Order> orders = new List<Order>();

        public NorbeRiaStore(ServerClock clock, NorbeRiaCatalogue catalogue)
            : base(clock, deviceLifetime: TimeSpan.FromMinutes(10), tokenLifetime: TimeSpan.FromDays(30), pollInterval: 5)
        {
            Catalogue = catalogue;
        }

        public NorbeRiaCatalogue Catalogue { get; }

        protected override Account NewOwner() => NewAccount();

        // ---- accounts ----

        public Account NewAccount()
        {
            lock (gate)
            {
                int n = accounts.Count + 1;
                var account = new Account { Id = "acct_" + n, Name = "Player " + n, Email = $"player{n}@norberia.example" };
                accounts.Add(account);
                return account;
            }
        }

        // ---- checkout attempts ----

        public enum Outcome { Made, Existing, Unavailable }

        /// <summary>The account's attempt with this idempotency key, if it made one.</summary>
        public Attempt FindByKey(Account account, string idempotencyKey)
        {
            lock (gate)
            {
                var found = attempts.FirstOrDefault(a => a.Account == account && a.IdempotencyKey == idempotencyKey);
                if (found != null) Settle(found);
                return found;
            }
        }

        /// <summary>A new open attempt for these (variant, quantity) lines, priced from the catalogue; or the one this
        /// key already made (Existing); or, when a variant is unknown or short of stock, none and that variant's id
        /// as it was asked for (Unavailable).</summary>
        public Outcome CreateAttempt(Account account, string idempotencyKey, IReadOnlyList<(string VariantId, int Quantity)> wanted,
            out Attempt attempt, out string unavailableVariant)
        {
            unavailableVariant = null;
            lock (gate)
            {
                attempt = FindByKey(account, idempotencyKey);
                if (attempt != null) return Outcome.Existing;

                // the same variant on two lines counts once, with both quantities
                var merged = new List<(string VariantId, int Quantity)>();
                foreach (var (variantId, quantity) in wanted)
                {
                    int at = merged.FindIndex(m => string.Equals(m.VariantId, variantId, StringComparison.OrdinalIgnoreCase));
                    if (at < 0) merged.Add((variantId, quantity));
                    else merged[at] = (merged[at].VariantId, merged[at].Quantity + quantity);
                }

                var lines = new List<NorbeRiaLine>();
                lock (Catalogue.Gate)
                {
                    foreach (var (variantId, quantity) in merged)
                    {
                        var variant = Catalogue.Find(variantId);
                        if (variant == null || variant.Stock <= 0 || quantity > variant.Stock)
                        {
                            unavailableVariant = variantId;
                            return Outcome.Unavailable;
                        }
                        lines.Add(new NorbeRiaLine(variant.Id, variant.ProductName, variant.Size, variant.Colour, quantity, variant.PriceCents));
                    }
                }

                int subtotal = lines.Sum(l => l.TotalPriceCents);
                int shipping = subtotal >= FreeShippingFromCents ? 0 : FlatShippingCents;
                var now = Now;
                attempt = new Attempt
                {
                    Id = NewId("chk_"),
                    IdempotencyKey = idempotencyKey,
                    Account = account,
                    Lines = lines,
                    SubtotalCents = subtotal,
                    ShippingCents = shipping,
                    TotalCents = subtotal + shipping,
                    CreatedAt = now,
                    ExpiresAt = now + CheckoutLifetime,
                };
                attempts.Add(attempt);
                attemptsById[attempt.Id] = attempt;
                return Outcome.Made;
            }
        }

        /// <summary>The attempt by id (any account's), its status brought up to date; or null.</summary>
        public Attempt FindAttempt(string id)
        {
            lock (gate)
            {
                if (id == null || !attemptsById.TryGetValue(id, out var attempt)) return null;
                Settle(attempt);
                return attempt;
            }
        }

        /// <summary>An open attempt past its expiry becomes expired.</summary>
        void Settle(Attempt attempt)
        {
            if (attempt.Status == "open" && Now >= attempt.ExpiresAt) attempt.Status = "expired";
        }

        public static bool IsOpen(Attempt attempt) => attempt.Status == "open";

        /// <summary>Cancels an open attempt; one that has ended (confirmed, expired, cancelled, failed) stays as it is.</summary>
        public void Cancel(Attempt attempt)
        {
            lock (gate)
            {
                Settle(attempt);
                if (attempt.Status == "open") attempt.Status = "cancelled";
            }
        }

        /// <summary>Payment succeeded: the open attempt becomes confirmed and a paid order, and the catalogue's stock
        /// goes down by its quantities (not below 0). Confirming a confirmed attempt again changes nothing.</summary>
        public Order Confirm(Attempt attempt)
        {
            lock (gate)
            {
                Settle(attempt);
                if (attempt.Status == "confirmed") return attempt.Order;
                if (attempt.Status != "open")
                    throw new InvalidOperationException($"checkout {attempt.Id} is {attempt.Status}: only an open attempt can be paid");
                var now = Now;
                int sequence = FirstOrderNumber + orders.Count;
                var order = new Order
                {
                    Id = NewId("ord_"),
                    OrderNumber = "NR-" + sequence,
                    Sequence = sequence,
                    Account = attempt.Account,
                    Attempt = attempt,
                    CreatedAt = now,
                };
                orders.Add(order);
                attempt.Status = "confirmed";
                attempt.ConfirmedAt = now;
                attempt.Order = order;
                lock (Catalogue.Gate)
                {
                    foreach (var line in attempt.Lines)
                    {
                        var variant = Catalogue.Find(line.VariantId);
                        if (variant != null) variant.Stock = Math.Max(0, variant.Stock - line.Quantity);
                    }
                }
                return order;
            }
        }

        /// <summary>The account's orders, newest first.</summary>
        public IReadOnlyList<Order> OrdersOf(Account account)
        {
            lock (gate) return orders.Where(o => o.Account == account).OrderByDescending(o => o.Sequence).ToArray();
        }

        // ---- snapshots ----

        public IReadOnlyList<NorbeRiaAccount> AccountSnapshots()
        {
            lock (gate) return accounts.Select(a => new NorbeRiaAccount(a.Id, a.Name, a.Email)).ToArray();
        }

        public IReadOnlyList<NorbeRiaAttempt> AttemptSnapshots()
        {
            lock (gate) return attempts.Select(Snapshot).ToArray();
        }

        public NorbeRiaAttempt Snapshot(Attempt a)
        {
            lock (gate)
            {
                Settle(a);
                return new NorbeRiaAttempt(a.Id, a.Account.Id, a.IdempotencyKey, a.Status, a.Lines.ToArray(),
                    a.SubtotalCents, a.ShippingCents, a.TotalCents, a.CreatedAt, a.ExpiresAt, a.ConfirmedAt, a.Order?.Id ?? "");
            }
        }

        public NorbeRiaOrder Snapshot(Order o)
        {
            var a = o.Attempt;
            return new NorbeRiaOrder(o.Id, o.OrderNumber, o.Account.Id, a.Id, o.CreatedAt, a.Lines.ToArray(), a.SubtotalCents, a.ShippingCents, a.TotalCents);
        }

        // ---- ids ----

        static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }
}
