using CylaLia.WebAPI.Model.UI.AppDescription;

namespace CylaLia.WebAPI.Model.UI.ApplicationDescription
{
    /// A form of the start screen with its controls.
    public class FormDescription
    {
        public string Uid { get; set; }
        public string Title { get; set; }
        public Item[] Items { get; set; } = new Item[0];
    }
}
