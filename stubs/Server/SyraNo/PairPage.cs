// Stand-in for the SyraNo pairing web page (ringpass.example/pair) a person opens in a browser: GET /pair
// shows the code (from ?code=, or a box to type it) and a Confirm button; POST /pair (form field `code`)
// confirms it, which signs the game in as a new player; an unknown, expired or already-confirmed code gets
// an error page. The page is the shared PairingPage (DevicePairings.cs) with SyraNo's texts and frame.
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Eltedor.Server.SyraNo
{
    internal static class PairPage
    {
        static readonly PairingPage pairing = new PairingPage("/pair", "Pair your game",
            "Confirm that this code is the one your game shows:", "That code has expired. Start signing in again in the game.", Page);

        public static Task Show(HttpContext ctx, SyraNoAccounts accounts) => pairing.Show(ctx, accounts);

        public static Task Confirm(HttpContext ctx, SyraNoAccounts accounts) => pairing.Confirm(ctx, accounts);

        static string Page(string title, string body) =>
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + " · SyraNo</title>" +
            "<style>body{font-family:sans-serif;max-width:32em;margin:3em auto}.code{font-size:2em;letter-spacing:.2em}" +
            ".error{color:#b00}</style></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1>" + body + "</body></html>";
    }
}
