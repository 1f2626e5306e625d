using System.ComponentModel;

namespace CylaLia.Base.WorkflowStepSettings
{
    /// A workflow step option that is off or on (stored as 0 or 1).
    public enum SwitchEnum
    {
        [Description("No")] Off = 0,
        [Description("Yes")] On = 1
    }
}
