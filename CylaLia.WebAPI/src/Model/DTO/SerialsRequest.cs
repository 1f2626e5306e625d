namespace CylaLia.WebAPI.Model.DTO
{
    /// A search of the unpicked serial numbers in the current bin: by item code and number (parts of them); IsNonManaged: all of them.
    public class SerialsRequest
    {
        public string ItemCode { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public bool IsNonManaged { get; set; }
    }
}
