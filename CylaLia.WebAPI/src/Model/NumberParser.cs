using System.Globalization;

namespace CylaLia.WebAPI.Model
{
    public static class NumberParser
    {
        /// A number as the terminals send it: '.' or ',' as decimal separator; empty is 0.
        public static double ParseToDouble(object value) => ParseToDouble(value?.ToString());

        public static double ParseToDouble(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            text = text.Trim();
            if (text.IndexOf('.') < 0) text = text.Replace(',', '.');
            else text = text.Replace(",", "");
            return double.Parse(text, NumberStyles.Any, CultureInfo.InvariantCulture);
        }
    }
}
