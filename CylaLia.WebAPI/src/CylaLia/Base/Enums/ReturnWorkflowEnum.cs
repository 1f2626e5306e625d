using System.ComponentModel;

namespace CylaLia.Base.Enums
{
    /// Where a workflow goes after the item-details step of a transaction.
    public enum ReturnWorkflowEnum
    {
        [Description("Item details")] ItemDetails,
        [Description("Return to the list")] ReturnToList,
        [Description("Scan next item")] ScanNextItem
    }
}
