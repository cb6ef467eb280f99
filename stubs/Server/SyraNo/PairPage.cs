// Stand-in for the SyraNo pairing web page (ringpass.example/pair) a person opens in a browser: GET /pair
// shows the code (from ?code=, or a box to type it) and a Confirm button; POST /pair (form field `code`)
// confirms it, which signs the game in as a new player; an unknown, expired or already-confirmed code gets
// an error page.
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Eltedor.Server.SyraNo
{
    internal static class PairPage
    {
        public static Task Show(HttpContext ctx, SyraNoAccounts accounts)
        {
            string typed = ctx.Request.Query["code"].ToString();
            if (string.IsNullOrWhiteSpace(typed))
                return Http.Html(ctx, Page("Pair your game", "<p>Enter the code the game shows.</p>" + Form(null)));
            string code = SyraNoAccounts.NormalizeUserCode(typed);
            var device = accounts.FindDeviceByUserCode(code);
            if (device == null) return Http.Html(ctx, Page("Unknown code", Said("That code isn't one we know.") + Form(null)), 404);
            if (device.State == SyraNoAccounts.DeviceState.Approved)
                return Http.Html(ctx, Page("Already confirmed", Said("That code was already confirmed.")), 409);
            if (accounts.Now >= device.ExpiresAt)
                return Http.Html(ctx, Page("Code expired", Said("That code has expired. Start signing in again in the game.")), 410);
            return Http.Html(ctx, Page("Pair your game",
                "<p>Confirm that this code is the one your game shows:</p>" +
                $"<p id=\"code\" class=\"code\">{Enc(device.UserCode)}</p>" + Form(device.UserCode)));
        }

        public static async Task Confirm(HttpContext ctx, SyraNoAccounts accounts)
        {
            string typed = null;
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                typed = form["code"].ToString();
            }
            switch (accounts.Approve(typed, out var device))
            {
                case SyraNoAccounts.Approval.Approved:
                    await Http.Html(ctx, Page("Confirmed",
                        $"<p id=\"done\">Code <span class=\"code\">{Enc(device.UserCode)}</span> confirmed. You can return to the game.</p>"));
                    break;
                case SyraNoAccounts.Approval.AlreadyApproved:
                    await Http.Html(ctx, Page("Already confirmed", Said("That code was already confirmed.")), 409);
                    break;
                case SyraNoAccounts.Approval.Expired:
                    await Http.Html(ctx, Page("Code expired", Said("That code has expired. Start signing in again in the game.")), 410);
                    break;
                default:
                    await Http.Html(ctx, Page("Unknown code", Said("That code isn't one we know.") + Form(null)), 400);
                    break;
            }
        }

        static string Form(string code) => code != null
            ? "<form method=\"post\" action=\"/pair\">" +
              $"<input type=\"hidden\" name=\"code\" value=\"{Enc(code)}\">" +
              "<button type=\"submit\" id=\"confirm\">Confirm</button></form>"
            : "<form method=\"post\" action=\"/pair\">" +
              "<input name=\"code\" id=\"code-input\" autocomplete=\"off\" placeholder=\"ABCD-EFGH\">" +
              "<button type=\"submit\" id=\"confirm\">Confirm</button></form>";

        static string Said(string text) => $"<p id=\"error\" class=\"error\">{Enc(text)}</p>";

        static string Page(string title, string body) =>
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + Enc(title) + " · SyraNo</title>" +
            "<style>body{font-family:sans-serif;max-width:32em;margin:3em auto}.code{font-size:2em;letter-spacing:.2em}" +
            ".error{color:#b00}</style></head><body><h1>" + Enc(title) + "</h1>" + body + "</body></html>";

        static string Enc(string text) => WebUtility.HtmlEncode(text ?? "");
    }
}
