/*
 * Defines the catalogue model (products, their colours and their purchasable variants) and builds
 * it from the JSON text asset shipped with the game. JsonStorefrontCatalogSource parses the text
 * into private serializable entries. It drops incomplete products with a warning and maps the rest
 * to StorefrontProduct and StorefrontVariant objects with getter-only properties. Products work
 * out their stock and "from" price from their variants each time these are read. The cart finds
 * variants through FindVariant by size and colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Eltedor.Storefront
{
    /// <summary>
    /// The catalogue's category strings are parsed against these member names, ignoring case;
    /// renaming a member makes entries that use the old name be skipped on load.
    /// </summary>
    public enum StorefrontCategory
    {
        Hoodies,
        TankTops,
        ArmSleeves,
        Jackets,
        Hats,
        TShirts,
        LongSleeves,
        JoggingPants,
        StretchPants,
        Shorts
    }

    public static class StorefrontCategoryNames
    {
        /// <summary>
        /// Only the multi-word categories need a spelled-out name; Hoodies, Jackets, Hats and
        /// Shorts fall to the default and show their enum name as is. Shop search also matches
        /// against this text.
        /// </summary>
        public static string ToDisplayName(StorefrontCategory category)
        {
            switch (category)
            {
                case StorefrontCategory.TankTops: return "Tank Tops";
                case StorefrontCategory.ArmSleeves: return "Arm Sleeves";
                case StorefrontCategory.TShirts: return "T-Shirts";
                case StorefrontCategory.LongSleeves: return "Long Sleeves";
                case StorefrontCategory.JoggingPants: return "Jogging Pants";
                case StorefrontCategory.StretchPants: return "Stretch Pants";
                default: return category.ToString();
            }
        }

        /// <summary>The two-letter code printed on the product tags.</summary>
        public static string ToCode(StorefrontCategory category)
        {
            switch (category)
            {
                case StorefrontCategory.Hoodies: return "HD";
                case StorefrontCategory.TankTops: return "TT";
                case StorefrontCategory.ArmSleeves: return "AS";
                case StorefrontCategory.Jackets: return "JK";
                case StorefrontCategory.Hats: return "HT";
                case StorefrontCategory.TShirts: return "TS";
                case StorefrontCategory.LongSleeves: return "LS";
                case StorefrontCategory.JoggingPants: return "JP";
                case StorefrontCategory.StretchPants: return "SP";
                // Shorts lands here, as would any value without its own case, so a category added
                // without a case here is tagged SH.
                default: return "SH";
            }
        }
    }

    /// <summary>
    /// A colour as offered for a product, with Hex kept as the catalogue gives it. Variants refer
    /// to colours by name as a string, not by this object.
    /// </summary>
    public sealed class StorefrontColour
    {
        public StorefrontColour(string name, string hex)
        {
            Name = name;
            Hex = hex;
        }

        public string Name { get; }
        public string Hex { get; }
    }

    /// <summary>One size in one colour: what is actually bought.</summary>
    public sealed class StorefrontVariant
    {
        /// <summary>
        /// The id is what the cart keys its lines on and what the checkout request sends; prices
        /// are whole cents.
        /// </summary>
        public StorefrontVariant(string id, string size, string colour, int priceCents, int stock)
        {
            Id = id;
            Size = size;
            Colour = colour;
            PriceCents = priceCents;
            Stock = stock;
        }

        public string Id { get; }
        public string Size { get; }
        public string Colour { get; }
        public int PriceCents { get; }
        /// <summary>
        /// Stock comes straight from the file and may be zero or negative. Any value of zero or
        /// less counts as sold out, and StockQuantity and the cart's limit treat negative values as
        /// zero.
        /// </summary>
        public int Stock { get; }
        public bool IsAvailable => Stock > 0;
    }

    public sealed class StorefrontProduct
    {
        public StorefrontProduct(string id, string name, string collectionLabel, string description, string badge,
            StorefrontCategory category, string thumbnailResourcePath,
            IReadOnlyList<StorefrontColour> colours, IReadOnlyList<StorefrontVariant> variants)
        {
            Id = id;
            Name = name;
            CollectionLabel = collectionLabel;
            Description = description;
            Badge = badge;
            Category = category;
            ThumbnailResourcePath = thumbnailResourcePath;
            Colours = colours;
            Variants = variants;
        }

        public string Id { get; }
        public string Name { get; }
        public string CollectionLabel { get; }
        public string Description { get; }
        public string Badge { get; }
        public StorefrontCategory Category { get; }
        public string ThumbnailResourcePath { get; }
        public IReadOnlyList<StorefrontColour> Colours { get; }
        public IReadOnlyList<StorefrontVariant> Variants { get; }

        /// <summary>
        /// True when any variant has stock. PriceCents uses this to choose which variants to take
        /// the lowest price from: an in-stock 2500 and a sold-out 2000 show 2500, both sold out
        /// show 2000, and no variants at all show 0.
        /// </summary>
        public bool IsInStock => Variants.Any(v => v.IsAvailable);
        /// <summary>
        /// Negative stock counts as zero, so one bad variant cannot pull the total down: stocks 3,
        /// -2 and 5 give 8.
        /// </summary>
        public int StockQuantity => Variants.Sum(v => Math.Max(0, v.Stock));

        /// <summary>The "from" price: the cheapest variant in stock, else the cheapest.</summary>
        public int PriceCents
            => (IsInStock ? Variants.Where(v => v.IsAvailable) : Variants).Select(v => v.PriceCents).DefaultIfEmpty(0).Min();

        /// <summary>
        /// Size and colour are compared ignoring case. If pairs are duplicated, the first listed
        /// wins; null comes back when none match.
        /// </summary>
        public StorefrontVariant FindVariant(string size, string colour)
            => Variants.FirstOrDefault(v => string.Equals(v.Size, size, StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(v.Colour, colour, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Loads the whole product list in one call; the cancellation token lets the caller abandon the
    /// load.
    /// </summary>
    public interface IStorefrontCatalogSource
    {
        Task<IReadOnlyList<StorefrontProduct>> LoadAsync(CancellationToken cancellationToken);
    }

    /// <summary>The catalogue as the game ships it: Resources/Storefront/Catalog.json.</summary>
    public sealed class JsonStorefrontCatalogSource : IStorefrontCatalogSource
    {
        /// <summary>
        /// Private mirrors of the file's layout for JsonUtility, which fills public fields by name,
        /// so each field name must match its JSON key.
        /// </summary>
        [Serializable] sealed class CatalogFile { public ProductEntry[] products = new ProductEntry[0]; }

        [Serializable]
        sealed class ProductEntry
        {
            public string id = "";
            public string name = "";
            public string collection = "";
            public string description = "";
            public string badge = "";
            public string category = "";
            public string thumbnail = "";
            public ColourEntry[] colours = new ColourEntry[0];
            public VariantEntry[] variants = new VariantEntry[0];
        }

        [Serializable] sealed class ColourEntry { public string name = ""; public string hex = ""; }

        [Serializable]
        sealed class VariantEntry
        {
            public string id = "";
            public string size = "";
            public string colour = "";
            public int priceCents;
            public int stock;
        }

        /// <summary>
        /// Kept as the asset rather than parsed up front, so the text is parsed again on every
        /// LoadAsync.
        /// </summary>
        readonly TextAsset json;

        public JsonStorefrontCatalogSource(TextAsset json)
        {
            this.json = json;
        }

        public Task<IReadOnlyList<StorefrontProduct>> LoadAsync(CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before parsing; the parse itself runs synchronously to
            // the end.
            cancellationToken.ThrowIfCancellationRequested();
            if (json == null) throw new InvalidOperationException("The store has no catalogue.");
            // A null parse result is replaced by an empty file, which gives an empty catalogue.
            var file = JsonUtility.FromJson<CatalogFile>(json.text) ?? new CatalogFile();
            var products = new List<StorefrontProduct>();
            foreach (var p in file.products ?? new ProductEntry[0])
            {
                // A product needs an id to tag it, a known category and at least one colour to show.
                if (p == null || p.id.Length < 3 || p.colours == null || p.colours.Length == 0
                    || !Enum.TryParse(p.category, true, out StorefrontCategory category))
                {
                    // Skipped entries are only logged, so a mistake in the file shrinks the
                    // catalogue without failing the load.
                    Debug.LogWarning($"[Storefront] Catalogue entry '{p?.id}' is incomplete; skipped.");
                    continue;
                }
                // Variants are not checked: a product whose variant list is missing or empty is
                // kept, showing no stock and a price of 0.
                products.Add(new StorefrontProduct(p.id, p.name, p.collection, p.description, p.badge, category, p.thumbnail,
                    p.colours.Select(c => new StorefrontColour(c.name, c.hex)).ToList(),
                    (p.variants ?? new VariantEntry[0]).Select(v => new StorefrontVariant(v.id, v.size, v.colour, v.priceCents, v.stock)).ToList()));
            }
            // The task is already complete when returned, so awaiting callers continue at once.
            return Task.FromResult<IReadOnlyList<StorefrontProduct>>(products);
        }
    }
}
