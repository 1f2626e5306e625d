namespace CylaLia.WebAPI.ConnectionManagement
{
    /// Settings of the receipt screens (appSettings ReceiptSettings.*).
    public class ReceiptSettings
    {
        public string PrinterName { get; set; }
    }
}
