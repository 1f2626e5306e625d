using System;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Tools
{
    /// The most an outgoing line may take: its open quantity, but no more than the warehouse's stock not committed to other documents.
    public static class CommitedQuantitiesAndReservedTools
    {
        private static readonly TransactionWMS[] outgoing = { TransactionWMS.Delivery, TransactionWMS.PickAndPack, TransactionWMS.PickList, TransactionWMS.GoodsIssue, TransactionWMS.InventoryTransfer };

        /// null for incoming transactions (no limit from stock).
        public static double? SetMaximumAndOpenQty(SubBusinessItem line, WMSConnection conn, TransactionWMS transaction)
        {
            if (!outgoing.Contains(transaction)) return null;
            double open = line["OpenQty"] is object o ? Convert.ToDouble(o) : 0;
            var stock = conn.ExecuteMultiFieldQuery("SELECT \"OnHand\", \"IsCommited\" FROM \"OITW\" WHERE \"ItemCode\" = @p0 AND \"WhsCode\" = @p1",
                Args((string)line["ItemCode"], (string)line["WhsCode"]));
            double free = stock.GetValue<double>("OnHand") - stock.GetValue<double>("IsCommited") + open;
            return Math.Max(0, Math.Min(open, free));
        }
    }
}
