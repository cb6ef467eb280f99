// Stand-in for the Beldenix ad service's server, as the ad SDK's native library (stubs/Native/beldenix.c) reaches
// it: under /beldenix/{game}, the address the SDK is given as its game id (https://localhost:PORT/beldenix/GAME).
// It serves the creatives the library hands the game's players, a blank placeholder video (video.mp4: an MP4
// header, nothing playable, as BelvoZo's clips) and a second of silence (audio.wav, 8 kHz 16-bit mono PCM), and
// an ad's landing page (click/{content}), which a click-through opens. It makes no ad decision: the library fills
// every placement itself.
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server.Beldenix
{
    public sealed class BeldenixAds : IEndpointGroup
    {
        public const string Prefix = "/beldenix";
        const int SampleRate = 8000;

        internal BeldenixAds() { }

        public void Map(IEndpointRouteBuilder routes)
        {
            var ads = routes.MapGroup(Prefix + "/{game}");
            ads.MapGet("/video.mp4", (HttpContext ctx) => Http.Bytes(ctx, "video/mp4", BelvoZo.BelvoZoMedia.Mp4()));
            ads.MapGet("/audio.wav", (HttpContext ctx) => Http.Bytes(ctx, "audio/wav", Http.Wav(SampleRate, new short[SampleRate])));
            ads.MapGet("/click/{content:int}", (HttpContext ctx, string game, int content) => Http.Html(ctx,
                "<!doctype html><title>Beldenix ad</title><h1>An advertiser's page</h1><p>Ad " + content + " of "
                + WebUtility.HtmlEncode(game) + ", a Beldenix sandbox ad: there is nothing to buy here.</p>"));
        }
    }
}
