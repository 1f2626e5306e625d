using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools.Extensions
{
    /// Item master data look-ups on the company database (OITM, its unit-of-measure groups and barcodes).
    public static class ItemsExtensions
    {
        public static bool ItemExists(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode)) > 0;

        public static bool IsItemActive(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode) + " AND \"validFor\" = 'Y' AND \"frozenFor\" = 'N'") > 0;

        public static bool IsInventoryItem(this WMSConnection conn, string itemCode) => Flag(conn, itemCode, "InvntItem");

        public static bool IsSerializedItem(this WMSConnection conn, string itemCode) => Flag(conn, itemCode, "ManSerNum");

        /// Catch-weight items are batch items marked U_CTCatchWeight.
        public static bool IsCatchWeightItem(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode) + " AND \"U_CTCatchWeight\" = 'Y' AND \"ManBtchNum\" = 'Y'") > 0;

        /// "B" for batch, "S" for serial, "N" for items managed by neither.
        public static string GetManageType(this WMSConnection conn, string itemCode) =>
            Flag(conn, itemCode, "ManBtchNum") ? "B" : Flag(conn, itemCode, "ManSerNum") ? "S" : "N";

        /// Whether serial numbers are managed on release only (not on every transaction).
        public static bool GetManageSerialMethodOnReleaseOnly(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<string>("SELECT \"MngMethod\" FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode) + " AND \"ManSerNum\" = 'Y'") == "R";

        public static string GetInventoryUoM(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<string>("SELECT \"InvntryUom\" FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode));

        public static int GetItemUomGroupEntry(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT \"UgpEntry\" FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode));

        public static SimpleBusinessItem GetItemDetails(this WMSConnection conn, string itemCode) =>
            conn.ExecuteMultiFieldQuery("SELECT \"ItemCode\", \"ItemName\", \"CodeBars\", \"InvntryUom\", \"UgpEntry\", \"ManBtchNum\", \"ManSerNum\", \"InvntItem\" FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode));

        /// The item code named by a scan: the item code itself or a barcode of the item (its main barcode or a unit-of-measure barcode).
        public static string GetItemCode(this WMSConnection conn, string scanned, string cardCode = "") =>
            conn.ExecuteScalar<string>("SELECT \"ItemCode\" FROM \"OITM\" WHERE \"ItemCode\" = " + L(scanned) + " OR \"CodeBars\" = " + L(scanned)
                + " UNION SELECT \"ItemCode\" FROM \"OBCD\" WHERE \"BcdCode\" = " + L(scanned));

        /// The unit of measure whose barcode was scanned for the item; null when the barcode is no unit barcode of it.
        public static string GetItemUomCodeFromUomBarcode(this WMSConnection conn, string itemCode, string barcode, int uomGroupEntry) =>
            conn.ExecuteScalar<string>("SELECT T1.\"UomCode\" FROM \"OBCD\" T0 INNER JOIN \"OUOM\" T1 ON T0.\"UomEntry\" = T1.\"UomEntry\" WHERE T0.\"ItemCode\" = " + L(itemCode) + " AND T0.\"BcdCode\" = " + L(barcode));

        /// The base quantity of the unit whose barcode was scanned (0 when the barcode is no unit barcode of the item).
        public static double GetItemDefaultQtyFromUomBarcode(this WMSConnection conn, string itemCode, string barcode, int uomGroupEntry) =>
            conn.ExecuteScalar<double>("SELECT T1.\"BaseQty\" / T1.\"AltQty\" FROM \"OBCD\" T0 INNER JOIN \"UGP1\" T1 ON T1.\"UomEntry\" = T0.\"UomEntry\" AND T1.\"UgpEntry\" = " + uomGroupEntry
                + " WHERE T0.\"ItemCode\" = " + L(itemCode) + " AND T0.\"BcdCode\" = " + L(barcode));

        private static bool Flag(WMSConnection conn, string itemCode, string column) =>
            conn.ExecuteScalar<string>("SELECT \"" + column + "\" FROM \"OITM\" WHERE \"ItemCode\" = " + L(itemCode)) == "Y";

        private static string L(string text) => "'" + (text ?? "").Replace("'", "''") + "'";
    }
}
