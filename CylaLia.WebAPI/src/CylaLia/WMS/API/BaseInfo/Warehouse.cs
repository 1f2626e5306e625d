/*
 * Maps an OWHS row, with the columns WarehouseService selects, into an immutable warehouse.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.BaseInfo
{
    /// A warehouse (OWHS); CardCode the business partner it is bound to.
    public class Warehouse
    {
        public Warehouse(SimpleBusinessItem row)
        {
            WhsCode = row.GetValue("WhsCode", "");
            WhsName = row.GetValue("WhsName", "");
            // The Y/N flags default to "N" and CardCode to an empty string when the row lacks the
            // column; Obsolete is read from the Inactive column.
            BinActivat = row.GetValue("BinActivat", "N");
            Obsolete = row.GetValue("Inactive", "N");
            Reserved = row.GetValue("U_Reserved", "N");
            CardCode = row.GetValue("U_CardCode", "");
        }

        public string WhsCode { get; }
        public string WhsName { get; }
        public string BinActivat { get; }
        public string Obsolete { get; }
        public string Reserved { get; }
        public string CardCode { get; }
    }
}
