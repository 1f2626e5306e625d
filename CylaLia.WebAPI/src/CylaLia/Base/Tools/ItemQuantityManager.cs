using System.Net.Http;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Tools
{
    /// The stock of an item (of a batch or serial number) where a screen points: its bin, else its warehouse.
    public class ItemQuantityManager
    {
        public static ItemQuantityManager Manager { get; } = new ItemQuantityManager();

        /// The header's bin: BinAbs, else BinAbsEntry; -1 when none.
        public int GetBinAbsFromHeader(BusinessItem bi)
        {
            foreach (var name in new[] { "BinAbs", "BinAbsEntry" })
                if (bi.Header.Exists(p => p.Name == name) && bi.GetValue<int>(name, -1) > 0)
                    return bi.GetValue<int>(name);
            return -1;
        }

        /// The item's stock (of that batch or serial number when distNumber is set; manageType B/S/N) in the bin when binAbs > 0, else in the warehouse.
        public double GetItemQuantity(HttpRequestMessage request, string whsCode, string distNumber, string itemCode, object manageType, TransactionWMS transaction, int binAbs)
        {
            var conn = request.GetWMSConnection();
            var type = manageType?.ToString() ?? "N";
            if (string.IsNullOrEmpty(distNumber) || type == "N")
                return binAbs > 0 ? conn.ItemOnHandQuantityForBin(binAbs, itemCode) : conn.ItemOnHandQuantityForWhs(transaction, itemCode, whsCode);
            if (type == "S")
                return binAbs > 0 ? (conn.GetBinAbsSerialNumber(itemCode, distNumber, whsCode) == binAbs ? 1 : 0) : (conn.GetWarehouseForSerialNumber(itemCode, distNumber) == whsCode ? 1 : 0);
            return binAbs > 0 ? conn.BatchOnHandQuantityForBin(transaction, distNumber, itemCode, binAbs) : conn.BatchOnHandQuantityForWhs(transaction, distNumber, itemCode, whsCode);
        }
    }
}
