// Stand-in for the NorbeRia store's web pages a person opens in a browser: the pairing page (GET
// /norberia/pair shows the code, from ?code= or a box to type it, and a Confirm button; POST /norberia/pair,
// form field `code`, confirms it, which connects the game to a new store account; an unknown, expired or
// already-confirmed code gets an error page) and the checkout page the game opens (GET
// /norberia/checkout/{id}: the order summary and a notice that no payment can be taken here).
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using static Eltedor.Server.Http;

namespace Eltedor.Server.NorbeRia
{
    internal static class NorbeRiaPages
    {
        // ---- pairing (the shared PairingPage, DevicePairings.cs, with NorbeRia's texts and frame) ----

        static readonly PairingPage pairing = new PairingPage(NorbeRiaApi.Prefix + "/pair", "Connect your game",
            "Confirm that this code is the one your game shows to connect it to your NorbeRia account:",
            "That code has expired. Connect again from the game.", Page);

        public static Task ShowPair(HttpContext ctx, NorbeRiaStore store) => pairing.Show(ctx, store);

        public static Task ConfirmPair(HttpContext ctx, NorbeRiaStore store) => pairing.Confirm(ctx, store);

        // ---- checkout ----

        public static Task ShowCheckout(HttpContext ctx, NorbeRiaStore store, string id)
        {
            var attempt = store.FindAttempt(id);
            if (attempt == null) return Http.Html(ctx, Page("Checkout not found", Said("There is no checkout with that link.")), 404);
            var a = store.Snapshot(attempt);
            var body = new StringBuilder();
            body.Append($"<p id=\"status\">Status: <strong>{Enc(StatusText(a.Status))}</strong>");
            if (a.Status == "open") body.Append($" · this checkout expires at {Enc(ServerClock.Iso(a.ExpiresAt))}");
            if (a.Status == "confirmed") body.Append($" · order {Enc(attempt.Order?.OrderNumber)}");
            body.Append("</p><table id=\"lines\"><tr><th>Item</th><th>Size</th><th>Colour</th><th>Qty</th><th>Price</th></tr>");
            foreach (var line in a.Lines)
                body.Append($"<tr class=\"line\" data-variant=\"{Enc(line.VariantId)}\"><td>{Enc(line.ProductName)}</td><td>{Enc(line.Size)}</td>" +
                            $"<td>{Enc(line.Colour)}</td><td>{line.Quantity}</td><td>{Money(line.TotalPriceCents)}</td></tr>");
            body.Append("</table><table id=\"totals\">" +
                        $"<tr><td>Subtotal</td><td id=\"subtotal\">{Money(a.SubtotalCents)}</td></tr>" +
                        $"<tr><td>Shipping</td><td id=\"shipping\">{(a.ShippingCents == 0 ? "Free" : Money(a.ShippingCents))}</td></tr>" +
                        $"<tr><td><strong>Total</strong></td><td id=\"total\"><strong>{Money(a.TotalCents)} {NorbeRiaStore.Currency}</strong></td></tr></table>");
            body.Append("<p id=\"notice\" class=\"notice\">Payment can't be taken on this page: this is a stand-in for the " +
                        "NorbeRia checkout, and no card details are asked for or charged.</p>");
            return Http.Html(ctx, Page("Your NorbeRia order", body.ToString()));
        }

        static string StatusText(string status) => status switch
        {
            "open" => "Awaiting payment",
            "confirmed" => "Paid",
            "cancelled" => "Cancelled",
            "expired" => "Expired",
            "failed" => "Payment failed",
            _ => status,
        };

        // ---- page frame ----

        static string Page(string title, string body) =>
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + Enc(title) + " · NorbeRia</title>" +
            "<style>body{font-family:sans-serif;max-width:36em;margin:3em auto}.code{font-size:2em;letter-spacing:.2em}" +
            "td,th{padding:.2em .6em;text-align:left}.error{color:#b00}.notice{background:#fff4d6;padding:.6em}</style>" +
            "</head><body><h1>" + Enc(title) + "</h1>" + body + "</body></html>";
    }
}
