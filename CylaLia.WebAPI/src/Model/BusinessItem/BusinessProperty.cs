/*
 * A named value with its data type, format and required flag, plus the one conversion routine that
 * typed readers of the model share. Setting Value narrows longs that fit into int. GetValue,
 * BusinessProperties.GetValue and BusinessValue all read through the static Convert, so they
 * handle blank text, JSON tokens and culture the same way.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public class BusinessProperty
    {
        public string Name { get; set; }
        /// A whole number that fits into Int32 is kept as int (JSON bodies give long), as the callers read it; the
        /// transaction type is read as its enum (`TransactionWMS t = bi["TransactionWMS"]`), whatever number it was given as.
        public dynamic Value { get => Name == "TransactionWMS" && value is int number ? (CylaLia.Tools.Documents.TransactionWMS)number : value; set => this.value = value is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : value; }
        private dynamic value;
        public PropertyDataType DataType { get; set; }
        public string FormatString { get; set; }
        public bool Required { get; set; }

        public BusinessProperty() { }
        public BusinessProperty(string name, object value) { Name = name; Value = value; }

        public T GetValue<T>() => Convert<T>((object)Value);

        /// Converts a stored value (a JSON token, number, string or null) to T, invariant culture.
        public static T Convert<T>(object value)
        {
            // A nullable target is converted as its underlying type, so int? takes the int path
            // and a null value gives null.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (value is JToken token)
            {
                // A JSON null gives the default, an object or array token is deserialized whole,
                // and a scalar token is unwrapped and goes on through the checks below.
                if (token.Type == JTokenType.Null) return default(T);
                if (!(token is JValue)) return token.ToObject<T>();
                value = ((JValue)token).Value;
            }
            if (value == null) return default(T);
            if (value is T same) return same;
            if (type == typeof(object)) return (T)value;
            if (type == typeof(string)) return (T)(object)System.Convert.ToString(value, CultureInfo.InvariantCulture);
            var text = value as string;
            // Blank or whitespace text gives the default for every type but bool, e.g. "" read as
            // int is 0 and read as DateTime is DateTime.MinValue.
            if (text != null && string.IsNullOrWhiteSpace(text) && type != typeof(bool)) return default(T);
            if (type == typeof(bool))
            {
                if (text == null) return (T)(object)System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                text = text.Trim();
                // Only "true", "Y" and "1" (trimmed, case ignored) are true; "yes" or "0" read as
                // false.
                return (T)(object)(text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("Y", StringComparison.OrdinalIgnoreCase) || text == "1");
            }
            if (type.IsEnum) return (T)(text != null ? Enum.Parse(type, text, true) : Enum.ToObject(type, value));
            if (type == typeof(DateTime) && text != null) return (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture);
            // Integer text is parsed as decimal first, so "1,000" or "3.0" work; "3.5" is then
            // rounded by ChangeType to 4.
            if (text != null && (type == typeof(int) || type == typeof(long) || type == typeof(short)))
                return (T)System.Convert.ChangeType(decimal.Parse(text, NumberStyles.Any, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            return (T)System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public override string ToString() => Name + "=" + (object)Value;
    }
}
