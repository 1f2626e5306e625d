namespace CylaLia.WMS.API.BusinessObjects.BaseDocuments
{
    /// The group a document type belongs to (Transfer, Receipt: how a draft is posted).
    public enum DocumentOperationType { Stock, Sales, Purchase, Transfer, Receipt }
}
