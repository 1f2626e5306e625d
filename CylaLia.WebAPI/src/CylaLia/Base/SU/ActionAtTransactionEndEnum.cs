namespace CylaLia.Base.SU
{
    /// What happens to a storage unit taken onto a document when the transaction ends (header "ActionAtTransactionEnd", by name).
    public enum ActionAtTransactionEndEnum
    {
        NoAction,
        AddSU,
        AddOnlyItems
    }
}
