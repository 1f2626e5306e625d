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
    }
}
