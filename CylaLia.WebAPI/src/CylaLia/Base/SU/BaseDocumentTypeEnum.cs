namespace CylaLia.Base.SU
{
    /// Document types of the inventory register that are not ERP objects (negative, beside the ERP object codes).
    public enum BaseDocumentTypeEnum
    {
        PFPickReceipt = -3
    }
}
