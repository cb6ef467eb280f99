/*
 * Holds the native library file name as a constant, so attribute arguments can use it.
 */
namespace GarveBex.Bind
{
    public static class BeldenixNative
    {
        public const string DllName = "beldenix.dll";
    }
}
