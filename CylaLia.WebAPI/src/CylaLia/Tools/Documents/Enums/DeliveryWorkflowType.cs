using System.ComponentModel;

namespace CylaLia.Tools.Documents.Enums
{
    /// Which delivery workflow file the pick list delivery uses.
    public enum DeliveryWorkflowType
    {
        [Description("Default workflow")] DefaultWorkflow,
        [Description("Customer, then date")] CustomerDate,
        [Description("Date, then customer")] DateCustomer
    }
}
