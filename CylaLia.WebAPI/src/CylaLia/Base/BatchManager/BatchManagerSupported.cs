/*
 * Lists the five transactions the batch queue manager supports, each paired with a display label.
 * BatchManagerModel reads and saves one warehouse list per entry.
 */
using System.Collections.Generic;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.BatchManager
{
    /// The transactions whose batches the batch queue manager can copy.
    public class BatchManagerSupported
    {
        public static BatchManagerSupported Manager { get; } = new BatchManagerSupported();

        /// <summary>
        /// Each read builds a new list, so a caller changing it affects no one else.
        /// </summary>
        public List<KeyValuePair<TransactionWMS, string>> ListSupportedTransaction => new List<KeyValuePair<TransactionWMS, string>>
        {
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsReceiptPO, "Goods Receipt PO"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsReceipt, "Goods Receipt"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.InventoryTransfer, "Inventory Transfer"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.SAPProductionReceipt, "SAP Production Receipt"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickReceipt, "PF Pick Receipt")
        };
    }
}
