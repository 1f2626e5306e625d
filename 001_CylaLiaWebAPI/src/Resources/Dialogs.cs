namespace CylaLia.WebAPI.Resources
{
    /// The dialog texts of the receipt screens.
    public static class Dialogs
    {
        public static string ItemDoesntMatchDemand => "Item {0} doesn't match the demanded item {1}";
        public static string StockTransferDataNotFound => "No document found for this barcode";
        public static string StockTransferNotReleased => "The document is not released";
    }
}
