using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Tools.Extensions
{
    /// What a customer holds of a batch or serial number and may return: delivered to it (deliveries, object 15) less returned (returns, 16).
    public static class ReturnExtensions
    {
        private static double Sum(WMSConnection conn, string table, string column, string header, int objType, string itemCode, string cardCode, string number) =>
            conn.ExecuteScalar<double>($@"SELECT COALESCE(SUM(T0.""Quantity""), 0) FROM ""{table}"" T0 INNER JOIN ""{header}"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
WHERE T0.""BaseType"" = {objType} AND T1.""CardCode"" = @p1 AND T0.""ItemCode"" = @p0 AND T0.""{column}"" = @p2", Args(itemCode, cardCode, number));

        private static double Held(WMSConnection conn, string table, string column, string itemCode, string cardCode, string number) =>
            Sum(conn, table, column, "ODLN", 15, itemCode, cardCode, number) - Sum(conn, table, column, "ORDN", 16, itemCode, cardCode, number);

        public static double ReturnAvailableBatchOnHandQTy(this WMSConnection conn, string itemCode, string cardCode, string distNumber) =>
            Held(conn, "IBT1", "BatchNum", itemCode, cardCode, distNumber);

        public static double ReturnAvailableSerialOnHandQTy(this WMSConnection conn, string itemCode, string cardCode, string serialNumber) =>
            Held(conn, "SRI1", "IntrSerial", itemCode, cardCode, serialNumber);

        /// The batch's stock in the bin or warehouse, what storage units hold there included (their stock is the bin's).
        public static double BatchOnHandQuantityForBinsWithSU(this WMSConnection conn, TransactionWMS transaction, string distNumber, string itemCode, int binAbs, double qtyToAdd = 1) =>
            conn.BatchOnHandQuantityForBin(transaction, distNumber, itemCode, binAbs, qtyToAdd);

        public static double BatchOnHandQuantityForWhsWithSU(this WMSConnection conn, TransactionWMS transaction, string distNumber, string itemCode, string whsCode, double qtyToAdd = 1) =>
            conn.BatchOnHandQuantityForWhs(transaction, distNumber, itemCode, whsCode, qtyToAdd);

        /// The one bin of the warehouse that holds the batch; -1 when none or several do.
        public static int BatchSingleBinLocationOnWhs(this WMSConnection conn, string whsCode, string itemCode, string distNumber) =>
            conn.GetIsOneBinAbsBatchNumber(itemCode, distNumber, whsCode);
    }
}
