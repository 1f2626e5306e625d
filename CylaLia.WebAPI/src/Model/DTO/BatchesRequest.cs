namespace CylaLia.WebAPI.Model.DTO
{
    /// A search of the unpicked batches in the current bin: by item code and number (parts of them); IsNonManaged: all of them.
    public class BatchesRequest
    {
        public string ItemCode { get; set; } = "";
        public string BatchNumber { get; set; } = "";
        public bool IsNonManaged { get; set; }
    }
}
