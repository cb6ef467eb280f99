namespace GarveBex
{
    /// <summary>The SDK's own warnings and errors, written as its log lines are.</summary>
    public static class BeldenixDebug
    {
        public static void LogError(string message) => Support.ConsoleLogger.Log(1, message, null, -1);

        public static void LogWarning(string message) => Support.ConsoleLogger.Log(2, message, null, -1);
    }
}
