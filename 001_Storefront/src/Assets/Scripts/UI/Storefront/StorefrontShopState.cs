/*
 * Turns the loaded catalogue into the page of products the shop shows. SetProducts and the
 * category, search and sort setters record their value and send the view back to the first page.
 * Filters is changed in place, and the page setters clamp the index. Query runs every narrowing in
 * Matching, sorts what survives, then cuts out one page, clamping the page index again to the
 * pages that exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eltedor.Storefront
{
    /// <summary>
    /// Compared against the product's IsInStock, so a product with any variant in stock counts as
    /// in stock.
    /// </summary>
    public enum StorefrontAvailabilityFilter
    {
        All,
        InStock,
        OutOfStock
    }

    /// <summary>
    /// Mutable and exposed directly, so changing a filter does not reset the page; Query clamps the
    /// page instead.
    /// </summary>
    public sealed class StorefrontFilters
    {
        public StorefrontAvailabilityFilter Availability { get; set; }
        /// <summary>
        /// Compared with the product's "from" price, inclusive at both ends: a minimum of 2000 and
        /// a maximum of 3000 keep a 3000 product.
        /// </summary>
        public int MinimumPriceCents { get; set; }
        /// <summary>
        /// int.MaxValue leaves the price with no upper bound.
        /// </summary>
        public int MaximumPriceCents { get; set; } = int.MaxValue;
        /// <summary>Empty for any colour.</summary>
        public string ColourName { get; set; } = string.Empty;

        public void Reset()
        {
            Availability = StorefrontAvailabilityFilter.All;
            MinimumPriceCents = 0;
            MaximumPriceCents = int.MaxValue;
            ColourName = string.Empty;
        }
    }

    /// <summary>
    /// Items is the one page; TotalItems and TotalPages describe the whole match, and PageIndex is
    /// the page actually returned after clamping.
    /// </summary>
    public sealed class StorefrontQueryResult
    {
        public StorefrontQueryResult(IEnumerable<StorefrontProduct> items, int totalItems, int pageIndex, int totalPages)
        {
            Items = items;
            TotalItems = totalItems;
            PageIndex = pageIndex;
            TotalPages = totalPages;
        }

        public IEnumerable<StorefrontProduct> Items { get; }
        public int TotalItems { get; }
        public int PageIndex { get; }
        public int TotalPages { get; }
    }

    /// <summary>What the shop is showing: the catalogue narrowed by category, search and filters, sorted, one page
    /// at a time.</summary>
    public sealed class StorefrontShopState
    {
        IReadOnlyList<StorefrontProduct> products = Array.Empty<StorefrontProduct>();
        string search = string.Empty;
        /// <summary>
        /// Holds the enum's default value until SetSort or ResetTransient sets it. A value without
        /// its own case in Sorted keeps catalogue order.
        /// </summary>
        StorefrontSort sort;

        public IReadOnlyList<StorefrontProduct> Products => products;
        public StorefrontCategory? ActiveCategory { get; private set; }
        public StorefrontFilters Filters { get; } = new StorefrontFilters();
        public int PageIndex { get; private set; }
        /// <summary>
        /// Never below 1 once set through SetPageSize, which keeps PageCount from dividing by zero.
        /// </summary>
        public int PageSize { get; private set; } = 10;

        public void SetProducts(IReadOnlyList<StorefrontProduct> value)
        {
            // Null becomes an empty list so Matching can always enumerate.
            products = value ?? Array.Empty<StorefrontProduct>();
            PageIndex = 0;
        }

        public void SetCategory(StorefrontCategory? category)
        {
            ActiveCategory = category;
            PageIndex = 0;
        }

        public void SetSearch(string text)
        {
            // Trimmed so that spaces alone do not narrow the list.
            search = (text ?? string.Empty).Trim();
            PageIndex = 0;
        }

        public void SetSort(StorefrontSort value)
        {
            sort = value;
            PageIndex = 0;
        }

        /// <summary>Moves to a page, kept within the pages there are.</summary>
        public void SetPage(int index) => PageIndex = Math.Max(0, Math.Min(index, PageCount(Matching().Count()) - 1));

        /// <summary>
        /// Re-clamps the current page, because fewer, larger pages can leave it past the end: with
        /// 25 items on page index 2 at size 10, resizing to 20 moves to index 1.
        /// </summary>
        public void SetPageSize(int size)
        {
            PageSize = Math.Max(1, size);
            SetPage(PageIndex);
        }

        /// <summary>Back to the whole catalogue: every narrowing, the sort and the page cleared.</summary>
        public void ResetTransient()
        {
            ActiveCategory = null;
            search = string.Empty;
            sort = StorefrontSort.Featured;
            Filters.Reset();
            PageIndex = 0;
        }

        /// <summary>
        /// Matching and sorting run once into a list, so the count and the page come from the same
        /// pass; the page is clamped here because filters may have changed since SetPage.
        /// </summary>
        public StorefrontQueryResult Query()
        {
            var matching = Sorted(Matching()).ToList();
            int pages = PageCount(matching.Count);
            int page = Math.Max(0, Math.Min(PageIndex, pages - 1));
            return new StorefrontQueryResult(matching.Skip(page * PageSize).Take(PageSize).ToList(), matching.Count, page, pages);
        }

        /// <summary>
        /// Ceiling division that never goes below one page: 23 items at 10 a page give (23 + 9) /
        /// 10 = 3, and 0 items still give 1 page.
        /// </summary>
        int PageCount(int items) => Math.Max(1, (items + PageSize - 1) / PageSize);

        /// <summary>
        /// Lazy; a product must pass every test, in the order category, search, availability,
        /// price, colour. The colour test matches the product's colour names, ignoring case.
        /// </summary>
        IEnumerable<StorefrontProduct> Matching()
        {
            foreach (var p in products)
            {
                if (ActiveCategory.HasValue && p.Category != ActiveCategory.Value) continue;
                if (search.Length > 0 && !Mentions(p, search)) continue;
                if (Filters.Availability == StorefrontAvailabilityFilter.InStock && !p.IsInStock) continue;
                if (Filters.Availability == StorefrontAvailabilityFilter.OutOfStock && p.IsInStock) continue;
                if (p.PriceCents < Filters.MinimumPriceCents || p.PriceCents > Filters.MaximumPriceCents) continue;
                if (!string.IsNullOrEmpty(Filters.ColourName)
                    && !p.Colours.Any(c => string.Equals(c.Name, Filters.ColourName, StringComparison.OrdinalIgnoreCase))) continue;
                yield return p;
            }
        }

        /// <summary>
        /// Search checks the name, the collection label, the description and the category's display
        /// name, so "tank" finds Tank Tops products.
        /// </summary>
        static bool Mentions(StorefrontProduct p, string text)
            => Contains(p.Name, text) || Contains(p.CollectionLabel, text) || Contains(p.Description, text)
               || Contains(StorefrontCategoryNames.ToDisplayName(p.Category), text);

        static bool Contains(string field, string text) => field != null && field.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// OrderBy is stable, so ties under the name sort keep catalogue order; the price sorts
        /// break ties by name.
        /// </summary>
        IEnumerable<StorefrontProduct> Sorted(IEnumerable<StorefrontProduct> items)
        {
            switch (sort)
            {
                case StorefrontSort.NameAscending:
                    return items.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
                case StorefrontSort.PriceAscending:
                    return items.OrderBy(p => p.PriceCents).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
                case StorefrontSort.PriceDescending:
                    return items.OrderByDescending(p => p.PriceCents).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
                default:
                    return items;
            }
        }
    }
}
