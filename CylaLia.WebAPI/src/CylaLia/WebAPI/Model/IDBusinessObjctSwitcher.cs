using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    /// The ERP objects the WMS's transfer works on: the stock transfer (OWTR/WTR1, object 67) and its bin allocations (OBTL).
    public static class IDBusinessObjctSwitcher
    {
        public static TransferObjects GetTransferObjcts() => new TransferObjects();

        /// The transaction type of a stock transfer (its object type).
        public static int GetTransferType() => TransferObjects.StockTransfer;
    }

    public class TransferObjects
    {
        public const int StockTransfer = 67;

        public int ObjectType => StockTransfer;
        public string HeaderTable => "OWTR";
        public string LinesTable => "WTR1";

        /// The ObjectType of a line's sub-lines that are bin allocations.
        public string GetBinAllocationObjectType() => "BinAllocation";
        /// The header value that holds all the document's bin allocations (WMSLineNum, BinAbsEntry, BinCode, Quantity).
        public string GetBinAllocationProperty() => "BinAllocations";
        /// The line value that holds the line's bin allocations.
        public string GetBinAllocationLineProperty() => "BinAllocations";
        public BinLocationAccesser GetBinLocationAccesser() => new BinLocationAccesser();
    }

    /// Reads and sets the bin of a line or allocation (BinAbsEntry).
    public class BinLocationAccesser
    {
        public int Get(SubBusinessItemContainer item) => item.GetValue<int>("BinAbsEntry", 0);
        public void Set(SubBusinessItemContainer item, int binAbsEntry) => item.SetValue("BinAbsEntry", binAbsEntry);
    }
}
