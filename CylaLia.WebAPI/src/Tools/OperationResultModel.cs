namespace CylaLia.WebAPI.Tools
{
    /// The body of a refused document operation: the reason.
    public class OperationResultModel
    {
        public string Exception { get; set; }
    }
}
