/*
 * Maps one OBIN row, as WarehouseService reads it, into an immutable bin; a missing column falls
 * back to 0 or an empty string.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.BaseInfo
{
    /// A bin location (OBIN).
    public class BinLocation
    {
        public BinLocation(SimpleBusinessItem row)
        {
            AbsEntry = row.GetValue("AbsEntry", 0);
            BinCode = row.GetValue("BinCode", "");
            WhsCode = row.GetValue("WhsCode", "");
        }

        public int AbsEntry { get; }
        public string BinCode { get; }
        public string WhsCode { get; }
    }
}
