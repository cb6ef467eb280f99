// Stand-in for the SyraNo game API's account store, kept in memory: players (name, email, handle, when the
// handle last changed, ban, owned boxers), access tokens (issued, revoked, expiring), device pairings
// (device code, user code, pending/approved, expiry), and the handle rules (format, reserved names, blocked
// words, taken case-insensitively, a 30-day cooldown between changes after the first pick).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Eltedor.Server.SyraNo
{
    /// <summary>A player as tests see it: a snapshot, not live.</summary>
    public sealed record SyraNoPlayer(
        int Id, string Name, string Email, string Handle, DateTimeOffset? HandleChangedAt, bool Banned, IReadOnlyList<string> BoxerIds);

    internal sealed class SyraNoAccounts
    {
        public static readonly TimeSpan DeviceLifetime = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(90);
        public static readonly TimeSpan HandleCooldown = TimeSpan.FromDays(30);
        public const int PollInterval = 2;

        static readonly Regex HandleFormat = new Regex("^[A-Za-z0-9_]{3,16}$", RegexOptions.CultureInvariant);

        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "admin", "administrator", "moderator", "mod", "staff", "support", "system", "syrano", "eltedor", "ringpass",
        };

        static readonly string[] Blocked = { "fuck", "shit", "cunt", "bitch", "nazi", "hitler" };

        const string UserCodeLetters = "BCDFGHJKLMNPQRSTVWXZ"; // no vowels: no words by chance

        internal sealed class Player
        {
            public int Id;
            public string Name, Email, Handle;
            public DateTimeOffset? HandleChangedAt;
            public bool Banned;
            public readonly List<string> Boxers = new List<string>();
        }

        internal sealed class Token
        {
            public string Value;
            public Player Player;
            public DateTimeOffset ExpiresAt;
            public bool Revoked;
        }

        internal enum DeviceState { Pending, Approved }

        internal sealed class Device
        {
            public string DeviceCode, UserCode;
            public DateTimeOffset ExpiresAt;
            public DeviceState State;
            public Token Token;
        }

        readonly object gate = new object();
        readonly List<Player> players = new List<Player>();
        readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>(StringComparer.Ordinal);
        readonly Dictionary<string, Device> devicesByCode = new Dictionary<string, Device>(StringComparer.Ordinal);
        readonly Dictionary<string, Device> devicesByUserCode = new Dictionary<string, Device>(StringComparer.Ordinal);
        readonly ServerClock clock;

        public SyraNoAccounts(ServerClock clock) { this.clock = clock; }

        public DateTimeOffset Now => clock.Now;

        public object Gate => gate;

        // ---- devices ----

        public Device StartDevice()
        {
            lock (gate)
            {
                string userCode;
                do userCode = NewUserCode(); while (devicesByUserCode.ContainsKey(userCode));
                var device = new Device { DeviceCode = NewSecret(), UserCode = userCode, ExpiresAt = Now + DeviceLifetime };
                devicesByCode[device.DeviceCode] = device;
                devicesByUserCode[userCode] = device;
                return device;
            }
        }

        public Device FindDevice(string deviceCode)
        {
            lock (gate) return deviceCode != null && devicesByCode.TryGetValue(deviceCode, out var d) ? d : null;
        }

        public Device FindDeviceByUserCode(string userCode)
        {
            lock (gate) return userCode != null && devicesByUserCode.TryGetValue(userCode, out var d) ? d : null;
        }

        /// <summary>A user code as a person may type it ("abcd efgh", "ABCDEFGH") in its stored form "ABCD-EFGH".</summary>
        public static string NormalizeUserCode(string typed)
        {
            if (string.IsNullOrWhiteSpace(typed)) return null;
            var letters = new string(typed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            return letters.Length == 8 ? letters.Substring(0, 4) + "-" + letters.Substring(4) : letters;
        }

        public enum Approval { Approved, Unknown, Expired, AlreadyApproved }

        /// <summary>What a person's confirmation in the browser does: a new player account and a fresh token.</summary>
        public Approval Approve(string typedUserCode, out Device device)
        {
            lock (gate)
            {
                string code = NormalizeUserCode(typedUserCode);
                if (code == null || !devicesByUserCode.TryGetValue(code, out device)) { device = null; return Approval.Unknown; }
                if (device.State == DeviceState.Approved) return Approval.AlreadyApproved;
                if (Now >= device.ExpiresAt) return Approval.Expired;
                var player = NewPlayer();
                device.Token = Issue(player);
                device.State = DeviceState.Approved;
                return Approval.Approved;
            }
        }

        // ---- players and tokens ----

        public Player NewPlayer()
        {
            lock (gate)
            {
                int id = players.Count + 1;
                var player = new Player { Id = id, Name = "Player " + id, Email = $"player{id}@ringpass.example" };
                players.Add(player);
                return player;
            }
        }

        public Token Issue(Player player)
        {
            lock (gate)
            {
                var token = new Token { Value = NewSecret(), Player = player, ExpiresAt = Now + TokenLifetime };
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

        /// <summary>A player by any token ever issued to them, or by handle (any case).</summary>
        public Player Resolve(string tokenOrHandle)
        {
            lock (gate)
            {
                if (tokenOrHandle == null) return null;
                if (tokens.TryGetValue(tokenOrHandle, out var token)) return token.Player;
                return players.FirstOrDefault(p => p.Handle != null && string.Equals(p.Handle, tokenOrHandle, StringComparison.OrdinalIgnoreCase));
            }
        }

        public IReadOnlyList<SyraNoPlayer> Snapshot()
        {
            lock (gate) return players.Select(Snapshot).ToArray();
        }

        public SyraNoPlayer Snapshot(Player p)
        {
            lock (gate) return new SyraNoPlayer(p.Id, p.Name, p.Email, p.Handle, p.HandleChangedAt, p.Banned, p.Boxers.ToArray());
        }

        // ---- handles ----

        /// <summary>Why a handle cannot be used by this player: "format", "reserved", "blocked", "taken"; null when it can.</summary>
        public string HandleProblem(Player player, string handle)
        {
            if (handle == null || !HandleFormat.IsMatch(handle)) return "format";
            if (Reserved.Contains(handle)) return "reserved";
            string lower = handle.ToLowerInvariant();
            if (Blocked.Any(word => lower.Contains(word))) return "blocked";
            lock (gate)
            {
                bool taken = players.Any(p => p != player && p.Handle != null && string.Equals(p.Handle, handle, StringComparison.OrdinalIgnoreCase));
                return taken ? "taken" : null;
            }
        }

        /// <summary>When this player may next change their handle, or null when they may now (or have none yet).</summary>
        public DateTimeOffset? HandleChangeAvailableAt(Player player)
        {
            lock (gate)
            {
                if (player.Handle == null || player.HandleChangedAt == null) return null;
                var at = player.HandleChangedAt.Value + HandleCooldown;
                return at > Now ? at : (DateTimeOffset?)null;
            }
        }

        // ---- secrets ----

        static string NewSecret()
        {
            var bytes = RandomNumberGenerator.GetBytes(32);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string NewUserCode()
        {
            var chars = new char[9];
            for (int i = 0; i < 9; i++)
                chars[i] = i == 4 ? '-' : UserCodeLetters[RandomNumberGenerator.GetInt32(UserCodeLetters.Length)];
            return new string(chars);
        }
    }
}
