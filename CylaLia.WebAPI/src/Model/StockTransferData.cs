namespace CylaLia.WebAPI.Model
{
    /// The stock transfer document as a business item.
    public static class StockTransferData
    {
        public const string BI_Code = "StockTransfer";
    }
}
