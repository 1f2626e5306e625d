/*
 * Lists the default storage unit actions of a manufacturing pick receipt, each with a Description
 * text for display.
 */
using System.ComponentModel;

namespace CylaLia.Base.Managers
{
    /// What a manufacturing pick receipt does with storage units by default.
    public enum PFPickReceiptSUDefaultAction
    {
        /// <summary>
        /// No member has an explicit value, so they take 0 to 6 in this order; inserting or
        /// reordering members changes those numbers.
        /// </summary>
        [Description("Nothing")] Nothing,
        [Description("New storage unit")] NewSU,
        [Description("New storage unit for each pick")] NewSUForEachPick,
        [Description("Make status active")] MakeStatusActive,
        [Description("Make status active and save template")] MakeStatusActiveAndSaveTemplate,
        [Description("Do not change status")] DoNotChangeStatus,
        [Description("Loose items")] LooseItems
    }
}
