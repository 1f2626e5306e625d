/*
 * Reads a company's configuration rows, split into options and workflow steps by the
 * "WorkflowStep_" code prefix, and writes them back by deleting and reinserting. The row keyed
 * WMSDbVersion survives each save and is never taken from the given settings. The decoder tables
 * are copied generically: every column is read as text, and every given key is written as a
 * column.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.WMS.Database.Definitions.Barcoder;

namespace CylaLia.WMS.Database.Services
{
    /// Reads and replaces a company's custom configuration and barcode decoders (reset, export, import, copy); the version row stays as it is.
    public class CustomConfigSettingsService
    {
        /// <summary>
        /// Table is the configuration table's name already wrapped in double quotes, ready to paste
        /// into SQL.
        /// </summary>
        private const string Table = "\"" + CustomConfigurationManager.TableName + "\"", VersionKey = "WMSDbVersion", WorkflowPrefix = "WorkflowStep_";
        /// <summary>
        /// Index 0 holds the decoders and index 1 their assignments; saving writes them in that
        /// order.
        /// </summary>
        private static readonly string[] DecoderTables = { "@CT_WMS_OBDC", "@CT_WMS_BDC1" };

        /// The defaults: no option set (each reads as its default), so only the version row.
        public CustomConfigSettings GetDefaultSettings(WMSConnection conn) =>
            new CustomConfigSettings { Settings = { new CustomConfigSetting { Code = VersionKey, Name = VersionKey, Value = WMSConnection.WMSDbVersion } } };

        public CustomConfigSettings GetCurrentCustomConfigSettings(WMSConnection conn)
        {
            var rows = conn.ExecuteList("SELECT \"Code\", \"Name\", \"U_Value\" FROM " + Table + " ORDER BY \"Code\"", out int count)
                .Select(r => new CustomConfigSetting { Code = r.Header.GetValue<string>("Code"), Name = r.Header.GetValue<string>("Name"), Value = r.Header.GetValue<string>("U_Value") }).ToList();
            // Each row lands in exactly one of the two lists, by whether its code starts with the
            // workflow prefix.
            return new CustomConfigSettings { Settings = rows.Where(r => !r.Code.StartsWith(WorkflowPrefix)).ToList(), WorkflowSettings = rows.Where(r => r.Code.StartsWith(WorkflowPrefix)).ToList() };
        }

        /// Replaces every row but the version row with the given ones.
        public void SaveCustomConfigSettings(WMSConnection conn, CustomConfigSettings settings)
        {
            conn.ExecuteNonquery("DELETE FROM " + Table + " WHERE \"Code\" <> @p0", WMSConnection.Args(VersionKey));
            // A null list counts as empty, a missing Name takes the Code, and a given version row
            // is skipped because the kept one is still in the table.
            foreach (var s in (settings.Settings ?? new List<CustomConfigSetting>()).Concat(settings.WorkflowSettings ?? new List<CustomConfigSetting>()).Where(s => s.Code != VersionKey))
                conn.ExecuteNonquery("INSERT INTO " + Table + " (\"Code\", \"Name\", \"U_Value\") VALUES (@p0, @p1, @p2)", WMSConnection.Args(s.Code, s.Name ?? s.Code, s.Value));
            CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
        }

        public BarcodeDecoderCCSettings GetDecoderSettings(WMSConnection conn) =>
            new BarcodeDecoderCCSettings { Decoders = ReadRows(conn, DecoderTables[0]), Assignments = ReadRows(conn, DecoderTables[1]) };

        /// Replaces the decoders and their assignments with the given ones.
        public void SaveDecoderSettings(WMSConnection conn, BarcodeDecoderCCSettings settings)
        {
            WriteRows(conn, DecoderTables[0], settings.Decoders);
            WriteRows(conn, DecoderTables[1], settings.Assignments);
        }

        /// <summary>
        /// Every column of every row becomes a string entry and database nulls stay null, so a
        /// round trip through WriteRows passes the values back as text.
        /// </summary>
        private static List<Dictionary<string, string>> ReadRows(WMSConnection conn, string table) =>
            conn.ExecuteList("SELECT * FROM " + Quote(table) + " ORDER BY \"Code\"", out int count).Select(r => r.Header.ToDictionary(p => p.Name, p => p.Value == null ? null : (string)p.Value.ToString())).ToList();

        private static void WriteRows(WMSConnection conn, string table, List<Dictionary<string, string>> rows)
        {
            // The table is emptied first, so a null or empty list leaves it with no rows.
            conn.ExecuteNonquery("DELETE FROM " + Quote(table));
            foreach (var row in rows ?? new List<Dictionary<string, string>>())
            {
                var columns = row.Keys.ToList();
                // Columns come from each row's own keys, and parameters @p0, @p1 and so on follow
                // the same order, so rows may differ in their columns.
                conn.ExecuteNonquery("INSERT INTO " + Quote(table) + " (" + string.Join(", ", columns.Select(Quote)) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")",
                    WMSConnection.Args(columns.Select(c => (object)row[c]).ToArray()));
            }
        }

        /// <summary>
        /// Doubles any embedded quote; for example a"b becomes "a""b".
        /// </summary>
        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
