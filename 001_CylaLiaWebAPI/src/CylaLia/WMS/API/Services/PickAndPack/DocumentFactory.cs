namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Gives the document look-ups of the request being served.
    public static class DocumentFactory
    {
        public static UnrelatedDocumentService Get() => new UnrelatedDocumentService(PickAndPackFactory.Connection);
    }
}
