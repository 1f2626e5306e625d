// Stand-in for the manufacturing add-on (ProcessForce, not to be had): the work the WMS asks of it, done on the company database
// through the ERP stand-in (its tables @CT_PF_* sit beside the ERP's).
using System.Collections.Generic;
using SAPbobsCOM;

namespace CylaLia.ProcessForce.AddOn
{
    public class ProcessForceAddOn
    {
        private readonly Company company;

        public ProcessForceAddOn(Company company) { this.company = company; }

        /// Gives every batch the document brought in (its inventory log OITL/ITL1) its additional batch details (@CT_PF_OABT), once per batch.
        public void GenerateAdditionalBatchDetails(int docEntry, int objectType) => Run(
            "INSERT INTO \"@CT_PF_OABT\" (\"DocEntry\", \"Code\", \"U_ItemCode\", \"U_DistNumber\") " +
            "SELECT N.\"Next\" + ROW_NUMBER() OVER (ORDER BY B.\"AbsEntry\"), CAST(N.\"Next\" + ROW_NUMBER() OVER (ORDER BY B.\"AbsEntry\") AS VARCHAR(50)), B.\"ItemCode\", B.\"DistNumber\" " +
            "FROM \"OBTN\" B CROSS JOIN (SELECT COALESCE(MAX(\"DocEntry\"), 0) AS \"Next\" FROM \"@CT_PF_OABT\") N " +
            "WHERE B.\"AbsEntry\" IN (SELECT I.\"MdAbsEntry\" FROM \"OITL\" L INNER JOIN \"ITL1\" I ON I.\"LogEntry\" = L.\"LogEntry\" WHERE L.\"DocEntry\" = @doc AND L.\"DocType\" = @type AND L.\"DocQty\" > 0) " +
            "AND NOT EXISTS (SELECT 1 FROM \"@CT_PF_OABT\" A WHERE A.\"U_ItemCode\" = B.\"ItemCode\" AND A.\"U_DistNumber\" = B.\"DistNumber\")",
            new Dictionary<string, object> { ["doc"] = docEntry, ["type"] = objectType });

        /// The item's next serial number: its code and the next free sequence, e.g. "ITEM-0003".
        public string GenerateSerial(string itemCode, string classification, out string id, out string error)
        {
            var rs = Run("SELECT COUNT(*) FROM \"OSRN\" WHERE \"ItemCode\" = @item", new Dictionary<string, object> { ["item"] = itemCode });
            id = itemCode + "-" + (System.Convert.ToInt32(rs.Fields.Item(0).Value) + 1).ToString("0000");
            error = "";
            return id;
        }

        private Recordset Run(string sql, IDictionary<string, object> parameters)
        {
            var rs = (Recordset)company.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery(sql, parameters);
            return rs;
        }
    }
}
