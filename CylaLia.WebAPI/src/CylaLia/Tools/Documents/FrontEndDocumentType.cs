namespace CylaLia.Tools.Documents
{
    /// The document types as the client screens name them.
    public enum FrontEndDocumentType
    {
        BaseSU
    }
}
