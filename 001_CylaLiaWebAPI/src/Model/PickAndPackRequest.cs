namespace CylaLia.WebAPI.Model
{
    /// One scan of pick and pack: the barcode, the kind of document and the pick line it is for.
    public class PickAndPackRequest
    {
        public string Barcode { get; set; }
        public BusinessItemType DocumentType { get; set; } = BusinessItemType.None;
        /// Whether an unreadable barcode is an error.
        public bool Catch { get; set; }
        public int PickListAbsEntry { get; set; }
        public int PickEntry { get; set; }
        public double Quantity { get; set; }
    }
}
