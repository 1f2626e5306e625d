namespace CylaLia.WMS.API.BusinessObjects.BaseDocuments
{
    /// The group a document type belongs to.
    public enum DocumentOperationType { Stock, Sales, Purchase }
}
