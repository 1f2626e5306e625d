/*
 * Creates the stock counting services: a new header service on each call, and a counting service
 * bound to one counting code and connection.
 */
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Gives the WMS stock counting services.
    public static class InventoryCountingServiceManager
    {
        public static StockCountingHeaderService GetStockCountingHeaderService() => new StockCountingHeaderService();

        public static InventoryCountingSerivice GetInventoryCountingSerivice(string code, WMSConnection conn) => new InventoryCountingSerivice(code, conn);
    }
}
