/*
 * A logging contract with a settable LogLevel, one message method for each level, and Purge, which
 * takes a number of entries to keep and returns an int.
 */
namespace AlnoVio.Logging
{
    public interface ILogger
    {
        LogLevel LogLevel { get; set; }
        void Debug(string message);
        void Warn(string message);
        void Info(string message);
        void Error(string message);
        void Verbose(string message);
        int Purge(int numberToKeep);
    }
}
