namespace CylaLia.WebAPI.Rest.PickAndPack
{
    /// Asks for the stored batch number mode.
    public enum BatchNumberMode
    {
        None, Collect
    }
}
