namespace CylaLia.WebAPI.Rest
{
    /// The documents unrelated documents are searched among.
    public enum BusinessModel
    {
        PickList, WarehouseDocuments
    }
}
