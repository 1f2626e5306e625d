namespace CylaLia.WMS.API.DocumentsServices
{
    /// The kind of warehouse document a WMS transaction posts.
    public enum DocumentType
    {
        InventoryIn
    }
}
