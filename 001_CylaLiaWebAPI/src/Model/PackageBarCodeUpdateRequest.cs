namespace CylaLia.WebAPI.Model
{
    /// A new barcode (SSCC) for a pack of a pick list.
    public class PackageBarCodeUpdateRequest
    {
        public int PickListAbsEntry { get; set; }
        public int PackAbsEntry { get; set; }
        public string BarCode { get; set; }
    }
}
