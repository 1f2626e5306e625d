using System.ComponentModel;

namespace CylaLia.Base.Enums
{
    /// The bin a returned delivery line goes to.
    public enum ReturnDeliveryLocationEnum
    {
        [Description("Same as base document")] SameAsBaseDocument,
        [Description("Default for warehouse")] DefaultForWarehouse,
        [Description("Default for item")] DefaultForItem
    }
}
