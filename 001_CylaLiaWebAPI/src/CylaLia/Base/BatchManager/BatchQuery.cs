using CylaLia.Connection;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.BatchManager
{
    /// SQL conditions on batches that the batch lists of the transactions add.
    public class BatchQuery
    {
        /// The condition that keeps the batches a transaction may take: released ones (status 0), on the batch table of the alias.
        public string PreparingQueryShowBatchWithStatus(WMSConnection conn, TransactionWMS transaction, string alias = "T0") => "\"" + alias + "\".\"Status\" = '0'";
    }
}
