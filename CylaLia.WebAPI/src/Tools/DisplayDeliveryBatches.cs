namespace CylaLia.WebAPI.Tools
{
    /// Which delivered batches a return lists (custom configuration ReturnDisplayBatches / ReturnPODisplayBatches).
    public enum DisplayDeliveryBatches
    {
        All,
        OnlyFromBPLSelected,
        Vendor
    }
}
