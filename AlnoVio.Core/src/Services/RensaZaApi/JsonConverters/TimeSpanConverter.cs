/*
 * Json.NET converter for TimeSpan and TimeSpan? that writes hh:mm:ss. ReadJson handles null first,
 * then tokens the reader already parsed as dates, then tries the text as a TimeSpan before a
 * date-time, and throws for anything else.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.JsonConverters
{
    /// <summary>
    /// Reads a time of day: "14:30", "14:30:00" or a date-time such as
    /// "2000-01-01T14:30:00.000Z", whose clock time is kept as written. Null reads as zero.
    /// </summary>
    public class TimeSpanConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpan) || objectType == typeof(TimeSpan?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A non-nullable target cannot hold null, so it gets zero instead.
            if (reader.TokenType == JsonToken.Null)
                return objectType == typeof(TimeSpan?) ? (object)null : TimeSpan.Zero;

            // Json.NET may already have turned an ISO string into a DateTime or DateTimeOffset, so
            // no text is left to parse.
            if (reader.TokenType == JsonToken.Date)
            {
                if (reader.Value is DateTimeOffset offset)
                    return offset.TimeOfDay;
                return ((DateTime)reader.Value).TimeOfDay;
            }

            var text = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
                return objectType == typeof(TimeSpan?) ? (object)null : TimeSpan.Zero;

            // TimeSpan is tried first: "14:30" parses as 14 hours 30 minutes, while a date-time
            // string fails here and falls through to the next step.
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time))
                return time;

            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
                return dateTime.TimeOfDay;

            throw new JsonSerializationException($"Cannot read '{text}' as a time of day.");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // hh keeps only the hours part, so whole days are dropped: 1.02:00:00 is written as
            // "02:00:00".
            writer.WriteValue(((TimeSpan)value).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
        }
    }
}
