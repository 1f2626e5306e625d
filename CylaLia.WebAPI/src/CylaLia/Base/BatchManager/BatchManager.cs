/*
 * Decides whether a scanned batch needs confirming because an older batch of the same item with
 * stock comes first. CheckBatchQueue loads BatchManagerModel for the transaction filter and reads
 * the on/off switch. It then queries the oldest batch in stock in the warehouse, or in the bin
 * when a location is given. It returns an empty message, letting the scan go on, or a Yes/No
 * confirmation whose answer comes back as ignoreQuestion.
 */
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;

namespace CylaLia.Base.BatchManager
{
    /// The batch queue: with the manager on (ManagerBatchQueueManagerEnable) for a transaction, the first batch in (oldest receipt) with stock goes first.
    public class BatchManager
    {
        public static BatchManager Manager { get; } = new BatchManager();

        public BatchQuery BatchQuery { get; } = new BatchQuery();

        /// A question when another batch of the item is first in the queue of the warehouse (or bin location), unless already answered (ignoreQuestion).
        public BatchManagerMessage CheckBatchQueue(WMSConnection conn, object main, BusinessItem detail, TransactionWMS transaction, string itemCode, string batch, bool ignoreQuestion,
            string whsCode, string location = "")
        {
            var model = new BatchManagerModel(conn);
            // Any one of three cases skips the check: the user already answered, the manager is
            // off, or the transaction is neither covered by AllTransaction nor listed, by its
            // ToString name, in ListEnableTransaction.
            if (ignoreQuestion || !conn.Config().ReadBoolValue("ManagerBatchQueueManagerEnable") || !(model.DefaultSettings.AllTransaction || model.ListEnableTransaction.Contains(transaction.ToString())))
                return new BatchManagerMessage();
            // Oldest first: ordered by receipt date (InDate), with ties broken by AbsEntry.
            // Without a location, warehouse stock (OBTQ.Quantity) counts; with one, only stock in
            // that bin (OBBQ.OnHandQty) does.
            string first = string.IsNullOrEmpty(location)
                ? conn.ExecuteScalar<string>("SELECT T0.\"DistNumber\" FROM \"OBTN\" T0 INNER JOIN \"OBTQ\" T1 ON T0.\"AbsEntry\" = T1.\"MdAbsEntry\" WHERE T1.\"ItemCode\" = @p0 AND T1.\"WhsCode\" = @p1 AND T1.\"Quantity\" > 0 ORDER BY T0.\"InDate\", T0.\"AbsEntry\"", WMSConnection.Args(itemCode, whsCode))
                : conn.ExecuteScalar<string>("SELECT T0.\"DistNumber\" FROM \"OBTN\" T0 INNER JOIN \"OBBQ\" T1 ON T0.\"AbsEntry\" = T1.\"SnBMDAbs\" INNER JOIN \"OBIN\" T2 ON T2.\"AbsEntry\" = T1.\"BinAbs\" WHERE T1.\"ItemCode\" = @p0 AND T1.\"WhsCode\" = @p1 AND T2.\"BinCode\" = @p2 AND T1.\"OnHandQty\" > 0 ORDER BY T0.\"InDate\", T0.\"AbsEntry\"", WMSConnection.Args(itemCode, whsCode, location));
            // There is no question when no batch is in stock or the scanned batch is the first.
            // Example: B1 (older) and B2 are in stock; scanning B2 asks about B1, while scanning
            // B1 passes.
            if (string.IsNullOrEmpty(first) || first == batch) return new BatchManagerMessage();
            var translator = conn.Translator();
            return new BatchManagerMessage
            {
                StatusReturnMessage = true,
                MessageReturn = ResponseTools.GetConfirmationResponse(string.Format(translator.Translate("Batch {0} is first in the queue. Take batch {1}?"), first, batch), translator.Translate("Yes"), translator.Translate("No"), "ignoreQuestion")
            };
        }
    }
}
