using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.Tools.SQL
{
    /// Prepares configured SQL texts for running.
    public class SQLTools
    {
        private static readonly Regex Placeholder = new Regex(@"'([@#]\w+)'|(?<![""\w'@#])([@#]\w+)");

        public static SQLTools Manager { get; } = new SQLTools();

        /// The SQL with every @parameter and #UDF placeholder (not quoted names like "@CT_WMS_OCCT") replaced by an empty value, so it can be test-run.
        public string GetSQLQueryWithEmptyParameters(WMSConnection conn, string sql) =>
            string.IsNullOrEmpty(sql) ? sql : Regex.Replace(sql, @"(?<![""\w'@#])[@#]\w+", "''");

        /// The SQL with its placeholders filled from the first source holding a non-empty value of that name (else an empty one) (business items, lines, user fields,
        /// dictionaries; then the connection's users): '@Name' gets the text with quotes doubled, a bare @Name the value as it is.
        public string GetSQLQuery(WMSConnection conn, string query, params object[] sources)
        {
            if (string.IsNullOrEmpty(query)) return query;
            return Placeholder.Replace(query, m =>
            {
                bool quoted = m.Groups[1].Success;
                var value = Find(conn, (quoted ? m.Groups[1].Value : m.Groups[2].Value).Substring(1), sources);
                if (quoted) return "'" + Text(value).Replace("'", "''") + "'";
                return Text(value);
            });
        }

        private static string Text(object value) => value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(value) ?? "";

        private static object Find(WMSConnection conn, string name, object[] sources)
        {
            BusinessProperty first = null;
            foreach (var source in sources ?? new object[0])
            {
                BusinessProperty p = null;
                switch (source)
                {
                    case BusinessItemBase item: p = item.Header.GetProperty(name) ?? item.UserFields.GetProperty(name); break;
                    case SubBusinessItemContainer line: p = line.Properties.GetProperty(name) ?? line.UserFields.GetProperty(name); break;
                    case BusinessProperties properties: p = properties.GetProperty(name); break;
                    case IDictionary<string, object> values: if (values.TryGetValue(name, out var v)) return v; break;
                }
                if (p != null && Text(p.Value) != "") return (object)p.Value;
                first = first ?? p;
            }
            if (first != null) return (object)first.Value;
            if (name.Equals("UserNameSAP", StringComparison.OrdinalIgnoreCase)) return conn.UserName;
            if (name.Equals("UserNameWMS", StringComparison.OrdinalIgnoreCase)) return conn.WMSUserName;
            return null;
        }
    }
}
