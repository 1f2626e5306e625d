using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    public partial class InventoryCountingSerivice
    {
        public void Execute(StockCountingAction action, string token) => action.Apply(ConnectionManager.Manager.GetConnection(token), Code);

        /// The unit's line of this counting, null when it is not on it.
        public StockCountingLine GetSUInfo(string suCode) =>
            Line(conn.ExecuteMultiFieldQuery("SELECT \"U_SUCode\", \"U_MasterSU\", \"U_WhsCode\", \"U_BinAbs\", \"U_AutoFill\" FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'SU' AND \"U_SUCode\" = @p1",
                WMSConnection.Args(Code, suCode)));

        /// The units of this counting (SUCode, MasterSUCode, WhsCode, BinAbsEntry, BinCode), filtered by column values.
        public List<SimpleBusinessItem> GetSUList(Dictionary<string, string> filters) =>
            Filter(conn.ExecuteList("SELECT T0.\"U_SUCode\" AS \"SUCode\", T0.\"U_MasterSU\" AS \"MasterSUCode\", T0.\"U_WhsCode\" AS \"WhsCode\", COALESCE(T0.\"U_BinAbs\", 0) AS \"BinAbsEntry\", "
                + "COALESCE(T1.\"BinCode\", '') AS \"BinCode\" FROM \"@CT_WMS_SCH1\" T0 LEFT JOIN \"OBIN\" T1 ON T1.\"AbsEntry\" = T0.\"U_BinAbs\" WHERE T0.\"U_Code\" = @p0 AND T0.\"U_ItemType\" = 'SU' ORDER BY T0.\"LineId\"",
                WMSConnection.Args(Code), out int _), filters);

        /// The counted entries of an item without batches or serials at a warehouse and bin, loose or per storage unit.
        public List<SimpleBusinessItem> GetSingleItemInfo(string itemCode, string whsCode, string binAbs, Translator translator) =>
            conn.ExecuteList("SELECT \"U_ItemCode\" AS \"ItemCode\", \"U_WhsCode\" AS \"WhsCode\", COALESCE(\"U_BinAbs\", 0) AS \"BinAbsEntry\", \"U_SUCode\" AS \"SUCode\", \"U_Quantity\" AS \"Quantity\" "
                + "FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'IT' AND \"U_ItemCode\" = @p1 AND \"U_WhsCode\" = @p2 AND COALESCE(\"U_BinAbs\", 0) = @p3 ORDER BY \"LineId\"",
                WMSConnection.Args(Code, itemCode, whsCode, string.IsNullOrEmpty(binAbs) ? 0 : int.Parse(binAbs)), out int _);

        /// How often the serial is counted on this counting for the item in that unit, warehouse and bin.
        public int GetSerialCount(string serial, string suCode, string itemCode, string whsCode, string binAbs) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'IT' AND \"U_ItemCode\" = @p1 AND \"U_DistNumber\" = @p2 AND \"U_WhsCode\" = @p3 "
                + "AND COALESCE(\"U_BinAbs\", 0) = @p4 AND COALESCE(\"U_SUCode\", '') = @p5", WMSConnection.Args(Code, itemCode, serial, whsCode, string.IsNullOrEmpty(binAbs) ? 0 : int.Parse(binAbs), suCode ?? ""));

        /// How often the serial of the item is counted anywhere on this counting.
        public int GetSerialCountForItem(string serial, string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'IT' AND \"U_ItemCode\" = @p1 AND \"U_DistNumber\" = @p2",
                WMSConnection.Args(Code, itemCode, serial));

        /// The item's name and inventory unit; null for an unknown item.
        public IItemDetails GetItemDetails(string itemCode, bool withExpiredBatches)
        {
            var row = conn.ExecuteMultiFieldQuery("SELECT \"ItemName\", COALESCE(\"InvntryUom\", '') AS \"InvntryUom\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", WMSConnection.Args(itemCode));
            return row.Header.Count == 0 ? null : new CountingItemDetails(conn, row.GetValue<string>("ItemName"), row.GetValue<string>("InvntryUom"));
        }

        private static List<SimpleBusinessItem> Filter(List<SimpleBusinessItem> rows, Dictionary<string, string> filters)
        {
            foreach (var filter in filters ?? new Dictionary<string, string>())
                rows = rows.Where(r => string.Equals(Convert.ToString((object)r.Header[filter.Key]), filter.Value, StringComparison.OrdinalIgnoreCase)).ToList();
            return rows;
        }
    }
}
