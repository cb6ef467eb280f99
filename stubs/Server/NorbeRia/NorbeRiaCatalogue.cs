// Stand-in for the NorbeRia store's product catalogue and stock: the game's own apparel catalogue
// (Resources/Storefront/Catalog.json, copied beside the server as Catalog.json), read at start, with each
// variant's price and stock. Stock is kept in memory: confirmed orders take from it, tests set it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Eltedor.Server.NorbeRia
{
    internal sealed class NorbeRiaCatalogue
    {
        public const string FileName = "Catalog.json";

        internal sealed class Variant
        {
            public string Id, ProductId, ProductName, Size, Colour;
            public int PriceCents, Stock;
        }

        readonly object gate = new object();
        readonly Dictionary<string, Variant> byId = new Dictionary<string, Variant>(StringComparer.OrdinalIgnoreCase);

        public object Gate => gate;

        /// <summary>The catalogue beside the server (AppContext.BaseDirectory/Catalog.json); empty when it is missing.</summary>
        public static NorbeRiaCatalogue Load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, FileName);
            return new NorbeRiaCatalogue(File.Exists(path) ? File.ReadAllText(path) : null);
        }

        NorbeRiaCatalogue(string json)
        {
            if (json == null) return;
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (!doc.RootElement.TryGetProperty("products", out var products) || products.ValueKind != JsonValueKind.Array) return;
            foreach (var product in products.EnumerateArray())
            {
                if (!product.TryGetProperty("variants", out var list) || list.ValueKind != JsonValueKind.Array) continue;
                foreach (var v in list.EnumerateArray())
                {
                    var variant = new Variant
                    {
                        Id = Http.Text(v, "id"),
                        ProductId = Http.Text(product, "id"),
                        ProductName = Http.Text(product, "name"),
                        Size = Http.Text(v, "size"),
                        Colour = Http.Text(v, "colour"),
                        PriceCents = Http.Int(v, "priceCents"),
                        Stock = Math.Max(0, Http.Int(v, "stock")),
                    };
                    if (variant.Id.Length == 0 || byId.ContainsKey(variant.Id)) continue;
                    byId[variant.Id] = variant;
                }
            }
        }

        /// <summary>The variant, or null when the catalogue has none by that id (any case).</summary>
        public Variant Find(string variantId)
        {
            lock (gate) return variantId != null && byId.TryGetValue(variantId, out var v) ? v : null;
        }

        public void SetStock(string variantId, int stock)
        {
            if (stock < 0) throw new ArgumentOutOfRangeException(nameof(stock), "stock can't be negative");
            lock (gate)
            {
                var variant = Find(variantId) ?? throw new ArgumentException("no catalogue variant " + variantId, nameof(variantId));
                variant.Stock = stock;
            }
        }
    }
}
