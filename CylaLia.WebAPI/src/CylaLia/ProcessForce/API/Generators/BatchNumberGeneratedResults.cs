using System;

namespace CylaLia.ProcessForce.API.Generators
{
    /// A batch number made by the manufacturing add-on, with the batch details it gives the new batch.
    public class BatchNumberGeneratedResults
    {
        public string DistNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? ConsumeDate { get; set; }
        public string SuppNumber { get; set; }
        public string ExpiryTime { get; set; }
        public DateTime? InspectionDate { get; set; }
        public DateTime? LastInspectionDate { get; set; }
        public DateTime? NextInspectionDate { get; set; }
        public string QCStatusStr { get; set; }
        public string Revision { get; set; }
        public string RevisionDscription { get; set; }
        public string Status { get; set; }
        public DateTime? WarningConsumeDate { get; set; }
        public DateTime? WarningExpiryDate { get; set; }
    }
}
