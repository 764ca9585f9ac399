using System;
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.JsonConverters
{
    /// <summary>
    /// Reads the server's item type by name, ignoring case, underscores and spaces, so
    /// "multiplechoice", "MultipleChoice" and "multiple_choice" are one type. A number is taken as
    /// the enum value. Anything else reads as Unknown.
    /// </summary>
    public class ChecklistItemTypeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ChecklistItemType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Integer)
                return (ChecklistItemType)Convert.ToInt32(reader.Value);

            var text = reader.Value as string;
            if (string.IsNullOrWhiteSpace(text))
                return ChecklistItemType.Unknown;

            var name = text.Replace("_", string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
            if (Enum.TryParse(name, true, out ChecklistItemType type) && Enum.IsDefined(typeof(ChecklistItemType), type))
                return type;

            return ChecklistItemType.Unknown;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
