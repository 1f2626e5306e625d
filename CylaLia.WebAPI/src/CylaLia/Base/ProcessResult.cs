namespace CylaLia.Base
{
    /// The outcome of a posting step (the callers only make and pass it on).
    public class ProcessResult
    {
    }
}
