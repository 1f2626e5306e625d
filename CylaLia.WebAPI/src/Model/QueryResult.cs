namespace CylaLia.WebAPI.Model
{
    /// A page of a list in the OData form the browse screens read (rows, metadata by id, total count).
    public class QueryResult
    {
        public object data { get; set; }
        public string odata_metadata { get; set; }
        public object __metadata { get; set; }
        public string __count { get; set; }
    }
}
