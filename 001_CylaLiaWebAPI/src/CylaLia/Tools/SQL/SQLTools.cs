using System.Text.RegularExpressions;
using CylaLia.Connection;

namespace CylaLia.Tools.SQL
{
    /// Prepares configured SQL texts for running.
    public class SQLTools
    {
        public static SQLTools Manager { get; } = new SQLTools();

        /// The SQL with every @parameter and #UDF placeholder (not quoted names like "@CT_WMS_OCCT") replaced by an empty value, so it can be test-run.
        public string GetSQLQueryWithEmptyParameters(WMSConnection conn, string sql) =>
            string.IsNullOrEmpty(sql) ? sql : Regex.Replace(sql, @"(?<![""\w'@#])[@#]\w+", "''");
    }
}
