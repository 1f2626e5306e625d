using System.Linq;
using CylaLia.Connection;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.SU
{
    /// The WMS service that warehouse transactions are posted to, on the manufacturing add-on's pick orders (@CT_PF_OPOR, lines @CT_PF_POR1).
    public class WMS
    {
        /// The company session the service works in (Post gives it).
        public WMSConnection Connection { get; set; }

        /// Posts a wmCheck transaction: each entry checks a quantity as picked on its pick order line (WmsLineNum, see SULDHelper.PickLineKey).
        /// An entry with a batch is a picked line of the order (@CT_PF_POR2, its bin in @CT_PF_POR3); the line's picked quantity grows by the
        /// entries without a batch, or by the batch entries when there are none. Error when a line is not open or would get more than planned.
        public PostResult Add(TransactionPost transaction)
        {
            if (transaction.WmsTransType != "wmCheck")
                return PostResult.Failed("Unknown WMS transaction " + transaction.WmsTransType);
            var plain = transaction.Entries.Where(e => string.IsNullOrEmpty(e.BatchNum)).ToList();
            var counted = plain.Count > 0 ? plain : transaction.Entries;
            Connection.StartTransaction();
            try
            {
                foreach (var entry in transaction.Entries)
                {
                    var (docEntry, lineId) = SULDHelper.PickLine(entry.WmsLineNum);
                    var line = Connection.ExecuteList("SELECT L.\"U_PlannedQty\", L.\"U_PickedQty\" FROM \"@CT_PF_POR1\" L JOIN \"@CT_PF_OPOR\" H ON H.\"DocEntry\" = L.\"DocEntry\" "
                        + "WHERE L.\"DocEntry\" = @p0 AND L.\"LineId\" = @p1 AND H.\"U_Status\" = 'O'", Args(docEntry, lineId), out int count).FirstOrDefault();
                    if (line == null)
                        throw new System.Exception("Pick order line " + entry.WmsLineNum + " is not open");
                    if (counted.Contains(entry))
                    {
                        if (line.GetValue<double>("U_PickedQty") + entry.PlannQty > line.GetValue<double>("U_PlannedQty"))
                            throw new System.Exception("Pick order line " + entry.WmsLineNum + " would get more than planned");
                        Connection.ExecuteNonquery("UPDATE \"@CT_PF_POR1\" SET \"U_PickedQty\" = \"U_PickedQty\" + @p0 WHERE \"DocEntry\" = @p1 AND \"LineId\" = @p2", Args(entry.PlannQty, docEntry, lineId));
                    }
                    if (string.IsNullOrEmpty(entry.BatchNum))
                        continue;
                    int picked = Connection.ExecuteScalar<int>("SELECT COALESCE(MAX(\"LineId\"), 0) + 1 FROM \"@CT_PF_POR2\" WHERE \"DocEntry\" = @p0", Args(docEntry));
                    Connection.ExecuteNonquery("INSERT INTO \"@CT_PF_POR2\" (\"DocEntry\", \"LineId\", \"U_LineNum\", \"U_ReqItmLn\", \"U_ItemCode\", \"U_Quantity\", \"U_BnDistNumber\") "
                        + "VALUES (@p0, @p1, @p1, @p2, @p3, @p4, @p5)", Args(docEntry, picked, lineId, entry.ItemCode, entry.PlannQty, entry.BatchNum));
                    if (entry.BinAbsEntry > 0)
                        Connection.ExecuteNonquery("INSERT INTO \"@CT_PF_POR3\" (\"DocEntry\", \"LineId\", \"U_LineNum\", \"U_BinAbsEntry\", \"U_SnAndBnLine\", \"U_Quantity\") "
                            + "SELECT @p0, COALESCE(MAX(\"LineId\"), 0) + 1, COALESCE(MAX(\"LineId\"), 0) + 1, @p1, @p2, @p3 FROM \"@CT_PF_POR3\" WHERE \"DocEntry\" = @p0",
                            Args(docEntry, entry.BinAbsEntry.Value, picked, entry.PlannQty));
                }
                Connection.EndTransaction(BaseLayer.DI.BoWfTransOpt.wf_Commit);
                return new PostResult { Result = ResultType.OK, Code = transaction.Code, Response = "{\"Code\":\"" + transaction.Code + "\"}" };
            }
            catch (System.Exception e)
            {
                if (Connection.InTransaction)
                    Connection.EndTransaction(BaseLayer.DI.BoWfTransOpt.wf_RollBack);
                return PostResult.Failed(e.Message);
            }
        }
    }
}
