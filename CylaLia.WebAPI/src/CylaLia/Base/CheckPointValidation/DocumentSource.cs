namespace CylaLia.Base.CheckPointValidation
{
    /// Where an action on a document was made.
    public enum DocumentSource
    {
        WMS,
        ERP
    }
}
