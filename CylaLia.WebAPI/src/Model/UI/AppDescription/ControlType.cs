namespace CylaLia.WebAPI.Model.UI.AppDescription
{
    /// The kind of a form control (Item.Type): 0 a text box, as UDFController's typeTextBox.
    public enum ControlType
    {
        ttEdit = 0
    }
}
