namespace CylaLia.WMS.API.Filters
{
    /// The field (SQL column) to order by; none: the service's own order.
    public class Sorter
    {
        public string Field { get; set; }
        public bool Descending { get; set; }

        public string ToSql(string defaultField) => " ORDER BY " + (Field ?? defaultField) + (Descending ? " DESC" : "");
    }
}
