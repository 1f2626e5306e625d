using CylaLia.Connection;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.Core.DI.Tools
{
    /// Item look-ups on the connection registered under a token.
    public static class ItemUtils
    {
        /// "B" batch, "S" serial, "N" neither.
        public static string GetItemManageType(string token, string ItemCode) => Conn(token).GetManageType(ItemCode);

        public static string GetItemName(string token, string itemCode) =>
            Conn(token).ExecuteScalar<string>("SELECT \"ItemName\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", WMSConnection.Args(itemCode));

        /// The item's default bin in the warehouse (OITW.DftBinAbs; 0 when none).
        public static int GetDefaultItemBinLocationForWarehouse(this string token, string whsCode, string itemCode) =>
            Conn(token).ExecuteScalar<int>("SELECT \"DftBinAbs\" FROM \"OITW\" WHERE \"WhsCode\" = @p0 AND \"ItemCode\" = @p1", WMSConnection.Args(whsCode, itemCode));

        private static WMSConnection Conn(string token) => ConnectionManager.Manager.GetConnection(token);
    }
}
