namespace CylaLia.WebAPI.Model
{
    /// The tree views of a pick list.
    public enum TreeNodes
    {
        Normal, Warehouse, Location
    }
}
