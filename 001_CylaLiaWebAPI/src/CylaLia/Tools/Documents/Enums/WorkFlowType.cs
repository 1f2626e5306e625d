namespace CylaLia.Tools.Documents.Enums
{
    /// Workflow kinds (the first part of a workflow's folder).
    public enum WorkFlowType { CORE }
}
