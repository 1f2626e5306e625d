/*
 * Builds, per connection, the list of transactions offered to the semaphore by filtering a fixed
 * table of transaction codes and display names on whether PF is installed. Each call to Manager
 * builds a new instance, so only the static table is shared between connections.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Documents;

namespace CylaLia.Tools.SemaphorManager
{
    /// The transactions of a company that the semaphore can lock (chosen ones are kept in the option ManagerSemaphorTransactions).
    public class SemaphorManager
    {
        /// <summary>
        /// The list keeps this order, and the filter reads the descriptions, so the "SAP" and "PF"
        /// text in them decides which entries survive.
        /// </summary>
        private static readonly KeyValuePair<TransactionWMS, string>[] All =
        {
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsReceiptPO, "Goods Receipt PO"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsReceipt, "Goods Receipt"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.GoodsIssue, "Goods Issue"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.InventoryTransfer, "Inventory Transfer"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.InventoryTransferRequest, "Inventory Transfer Request"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.Delivery, "Delivery"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickList, "Pick List"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickAndPack, "Pick and Pack"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.StockCounting, "Stock Counting"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.Return, "Return"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.ReturnPO, "Return PO"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.SAPProductionIssue, "SAP Production Issue"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.SAPProductionReceipt, "SAP Production Receipt"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickOrder, "PF Pick Order"),
            new KeyValuePair<TransactionWMS, string>(TransactionWMS.PickReceipt, "PF Pick Receipt")
        };

        private SemaphorManager(bool pfInstalled)
        {
            // Contains is case-sensitive: with PF installed the two "SAP Production" entries drop,
            // otherwise "PF Pick Order" and "PF Pick Receipt" do, leaving 13 of 15 either way.
            SemaphorTransactions = All.Where(t => pfInstalled ? !t.Value.Contains("SAP") : !t.Value.Contains("PF"))
                .Select(t => new SemaphorTransaction { Name = t.Key, Description = t.Value }).ToList();
        }

        /// <summary>
        /// Filled once by the constructor; it is a List that callers can still change.
        /// </summary>
        public List<SemaphorTransaction> SemaphorTransactions { get; }

        public static SemaphorManager Manager(WMSConnection conn) => new SemaphorManager(conn.IsPFInstalled);
    }
}
