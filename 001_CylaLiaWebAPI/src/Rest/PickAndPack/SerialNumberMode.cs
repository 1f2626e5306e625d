namespace CylaLia.WebAPI.Rest.PickAndPack
{
    /// Asks for the stored serial number mode.
    public enum SerialNumberMode
    {
        None, Collect
    }
}
