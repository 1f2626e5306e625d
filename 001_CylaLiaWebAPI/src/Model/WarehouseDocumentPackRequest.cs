namespace CylaLia.WebAPI.Model
{
    /// Packs the lines of a warehouse document into a new storage unit.
    public class WarehouseDocumentPackRequest
    {
        public string DocumentType { get; set; }
        public int DocumentEntry { get; set; }
        public int PackTypeAbsEntry { get; set; }
        public string WarehouseCode { get; set; }
        public string BinCode { get; set; }
        public int? BinAbsEntry { get; set; }
    }
}
