namespace CylaLia.WebAPI.Enums
{
    /// What a scan in pick and pack names first.
    public enum ScanMode
    {
        Item, Location
    }
}
