/*
 * Stores and runs one SQL query for each pair of transaction and dimension, kept in the
 * connection's configuration, that yields a document line's default project or dimension value.
 * Each pair maps to one configuration key: SaveSQLValue writes the SQL under it and GetSQLValue
 * reads it back. ReadDimensionValue fills the line's values into that SQL and runs it as a scalar
 * query.
 */
using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.SQL;

namespace CylaLia.Base.Dimensions
{
    /// The SQL per transaction and dimension that gives a document line's default project or dimension, kept in the custom configuration.
    public class DimensionsManager
    {
        public static DimensionsManager Manager { get; } = new DimensionsManager();

        /// <summary>
        /// A new list is built on every read: the nine transactions that can carry dimension SQL,
        /// each paired with the label shown for it.
        /// </summary>
        public List<KeyValuePair<TransactionWMS, string>> ListTransaction => new List<KeyValuePair<TransactionWMS, string>>
        {
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsReceiptPO, "Goods Receipt PO"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsReceipt, "Goods Receipt"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsIssue, "Goods Issue"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.InventoryTransfer, "Inventory Transfer"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.Pick, "Delivery (Pick)"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickListReceipt, "Pick List Receipt"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.VendorReturns, "Vendor Returns"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.CustomerReturns, "Customer Returns"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.ProductionReceipt, "Production Receipt")
        };

        /// <summary>
        /// For example, GoodsIssue with Dimension2 gives the key Dimensions_GoodsIssue_Dimension2,
        /// so each pair has its own setting.
        /// </summary>
        private static string Key(TransactionWMS transaction, DimensionsTypeEnum type) => "Dimensions_" + transaction + "_" + type;

        public string GetSQLValue(WMSConnection conn, TransactionWMS transaction, DimensionsTypeEnum type) => conn.Config().ReadValue(Key(transaction, type));

        /// The value the dimension's SQL gives for the line (its values filled in), null when no SQL is set.
        public string ReadDimensionValue(WMSConnection conn, object line, TransactionWMS transaction, DimensionsTypeEnum type)
        {
            var sql = GetSQLValue(conn, transaction, type);
            // Blank or whitespace-only SQL means the line has no default, so no query runs and
            // null is returned.
            return sql.Trim().Length == 0 ? null : conn.ExecuteScalar<string>(SQLTools.Manager.GetSQLQuery(conn, sql, line));
        }

        public void SaveSQLValue(WMSConnection conn, TransactionWMS transaction, DimensionsTypeEnum type, string sql)
        {
            // The value is first set on the connection's configuration, and then SaveConfig writes
            // that configuration out.
            conn.SetConfig(Key(transaction, type), sql);
            conn.SaveConfig();
        }
    }
}
