namespace CylaLia.WebAPI.Model.Settings
{
    /// The activities of the store API a terminal works in.
    public enum Activity
    {
        PurchaseReturn
    }
}
