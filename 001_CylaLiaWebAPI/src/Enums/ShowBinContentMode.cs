namespace CylaLia.WebAPI.Enums
{
    /// Which bin content pick and pack shows.
    public enum ShowBinContentMode
    {
        None, PickListItems, All
    }
}
