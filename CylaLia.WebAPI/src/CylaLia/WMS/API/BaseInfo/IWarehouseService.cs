/*
 * Read-only lookups of warehouses, their bins and receipt pallets; each list method takes a Filter
 * for conditions and paging and a Sorter for the order.
 */
using System;
using CylaLia.WMS.API.Filters;

namespace CylaLia.WMS.API.BaseInfo
{
    public interface IWarehouseService : IDisposable
    {
        ListResult<Warehouse> GetList(Filter filter, Sorter sorter);
        Warehouse GetByKey(string whsCode);
        ListResult<BinLocation> GetListOfBinLocations(Filter filter, Sorter sorter);
        ListResult<Warehouse> GetListOfBindedWarehouses(Filter filter, Sorter sorter);
        Warehouse GetBindedWarehouseByKey(Filter filter);
        ListResult<ReceiptPallet> GetListOfReceiptPallets(Filter filter, Sorter sorter);
    }
}
