using CylaLia.Connection;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.BatchManager
{
    /// SQL conditions on batches that the batch lists of the transactions add.
    public class BatchQuery
    {
        /// The condition that keeps the batches a transaction may take: released ones (status 0), on the batch table of the alias.
        public string PreparingQueryShowBatchWithStatus(WMSConnection conn, TransactionWMS transaction, string nameOfTable = "T0") => "\"" + nameOfTable + "\".\"Status\" = '0'";

        /// With revision-based picking: " AND " the condition keeping the item's batches of that revision (the manufacturing add-on's
        /// batch details, @CT_PF_OABT), to append to the batch list's conditions; "" without a revision.
        public string PreparingQueryRevisionPickingBasedOnBaseDoc(WMSConnection conn, string itemCode, string revision, string nameOfTable = "T0") =>
            string.IsNullOrEmpty(revision) ? "" : " AND \"" + nameOfTable + "\".\"DistNumber\" IN (SELECT \"U_DistNumber\" FROM \"@CT_PF_OABT\" WHERE \"U_ItemCode\" = '"
                + (itemCode ?? "").Replace("'", "''") + "' AND \"U_Revision\" = '" + revision.Replace("'", "''") + "')";
    }
}
