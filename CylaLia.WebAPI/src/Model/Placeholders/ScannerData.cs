/*
 * Keeps the scanned characters in one char array that RawData and RawDataString both read and
 * write, so setting either one replaces the other. RawData goes through the nested CharsConverter.
 * That converter accepts JSON null, a string, or an array whose elements are character codes or
 * strings (of which the first character is taken), and it always writes the characters back as one
 * string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLia.WebAPI.Model.Placeholders
{
    /// The raw characters a terminal scanned (sent as a string or as an array of characters) and where it scanned them.
    public class ScannerData
    {
        private char[] rawData;

        [JsonConverter(typeof(CharsConverter))]
        public char[] RawData
        {
            get => rawData;
            set => rawData = value;
        }

        [JsonIgnore]
        public string RawDataString
        {
            // Null stays null in both directions rather than becoming an empty string or array.
            get => rawData == null ? null : new string(rawData);
            set => rawData = value?.ToCharArray();
        }

        public string ScannerValue { get; set; }
        public int WMSTransaction { get; set; }
        public string WMSFormId { get; set; }
        public bool IsFromCompleteContainer { get; set; }

        private class CharsConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(char[]);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                if (token.Type == JTokenType.Null) return null;
                if (token is JArray array)
                {
                    var chars = new char[array.Count];
                    // Example: the array [65, "Bc"] reads as the characters 'A' and 'B'.
                    for (int i = 0; i < chars.Length; i++) chars[i] = array[i].Type == JTokenType.Integer ? (char)(int)array[i] : ((string)array[i])[0];
                    return chars;
                }
                return ((string)token).ToCharArray();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(new string((char[])value));
        }
    }
}
