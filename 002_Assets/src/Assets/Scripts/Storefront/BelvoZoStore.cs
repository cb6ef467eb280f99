/*
 * Reads the marketplace's base address from a JSON text asset under Resources, builds page and
 * listings-request addresses from it, opens pages through Application.OpenURL, and turns a JSON
 * listings reply into listing objects. The base address is loaded again through Resources.Load on
 * every read, so each call to OpenAssetPage and ListingsUrl loads it afresh. Fetching the listings
 * is left to the caller, which requests ListingsUrl and hands the reply text to ParseListings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Eltedor.Storefront
{
    /// <summary>One BelvoZo listing: a paid boxer or a collectible, with its price in cents and what is left.</summary>
    public sealed class BelvoZoListing
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        public string CollectionName { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string VideoUrl { get; set; }
        public int Price { get; set; }
        public int RemainingStock { get; set; }
        public bool IsBoxer { get; set; }
    }

    /// <summary>
    /// The BelvoZo marketplace, where paid boxers and collectibles are bought: the
    /// game reads its listings and opens its pages in the browser. Its address is a
    /// setting, Resources/Storefront/BelvoZoStore.
    /// </summary>
    public static class BelvoZoStore
    {
        const string SettingsPath = "Storefront/BelvoZoStore";

        [Serializable]
        sealed class Settings
        {
            public string baseUrl = "";
        }

        [Serializable] sealed class ListingsFile { public ListingEntry[] listings = new ListingEntry[0]; }

        [Serializable]
        sealed class ListingEntry
        {
            public string slug = "";
            public string name = "";
            public string collection = "";
            public string description = "";
            public string imageUrl = "";
            public string videoUrl = "";
            public int priceCents;
            public int remainingStock;
            public bool isBoxer;
        }

        static string BaseUrl
        {
            get
            {
                var text = Resources.Load<TextAsset>(SettingsPath);
                var settings = text != null ? JsonUtility.FromJson<Settings>(text.text) : null;
                // A missing settings asset gives an empty base address. The trailing slash is
                // trimmed so that joining "/assets/" never produces a double slash.
                return settings != null ? settings.baseUrl.TrimEnd('/') : "";
            }
        }

        /// <summary>Opens a boxer's listing, where it is bought.</summary>
        public static void OpenBoxerPage(string slug) => OpenAssetPage(slug);

        public static void OpenAssetPage(string slug)
        {
            if (string.IsNullOrWhiteSpace(slug)) return;
            string baseUrl = BaseUrl;
            // With no base address nothing is opened, rather than a bare relative path.
            if (string.IsNullOrEmpty(baseUrl)) return;
            // The slug is trimmed and then escaped as a single path segment, so " red fox "
            // becomes red%20fox.
            Application.OpenURL(baseUrl + "/assets/" + Uri.EscapeDataString(slug.Trim()));
        }

        /// <summary>
        /// A limit of zero or below asks for one listing, and the number is always written with
        /// invariant digits.
        /// </summary>
        public static string ListingsUrl(int limit) => BaseUrl + "/api/listings?limit=" + Math.Max(1, limit).ToString(CultureInfo.InvariantCulture);

        /// <summary>The listings in a reply; an unreadable reply has none.</summary>
        public static IReadOnlyList<BelvoZoListing> ParseListings(string json)
        {
            var result = new List<BelvoZoListing>();
            ListingsFile file;
            // JsonUtility throws ArgumentException on malformed text, and that case returns the
            // empty list.
            try { file = JsonUtility.FromJson<ListingsFile>(json); }
            catch (ArgumentException) { return result; }
            foreach (var e in file?.listings ?? new ListingEntry[0])
            {
                // Entries without a slug are dropped, since a listing without one has no page to
                // open.
                if (e == null || string.IsNullOrWhiteSpace(e.slug)) continue;
                result.Add(new BelvoZoListing
                {
                    Slug = e.slug, Name = e.name, CollectionName = e.collection, Description = e.description,
                    ImageUrl = e.imageUrl, VideoUrl = e.videoUrl, Price = e.priceCents, RemainingStock = e.remainingStock,
                    IsBoxer = e.isBoxer,
                });
            }
            return result;
        }

        /// <summary>
        /// Dividing as a decimal keeps the cents exact: 1999 gives $19.99 and 5 gives $0.05.
        /// </summary>
        public static string FormatPrice(int cents) => "$" + (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    }
}
