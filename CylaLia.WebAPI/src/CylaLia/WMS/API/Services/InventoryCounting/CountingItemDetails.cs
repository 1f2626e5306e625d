using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// An item of the ERP (OITM) as the counting screens show it.
    public class CountingItemDetails : IItemDetails
    {
        private readonly WMSConnection conn;

        public CountingItemDetails(WMSConnection conn, string itemName, string uom)
        {
            this.conn = conn;
            ItemName = itemName;
            Uom = uom;
        }

        public string ItemName { get; }
        public string Uom { get; }
        public string GetBinCode(string binAbs) => conn.BinCode(int.Parse(binAbs));
    }
}
