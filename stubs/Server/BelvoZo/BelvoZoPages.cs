// Stand-in for the BelvoZo marketplace's listing pages a person opens in a browser (the game opens
// /belvozo/assets/{slug} to buy a boxer or a collectible): the listing's name, collection, description,
// price and what is left, with a notice that nothing can be bought here; a not-found page for an unknown slug.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using static Eltedor.Server.Http;

namespace Eltedor.Server.BelvoZo
{
    internal static class BelvoZoPages
    {
        public static Task ShowAsset(HttpContext ctx, BelvoZoItem listing, string slug)
        {
            if (listing == null)
                return Http.Html(ctx, Page("Listing not found", Said($"There is no listing called {slug}.")), 404);
            string stock = listing.RemainingStock > 0 ? $"{listing.RemainingStock} left" : "Sold out";
            string media = BelvoZoApi.Prefix + "/media/" + System.Uri.EscapeDataString(listing.Slug);
            return Http.Html(ctx, Page(listing.Name,
                $"<p id=\"collection\">{Enc(listing.Collection)}{(listing.IsBoxer ? " · boxer" : "")}</p>" +
                $"<img id=\"image\" src=\"{Enc(media)}.png\" width=\"160\" height=\"160\" alt=\"{Enc(listing.Name)}\">" +
                $"<p id=\"description\">{Enc(listing.Description)}</p>" +
                $"<p id=\"price\" class=\"price\">{Money(listing.PriceCents)}</p>" +
                $"<p id=\"stock\">{Enc(stock)}</p>" +
                "<p id=\"notice\" class=\"notice\">Purchases can't be made here: this is a stand-in for the BelvoZo " +
                "marketplace, and nothing is sold or owned through it.</p>"));
        }

        static string Page(string title, string body) =>
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + Enc(title) + " · BelvoZo</title>" +
            "<style>body{font-family:sans-serif;max-width:36em;margin:3em auto}.price{font-size:1.6em}" +
            ".error{color:#b00}.notice{background:#fff4d6;padding:.6em}img{image-rendering:pixelated}</style>" +
            "</head><body><h1>" + Enc(title) + "</h1>" + body + "</body></html>";
    }
}
