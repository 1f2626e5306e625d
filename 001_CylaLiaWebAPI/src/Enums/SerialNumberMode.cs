namespace CylaLia.WebAPI.Enums
{
    /// Whether serial numbers are collected while picking.
    public enum SerialNumberMode
    {
        None, Collect
    }
}
