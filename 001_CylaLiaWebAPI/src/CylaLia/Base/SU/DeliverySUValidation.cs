namespace CylaLia.Base.SU
{
    /// How a storage unit scanned for a delivery/issue is checked against the document (custom configuration DeliverySUValidationRule).
    public enum DeliverySUValidation
    {
        None = 0,
        OnlyDocumentItems = 1,
        NotMoreThanDocument = 2
    }
}
