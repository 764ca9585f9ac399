using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Logging
{
    /// <summary>
    /// Static entry point for logging. Writes go to Current (the shared SQLite log database unless
    /// another ILogger is set) when the message level is at or above Current.LogLevel.
    /// </summary>
    public static class Logger
    {
        static ILogger current;

        public static ILogger Current
        {
            get { return current ?? (current = SqliteLoggingDatabase.SharedInstance); }
            set { current = value; }
        }

        public static void Verbose(string message, params object[] args) => Write(LogLevel.Verbose, message, args);
        public static void Debug(string message, params object[] args) => Write(LogLevel.Debug, message, args);
        public static void Info(string message, params object[] args) => Write(LogLevel.Info, message, args);
        public static void Warn(string message, params object[] args) => Write(LogLevel.Warn, message, args);
        public static void Error(string message, params object[] args) => Write(LogLevel.Error, message, args);

        /// <summary>
        /// Keeps the numberToKeep most recent entries and returns how many were removed.
        /// </summary>
        public static int Purge(int numberToKeep) => Current.Purge(numberToKeep);

        public enum LogLocation { Both }
        public enum LogImportance { serious }
        public enum CommandLineTool { Data }
        public enum ActionTarget { Team }

        /// <summary>
        /// Info entry with the caller's context (user, source, importance, tool, details, target)
        /// written after the message.
        /// </summary>
        public static void LogInfo(LogLocation location, string message, string user, string source, LogImportance importance,
            CommandLineTool tool, string details, ActionTarget target, bool expectResponse = false)
        {
            Info($"{message} [user={user}, source={source}, importance={importance}, tool={tool}, details={details}, target={target}, expectResponse={expectResponse}]");
        }

        static void Write(LogLevel level, string message, object[] args)
        {
            var logger = Current;
            if (logger == null || level < logger.LogLevel)
                return;

            var text = args != null && args.Length > 0 ? string.Format(message ?? string.Empty, args) : message;

            switch (level)
            {
                case LogLevel.Verbose: logger.Verbose(text); break;
                case LogLevel.Debug: logger.Debug(text); break;
                case LogLevel.Info: logger.Info(text); break;
                case LogLevel.Warn: logger.Warn(text); break;
                default: logger.Error(text); break;
            }
        }
    }
}
