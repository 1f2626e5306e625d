namespace CylaLia.WMS.API.Tools
{
    /// The document tools the storage-unit action services are given for pick and pack (DocumentsTools).
    public interface IPickAndPackDocumentsTools
    {
    }
}
