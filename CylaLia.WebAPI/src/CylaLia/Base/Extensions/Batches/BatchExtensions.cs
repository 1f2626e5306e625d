using CylaLia.Connection;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.Extensions.Batches
{
    public static class BatchExtensions
    {
        /// Whether the batch lists show the batches allocated by the manufacturing add-on's pick orders (its pick order and issue transactions).
        public static bool DisplayBatchAllocatedFromPFPickOrderQuery(this WMSConnection conn, TransactionWMS transactionWMS) =>
            conn.IsPFInstalled && (transactionWMS == TransactionWMS.PickOrder || transactionWMS == TransactionWMS.ProductionIssue);
    }
}
