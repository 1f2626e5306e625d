namespace CylaLia.WebAPI.Model
{
    /// What an error response carries: the message only, or the full exception text.
    public enum ExceptionExportType
    {
        Message,
        Full
    }
}
