namespace CylaLia.WebAPI.Enums
{
    /// How the item to pick is chosen.
    public enum PickItemSelectionMode
    {
        List, Scan
    }
}
