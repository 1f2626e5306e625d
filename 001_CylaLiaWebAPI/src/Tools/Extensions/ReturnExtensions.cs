using CylaLia.Connection;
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
    }
}
