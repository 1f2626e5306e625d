namespace CylaLia.Base.CheckPointValidation
{
    /// The action on a document that an ERP event reports (in the order of the ERP's transaction-type letters A, U, D, C, L).
    public enum ActionCheckPoint
    {
        Add,
        Update,
        Delete,
        Cancel,
        Close
    }
}
