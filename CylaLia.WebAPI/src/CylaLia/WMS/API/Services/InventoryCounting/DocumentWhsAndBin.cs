namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// The warehouse and bin (entry as text, "" for none) a counting was last counted at.
    public class DocumentWhsAndBin
    {
        public string WhsCode { get; set; }
        public string BinAbsEntry { get; set; }
    }
}
