namespace CylaLia.WMS.API
{
    /// A header value a stored document must have to be found (name and value as text).
    public class QueryParameter
    {
        public QueryParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
