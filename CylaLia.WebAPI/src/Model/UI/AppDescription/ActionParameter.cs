namespace CylaLia.WebAPI.Model.UI.AppDescription
{
    /// One value an action sends: its name, how it is sent (uri, content) and the field it is read from.
    public class ActionParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
