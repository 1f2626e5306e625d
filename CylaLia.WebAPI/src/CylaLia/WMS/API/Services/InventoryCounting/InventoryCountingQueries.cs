using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Queries of the WMS stock countings about storage units: on an open counting, and their content.
    public class InventoryCountingQueries
    {
        private readonly bool isHana;

        public InventoryCountingQueries(bool isHana) { this.isHana = isHana; }

        /// Whether the unit is on a counting still in process (@CT_WMS_OSCH U_Status I).
        public bool SUExistsInStockCounting(string token, string suCode) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_SCH1\" T0 INNER JOIN \"@CT_WMS_OSCH\" T1 ON T1.\"Code\" = T0.\"U_Code\" "
                + "WHERE T0.\"U_ItemType\" = 'SU' AND T0.\"U_SUCode\" = @p0 AND T1.\"U_Status\" = 'I'", WMSConnection.Args(suCode)) > 0;

        /// The code of the unit of that SSCC.
        public string GetSUFromSSCC(string token, string sscc) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<string>("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_SSCC\" = @p0", WMSConnection.Args(sscc));

        /// 1 while the counting is in process, else 0.
        public int GetStockCountingOpenHeadersCount(string token, string code) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_OSCH\" WHERE \"Code\" = @p0 AND \"U_Status\" = 'I'", WMSConnection.Args(code));

        /// The content lines of the unit of that code (@CT_WMS_OSTU U_Code).
        public List<SUContent> GetSUContent(string token, string suCode) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteList("SELECT T1.\"U_ItemType\", T1.\"U_ItemCode\", T1.\"U_ManageType\", T1.\"U_DistNumber\", T1.\"U_Quantity\" FROM \"@CT_WMS_OSTU\" T0 "
                + "INNER JOIN \"@CT_WMS_STU1\" T1 ON T1.\"Code\" = T0.\"Code\" WHERE T0.\"U_Code\" = @p0 ORDER BY T1.\"LineId\"", WMSConnection.Args(suCode), out int _)
            .Select(r => new SUContent { ItemType = r.GetValue("U_ItemType", "IT"), ItemCode = r.GetValue<string>("U_ItemCode"), ManageType = r.GetValue("U_ManageType", "N"),
                DistNumber = r.GetValue<string>("U_DistNumber"), Quantity = r.GetValue<decimal>("U_Quantity") }).ToList();
    }
}
