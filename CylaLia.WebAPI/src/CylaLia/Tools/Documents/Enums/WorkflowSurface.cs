namespace CylaLia.Tools.Documents.Enums
{
    /// The client surface a workflow file is made for.
    public enum WorkflowSurface
    {
        Generic
    }
}
