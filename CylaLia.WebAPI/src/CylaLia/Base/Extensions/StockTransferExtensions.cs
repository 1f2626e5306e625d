using CylaLia.BaseLayer.DI;

namespace CylaLia.Base.Extensions
{
    public static class StockTransferExtensions
    {
        /// Adds a bin allocation of a stock transfer line: quantity from or to the bin; baseLine is its batch/serial row (-1: none).
        public static void AddBin(this StockTransferLinesBinAllocations bins, BinActionTypeEnum action, int binAbs, double quantity, int baseLine = -1)
        {
            bins.BinActionType = action;
            bins.BinAbsEntry = binAbs;
            bins.Quantity = quantity;
            bins.SerialAndBatchNumbersBaseLine = baseLine;
            bins.Add();
        }
    }
}
