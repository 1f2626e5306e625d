using System;

namespace CylaLia.Base.Extensions
{
    public static class StringExtensions
    {
        /// Equality ignoring case (invariant culture); null equals only null.
        public static bool EqualsICIC(this string value, string other) => string.Equals(value, other, StringComparison.InvariantCultureIgnoreCase);

        public static bool EqualsIC(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
}
