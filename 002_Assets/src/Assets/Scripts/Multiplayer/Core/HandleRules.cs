namespace Eltedor.Multiplayer.Core
{
    /// <summary>What a SyraNo handle may look like: 3–16 letters, digits or underscores.
    /// The server has the last word (taken, reserved, blocked); this only spares it
    /// requests that can never pass.</summary>
    public static class HandleRules
    {
        public const int MinLength = 3;
        public const int MaxLength = 16;

        public static bool IsWellFormed(string handle)
        {
            if (handle == null || handle.Length < MinLength || handle.Length > MaxLength) return false;
            foreach (char c in handle)
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_')) return false;
            return true;
        }
    }
}
