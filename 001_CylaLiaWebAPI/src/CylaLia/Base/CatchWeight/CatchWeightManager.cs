using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.CatchWeight
{
    /// Catch-weight items: items whose weight is captured per box; the boxes picked for a pick list line are kept in @CT_WMS_CWPB.
    public class CatchWeightManager
    {
        public static CatchWeightManager Manager { get; } = new CatchWeightManager();

        /// The boxes picked for the pick list line and batch/serial number (Header "Quantity" each); empty when none.
        public List<SimpleBusinessItem> GetPickedBoxForPickAndPack(WMSConnection conn, int pickAbsEntry, int pickLineNum, string distNumber)
        {
            return conn.ExecuteList(@"SELECT ""U_BoxCode"" AS ""BoxCode"", ""U_Quantity"" AS ""Quantity"" FROM ""@CT_WMS_CWPB""
                WHERE ""U_PickEntry"" = @p0 AND ""U_PickLine"" = @p1 AND COALESCE(""U_DistNumber"", '') = @p2 ORDER BY ""U_BoxCode""",
                WMSConnection.Args(pickAbsEntry, pickLineNum, distNumber ?? ""), out int count);
        }

        /// The boxes picked (through pick lists) for the sales order line and batch number.
        public List<SimpleBusinessItem> GetPickedBoxForSalesOrder(WMSConnection conn, int docEntry, int lineNum, string distNumber)
        {
            return conn.ExecuteList(@"SELECT b.""U_BoxCode"" AS ""BoxCode"", b.""U_Quantity"" AS ""Quantity"" FROM ""@CT_WMS_CWPB"" b
                INNER JOIN ""PKL1"" p ON p.""AbsEntry"" = b.""U_PickEntry"" AND p.""PickEntry"" = b.""U_PickLine""
                WHERE p.""OrderEntry"" = @p0 AND p.""OrderLine"" = @p1 AND p.""BaseObject"" = 17 AND COALESCE(b.""U_DistNumber"", '') = @p2 ORDER BY b.""U_BoxCode""",
                WMSConnection.Args(docEntry, lineNum, distNumber ?? ""), out int count);
        }
    }
}
