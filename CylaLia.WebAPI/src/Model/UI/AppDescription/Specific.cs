namespace CylaLia.WebAPI.Model.UI.AppDescription
{
    /// The settings of a control that depend on its type: its title, row height, data binding and actions.
    public class Specific
    {
        public string Title { get; set; }
        public int RowHeight { get; set; }
        public DatabindDescription Databind { get; set; }
        public ActionDescription[] Actions { get; set; } = new ActionDescription[0];
    }
}
