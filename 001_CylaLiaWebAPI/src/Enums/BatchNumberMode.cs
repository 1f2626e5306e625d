namespace CylaLia.WebAPI.Enums
{
    /// Whether batch numbers are collected while picking.
    public enum BatchNumberMode
    {
        None, Collect
    }
}
