using System;
using System.Globalization;

namespace CylaLia.Base.Extensions
{
    /// Conversions and tests of plain values.
    public static class ValueExtensions
    {
        /// The value as a number (number or invariant text); null gives 0.
        public static double toDouble(this object value) => value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);

        public static int toInt(this object value) => value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);

        /// The text is null or empty.
        public static bool IsINEmptyOC(this string value) => string.IsNullOrEmpty(value);
    }
}
