namespace CylaLia.Tools.Documents.Enums
{
    /// Kinds of workflow file.
    public enum WorkflowFileName { Transactions }
}
