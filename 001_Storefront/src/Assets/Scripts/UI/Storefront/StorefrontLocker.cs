/*
 * Plain serializable classes that JsonUtility fills from the locker response. Each public field
 * name must match its JSON key exactly, including the spelling "color", and renaming a field
 * leaves it empty.
 */
using System;

namespace Eltedor.Storefront
{
    // The locker as GET /api/game/locker returns it: what the player owns and the orders behind it.

    [Serializable]
    public sealed class StorefrontLockerEnvelope
    {
        public StorefrontLockerData data;
    }

    [Serializable]
    public sealed class StorefrontLockerData
    {
        public StorefrontLockerOwnedItem[] ownedItems;
        public StorefrontLockerOrder[] orders;
        /// <summary>
        /// Cursor and timestamps arrive as strings and are kept as text, unparsed.
        /// </summary>
        public string nextCursor;
        public string syncedAt;
    }

    [Serializable]
    public sealed class StorefrontLockerOwnedItem
    {
        public string variantId;
        public string productName;
        public string size;
        public string color;
        /// <summary>
        /// The count owned of this variant, separate from the per-order item quantities listed
        /// under orders.
        /// </summary>
        public int quantityOwned;
        public string lastPurchasedAt;
    }

    [Serializable]
    public sealed class StorefrontLockerOrder
    {
        public string id;
        public string orderNumber;
        public string createdAt;
        public string source;
        public string status;
        public string currency;
        public string trackingNumber;
        /// <summary>
        /// Amounts are whole cents, in the unit named by currency.
        /// </summary>
        public int subtotalCents;
        public int shippingCents;
        public int totalCents;
        public StorefrontLockerOrderItem[] items;
    }

    [Serializable]
    public sealed class StorefrontLockerOrderItem
    {
        public string variantId;
        public string productName;
        public string size;
        public string color;
        public int quantity;
        public int totalPriceCents;
    }
}
