/*
 * Stores one log message as an entity; both constructors stamp TimeStamp with TimeHelper.Now and
 * default the level to Info.
 */
using System;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Logging;

namespace AlnoVio.Core.Models
{
    public class LogEntry : EntityBase
    {
        /// <summary>
        /// Message stays null here until it is assigned.
        /// </summary>
        public LogEntry()
        {
            TimeStamp = TimeHelper.Now;
            LogLevel = LogLevel.Info;
        }

        public LogEntry(string message, LogLevel level = LogLevel.Info)
        {
            TimeStamp = TimeHelper.Now;
            LogLevel = level;
            Message = message;
        }

        public DateTime TimeStamp { get; set; }
        
        public string Message { get; set; }
        
        public LogLevel LogLevel { get; set; }
    }
}
