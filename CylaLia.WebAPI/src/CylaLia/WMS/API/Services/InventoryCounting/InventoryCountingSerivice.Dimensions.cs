using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Dimensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    public partial class InventoryCountingSerivice
    {
        /// Sets the StockCounting dimension SQLs' values (run with the line's ItemCode, WhsCode, BinEntry) on the line; null when no SQL gives one.
        public static InventoryCountingDimensions SetDimensions(string token, bool isHana, CylaLia.BaseLayer.DI.InventoryCountingLine line)
        {
            var conn = ConnectionManager.Manager.GetConnection(token);
            var values = new Dictionary<string, object> { { "ItemCode", line.ItemCode }, { "WhsCode", line.WarehouseCode }, { "BinEntry", line.BinEntry } };
            string Read(DimensionsTypeEnum type) => DimensionsManager.Manager.ReadDimensionValue(conn, values, TransactionWMS.StockCounting, type);
            var dims = new InventoryCountingDimensions { Project = Read(DimensionsTypeEnum.Project) };
            for (int i = 0; i < 5; i++)
                dims.CostingCodes[i] = Read(DimensionsTypeEnum.Dimension1 + i);
            if (dims.Project == null && dims.CostingCodes.All(c => c == null))
                return null;
            dims.ApplyTo(line);
            return dims;
        }

        /// Gives the other lines of the item in the warehouse (other bins) the same dimensions.
        public static void UpdateDimensionsForOtherRows(string token, bool isHana, int docEntry, string itemCode, string whsCode, int binAbs, CylaLia.BaseLayer.DI.InventoryCountingLines lines,
            CylaLia.BaseLayer.DI.InventoryCountingLine line, InventoryCountingDimensions dimensions)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                var other = lines.Item(i);
                if (other != line && other.ItemCode == itemCode && other.WarehouseCode == whsCode && other.BinEntry != binAbs)
                    dimensions.ApplyTo(other);
            }
        }
    }
}
