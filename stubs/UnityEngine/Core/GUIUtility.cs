// Stand-in for UnityEngine.GUIUtility: only the system clipboard, which the stand-in player keeps in memory.
namespace UnityEngine
{
    /// <summary>
    /// Kept in memory only, while Unity reads and writes the operating system's clipboard.
    /// </summary>
    public static class GUIUtility
    {
        /// <summary>The clipboard's text.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
