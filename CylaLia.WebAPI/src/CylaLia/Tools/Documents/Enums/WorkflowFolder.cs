namespace CylaLia.Tools.Documents.Enums
{
    /// The folder group of a workflow file.
    public enum WorkflowFolder
    {
        Standard
    }
}
