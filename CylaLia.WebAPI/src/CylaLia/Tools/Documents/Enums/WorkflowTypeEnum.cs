using System.ComponentModel;

namespace CylaLia.Tools.Documents.Enums
{
    /// Pick and pack workflow types (the same values as DeliveryWorkflowType).
    public enum WorkflowTypeEnum
    {
        [Description("Standard pick and pack")] StandardPickAndPack = (int)DeliveryWorkflowType.DefaultWorkflow
    }
}
