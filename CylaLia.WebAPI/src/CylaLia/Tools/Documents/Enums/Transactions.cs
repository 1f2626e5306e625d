namespace CylaLia.Tools.Documents.Enums
{
    /// Transactions with workflow files of their own.
    public enum Transactions { SU_AddExistingSU }
}
