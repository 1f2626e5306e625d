using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Models.SAP.ProductionOrders
{
    /// A production order's batches, serial numbers and lots (batches totalled) in the bins of its components' warehouses, one row
    /// per bin and number: BinAbsEntry, ItemCode, LineId (the number's AbsEntry), DistNumber (LotNumber for lots), Quantity on hand.
    public class SAPProductionOrder
    {
        private const string Query = @"SELECT Q.""BinAbs"" AS ""BinAbsEntry"", Q.""ItemCode"", N.""AbsEntry"" AS ""LineId"", N.""DistNumber"" AS ""{0}"", SUM(Q.""OnHandQty"") AS ""Quantity""
FROM ""{1}"" Q INNER JOIN ""{2}"" N ON N.""AbsEntry"" = Q.""SnBMDAbs""
WHERE Q.""OnHandQty"" > 0 AND EXISTS (SELECT 1 FROM ""WOR1"" L WHERE L.""DocEntry"" = @p0 AND L.""IssueType"" = 'M' AND L.""ItemCode"" = Q.""ItemCode"" AND L.""wareHouse"" = Q.""WhsCode"")
GROUP BY Q.""BinAbs"", Q.""ItemCode"", N.""AbsEntry"", N.""DistNumber""
ORDER BY Q.""BinAbs"", Q.""ItemCode"", N.""DistNumber""";

        public SAPProductionOrder(WMSConnection conn, int docEntry)
        {
            SubBusinessItemContainerCollection Rows(string number, string stock, string numbers) => new SubBusinessItemContainerCollection(
                conn.ExecuteList(string.Format(Query, number, stock, numbers), WMSConnection.Args(docEntry), out _).Select(CylaLia.Base.Tools.BusinessItemTools.CreateSubBusinessItemContainerCopy));
            SAPBatches = Rows("DistNumber", "OBBQ", "OBTN");
            SAPSerials = Rows("DistNumber", "OSBQ", "OSRN");
            SAPLotes = Rows("LotNumber", "OBBQ", "OBTN");
        }

        public SubBusinessItemContainerCollection SAPBatches { get; }
        public SubBusinessItemContainerCollection SAPSerials { get; }
        public SubBusinessItemContainerCollection SAPLotes { get; }
    }
}
