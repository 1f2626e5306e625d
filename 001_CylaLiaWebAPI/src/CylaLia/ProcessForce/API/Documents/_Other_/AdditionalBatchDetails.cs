namespace CylaLia.ProcessForce.API.Documents._Other_
{
    /// The manufacturing add-on's additional batch details (@CT_PF_OABT): the statuses a batch can have.
    public class AdditionalBatchDetails
    {
        public enum BatchStatus
        {
            Released = 0,
            NotAccesible = 1,
            Locked = 2
        }

        public enum QCStatus
        {
            Pending,
            Approved,
            Rejected,
            Hold,
            Incalidated,
            Failed,
            Inspection,
            OnHold,
            Passed,
            QCTesting,
            ToBeDetermined
        }
    }
}
