// Stand-in for the SyraNo game API's account store, kept in memory: players (name, email, handle, when the
// handle last changed, ban, owned boxers), their device pairings and access tokens (DevicePairings.cs: a pairing
// lives 10 minutes and is polled every 2 seconds, a token lives 90 days, an approval makes a new player), and the
// handle rules (format, reserved names, blocked words, taken case-insensitively, a 30-day cooldown between
// changes after the first pick).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Eltedor.Server.SyraNo
{
    /// <summary>A player as tests see it: a snapshot, not live.</summary>
    public sealed record SyraNoPlayer(
        int Id, string Name, string Email, string Handle, DateTimeOffset? HandleChangedAt, bool Banned, IReadOnlyList<string> BoxerIds);

    internal sealed class SyraNoAccounts : DevicePairings<SyraNoAccounts.Player>
    {
        public static readonly TimeSpan HandleCooldown = TimeSpan.FromDays(30);

        static readonly Regex HandleFormat = new Regex("^[A-Za-z0-9_]{3,16}$", RegexOptions.CultureInvariant);

        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "admin", "administrator", "moderator", "mod", "staff", "support", "system", "syrano", "eltedor", "ringpass",
        };

        static readonly string[] Blocked = { "fuck", "shit", "cunt", "bitch", "nazi", "hitler" };

        internal sealed class Player
        {
            public int Id;
            public string Name, Email, Handle;
            public DateTimeOffset? HandleChangedAt;
            public bool Banned;
            public readonly List<string> Boxers = new List<string>();
        }

        readonly List<Player> players = new List<Player>();

        public SyraNoAccounts(ServerClock clock)
            : base(clock, deviceLifetime: TimeSpan.FromMinutes(10), tokenLifetime: TimeSpan.FromDays(90), pollInterval: 2) { }

        protected override Player NewOwner() => NewPlayer();

        // ---- players ----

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

        /// <summary>A player by any token ever issued to them, or by handle (any case).</summary>
        public Player Resolve(string tokenOrHandle)
        {
            lock (gate)
                return IssuedTo(tokenOrHandle)
                    ?? players.FirstOrDefault(p => p.Handle != null && string.Equals(p.Handle, tokenOrHandle, StringComparison.OrdinalIgnoreCase));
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
                return at > Now ? at : null;
            }
        }
    }
}
