namespace CylaLia.ProcessForce.API.Tools
{
    /// A code with its description (an item revision of the manufacturing add-on).
    public class CodeDescriptionContainer
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
