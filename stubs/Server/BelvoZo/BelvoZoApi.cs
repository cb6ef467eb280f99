// Stand-in for the BelvoZo marketplace, where the game's paid boxers and collectibles are listed and bought
// (the game's BelvoZoStore reads its listings and opens its pages), all under /belvozo (the game's base URL
// for it is https://localhost:PORT/belvozo): the listings (api/listings?limit=N), their media
// (media/{slug}.png, media/{slug}.mp4) and each listing's page (assets/{slug}). The listings are a fixed
// handful kept here: the sample boxer and a few posters and clips, one sold out. Nothing can be bought and
// nothing is ever owned through it: the pages say so, and boxer ownership is the SyraNo API's (a test's
// GrantBoxer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server.BelvoZo
{
    /// <summary>A BelvoZo listing. HasVideo: it has a clip (media/{slug}.mp4).</summary>
    public sealed record BelvoZoItem(
        string Slug, string Name, string Collection, string Description, int PriceCents, int RemainingStock, bool IsBoxer, bool HasVideo);

    public sealed class BelvoZoApi : IEndpointGroup
    {
        public const string Prefix = "/belvozo";

        readonly BelvoZoItem[] listings =
        {
            new BelvoZoItem("syrano-boxer-sample", "Syra", "SyraNo Boxers",
                "The sample boxer from the SyraNo store: an orthodox welterweight. Unlocks Syra in the game once bought.",
                100, 1000, true, true),
            new BelvoZoItem("title-night-poster", "Title Night Poster", "Eltedor Gym Posters",
                "The gym's title-night bill, signed by the house trainers.", 1500, 25, false, false),
            new BelvoZoItem("first-bell-poster", "First Bell Poster", "Eltedor Gym Posters",
                "The poster from the gym's first open night.", 2000, 0, false, false),
            new BelvoZoItem("heavy-bag-clip", "Heavy Bag Clip", "Training Clips",
                "Ten seconds of a heavy bag taking a combination, looped.", 500, 100, false, true),
            new BelvoZoItem("speed-bag-clip", "Speed Bag Clip", "Training Clips",
                "The speed bag at full rhythm, looped.", 800, 10, false, true),
        };

        internal BelvoZoApi() { }

        BelvoZoItem Find(string slug) => listings.FirstOrDefault(l => l.Slug == slug);

        // ---- HTTP ----

        public void Map(IEndpointRouteBuilder routes)
        {
            var belvozo = routes.MapGroup(Prefix);
            belvozo.MapGet("/api/listings", Listing);
            belvozo.MapGet("/media/{file}", (HttpContext ctx, string file) => Media(ctx, file));
            belvozo.MapGet("/assets/{slug}", (HttpContext ctx, string slug) => BelvoZoPages.ShowAsset(ctx, Find(slug), slug));
        }

        Task Listing(HttpContext ctx)
        {
            int limit = int.MaxValue;
            string limitText = ctx.Request.Query["limit"].ToString();
            if (limitText.Length > 0 && (!int.TryParse(limitText, out limit) || limit < 1))
                return Http.Error(ctx, 400, "invalid_request", "limit must be a whole number of at least 1");
            string media = Http.Origin(ctx) + Prefix + "/media/";
            var page = listings.Take(limit).Select(l => new
            {
                slug = l.Slug,
                name = l.Name,
                collection = l.Collection,
                description = l.Description,
                imageUrl = media + Uri.EscapeDataString(l.Slug) + ".png",
                videoUrl = l.HasVideo ? media + Uri.EscapeDataString(l.Slug) + ".mp4" : "",
                priceCents = l.PriceCents,
                remainingStock = l.RemainingStock,
                isBoxer = l.IsBoxer,
            }).ToArray();
            return Http.Json(ctx, new { listings = page });
        }

        async Task Media(HttpContext ctx, string file)
        {
            string slug = file.EndsWith(".png", StringComparison.Ordinal) || file.EndsWith(".mp4", StringComparison.Ordinal) ? file[..^4] : null;
            var listing = slug == null ? null : Find(slug);
            bool png = file.EndsWith(".png", StringComparison.Ordinal);
            if (listing == null || (!png && !listing.HasVideo))
            {
                await Http.Error(ctx, 404, "not_found", "no media " + file);
                return;
            }
            await Http.Bytes(ctx, png ? "image/png" : "video/mp4", png ? BelvoZoMedia.Png(slug) : BelvoZoMedia.Mp4());
        }
    }
}
