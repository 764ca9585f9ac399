using System;
using AlnoVio.Logging;
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.JsonConverters
{
    /// <summary>
    /// Maps the server's log level to LogLevel the way the customer info settings do: case
    /// insensitive, "system" is Debug, "warning" is Warn, and null or unknown text is Info. A number
    /// is taken as the enum value.
    /// </summary>
    public class LogLevelEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(LogLevel);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Integer)
                return (LogLevel)Convert.ToInt32(reader.Value);

            switch ((reader.Value as string)?.Trim().ToUpperInvariant())
            {
                case "ERROR": return LogLevel.Error;
                case "WARN":
                case "WARNING": return LogLevel.Warn;
                case "SYSTEM":
                case "DEBUG": return LogLevel.Debug;
                case "VERBOSE": return LogLevel.Verbose;
                default: return LogLevel.Info;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString().ToLowerInvariant());
        }
    }
}
