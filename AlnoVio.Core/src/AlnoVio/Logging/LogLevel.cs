/*
 * Log severities. Declaration order gives Verbose the value 0 and Error the value 4.
 */
namespace AlnoVio.Logging
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error
    }
}
