namespace CylaLia.WebAPI.Model.DataContracts
{
    /// A line's message kind (None when the message is handled).
    public enum MessageType
    {
        None
    }
}
