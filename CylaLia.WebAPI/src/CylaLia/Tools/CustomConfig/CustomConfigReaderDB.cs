using System;
using System.Collections.Generic;
using CylaLia.Connection;

namespace CylaLia.Tools.CustomConfig
{
    /// Reads the company's custom configuration (key "Code", value "U_Value") from its table, all rows at once.
    public class CustomConfigReaderDB : ICustomConfigReaderDB
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public CustomConfigReaderDB(WMSConnection conn, string table)
        {
            foreach (var row in conn.ExecuteList("SELECT \"Code\", \"U_Value\" FROM \"" + table.Replace("\"", "\"\"") + "\""))
                values[row.GetValue<string>("Code")] = row.GetValue<string>("U_Value");
        }

        public bool Exists(string key) => key != null && values.ContainsKey(key);

        /// The stored value, or "" when the key is not set.
        public string ReadValue(string key) => key != null && values.TryGetValue(key, out var v) && v != null ? v : "";

        public bool ReadBoolValue(string key)
        {
            var v = ReadValue(key).Trim();
            return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("Y", StringComparison.OrdinalIgnoreCase) || v == "1";
        }

        /// The value as ReadBoolValue reads it, or defaultValue when the key is not set.
        public bool ReadBoolValue(string key, bool defaultValue) => string.IsNullOrWhiteSpace(ReadValue(key)) ? defaultValue : ReadBoolValue(key);

        public T ReadEnumValue<T>(string key) where T : struct => ReadEnumValueIfExists(key, out T value) ? value : default(T);

        /// The value as a member of T, given by name or number; false when the key is not set or names no member.
        public bool ReadEnumValueIfExists<T>(string key, out T value) where T : struct
        {
            var v = ReadValue(key).Trim();
            if (v.Length > 0 && Enum.TryParse(v, true, out value) && Enum.IsDefined(typeof(T), value)) return true;
            value = default(T);
            return false;
        }
    }
}
