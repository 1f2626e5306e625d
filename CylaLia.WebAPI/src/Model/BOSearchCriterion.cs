namespace CylaLia.WebAPI.Model
{
    /// A header value a stored unit must have.
    public class BOSearchCriterion
    {
        public BOSearchCriterion(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}
