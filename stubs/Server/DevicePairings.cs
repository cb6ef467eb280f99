// Stand-in for the device sign-in that the SyraNo game API and the NorbeRia store share, kept in memory: device
// pairings (device code, user code, pending/approved, expiry) with their start and poll replies, access tokens
// (issued, revoked, expiring), and the pairing page a person confirms a code on (PairingPage). Each service's
// store (SyraNo/SyraNoAccounts.cs, NorbeRia/NorbeRiaStore.cs) is one of these with its own lifetimes, poll
// interval and owner (what an approval makes: a player, a store account); its page gives its own texts and frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using static Eltedor.Server.Http;

namespace Eltedor.Server
{
    /// <summary>What became of a person's confirmation of a pairing code.</summary>
    internal enum Approval { Approved, Unknown, Expired, AlreadyApproved }

    /// <summary>Pairings and tokens signing in a TOwner; an approval makes a new one (NewOwner).</summary>
    internal abstract class DevicePairings<TOwner> where TOwner : class
    {
        const string UserCodeLetters = "BCDFGHJKLMNPQRSTVWXZ"; // no vowels: no words by chance

        internal sealed class Token
        {
            public string Value;
            public TOwner Owner;
            public DateTimeOffset ExpiresAt;
            public bool Revoked;
        }

        /// <summary>A pairing: pending until approved, when it gets its Token.</summary>
        internal sealed class Device
        {
            public string DeviceCode, UserCode;
            public DateTimeOffset ExpiresAt;
            public Token Token;
        }

        protected readonly object gate = new object();
        readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>(StringComparer.Ordinal);
        readonly Dictionary<string, Device> devicesByCode = new Dictionary<string, Device>(StringComparer.Ordinal);
        readonly Dictionary<string, Device> devicesByUserCode = new Dictionary<string, Device>(StringComparer.Ordinal);
        readonly ServerClock clock;
        readonly TimeSpan deviceLifetime, tokenLifetime;
        readonly int pollInterval;

        protected DevicePairings(ServerClock clock, TimeSpan deviceLifetime, TimeSpan tokenLifetime, int pollInterval)
        {
            (this.clock, this.deviceLifetime, this.tokenLifetime, this.pollInterval) = (clock, deviceLifetime, tokenLifetime, pollInterval);
        }

        public DateTimeOffset Now => clock.Now;

        public object Gate => gate;

        protected abstract TOwner NewOwner();

        // ---- devices ----

        /// <summary>A new pending pairing, as the start reply: its codes, the pairing page (pairUrl) with and without
        /// the user code, its lifetime and the poll interval in seconds.</summary>
        public object StartDevice(string pairUrl)
        {
            lock (gate)
            {
                string userCode;
                do userCode = NewUserCode(); while (devicesByUserCode.ContainsKey(userCode));
                var device = new Device { DeviceCode = NewSecret(), UserCode = userCode, ExpiresAt = Now + deviceLifetime };
                devicesByCode[device.DeviceCode] = device;
                devicesByUserCode[userCode] = device;
                return new
                {
                    deviceCode = device.DeviceCode,
                    userCode,
                    verificationUri = pairUrl,
                    verificationUriComplete = pairUrl + "?code=" + Uri.EscapeDataString(userCode),
                    expiresIn = (int)deviceLifetime.TotalSeconds,
                    interval = pollInterval,
                };
            }
        }

        /// <summary>The poll reply for a device code: expired, pending, or approved with the token and its seconds left.</summary>
        public object Poll(string deviceCode)
        {
            lock (gate)
            {
                // an unknown code is one this server no longer has (it restarted): the game starts over, as on expiry
                if (!devicesByCode.TryGetValue(deviceCode, out var device) || Now >= device.ExpiresAt)
                    return new { status = "expired", accessToken = "", expiresIn = 0 };
                if (device.Token == null) return new { status = "pending", accessToken = "", expiresIn = 0 };
                int left = (int)Math.Max(0, (device.Token.ExpiresAt - Now).TotalSeconds);
                return new { status = "approved", accessToken = device.Token.Value, expiresIn = left };
            }
        }

        /// <summary>Why the pairing of a user code as a person may type it ("abcd efgh", "ABCDEFGH", stored as
        /// "ABCD-EFGH") can't be approved (Unknown, AlreadyApproved, Expired), or null when it can.</summary>
        public Approval? Refusal(string typedUserCode, out Device device)
        {
            lock (gate)
            {
                string code = NormalizeUserCode(typedUserCode);
                if (code == null || !devicesByUserCode.TryGetValue(code, out device)) { device = null; return Approval.Unknown; }
                if (device.Token != null) return Approval.AlreadyApproved;
                return Now >= device.ExpiresAt ? Approval.Expired : null;
            }
        }

        static string NormalizeUserCode(string typed)
        {
            if (string.IsNullOrWhiteSpace(typed)) return null;
            var letters = new string(typed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            return letters.Length == 8 ? letters.Substring(0, 4) + "-" + letters.Substring(4) : letters;
        }

        /// <summary>What a person's confirmation in the browser does: a new owner and a fresh token.</summary>
        public Approval Approve(string typedUserCode, out Device device)
        {
            lock (gate)
            {
                if (Refusal(typedUserCode, out device) is Approval refused) return refused;
                device.Token = Issue(NewOwner());
                return Approval.Approved;
            }
        }

        /// <summary>Approve for a test: the new token, or an exception when the code can't be approved.</summary>
        public string ApproveDevice(string userCode)
        {
            var outcome = Approve(userCode, out var device);
            if (outcome != Approval.Approved) throw new InvalidOperationException($"pairing code {userCode}: {outcome}");
            return device.Token.Value;
        }

        // ---- tokens ----

        public Token Issue(TOwner owner)
        {
            lock (gate)
            {
                var token = new Token { Value = NewSecret(), Owner = owner, ExpiresAt = Now + tokenLifetime };
                tokens[token.Value] = token;
                return token;
            }
        }

        /// <summary>The live token (issued, not revoked, not expired), or null.</summary>
        public Token Active(string value)
        {
            lock (gate)
            {
                if (value == null || !tokens.TryGetValue(value, out var token)) return null;
                return token.Revoked || Now >= token.ExpiresAt ? null : token;
            }
        }

        public void Revoke(Token token)
        {
            lock (gate) token.Revoked = true;
        }

        /// <summary>Whom any token ever issued was for, or null.</summary>
        protected TOwner IssuedTo(string value)
        {
            lock (gate) return value != null && tokens.TryGetValue(value, out var token) ? token.Owner : null;
        }

        // ---- secrets ----

        static string NewSecret() => System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

        static string NewUserCode()
        {
            var chars = new char[9];
            for (int i = 0; i < 9; i++)
                chars[i] = i == 4 ? '-' : UserCodeLetters[RandomNumberGenerator.GetInt32(UserCodeLetters.Length)];
            return new string(chars);
        }
    }

    /// <summary>A service's pairing page: GET shows the code (from ?code=, or a box to type it) and a Confirm button;
    /// POST (form field `code`) approves it; an unknown, expired or already-confirmed code gets an error page. The
    /// service gives the page's path, its title, the prompt above the code, the expiry text and the page frame.</summary>
    internal sealed class PairingPage
    {
        readonly string path, title, prompt, expired;
        readonly Func<string, string, string> page;

        public PairingPage(string path, string title, string prompt, string expired, Func<string, string, string> page)
        {
            (this.path, this.title, this.prompt, this.expired, this.page) = (path, title, prompt, expired, page);
        }

        public Task Show<TOwner>(HttpContext ctx, DevicePairings<TOwner> pairings) where TOwner : class
        {
            string typed = ctx.Request.Query["code"].ToString();
            if (string.IsNullOrWhiteSpace(typed))
                return Http.Html(ctx, page(title, "<p>Enter the code the game shows.</p>" + Form(null)));
            if (pairings.Refusal(typed, out var device) is Approval refused) return Refuse(ctx, refused, 404);
            return Http.Html(ctx, page(title, $"<p>{prompt}</p><p id=\"code\" class=\"code\">{Enc(device.UserCode)}</p>" + Form(device.UserCode)));
        }

        public async Task Confirm<TOwner>(HttpContext ctx, DevicePairings<TOwner> pairings) where TOwner : class
        {
            string typed = null;
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                typed = form["code"].ToString();
            }
            var outcome = pairings.Approve(typed, out var device);
            if (outcome != Approval.Approved) await Refuse(ctx, outcome, 400);
            else await Http.Html(ctx, page("Confirmed",
                $"<p id=\"done\">Code <span class=\"code\">{Enc(device.UserCode)}</span> confirmed. You can return to the game.</p>"));
        }

        Task Refuse(HttpContext ctx, Approval why, int unknownStatus) => why switch
        {
            Approval.AlreadyApproved => Http.Html(ctx, page("Already confirmed", Said("That code was already confirmed.")), 409),
            Approval.Expired => Http.Html(ctx, page("Code expired", Said(expired)), 410),
            _ => Http.Html(ctx, page("Unknown code", Said("That code isn't one we know.") + Form(null)), unknownStatus),
        };

        string Form(string code) => $"<form method=\"post\" action=\"{path}\">" + (code != null
            ? $"<input type=\"hidden\" name=\"code\" value=\"{Enc(code)}\">"
            : "<input name=\"code\" id=\"code-input\" autocomplete=\"off\" placeholder=\"ABCD-EFGH\">") +
            "<button type=\"submit\" id=\"confirm\">Confirm</button></form>";
    }
}
