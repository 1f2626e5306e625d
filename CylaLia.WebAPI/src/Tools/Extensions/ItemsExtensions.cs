using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Tools.Extensions
{
    /// Item master data look-ups on the company database (OITM, its unit-of-measure groups and barcodes).
    public static partial class ItemsExtensions
    {
        public static bool IsItemActive(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE \"ItemCode\" = @p0 AND \"validFor\" = 'Y' AND \"frozenFor\" = 'N'", Args(itemCode)) > 0;

        public static bool IsInventoryItem(this WMSConnection conn, string itemCode) => Flag(conn, itemCode, "InvntItem");

        /// Warehouse items are the inventory items (kept in stock).
        public static bool IsWarehouseItem(this WMSConnection conn, string itemCode) => Flag(conn, itemCode, "InvntItem");

        public static bool IsSerializedItem(this WMSConnection conn, string itemCode) => Flag(conn, itemCode, "ManSerNum");

        /// Catch-weight items are batch items marked U_CTCatchWeight.
        public static bool IsCatchWeightItem(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE \"ItemCode\" = @p0 AND \"U_CTCatchWeight\" = 'Y' AND \"ManBtchNum\" = 'Y'", Args(itemCode)) > 0;

        /// "B" for batch, "S" for serial, "N" for items managed by neither.
        public static string GetManageType(this WMSConnection conn, string itemCode) =>
            Flag(conn, itemCode, "ManBtchNum") ? "B" : Flag(conn, itemCode, "ManSerNum") ? "S" : "N";

        /// The WMS names of the management types: "BN" batch, "SN" serial, "N" neither.
        public static string GetManageTypeWMS(this WMSConnection conn, string itemCode)
        {
            var type = conn.GetManageType(itemCode);
            return type == "N" ? type : type + "N";
        }

        /// The serial management method: "A" on every transaction, "R" on release only.
        public static string GetManageMethod(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<string>("SELECT \"MngMethod\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode));

        /// Whether serial numbers are managed on release only (not on every transaction).
        public static bool GetManageSerialMethodOnReleaseOnly(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<string>("SELECT \"MngMethod\" FROM \"OITM\" WHERE \"ItemCode\" = @p0 AND \"ManSerNum\" = 'Y'", Args(itemCode)) == "R";

        /// The item's issue method (OITM.IssuePriBy: 0 manual, 1 backflush).
        public static int GetIssuePriBy(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT \"IssuePriBy\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode));

        /// The serial number record (OSRN.AbsEntry) of the item's system number, 0 when none.
        public static int GetAbsEntryForItemSysNumber(this WMSConnection conn, string itemCode, int sysNumber) =>
            conn.ExecuteScalar<int>("SELECT \"AbsEntry\" FROM \"OSRN\" WHERE \"ItemCode\" = @p0 AND \"SysNumber\" = @p1", Args(itemCode, sysNumber));

        public static string GetInventoryUoM(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<string>("SELECT \"InvntryUom\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode));

        /// The inventory unit of a catch-weight item (empty for other items).
        public static string GetCatchWeightInventoryUoM(this WMSConnection conn, string itemCode) =>
            conn.IsCatchWeightItem(itemCode) ? conn.GetInventoryUoM(itemCode) : "";

        public static int GetItemUomGroupEntry(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT \"UgpEntry\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode));

        public static string GetUomCodeByUomEntry(this WMSConnection conn, int uomEntry) =>
            conn.ExecuteScalar<string>("SELECT \"UomCode\" FROM \"OUOM\" WHERE \"UomEntry\" = @p0", Args(uomEntry)) ?? "";

        public static int GetUomEntryByUomCode(this WMSConnection conn, string uomCode) =>
            conn.ExecuteScalar<int>("SELECT \"UomEntry\" FROM \"OUOM\" WHERE \"UomCode\" = @p0", Args(uomCode));

        /// The base quantity of one unit of the item's unit-of-measure group (1 when the unit is not in it).
        public static double GetItemBaseQtyCodeFromUom(this WMSConnection conn, string itemCode, string uomCode)
        {
            var qty = conn.ExecuteScalar<double>("SELECT T1.\"BaseQty\" / T1.\"AltQty\" FROM \"OITM\" T0 INNER JOIN \"UGP1\" T1 ON T1.\"UgpEntry\" = T0.\"UgpEntry\" "
                + "INNER JOIN \"OUOM\" T2 ON T2.\"UomEntry\" = T1.\"UomEntry\" WHERE T0.\"ItemCode\" = @p0 AND T2.\"UomCode\" = @p1", Args(itemCode, uomCode));
            return qty == 0 ? 1 : qty;
        }

        /// The sales quantity per package of the item.
        public static double GetQtyPerPackadeForItem(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<double>("SELECT \"SalPackUn\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode));

        /// The item's master data; UoM (its inventory unit's code, '' for an item in no unit group, as the lines name it), RealSalesUoM, SerializationEnabled (the serialization add-on's flag) and ManageType (B batch, S serial, N none) as the lines name them.
        public static SimpleBusinessItem GetItemDetails(this WMSConnection conn, string itemCode) =>
            conn.ExecuteMultiFieldQuery("SELECT \"ItemCode\", \"ItemName\", \"CodeBars\", \"InvntryUom\", CASE WHEN iuom.\"UomEntry\" != -1 THEN iuom.\"UomCode\" ELSE '' END AS \"UoM\", \"SalUnitMsr\" AS \"RealSalesUoM\", \"UgpEntry\", \"ManBtchNum\", \"ManSerNum\", \"InvntItem\", "
            + "COALESCE(\"U_CTSRSerialization\", 'N') AS \"SerializationEnabled\", CASE WHEN \"ManBtchNum\" = 'Y' THEN 'B' WHEN \"ManSerNum\" = 'Y' THEN 'S' ELSE 'N' END AS \"ManageType\" FROM \"OITM\" LEFT JOIN \"OUOM\" iuom ON iuom.\"UomEntry\" = \"IUoMEntry\" WHERE \"ItemCode\" = @p0", Args(itemCode));

        /// The minimum stock level of the item and whether it is kept by warehouse / blocks going below it (MinLevel, ByWh, BlockZeroQ).
        public static SimpleBusinessItem GetMinimumStockAttributes(this WMSConnection conn, string itemCode) =>
            conn.ExecuteMultiFieldQuery("SELECT \"MinLevel\", \"ByWh\", \"BlockZeroQ\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode));

        /// The item code named by a scan: the item code itself or a barcode of the item (its main barcode or a unit-of-measure barcode).
        public static string GetItemCode(this WMSConnection conn, string scanned, string cardCode = "") =>
            conn.ExecuteScalar<string>("SELECT \"ItemCode\" FROM \"OITM\" WHERE \"ItemCode\" = @p0 OR \"CodeBars\" = @p0 UNION SELECT \"ItemCode\" FROM \"OBCD\" WHERE \"BcdCode\" = @p0", Args(scanned));

        /// The unit of measure whose barcode was scanned for the item; null when the barcode is no unit barcode of it.
        public static string GetItemUomCodeFromUomBarcode(this WMSConnection conn, string itemCode, string barcode, int uomGroupEntry) =>
            conn.ExecuteScalar<string>("SELECT T1.\"UomCode\" FROM \"OBCD\" T0 INNER JOIN \"OUOM\" T1 ON T0.\"UomEntry\" = T1.\"UomEntry\" WHERE T0.\"ItemCode\" = @p0 AND T0.\"BcdCode\" = @p1", Args(itemCode, barcode));

        /// The base quantity of the unit whose barcode was scanned (0 when the barcode is no unit barcode of the item).
        public static double GetItemDefaultQtyFromUomBarcode(this WMSConnection conn, string itemCode, string barcode, int uomGroupEntry) =>
            conn.ExecuteScalar<double>("SELECT T1.\"BaseQty\" / T1.\"AltQty\" FROM \"OBCD\" T0 INNER JOIN \"UGP1\" T1 ON T1.\"UomEntry\" = T0.\"UomEntry\" AND T1.\"UgpEntry\" = @p2"
                + " WHERE T0.\"ItemCode\" = @p0 AND T0.\"BcdCode\" = @p1", Args(itemCode, barcode, uomGroupEntry));

        /// The one bin of the warehouse that holds the item; -1 when none or several do.
        public static int GetBinAbsItem(this WMSConnection conn, string itemCode, string whsCode) =>
            conn.ExecuteScalar<int?>("SELECT CASE WHEN COUNT(*) = 1 THEN MAX(\"BinAbs\") ELSE -1 END FROM \"OIBQ\" WHERE \"ItemCode\" = @p0 AND \"WhsCode\" = @p1 AND \"OnHandQty\" > 0", Args(itemCode, whsCode)) ?? -1;

        private static bool Flag(WMSConnection conn, string itemCode, string column) =>
            conn.ExecuteScalar<string>("SELECT \"" + column + "\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode)) == "Y";

        /// Whether the batch or serial number of that name belongs to an item that the serialization add-on serializes (U_CTSRSerialization).
        public static bool IsSerializedItemByDistNumber(this WMSConnection conn, string distNumber) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE COALESCE(\"U_CTSRSerialization\", 'N') = 'Y' AND \"ItemCode\" IN "
                + "(SELECT \"ItemCode\" FROM \"OBTN\" WHERE \"DistNumber\" = @p0 UNION SELECT \"ItemCode\" FROM \"OSRN\" WHERE \"DistNumber\" = @p0)", Args(distNumber)) > 0;
    }
}
