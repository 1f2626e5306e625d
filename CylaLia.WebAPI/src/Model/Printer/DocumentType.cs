/*
 * Holds document-kind names as static strings, each field's value spelling its own name.
 */
namespace CylaLia.WebAPI.Model.Printer
{
    public static class DocumentType
    {
        public static string GoodsReceiptPO = "GoodsReceiptPO";
        public static string StockTransfer = "StockTransfer";
        public static string StorageUnit = "StorageUnit";
    }
}
