using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// One change of a WMS stock counting's lines (@CT_WMS_SCH1: items of type IT, storage units of type SU), applied by InventoryCountingSerivice.Execute.
    public abstract class StockCountingAction
    {
        public abstract void Apply(WMSConnection conn, string code);

        protected const string Place = "\"U_Code\" = @p0 AND \"U_ItemType\" = @p1 AND \"U_ItemCode\" = @p2 AND \"U_WhsCode\" = @p3 AND COALESCE(\"U_BinAbs\", 0) = @p4 AND COALESCE(\"U_SUCode\", '') = @p5";

        protected static int Bin(string binAbs) => string.IsNullOrEmpty(binAbs) ? 0 : int.Parse(binAbs);

        /// Takes the lines of the item at that place, batch or serial ("" for none) and unit off the counting.
        protected static void DeleteLines(WMSConnection conn, string code, string itemCode, string whsCode, string binAbs, string distNumber, string suCode) =>
            conn.ExecuteNonquery("DELETE FROM \"@CT_WMS_SCH1\" WHERE " + Place + " AND COALESCE(\"U_DistNumber\", '') = @p6",
                WMSConnection.Args(code, "IT", itemCode, whsCode, Bin(binAbs), suCode ?? "", distNumber ?? ""));

        /// The unit and the units inside it (at any depth) on the counting.
        protected static HashSet<string> UnitsWithin(WMSConnection conn, string code, string suCode)
        {
            var units = new HashSet<string> { suCode };
            var nested = conn.ExecuteList("SELECT \"U_SUCode\", \"U_MasterSU\" FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'SU'", WMSConnection.Args(code), out int _);
            int before;
            do
            {
                before = units.Count;
                units.UnionWith(nested.Where(n => units.Contains(n.GetValue<string>("U_MasterSU"))).Select(n => n.GetValue<string>("U_SUCode")).ToList());
            } while (units.Count != before);
            return units;
        }

        /// Adds the quantity to the line of that item (or unit), place, batch or serial and unit; makes the line when there is none.
        protected static void AddToLine(WMSConnection conn, string code, string itemType, string itemCode, string manageType, string whsCode, string binAbs, string distNumber,
            string suCode, string masterSU, decimal quantity, bool autoFill = false)
        {
            var args = WMSConnection.Args(code, itemType, itemCode, whsCode, Bin(binAbs), suCode ?? "", distNumber ?? "", quantity);
            var where = Place + " AND COALESCE(\"U_DistNumber\", '') = @p6";
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_SCH1\" WHERE " + where, args) > 0)
            {
                conn.ExecuteNonquery("UPDATE \"@CT_WMS_SCH1\" SET \"U_Quantity\" = \"U_Quantity\" + @p7 WHERE " + where, args);
                return;
            }
            int lineId = conn.ExecuteScalar<int>("SELECT COALESCE(MAX(\"LineId\"), 0) + 1 FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0", WMSConnection.Args(code));
            conn.ExecuteNonquery("INSERT INTO \"@CT_WMS_SCH1\" (\"Code\", \"LineId\", \"U_Code\", \"U_ItemType\", \"U_ItemCode\", \"U_ManageType\", \"U_WhsCode\", \"U_BinAbs\", \"U_DistNumber\", "
                + "\"U_SUCode\", \"U_MasterSU\", \"U_Quantity\", \"U_AutoFill\") VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)",
                WMSConnection.Args(code + "-" + lineId, lineId, code, itemType, itemCode, manageType, whsCode, Bin(binAbs), distNumber ?? "", suCode ?? "", masterSU ?? "", quantity, autoFill ? "Y" : "N"));
        }
    }
}
