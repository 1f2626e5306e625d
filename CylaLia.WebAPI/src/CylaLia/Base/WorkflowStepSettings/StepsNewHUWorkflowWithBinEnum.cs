using System.ComponentModel;

namespace CylaLia.Base.WorkflowStepSettings
{
    /// The order of the steps when a new storage unit is made in a bin (workflow step setting "StepsNewHUWorkflowWithBin").
    public enum StepsNewHUWorkflowWithBinEnum
    {
        [Description("Bin first, then the storage unit")] BinFirst,
        [Description("Storage unit first, then the bin")] SUFirst
    }
}
