namespace CylaLia.ProcessForce.API.Documents.Base.Enums
{
    /// The kinds of document the document API takes (logged and named by them).
    public enum Documents
    {
        InventoryTransfer
    }
}
