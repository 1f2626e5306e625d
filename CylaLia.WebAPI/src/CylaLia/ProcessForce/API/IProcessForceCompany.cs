namespace CylaLia.ProcessForce.API
{
    /// <summary>The manufacturing add-on's company, present when the add-on is installed (WMSConnection.PFCompany).</summary>
    public interface IProcessForceCompany
    {
        string GenerateSerial(string itemCode, string classification, out string id, out string error);

        /// Makes the add-on's additional batch details (@CT_PF_OABT) of the batches a posted document brought in.
        void GenerateAdditionalBatchDetails(int docEntry, int objectType);

        /// A new object of the add-on of that type (e.g. IAdditionalBatchDetails).
        dynamic CreatePFObject(Core.ObjectTypes objectType);

        /// A new action of the add-on of that type (e.g. ICreatePickReceiptForProductionReceipt).
        dynamic CreatePFAction(Core.ActionType actionType);
    }
}
