namespace CylaLia.WMS.API.BusinessObjects.BaseDocuments
{
    /// A base document's line as read from the database, with the manufacturing add-on's revision fields.
    public class GeneralBaseDocLineData
    {
        public string U_Revision { get; set; }
        public string U_RevisionName { get; set; }
    }
}
