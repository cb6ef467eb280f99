// Plumbing shared by the stand-in server's endpoint groups (each group stands in for one outside service):
// the group contract, the server's clock, JSON replies and errors in the services' shape
// ({"error": code, "reason": text} with a non-2xx status), JSON bodies, bearer tokens, byte replies, ETags,
// WAV sound, and the record of a request that tests can inspect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server
{
    /// <summary>One outside service's endpoints. A new service is a new group in its own folder, added to
    /// StandInServer's list of groups.</summary>
    public interface IEndpointGroup
    {
        void Map(IEndpointRouteBuilder routes);
    }

    /// <summary>The server's idea of now: real UTC time, moved on by tests (AdvanceClock) to reach expiries
    /// and cooldowns without waiting.</summary>
    public sealed class ServerClock
    {
        long offsetTicks;

        public DateTimeOffset Now => DateTimeOffset.UtcNow + TimeSpan.FromTicks(System.Threading.Interlocked.Read(ref offsetTicks));

        public void Advance(TimeSpan by) => System.Threading.Interlocked.Add(ref offsetTicks, by.Ticks);

        /// <summary>ISO-8601 UTC to the second, e.g. 2026-01-31T12:00:00Z.</summary>
        public static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A request the server answered, as tests see it.</summary>
    public sealed class RecordedRequest
    {
        public string Method { get; init; }
        public string Path { get; init; }
        /// <summary>The query string with its '?', or "".</summary>
        public string Query { get; init; }
        public IReadOnlyDictionary<string, string> Headers { get; init; }
        public string Body { get; init; }
        public int Status { get; internal set; }
        public DateTimeOffset At { get; init; }

        public override string ToString() => $"{Method} {Path}{Query} -> {Status}";
    }

    internal static class Http
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { PropertyNamingPolicy = null };

        public static Task Json(HttpContext ctx, object value, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(JsonSerializer.Serialize(value, options));
        }

        public static Task Error(HttpContext ctx, int status, string code, string reason = "") =>
            Json(ctx, new { error = code, reason = reason ?? "" }, status);

        public static Task Bytes(HttpContext ctx, string type, byte[] bytes)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength = bytes.Length;
            return ctx.Response.Body.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>Tags the reply with an ETag over <paramref name="basis"/>; when the request's If-None-Match (a list
        /// of tags, weak or strong, or "*") holds it, answers 304 and returns true.</summary>
        public static bool NotModified(HttpContext ctx, byte[] basis)
        {
            string tag = "\"" + Convert.ToHexString(SHA256.HashData(basis), 0, 8).ToLowerInvariant() + "\"";
            ctx.Response.Headers.ETag = tag;
            bool match = ctx.Request.Headers.IfNoneMatch.ToString().Split(',').Select(t => t.Trim())
                .Any(t => t == "*" || (t.StartsWith("W/") ? t.Substring(2) : t) == tag);
            if (match) ctx.Response.StatusCode = StatusCodes.Status304NotModified;
            return match;
        }

        /// <summary>16-bit mono PCM samples as a WAV file.</summary>
        public static byte[] Wav(int sampleRate, short[] samples)
        {
            using var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(sampleRate); w.Write(sampleRate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
                foreach (short sample in samples) w.Write(sample);
            }
            return stream.ToArray();
        }

        public static Task Html(HttpContext ctx, string html, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            return ctx.Response.WriteAsync(html);
        }

        /// <summary>Text made safe to put in a page.</summary>
        public static string Enc(string text) => WebUtility.HtmlEncode(text ?? "");

        /// <summary>A page's error line.</summary>
        public static string Said(string text) => $"<p id=\"error\" class=\"error\">{Enc(text)}</p>";

        /// <summary>A price in cents as dollars, e.g. $12.50.</summary>
        public static string Money(int cents) => "$" + (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The body as a JSON object, or null when it is empty or not a JSON object.</summary>
        public static async Task<JsonElement?> ReadObject(HttpContext ctx)
        {
            string text;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8, false, 4096, leaveOpen: true))
                text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>A string member of a JSON object, or null.</summary>
        public static string String(JsonElement? body, string name) =>
            body.HasValue && body.Value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>A string member of a JSON object, or "".</summary>
        public static string Text(JsonElement? body, string name) => String(body, name) ?? "";

        /// <summary>A whole-number member of a JSON object, or 0.</summary>
        public static int Int(JsonElement? body, string name) =>
            body.HasValue && body.Value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;

        /// <summary>The token of an "Authorization: Bearer X" header, or null.</summary>
        public static string Bearer(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization.ToString();
            const string scheme = "Bearer ";
            if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return null;
            string token = header.Substring(scheme.Length).Trim();
            return token.Length == 0 ? null : token;
        }

        /// <summary>The origin the client called, e.g. https://localhost:5443.</summary>
        public static string Origin(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host.Value;
    }
}
