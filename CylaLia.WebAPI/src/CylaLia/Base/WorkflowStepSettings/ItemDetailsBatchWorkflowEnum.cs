using System.ComponentModel;

namespace CylaLia.Base.WorkflowStepSettings
{
    /// How the batch step after the item details of a transaction works (workflow step setting "ItemDetailsBatchWorkflow").
    public enum ItemDetailsBatchWorkflowEnum
    {
        [Description("Item details")] ItemDetails,
        [Description("Bin or warehouse")] BinOrWarehouse,
        [Description("Select bin and batch")] SelectBinBatch,
        [Description("Select bin and batch (active)")] SelectBinBatchActive,
        [Description("Select bin from queue")] SelectBinFromQueue,
        [Description("Distributed")] Distributed,
        [Description("Mixed")] Mixed
    }
}
