/*
 * Log verbosity levels, numbered 0 for None through 3 for Debug.
 */
namespace GarveBex
{
    public enum BeldenixLogLevel
    {
        None,
        Error,
        Warning,
        Debug,
    }
}
