using System.Collections.Generic;
using CylaLia.Connection;

namespace CylaLia.Base.CustomConfig
{
    /// Collects changed custom-configuration values and writes them to the company's table on Update.
    public class CustomConfigWriterDB : ICustomConfigWriterDB
    {
        private readonly WMSConnection conn;
        private readonly string table;
        private readonly Dictionary<string, string> changes = new Dictionary<string, string>();

        public CustomConfigWriterDB(WMSConnection conn, string table)
        {
            this.conn = conn;
            this.table = "\"" + table.Replace("\"", "\"\"") + "\"";
        }

        public void SetValue(string key, string value)
        {
            lock (changes) changes[key] = value;
        }

        /// Writes every changed value (updating the row of the key or adding it) and makes readers load the new values.
        public void Update()
        {
            lock (changes)
            {
                foreach (var kv in changes)
                {
                    string code = Literal(kv.Key), value = kv.Value == null ? "NULL" : Literal(kv.Value);
                    if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM " + table + " WHERE \"Code\" = " + code) > 0)
                        conn.ExecuteNonquery("UPDATE " + table + " SET \"U_Value\" = " + value + " WHERE \"Code\" = " + code);
                    else
                        conn.ExecuteNonquery("INSERT INTO " + table + " (\"Code\", \"Name\", \"U_Value\") VALUES (" + code + ", " + code + ", " + value + ")");
                }
                changes.Clear();
            }
            CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
        }

        private static string Literal(string text) => "'" + text.Replace("'", "''") + "'";
    }
}
