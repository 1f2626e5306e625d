using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Extensions.Warehouse
{
    /// Warehouse, bin location, batch and serial look-ups on the company database (codes match the bin code or its barcode).
    public static class WarehouseExtensions
    {
        public static bool BinEnabled(this WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<string>("SELECT \"BinActivat\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", Args(whsCode)) == "Y";

        /// The warehouse has receiving bin locations on.
        public static bool ReceivingBinEnabled(WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<string>("SELECT \"RecBinEnab\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", Args(whsCode)) == "Y";

        public static bool IsWarehouse(this WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OWHS\" WHERE \"WhsCode\" = @p0", Args(whsCode)) > 0;

        public static string WhsName(this WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<string>("SELECT \"WhsName\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", Args(whsCode));

        /// The warehouse of the bin with that AbsEntry.
        public static string WhsCode(this WMSConnection conn, int binAbs) => conn.WhsCodeFromBin(binAbs);

        /// The warehouse named by a warehouse code, a bin code or a bin barcode.
        public static string WhsCode(this WMSConnection conn, string code) => conn.WhsCodeFromBinOrBarOrWhsCode(code);

        public static string BinCode(this WMSConnection conn, int binAbs) =>
            conn.ExecuteScalar<string>("SELECT \"BinCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = @p0", Args(binAbs));

        /// The bin code of a bin given by code or barcode (in the warehouse, when one is given).
        public static string BinCode(this WMSConnection conn, string binCodeOrBarcode, string whsCode) =>
            conn.ExecuteScalar<string>("SELECT \"BinCode\" FROM \"OBIN\" WHERE " + BinWhere(whsCode), Args(binCodeOrBarcode, whsCode));

        /// The AbsEntry of a bin given by code or barcode (in the warehouse, when one is given); 0 when there is none.
        public static int BinAbsEntry(this WMSConnection conn, string binCodeOrBarcode, string whsCode = "") =>
            conn.ExecuteScalar<int>("SELECT \"AbsEntry\" FROM \"OBIN\" WHERE " + BinWhere(whsCode), Args(binCodeOrBarcode, whsCode));

        /// The bin given by code or barcode: BinCode, BinAbs and WhsCode (empty when there is none).
        public static SimpleBusinessItem BinData(this WMSConnection conn, string binCodeOrBarcode) =>
            conn.ExecuteMultiFieldQuery("SELECT \"BinCode\", \"AbsEntry\" AS \"BinAbs\", \"WhsCode\" FROM \"OBIN\" WHERE " + BinWhere(""), Args(binCodeOrBarcode, ""));

        public static bool IsBin(this WMSConnection conn, string binCodeOrBarcode, string whsCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBIN\" WHERE " + BinWhere(whsCode), Args(binCodeOrBarcode, whsCode)) > 0;

        public static bool IsBinCode(this WMSConnection conn, string binCode, string whsCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBIN\" WHERE \"BinCode\" = @p0" + WhsFilter(whsCode), Args(binCode, whsCode)) > 0;

        public static bool BinCodeBelongWhs(this WMSConnection conn, string binCode, string whsCode) =>
            !string.IsNullOrEmpty(whsCode) && conn.IsBinCode(binCode, whsCode);

        public static string WhsCodeFromBin(this WMSConnection conn, string binCodeOrBarcode) =>
            conn.ExecuteScalar<string>("SELECT \"WhsCode\" FROM \"OBIN\" WHERE " + BinWhere(""), Args(binCodeOrBarcode, ""));

        public static string WhsCodeFromBin(this WMSConnection conn, int binAbs) =>
            conn.ExecuteScalar<string>("SELECT \"WhsCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = @p0", Args(binAbs));

        /// The warehouse named by a warehouse code, a bin code or a bin barcode.
        public static string WhsCodeFromBinOrBarOrWhsCode(this WMSConnection conn, string code) =>
            conn.IsWarehouse(code) ? conn.ExecuteScalar<string>("SELECT \"WhsCode\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", Args(code)) : conn.WhsCodeFromBin(code);

        public static int DefaultBinAbsForWarehouse(this WMSConnection conn, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT \"DftBinAbs\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", Args(whsCode));

        /// Whether the company blocks stock from going negative (company setting "Block Negative Inventory By").
        public static bool IsBlockNegativeInventoryBy(this WMSConnection conn) =>
            conn.ExecuteScalar<string>("SELECT \"BlockNegInv\" FROM \"OADM\"") == "Y";

        /// Whether the item may be kept in the warehouse (it has an unlocked warehouse row).
        public static bool IsWarehouseEnabledForItem(this WMSConnection conn, string whsCode, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITW\" WHERE \"WhsCode\" = @p0 AND \"ItemCode\" = @p1 AND \"Locked\" = 'N'", Args(whsCode, itemCode)) > 0;

        public static bool ItemExists(this WMSConnection conn, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE \"ItemCode\" = @p0", Args(itemCode)) > 0;

        /// Whether the bin holds stock of the item.
        public static bool ItemExistsInBin(this WMSConnection conn, string itemCode, int binAbs) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OIBQ\" WHERE \"ItemCode\" = @p0 AND \"BinAbs\" = @p1 AND \"OnHandQty\" > 0", Args(itemCode, binAbs)) > 0;

        /// Whether the warehouse holds stock of the item.
        public static bool ItemExistsInWhs(this WMSConnection conn, string itemCode, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITW\" WHERE \"ItemCode\" = @p0 AND \"WhsCode\" = @p1 AND \"OnHand\" > 0", Args(itemCode, whsCode)) > 0;

        /// The AbsEntry of the item's serial number.
        public static int GetAbsEntryForItemSerialNumber(this WMSConnection conn, string itemCode, string serial) => conn.SerialAbs(itemCode, serial);

        /// Whether a storage unit has that code.
        public static bool IsLicensePlate(this WMSConnection conn, string code) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @p0", Args(code)) > 0;

        /// Whether the company lets a pick list be released without bin locations.
        public static bool IsAllowPickListWithEmptyBinLocation(this WMSConnection conn) =>
            conn.ExecuteScalar<string>("SELECT \"AllowPickListEmptyBin\" FROM \"OADM\"") == "Y";

        /// The bin code of the first bin row of the pick list line ("" when none).
        public static string FirstBinCodeLineForPickAndPack(this WMSConnection conn, int pickAbsEntry, int pickLineNum) =>
            conn.ExecuteScalar<string>("SELECT T1.\"BinCode\" FROM \"PKL2\" T0 INNER JOIN \"OBIN\" T1 ON T1.\"AbsEntry\" = T0.\"BinAbs\" "
                + "WHERE T0.\"AbsEntry\" = @p0 AND T0.\"PickEntry\" = @p1 ORDER BY T0.\"Pkl2LinNum\"", Args(pickAbsEntry, pickLineNum)) ?? "";

        /// How many batches have that number (of the item, when one is given).
        public static int CountOfBatchNumber(this WMSConnection conn, string distNumber, string itemCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBTN\" WHERE \"DistNumber\" = @p0" + ItemFilter(itemCode), Args(distNumber, itemCode));

        public static int CountOfSerialNumber(this WMSConnection conn, string distNumber, string itemCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OSRN\" WHERE \"DistNumber\" = @p0" + ItemFilter(itemCode), Args(distNumber, itemCode));

        /// Whether a batch of that number exists (of the item, when one is given).
        public static bool IsBatchNumber(this WMSConnection conn, string distNumber, string itemCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBTN\" WHERE \"DistNumber\" = @p0" + ItemFilter(itemCode), Args(distNumber, itemCode)) > 0;

        public static bool IsSerialNumber(this WMSConnection conn, string distNumber, string itemCode = "") =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OSRN\" WHERE \"DistNumber\" = @p0" + ItemFilter(itemCode), Args(distNumber, itemCode)) > 0;

        /// The AbsEntry of the batch of that number (of the item, when one is given); 0 when there is none.
        public static int BatchAbs(this WMSConnection conn, string itemCode, string distNumber) => Master(conn, "OBTN", "AbsEntry", itemCode, distNumber);

        public static int SerialAbs(this WMSConnection conn, string itemCode, string distNumber) => Master(conn, "OSRN", "AbsEntry", itemCode, distNumber);

        public static int SysNumberForBatch(this WMSConnection conn, string itemCode, string distNumber) => Master(conn, "OBTN", "SysNumber", itemCode, distNumber);

        public static int SysNumberForSerialNumber(this WMSConnection conn, string itemCode, string distNumber) => Master(conn, "OSRN", "SysNumber", itemCode, distNumber);

        /// The serial numbers of the item among distNumbers (SysNumber, DistNumber).
        public static List<SimpleBusinessItem> SysNumberForSerialNumber(this WMSConnection conn, string itemCode, List<string> distNumbers) =>
            conn.ExecuteList("SELECT \"SysNumber\", \"DistNumber\" FROM \"OSRN\" WHERE \"ItemCode\" = @p0 AND \"DistNumber\" = ANY(@p1) ORDER BY \"SysNumber\"", Args(itemCode, distNumbers.ToArray()), out _);

        public static int SysNumberForSerialAbsEntry(this WMSConnection conn, string itemCode, int absEntry) =>
            conn.ExecuteScalar<int>("SELECT \"SysNumber\" FROM \"OSRN\" WHERE \"ItemCode\" = @p0 AND \"AbsEntry\" = @p1", Args(itemCode, absEntry));

        public static int AbsEntryForSerialSysNumber(this WMSConnection conn, string itemCode, int sysNumber) =>
            conn.ExecuteScalar<int>("SELECT \"AbsEntry\" FROM \"OSRN\" WHERE \"ItemCode\" = @p0 AND \"SysNumber\" = @p1", Args(itemCode, sysNumber));

        /// The batch number of the batch with that AbsEntry.
        public static string BatchDistNumber(this WMSConnection conn, int absEntry) =>
            conn.ExecuteScalar<string>("SELECT \"DistNumber\" FROM \"OBTN\" WHERE \"AbsEntry\" = @p0", Args(absEntry));

        /// The serial number of the serial with that AbsEntry.
        public static string SerialNumber(this WMSConnection conn, int absEntry) =>
            conn.ExecuteScalar<string>("SELECT \"DistNumber\" FROM \"OSRN\" WHERE \"AbsEntry\" = @p0", Args(absEntry));

        /// The one bin of the warehouse that holds the batch; -1 when none or several do.
        public static int GetIsOneBinAbsBatchNumber(this WMSConnection conn, string itemCode, string distNumber, string whsCode) =>
            OneBin(conn, "OBBQ", "OBTN", itemCode, distNumber, whsCode);

        /// The bin of the warehouse that holds the serial number; -1 when none does.
        public static int GetBinAbsSerialNumber(this WMSConnection conn, string itemCode, string serialNumber, string whsCode) =>
            OneBin(conn, "OSBQ", "OSRN", itemCode, serialNumber, whsCode);

        /// How many bins of the warehouse hold the batch.
        public static int BatchBinLocationOnWhsCount(this WMSConnection conn, string whsCode, string itemCode, string distNumber) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OBBQ\" T0 INNER JOIN \"OBTN\" T1 ON T1.\"AbsEntry\" = T0.\"SnBMDAbs\" WHERE T0.\"WhsCode\" = @p0 AND T1.\"ItemCode\" = @p1 "
                + "AND T1.\"DistNumber\" = @p2 AND T0.\"OnHandQty\" > 0", Args(whsCode, itemCode, distNumber));

        /// The item's stock in the warehouse, in units of qtyToAdd base units (the quantity per unit of the line; 1 = base units).
        public static double ItemOnHandQuantityForWhs(this WMSConnection conn, TransactionWMS transactionWMS, string itemCode, string whsCode, bool withCommitted = false, double qtyToAdd = 1, bool skipNoneItem = false,
            bool forceIgnorebAllocationQuantity = false) =>
            PerUnit(conn.ExecuteScalar<double>("SELECT \"OnHand\" FROM \"OITW\" WHERE \"ItemCode\" = @p0 AND \"WhsCode\" = @p1", Args(itemCode, whsCode)), qtyToAdd);

        /// The item's stock in the bin, in units of qtyToAdd base units.
        public static double ItemOnHandQuantityForBin(this WMSConnection conn, int binAbs, string itemCode, double qtyToAdd = 1, bool skipAllocated = false) =>
            PerUnit(conn.ExecuteScalar<double>("SELECT SUM(\"OnHandQty\") FROM \"OIBQ\" WHERE \"ItemCode\" = @p0 AND \"BinAbs\" = @p1", Args(itemCode, binAbs)), qtyToAdd);

        /// The batch's stock in the bin, in units of qtyToAdd base units.
        public static double BatchOnHandQuantityForBin(this WMSConnection conn, TransactionWMS transactionWMS, string distNumber, string itemCode, int binAbs, double qtyToAdd = 1,
            int exceptBaseDocEntry = -1, bool excludeInventoryCount = true, bool always = true, int isPreselection = -1, string docSubType = "", bool getBatchAllocated = false,
            bool forceBinLocationVerySpecificCheck = false, bool useBatchAllocated = false, bool ignoreDocEntry = false, bool ignoreDocType = false, double itemNumPerMsr = 1,
            bool ignoreCurrentDocument = false) =>
            PerUnit(conn.ExecuteScalar<double>("SELECT SUM(T0.\"OnHandQty\") FROM \"OBBQ\" T0 INNER JOIN \"OBTN\" T1 ON T1.\"AbsEntry\" = T0.\"SnBMDAbs\" "
                + "WHERE T1.\"DistNumber\" = @p0 AND T1.\"ItemCode\" = @p1 AND T0.\"BinAbs\" = @p2", Args(distNumber, itemCode, binAbs)), qtyToAdd * itemNumPerMsr);

        /// The batch's stock in the warehouse, in units of qtyToAdd base units.
        public static double BatchOnHandQuantityForWhs(this WMSConnection conn, TransactionWMS transactionWMS, string distNumber, string itemCode, string whsCode, double qtyToAdd = 1,
            int exceptBaseDocEntry = -1, string docSubType = "") =>
            PerUnit(conn.ExecuteScalar<double>("SELECT SUM(T0.\"Quantity\") FROM \"OBTQ\" T0 INNER JOIN \"OBTN\" T1 ON T1.\"AbsEntry\" = T0.\"MdAbsEntry\" "
                + "WHERE T1.\"DistNumber\" = @p0 AND T1.\"ItemCode\" = @p1 AND T0.\"WhsCode\" = @p2", Args(distNumber, itemCode, whsCode)), qtyToAdd);

        /// The ERP's own on-hand figures (no WMS allocations taken off): batch in a bin, batch in a warehouse, item in a bin, item in a warehouse.
        public static double BatchSAPOnHandQtyForBin(this WMSConnection conn, string distNumber, string itemCode, int binAbs) =>
            conn.BatchOnHandQuantityForBin(TransactionWMS.None, distNumber, itemCode, binAbs);

        public static double BatchSAPOnHandQtyforWhs(this WMSConnection conn, string distNumber, string itemCode, string whsCode) =>
            conn.BatchOnHandQuantityForWhs(TransactionWMS.None, distNumber, itemCode, whsCode);

        public static double ItemSAPOnHandQuantityForBin(this WMSConnection conn, int binAbs, string itemCode) => conn.ItemOnHandQuantityForBin(binAbs, itemCode);

        public static double ItemSAPOnHandQuantityForWhs(this WMSConnection conn, string itemCode, string whsCode) => conn.ItemOnHandQuantityForWhs(TransactionWMS.None, itemCode, whsCode);

        /// How many bins of the warehouse hold the item's batch.
        public static int CountBinWhereItemBatchInWhs(this WMSConnection conn, string itemCode, string distNumber, string whsCode) =>
            conn.BatchBinLocationOnWhsCount(whsCode, itemCode, distNumber);

        /// The bins of that code (AbsEntry, BinCode, WhsCode).
        public static List<SimpleBusinessItem> BinDataList(this WMSConnection conn, string binCode) =>
            conn.ExecuteList("SELECT \"AbsEntry\", \"BinCode\", \"WhsCode\" FROM \"OBIN\" WHERE \"BinCode\" = @p0 ORDER BY \"WhsCode\"", Args(binCode), out _);

        /// The item's default bin in the warehouse, else the warehouse's default bin (0 when none).
        public static int GetDfltBinForItem(this WMSConnection conn, string whsCode, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COALESCE(NULLIF(T0.\"DftBinAbs\", 0), T1.\"DftBinAbs\", 0) FROM \"OWHS\" T1 LEFT JOIN \"OITW\" T0 ON T0.\"WhsCode\" = T1.\"WhsCode\" "
                + "AND T0.\"ItemCode\" = @p1 WHERE T1.\"WhsCode\" = @p0", Args(whsCode, itemCode));

        /// Whether a serial number of that name exists (OSRN; of that item, when one is given).
        public static bool SerialExists(this WMSConnection conn, string serialNumber, string itemCode = null) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OSRN\" WHERE \"DistNumber\" = @p0 AND (@p1 = '' OR \"ItemCode\" = @p1)", Args(serialNumber, itemCode ?? "")) > 0;

        /// The move of the instance's lines (values kept under their Ids): from FromBinAbs/FromWhsCode to ToBinAbs (BinAbs)/ToWhsCode (WhsCode); Unknown without a target warehouse.
        public static StockTransferTypeEnum GetStockTransferType(SubBusinessItemContainer instance)
        {
            var line = instance.Properties.Select(p => (object)p.Value).OfType<SubBusinessItemContainer>().FirstOrDefault() ?? instance;
            var to = line.GetValue("ToWhsCode", line.GetValue("WhsCode", ""));
            if (string.IsNullOrEmpty(to)) return StockTransferTypeEnum.Unknown;
            var fromBin = line.GetValue("FromBinAbs", 0) > 0;
            var toBin = line.GetValue("ToBinAbs", line.GetValue("BinAbs", 0)) > 0;
            return fromBin ? (toBin ? StockTransferTypeEnum.BinToBin : StockTransferTypeEnum.BinToWarehouse) : (toBin ? StockTransferTypeEnum.WarehouseToBin : StockTransferTypeEnum.WarehouseToWarehouse);
        }

        /// The warehouses that hold the batch (WhsCode, Quantity).
        public static List<SimpleBusinessItem> GetWarehouseListForBatchNumber(this WMSConnection conn, string itemCode, string distNumber) =>
            conn.ExecuteList("SELECT T0.\"WhsCode\", T0.\"Quantity\" FROM \"OBTQ\" T0 INNER JOIN \"OBTN\" T1 ON T1.\"AbsEntry\" = T0.\"MdAbsEntry\" "
                + "WHERE T1.\"ItemCode\" = @p0 AND T1.\"DistNumber\" = @p1 AND T0.\"Quantity\" > 0 ORDER BY T0.\"WhsCode\"", Args(itemCode, distNumber), out _);

        /// The warehouse that holds the serial number (null when none does).
        public static string GetWarehouseForSerialNumber(this WMSConnection conn, string itemCode, string serialNumber) =>
            conn.ExecuteScalar<string>("SELECT T0.\"WhsCode\" FROM \"OSRQ\" T0 INNER JOIN \"OSRN\" T1 ON T1.\"AbsEntry\" = T0.\"MdAbsEntry\" "
                + "WHERE T1.\"ItemCode\" = @p0 AND T1.\"DistNumber\" = @p1 AND T0.\"Quantity\" > 0", Args(itemCode, serialNumber));

        /// How many bins of the warehouse hold the item.
        public static int CountBinWhereItemInWhs(this WMSConnection conn, string itemCode, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OIBQ\" WHERE \"ItemCode\" = @p0 AND \"WhsCode\" = @p1 AND \"OnHandQty\" > 0", Args(itemCode, whsCode));

        private static int Master(WMSConnection conn, string table, string column, string itemCode, string distNumber) =>
            conn.ExecuteScalar<int>("SELECT \"" + column + "\" FROM \"" + table + "\" WHERE \"DistNumber\" = @p0" + ItemFilter(itemCode), Args(distNumber, itemCode));

        private static int OneBin(WMSConnection conn, string binTable, string masterTable, string itemCode, string distNumber, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT CASE WHEN COUNT(*) = 1 THEN MAX(T0.\"BinAbs\") ELSE -1 END FROM \"" + binTable + "\" T0 INNER JOIN \"" + masterTable
                + "\" T1 ON T1.\"AbsEntry\" = T0.\"SnBMDAbs\" WHERE T1.\"ItemCode\" = @p0 AND T1.\"DistNumber\" = @p1 AND T0.\"WhsCode\" = @p2 AND T0.\"OnHandQty\" > 0", Args(itemCode, distNumber, whsCode));

        private static double PerUnit(double quantity, double qtyPerUnit) => qtyPerUnit > 0 ? quantity / qtyPerUnit : quantity;

        private static string BinWhere(string whsCode) => "(\"BinCode\" = @p0 OR \"BarCode\" = @p0)" + WhsFilter(whsCode);

        private static string WhsFilter(string whsCode) => string.IsNullOrEmpty(whsCode) ? "" : " AND \"WhsCode\" = @p1";

        private static string ItemFilter(string itemCode) => string.IsNullOrEmpty(itemCode) ? "" : " AND \"ItemCode\" = @p1";
    }
}
