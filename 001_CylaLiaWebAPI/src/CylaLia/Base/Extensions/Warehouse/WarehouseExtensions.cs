using CylaLia.Connection;

namespace CylaLia.Base.Extensions.Warehouse
{
    /// Warehouse and bin location look-ups on the company database (codes match the bin code or its barcode).
    public static class WarehouseExtensions
    {
        public static bool BinEnabled(this WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<string>("SELECT \"BinActivat\" FROM \"OWHS\" WHERE \"WhsCode\" = " + Literal(whsCode)) == "Y";

        public static bool IsWarehouse(this WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OWHS\" WHERE \"WhsCode\" = " + Literal(whsCode)) > 0;

        public static string BinCode(this WMSConnection conn, int binAbs) =>
            conn.ExecuteScalar<string>("SELECT \"BinCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = " + binAbs);

        /// The bin code of a bin given by code or barcode (in the warehouse, when one is given).
        public static string BinCode(this WMSConnection conn, string binCodeOrBarcode, string whsCode) =>
            conn.ExecuteScalar<string>("SELECT \"BinCode\" FROM \"OBIN\" WHERE " + BinWhere(binCodeOrBarcode, whsCode));

        /// The AbsEntry of a bin given by code or barcode (in the warehouse, when one is given); 0 when there is none.
        public static int BinAbsEntry(this WMSConnection conn, string binCodeOrBarcode, string whsCode = "") =>
            conn.ExecuteScalar<int>("SELECT \"AbsEntry\" FROM \"OBIN\" WHERE " + BinWhere(binCodeOrBarcode, whsCode));

        public static bool IsBin(this WMSConnection conn, string binCodeOrBarcode, string whsCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBIN\" WHERE " + BinWhere(binCodeOrBarcode, whsCode)) > 0;

        public static bool IsBinCode(this WMSConnection conn, string binCode, string whsCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBIN\" WHERE \"BinCode\" = " + Literal(binCode) + WhsFilter(whsCode)) > 0;

        public static bool BinCodeBelongWhs(this WMSConnection conn, string binCode, string whsCode) =>
            !string.IsNullOrEmpty(whsCode) && conn.IsBinCode(binCode, whsCode);

        public static string WhsCodeFromBin(this WMSConnection conn, string binCodeOrBarcode) =>
            conn.ExecuteScalar<string>("SELECT \"WhsCode\" FROM \"OBIN\" WHERE " + BinWhere(binCodeOrBarcode, ""));

        public static string WhsCodeFromBin(this WMSConnection conn, int binAbs) =>
            conn.ExecuteScalar<string>("SELECT \"WhsCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = " + binAbs);

        /// The warehouse named by a warehouse code, a bin code or a bin barcode.
        public static string WhsCodeFromBinOrBarOrWhsCode(this WMSConnection conn, string code) =>
            conn.IsWarehouse(code) ? conn.ExecuteScalar<string>("SELECT \"WhsCode\" FROM \"OWHS\" WHERE \"WhsCode\" = " + Literal(code)) : conn.WhsCodeFromBin(code);

        public static int DefaultBinAbsForWarehouse(this WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT \"DftBinAbs\" FROM \"OWHS\" WHERE \"WhsCode\" = " + Literal(whsCode));

        /// Whether the company blocks stock from going negative (company setting "Block Negative Inventory By").
        public static bool IsBlockNegativeInventoryBy(this WMSConnection conn) =>
            conn.ExecuteScalar<string>("SELECT \"BlockNegInv\" FROM \"OADM\"") == "Y";

        /// Whether a batch of that number exists (of the item, when one is given).
        public static bool IsBatchNumber(this WMSConnection conn, string distNumber, string itemCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBTN\" WHERE \"DistNumber\" = " + Literal(distNumber) + (string.IsNullOrEmpty(itemCode) ? "" : " AND \"ItemCode\" = " + Literal(itemCode))) > 0;

        public static bool IsSerialNumber(this WMSConnection conn, string distNumber, string itemCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OSRN\" WHERE \"DistNumber\" = " + Literal(distNumber) + (string.IsNullOrEmpty(itemCode) ? "" : " AND \"ItemCode\" = " + Literal(itemCode))) > 0;

        private static string BinWhere(string code, string whsCode) =>
            "(\"BinCode\" = " + Literal(code) + " OR \"BarCode\" = " + Literal(code) + ")" + WhsFilter(whsCode);

        private static string WhsFilter(string whsCode) => string.IsNullOrEmpty(whsCode) ? "" : " AND \"WhsCode\" = " + Literal(whsCode);

        private static string Literal(string text) => "'" + (text ?? "").Replace("'", "''") + "'";
    }
}
