namespace CylaLia.WebAPI.Model.DTO
{
    /// The item and number asked for in the summary of a picked batch.
    public class BatchesSummary
    {
        public string ItemCode { get; set; }
        public string BatchNumber { get; set; }
    }
}
