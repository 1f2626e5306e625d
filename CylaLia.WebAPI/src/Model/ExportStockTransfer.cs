namespace CylaLia.WebAPI.Model
{
    /// The stock transfer (OWTR DocEntry) to export to Excel.
    public class ExportStockTransfer
    {
        public int DocEntry { get; set; }
    }
}
