using System;
using System.Globalization;

namespace CylaLia.Core2.DI.Database
{
    /// A value written into SQL text as a literal: text quoted (quotes doubled), numbers and dates invariant, null as NULL.
    public static class ParamBuilder
    {
        public static string ParseParameter(object value)
        {
            switch (value)
            {
                case null: return "NULL";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case bool b: return b ? "1" : "0";
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }

        public static string ParseParameter(this string value) => ParseParameter((object)value);
    }
}
