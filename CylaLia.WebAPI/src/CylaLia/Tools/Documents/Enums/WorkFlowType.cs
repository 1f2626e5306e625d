namespace CylaLia.Tools.Documents.Enums
{
    /// Workflow kinds (the first part of a workflow's folder): a transaction's standard one, a starter (opened from the menu).
    public enum WorkFlowType { CORE, Standard, Starter }
}
