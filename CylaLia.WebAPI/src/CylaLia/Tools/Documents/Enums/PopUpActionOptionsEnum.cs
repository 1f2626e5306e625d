using System.ComponentModel;

namespace CylaLia.Tools.Documents.Enums
{
    /// Whether a pop-up offers the items of the base document when a new item is scanned.
    public enum PopUpActionOptionsEnum
    {
        [Description("Do not show")] DoNotShow,
        [Description("Select an existing item or show a pop-up to select a new item")] SelectAExistedItemsOrShowPopUpToASelectNewItem
    }
}
