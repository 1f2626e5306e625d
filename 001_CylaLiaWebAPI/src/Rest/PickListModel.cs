namespace CylaLia.WebAPI.Rest
{
    /// The tree a pick list is shown as.
    public enum PickListModel
    {
        Normal, Warehouse, Location
    }
}
