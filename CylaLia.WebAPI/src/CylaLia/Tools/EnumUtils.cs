using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CylaLia.Tools
{
    /// Enum members with their [Description] texts (the member name where there is none).
    public static class EnumUtils<T>
    {
        /// Every member of TE in declaration order: Key = its description, Value = its number.
        public static List<KeyValuePair<string, int>> GetDescriptionsWithValues<TE>() =>
            Enum.GetValues(typeof(TE)).Cast<object>().Select(v => new KeyValuePair<string, int>(Describe(typeof(TE), v), Convert.ToInt32(v))).ToList();

        public static string GetDescription(T value) => Describe(typeof(T), value);

        public static T FromName(string name) => (T)Enum.Parse(typeof(T), name, true);

        private static string Describe(Type type, object value)
        {
            var attribute = type.GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return attribute?.Description ?? value.ToString();
        }
    }
}
