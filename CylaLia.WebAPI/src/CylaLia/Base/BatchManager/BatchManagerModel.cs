/*
 * Loads and saves the batch queue manager's settings through the connection's configuration: two
 * default switches, the enabled transaction names, and one warehouse list per supported
 * transaction. The constructor reads everything once. Setters change only memory until Save writes
 * each key back and then calls SaveConfig. Lists are stored as ';'-joined strings.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;

namespace CylaLia.Base.BatchManager
{
    /// The batch queue manager's settings of a company, kept in its custom configuration.
    public class BatchManagerModel
    {
        private readonly WMSConnection conn;
        /// <summary>
        /// After construction this holds a list for every transaction in BatchManagerSupported.
        /// SetWarehouses can add others, and Save writes every entry present.
        /// </summary>
        private readonly Dictionary<TransactionWMS, List<string>> warehouses = new Dictionary<TransactionWMS, List<string>>();

        public BatchManagerModel(WMSConnection conn)
        {
            this.conn = conn;
            var config = conn.Config();
            DefaultSettings = new BatchManagerDefaultSettings { AllTransaction = config.ReadBoolValue("BatchManagerAllTransaction"), CopyAllWhsAndBin = config.ReadBoolValue("BatchManagerCopyAllWhsAndBin") };
            ListEnableTransaction = Split(config.ReadValue("BatchManagerTransactions"));
            foreach (var t in BatchManagerSupported.Manager.ListSupportedTransaction)
                warehouses[t.Key] = Split(config.ReadValue(WarehousesKey(t.Key)));
        }

        public BatchManagerDefaultSettings DefaultSettings { get; set; }

        /// The names of the transactions the manager works for (when not AllTransaction).
        public List<string> ListEnableTransaction { get; set; }

        /// The warehouses whose batches the queue copies for the transaction.
        public List<string> GetWarehouses(TransactionWMS transaction) => warehouses.TryGetValue(transaction, out var list) ? list : new List<string>();

        /// <summary>
        /// A null list is kept as an empty list, so Save's Join never sees null.
        /// </summary>
        public void SetWarehouses(TransactionWMS transaction, List<string> whsCodes) => warehouses[transaction] = whsCodes ?? new List<string>();

        public void Save()
        {
            conn.SetConfig("BatchManagerAllTransaction", DefaultSettings.AllTransaction.ToString());
            conn.SetConfig("BatchManagerCopyAllWhsAndBin", DefaultSettings.CopyAllWhsAndBin.ToString());
            // A null list is saved as an empty string.
            conn.SetConfig("BatchManagerTransactions", string.Join(";", ListEnableTransaction ?? new List<string>()));
            foreach (var w in warehouses)
                conn.SetConfig(WarehousesKey(w.Key), string.Join(";", w.Value));
            conn.SaveConfig();
        }

        /// <summary>
        /// One key per transaction, by its enum name, e.g. BatchManagerWarehouses_GoodsReceipt.
        /// </summary>
        private static string WarehousesKey(TransactionWMS transaction) => "BatchManagerWarehouses_" + transaction;

        /// <summary>
        /// Empty segments are dropped, so "A;;B;" gives [A, B] and "" gives an empty list.
        /// </summary>
        private static List<string> Split(string value) => value.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
