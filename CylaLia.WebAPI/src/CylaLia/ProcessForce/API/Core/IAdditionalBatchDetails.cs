using CylaLia.ProcessForce.API.Documents._Other_;

namespace CylaLia.ProcessForce.API.Core
{
    /// A batch's additional details in the manufacturing add-on (@CT_PF_OABT): its status, QC status and user fields.
    public interface IAdditionalBatchDetails
    {
        string Code { get; }
        AdditionalBatchDetails.BatchStatus U_Status { get; set; }
        AdditionalBatchDetails.QCStatus U_QCStatus { get; set; }
        IUDFItems UDFItems { get; }

        /// Loads the details of the item's batch with that system number; false when the batch has none.
        bool GetByItemCodeAndSysNumber(string itemCode, int sysNumber);

        void Update();
    }
}
