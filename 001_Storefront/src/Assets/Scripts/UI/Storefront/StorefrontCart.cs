/*
 * Holds the player's chosen variants as lines and checks each change against stock and the
 * per-line cap before applying it. Add, SetQuantity and Remove are the player's edits, and they
 * refuse or do nothing while the cart is locked. SetLocked and Clear are internal and are called
 * by the checkout coordinator. Every change that alters the lines or the lock raises Changed, so
 * views can redraw from Lines, ItemCount and SubtotalCents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eltedor.Storefront
{
    /// <summary>
    /// A line ties one variant to its product; the variant stays internal, so callers read size,
    /// colour and price through the line.
    /// </summary>
    public sealed class StorefrontCartLine
    {
        internal StorefrontCartLine(StorefrontProduct product, StorefrontVariant variant, int quantity)
        {
            Product = product;
            Variant = variant;
            Quantity = quantity;
        }

        internal StorefrontVariant Variant { get; }
        public StorefrontProduct Product { get; }
        /// <summary>
        /// The key is the variant id, so two adds of the same size and colour merge into one line.
        /// </summary>
        public string Key => Variant.Id;
        public string VariantId => Variant.Id;
        public string Size => Variant.Size;
        public string Colour => Variant.Colour;
        public int Quantity { get; internal set; }
        /// <summary>
        /// Computed on each read from the variant's price: 2 at 2500 cents give 5000.
        /// </summary>
        public int LineTotalCents => Variant.PriceCents * Quantity;
    }

    /// <summary>
    /// The result of Add: whether the cart changed, and the message to show the player.
    /// </summary>
    public sealed class StorefrontCartMutation
    {
        StorefrontCartMutation(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message;
        }

        public bool Succeeded { get; }
        public string Message { get; }

        internal static StorefrontCartMutation Done(string message) => new StorefrontCartMutation(true, message);
        internal static StorefrontCartMutation Refused(string message) => new StorefrontCartMutation(false, message);
    }

    /// <summary>The cart: one line per variant, at most ten of each and never more than there is in stock.
    /// Locked while a checkout is under way, so what is paid for is what was sent.</summary>
    public sealed class StorefrontCart
    {
        public const int MaxQuantityPerLine = 10;

        readonly List<StorefrontCartLine> lines = new List<StorefrontCartLine>();

        public event Action Changed;

        public IReadOnlyList<StorefrontCartLine> Lines => lines;
        public int ItemCount => lines.Sum(l => l.Quantity);
        public int SubtotalCents => lines.Sum(l => l.LineTotalCents);
        public bool IsLocked { get; private set; }

        public StorefrontCartMutation Add(StorefrontProduct product, string size, string colour, int quantity)
        {
            // Checks run in the order lock, variant, stock, quantity, so the player sees the first
            // reason that applies.
            if (IsLocked) return StorefrontCartMutation.Refused("Your checkout is in progress. The cart can't change until it ends.");
            var variant = product?.FindVariant(size, colour);
            if (variant == null) return StorefrontCartMutation.Refused("Choose a colour and size first.");
            if (!variant.IsAvailable) return StorefrontCartMutation.Refused($"{product.Name} — {variant.Size} / {variant.Colour} is sold out.");
            if (quantity < 1) return StorefrontCartMutation.Refused("Choose how many to add.");

            var line = lines.FirstOrDefault(l => l.Key == variant.Id);
            // The limit covers what is already in the line plus what is added: with 8 in the line
            // and 3 more, wanted is 11, which is over the cap of 10.
            int wanted = (line != null ? line.Quantity : 0) + quantity;
            int limit = Limit(variant);
            // The message depends on which bound was hit: stock 6 gives the "Only 6 … in stock"
            // text, while stock 20 gives the per-order cap.
            if (wanted > limit)
                return StorefrontCartMutation.Refused(limit < MaxQuantityPerLine
                    ? $"Only {limit} of {product.Name} — {variant.Size} / {variant.Colour} in stock."
                    : $"Up to {MaxQuantityPerLine} of each item per order.");

            if (line != null) line.Quantity = wanted;
            else lines.Add(new StorefrontCartLine(product, variant, quantity));
            Changed?.Invoke();
            return StorefrontCartMutation.Done($"Added {quantity} × {product.Name} — {variant.Size} / {variant.Colour}.");
        }

        /// <summary>Sets a line's quantity within its limits; zero or less removes it.</summary>
        public void SetQuantity(string lineKey, int quantity)
        {
            // Unknown keys and a locked cart are ignored silently, unlike Add, which returns a
            // reason.
            var line = lines.FirstOrDefault(l => l.Key == lineKey);
            if (IsLocked || line == null) return;
            if (quantity <= 0)
            {
                Remove(lineKey);
                return;
            }
            // Too many is clamped, not refused: asking for 7 with 4 in stock sets 4.
            int next = Math.Min(quantity, Limit(line.Variant));
            if (next == line.Quantity) return;
            line.Quantity = next;
            Changed?.Invoke();
        }

        public void Remove(string lineKey)
        {
            if (IsLocked || lines.RemoveAll(l => l.Key == lineKey) == 0) return;
            Changed?.Invoke();
        }

        /// <summary>
        /// The smaller of the cap and the stock, with negative stock taken as zero: stock 3 gives
        /// 3, and stock 25 gives 10.
        /// </summary>
        static int Limit(StorefrontVariant variant) => Math.Min(MaxQuantityPerLine, Math.Max(0, variant.Stock));

        /// <summary>
        /// Called by the checkout coordinator when an attempt starts and when it ends.
        /// </summary>
        internal void SetLocked(bool locked)
        {
            if (IsLocked == locked) return;
            IsLocked = locked;
            Changed?.Invoke();
        }

        /// <summary>
        /// Called by the coordinator once an order is confirmed; an already empty cart raises no
        /// event.
        /// </summary>
        internal void Clear()
        {
            if (lines.Count == 0) return;
            lines.Clear();
            Changed?.Invoke();
        }
    }
}
