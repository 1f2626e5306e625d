/*
 * After a posting, checks a workspace's warehouses for items with negative stock and logs each one
 * as a warning. The calls must come in order: GetForWorkSpace stores the connection and the
 * distinct non-empty warehouses in this shared singleton. Execute then counts the negative
 * warehouse rows, with retries. ExecuteInventory or ExecuteBinLocations log rows only if that
 * count was above zero. SetDefaults clears the state again.
 */
using System.Linq;
using System.Threading;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using NLog;

namespace CylaLia.Base.DocumentExpansion.Managers
{
    /// After a posting: looks, per workspace (its from/to warehouses), for stock that went below zero and logs it.
    public class NegativeInventoryCheckManager
    {
        public static NegativeInventoryCheckManager Manager { get; } = new NegativeInventoryCheckManager();

        private static readonly Logger log = LogManager.GetLogger("CylaLia WMS Server");
        private WMSConnection conn;
        private string[] warehouses = new string[0];
        private int found;

        /// The workspace's setting NegativeInventoryCheck{name} of the custom configuration.
        private static string Read(WMSConnection conn, string name) => CustomConfigurationManager.GetReader(conn).ReadValue("NegativeInventoryCheck" + name);

        /// Whether the check is on for the workspace; remembers the connection and the warehouses for the runs that follow.
        public bool GetForWorkSpace(WMSConnection conn, string fromWhs, string toWhs)
        {
            this.conn = conn;
            // From "01" and to "01" gives just {"01"}, and from "01" with no to-warehouse gives
            // {"01"}, so no empty code reaches the IN list.
            warehouses = new[] { fromWhs, toWhs }.Where(w => !string.IsNullOrEmpty(w)).Distinct().ToArray();
            var setting = Read(conn, "");
            // The check is on only for exactly "Y", for "1", or for "true" in any letter case.
            return setting == "Y" || setting == "1" || setting.ToLower() == "true";
        }

        /// <summary>
        /// A setting that is missing, not a number or not positive falls back to one try; the delay
        /// likewise falls back to 0 ms.
        /// </summary>
        public int GetCountByWorkSpace(WMSConnection conn, string fromWhs, string toWhs) => int.TryParse(Read(conn, "Count"), out var n) && n > 0 ? n : 1;

        public int GetDelayByWorkSpace(WMSConnection conn, string fromWhs, string toWhs) => int.TryParse(Read(conn, "Delay"), out var n) && n > 0 ? n : 0;

        public bool GetCheckBinLocationByWorkSpace(WMSConnection conn, string fromWhs, string toWhs) => Read(conn, "BinLocation") == "Y";

        public bool GetCheckInventoryByWorkSpace(WMSConnection conn, string fromWhs, string toWhs) => Read(conn, "Inventory") == "Y";

        /// Counts the negative warehouse stock, up to tryNumber times with delayMs between, until none is left.
        public void Execute(int tryNumber, int delayMs)
        {
            for (int i = 0; i < tryNumber; i++)
            {
                // Waits only between tries. With 3 tries and 500 ms it counts, waits, counts,
                // waits and counts, waiting at most 1000 ms.
                if (i > 0) Thread.Sleep(delayMs);
                found = Count("SELECT COUNT(*) FROM \"OITW\" WHERE \"OnHand\" < 0");
                // found keeps the last count, and both logging methods read it.
                if (found == 0) return;
            }
        }

        /// <summary>
        /// Lists negative bin quantities only when Execute found negative warehouse stock.
        /// </summary>
        public void ExecuteBinLocations() => LogNegative("SELECT T0.\"ItemCode\", T1.\"BinCode\" AS \"Place\", T0.\"OnHandQty\" AS \"Qty\" FROM \"OIBQ\" T0 INNER JOIN \"OBIN\" T1 ON T0.\"BinAbs\" = T1.\"AbsEntry\" WHERE T0.\"OnHandQty\" < 0");

        public void ExecuteInventory() => LogNegative("SELECT \"ItemCode\", \"WhsCode\" AS \"Place\", \"OnHand\" AS \"Qty\" FROM \"OITW\" WHERE \"OnHand\" < 0");

        public void SetDefaults()
        {
            conn = null;
            warehouses = new string[0];
            found = 0;
        }

        private string InWarehouses(string sql, string column) => sql + $" AND {column} IN (" + string.Join(", ", warehouses.Select((w, i) => "@p" + i)) + ")";

        /// <summary>
        /// With no warehouses it returns 0 without querying.
        /// </summary>
        private int Count(string sql) => warehouses.Length == 0 ? 0 : conn.ExecuteScalar<int>(InWarehouses(sql, "\"WhsCode\""), WMSConnection.Args(warehouses));

        private void LogNegative(string sql)
        {
            if (warehouses.Length == 0 || found == 0) return;
            // The bin query aliases OIBQ as T0, so its warehouse column needs the T0 prefix.
            foreach (var row in conn.ExecuteList(InWarehouses(sql, sql.Contains("OIBQ") ? "T0.\"WhsCode\"" : "\"WhsCode\""), WMSConnection.Args(warehouses), out _))
                log.Warn("Negative stock after posting: {0} in {1}: {2}", row.GetValue<string>("ItemCode"), row.GetValue<string>("Place"), row.GetValue<double>("Qty"));
        }
    }
}
