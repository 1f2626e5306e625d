using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.ProcessForce.API.Documents._Other_;
using CylaLia.ProcessForce.API.Generators;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// The manufacturing add-on's helpers for pick receipts.
    public class ProcessForceTools
    {
        private static readonly ProcessForceTools manager = new ProcessForceTools();
        public static ProcessForceTools Manager => manager;

        /// The batch details the add-on's batch generator gives an item (dates, status, revision ...), by name, as a picked batch line takes them:
        /// QCStatus and Status as the add-on's batch status enums.
        public Dictionary<string, object> GetBatchGeneratorPropertyDetails(string token, string itemCode, string classification, string revisionCode, string revisionName, string morDocNum, string pickDocNum)
        {
            var results = BatchNumberGenerator.GenerateBatch(token, itemCode, classification, revisionCode, revisionName, false, morDocNum, pickDocNum);
            var details = typeof(BatchNumberGeneratedResults).GetProperties().ToDictionary(p => p.Name, p => p.GetValue(results));
            Enum.TryParse(results.QCStatusStr, true, out AdditionalBatchDetails.QCStatus qcStatus); // no text: Pending
            details["QCStatus"] = qcStatus;
            details["Status"] = (AdditionalBatchDetails.BatchStatus)Convert.ToInt32(results.Status);
            return details;
        }
    }
}
