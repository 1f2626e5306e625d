namespace CylaLia.WebAPI.Model.DTO
{
    /// The item and number asked for in the summary of a picked serial number.
    public class SerialsSummary
    {
        public string ItemCode { get; set; }
        public string SerialNumber { get; set; }
    }
}
