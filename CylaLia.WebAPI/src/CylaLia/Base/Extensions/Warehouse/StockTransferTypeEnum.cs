namespace CylaLia.Base.Extensions.Warehouse
{
    /// Where a stock move takes stock from and to: a warehouse without bins or a bin.
    public enum StockTransferTypeEnum
    {
        Unknown,
        WarehouseToWarehouse,
        WarehouseToBin,
        BinToWarehouse,
        BinToBin
    }
}
