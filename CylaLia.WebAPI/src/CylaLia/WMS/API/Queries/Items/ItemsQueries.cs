using System.Collections.Generic;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WMS.API.Queries.Items
{
    /// Item queries on the connection registered under a token.
    public static class ItemsQueries
    {
        /// The UomEntry of the unit code; -1 when there is no such unit.
        public static int GetUomEntryFromUomCode(string token, bool isHana, string uomCode)
        {
            var conn = ConnectionManager.Manager.GetConnection(token);
            return conn.ExecuteScalar<int?>("SELECT \"UomEntry\" FROM \"OUOM\" WHERE \"UomCode\" = @p0", WMSConnection.Args(uomCode)) ?? -1;
        }

        /// The base quantity of one unit of the item (1 when the unit is not in the item's group).
        public static double GetItemBaseQtyForUom(string token, bool isHana, string itemCode, string uomCode) =>
            ConnectionManager.Manager.GetConnection(token).GetItemBaseQtyCodeFromUom(itemCode, uomCode);

        /// For each item in its warehouse the BinCode of the first bin by FIFO with stock on hand (batch or serial items: the bin of
        /// the oldest one); items without stock in a bin are left out.
        public static Dictionary<ItemWhsManage, string> GetItemFIFOBinsWitnOnHandQtyBatches(WMSConnection conn, List<ItemWhsManage> items)
        {
            var result = new Dictionary<ItemWhsManage, string>();
            foreach (var item in items)
            {
                var managed = item.ManageType == "B" || item.ManageType == "S";
                var sql = managed
                    ? "SELECT TOP 1 T1.\"BinCode\" FROM \"" + (item.ManageType == "B" ? "OBBQ" : "OSBQ") + "\" T0 INNER JOIN \"" + (item.ManageType == "B" ? "OBTN" : "OSRN") +
                      "\" T2 ON T2.\"AbsEntry\" = T0.\"SnBMDAbs\" INNER JOIN \"OBIN\" T1 ON T1.\"AbsEntry\" = T0.\"BinAbs\" WHERE T0.\"ItemCode\" = @p0 AND T0.\"WhsCode\" = @p1 AND T0.\"OnHandQty\" > 0 ORDER BY T2.\"InDate\", T2.\"AbsEntry\", T0.\"AbsEntry\""
                    : "SELECT TOP 1 T1.\"BinCode\" FROM \"OIBQ\" T0 INNER JOIN \"OBIN\" T1 ON T1.\"AbsEntry\" = T0.\"BinAbs\" WHERE T0.\"ItemCode\" = @p0 AND T0.\"WhsCode\" = @p1 AND T0.\"OnHandQty\" > 0 ORDER BY T0.\"AbsEntry\"";
                var bin = conn.ExecuteScalar<string>(sql, WMSConnection.Args(item.ItemCode, item.WhsCode));
                if (!string.IsNullOrEmpty(bin))
                    result[item] = bin;
            }
            return result;
        }
    }
}
