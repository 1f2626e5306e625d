namespace CylaLia.WebAPI.Model
{
    /// A search for stored units: what to match and what to load with them.
    public class BOSearch
    {
        public BOSearchCriteria SearchCriteria { get; set; }
        public BORetriveOptions RetriveOptions { get; set; }
    }
}
