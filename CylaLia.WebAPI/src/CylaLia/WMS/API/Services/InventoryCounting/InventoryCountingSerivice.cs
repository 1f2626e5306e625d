using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// One WMS stock counting (header @CT_WMS_OSCH of that Code) and its counted lines (@CT_WMS_SCH1).
    public partial class InventoryCountingSerivice
    {
        private readonly WMSConnection conn;

        public InventoryCountingSerivice(string code, WMSConnection conn)
        {
            Code = code;
            this.conn = conn;
        }

        public string Code { get; }

        /// The counted lines with the warehouse's stock beside them (InWhsQty; blank when hidden), zero counts left out when asked, filtered by column values.
        public List<SimpleBusinessItem> GetItemsInfo(Translator translator, bool hideInWhsQty, bool hideZero, Dictionary<string, string> filters)
        {
            var rows = conn.ExecuteList("SELECT T0.\"U_ItemCode\" AS \"ItemCode\", T1.\"ItemName\", T0.\"U_WhsCode\" AS \"WhsCode\", T0.\"U_BinAbs\" AS \"BinAbs\", T0.\"U_DistNumber\" AS \"DistNumber\", T0.\"U_Quantity\" AS \"Quantity\", "
                + "COALESCE(T2.\"OnHand\", 0) AS \"InWhsQty\" FROM \"@CT_WMS_SCH1\" T0 LEFT JOIN \"OITM\" T1 ON T1.\"ItemCode\" = T0.\"U_ItemCode\" "
                + "LEFT JOIN \"OITW\" T2 ON T2.\"ItemCode\" = T0.\"U_ItemCode\" AND T2.\"WhsCode\" = T0.\"U_WhsCode\" WHERE T0.\"U_Code\" = @p0 AND COALESCE(T0.\"U_ItemType\", 'IT') = 'IT' ORDER BY T0.\"LineId\"", WMSConnection.Args(Code), out int count);
            if (hideZero)
                rows = rows.Where(r => Convert.ToDouble((object)r.Header["Quantity"] ?? 0) != 0).ToList();
            foreach (var filter in filters ?? new Dictionary<string, string>())
                rows = rows.Where(r => string.Equals(Convert.ToString((object)r.Header[filter.Key]), filter.Value, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hideInWhsQty)
                rows.ForEach(r => r.Header["InWhsQty"] = "");
            return rows;
        }

        /// One page (zero based) of the rows.
        public SimpleBusinessItem[] GetPageAsArray(List<SimpleBusinessItem> data, int pageSize, int page) => data.Skip(page * pageSize).Take(pageSize).ToArray();
    }
}
