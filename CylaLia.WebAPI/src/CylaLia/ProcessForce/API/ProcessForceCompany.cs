/*
 * Wraps one ProcessForceAddOn made from the connection's company. Serial and batch-detail calls go
 * straight through to it. CreatePFObject and CreatePFAction are factories that switch on an enum
 * and return a new instance as dynamic, so callers reach its members without a static type. A
 * value not listed throws NotSupportedException carrying the value's name.
 */
using System;
using CylaLia.Connection;
using CylaLia.ProcessForce.AddOn;

namespace CylaLia.ProcessForce.API
{
    /// The manufacturing add-on's company on a WMS connection (WMSConnection.PFCompany); the add-on does the work (stubs/ProcessForce).
    public class ProcessForceCompany : IProcessForceCompany
    {
        private readonly ProcessForceAddOn addOn;
        private readonly WMSConnection conn;

        public ProcessForceCompany(WMSConnection conn)
        {
            this.conn = conn;
            // The add-on is built once per company object; the goods issue action below reuses
            // this same instance.
            addOn = new ProcessForceAddOn(conn.Company);
        }

        public string GenerateSerial(string itemCode, string classification, out string id, out string error) => addOn.GenerateSerial(itemCode, classification, out id, out error);

        public void GenerateAdditionalBatchDetails(int docEntry, int objectType) => addOn.GenerateAdditionalBatchDetails(docEntry, objectType);

        /// The add-on's objects are its user-defined objects in the company, kept through the ERP's general service.
        public dynamic CreatePFObject(Core.ObjectTypes objectType)
        {
            // Several enum values lead to one document type: two for additional batch details and
            // three for the pick receipt. A new document object is made on each call.
            switch (objectType)
            {
                case Core.ObjectTypes.AdditionalBatchDetails:
                case Core.ObjectTypes.VirtualGroupAdditionalBatchNumberDetails:
                    return new Documents._Other_.AdditionalBatchDetails(conn);
                case Core.ObjectTypes.PickReceipt:
                case Core.ObjectTypes.otPickReceipt:
                case Core.ObjectTypes.pf_PickReceipt:
                    return new Documents.PickReceipt.PickReceiptDocument(conn);
                case Core.ObjectTypes.ManufacturingOrder:
                    return new Documents.ManufacturingOrder.ManufacturingOrderDocument(conn);
                case Core.ObjectTypes.PickOrder:
                    return new Documents.PickOrder.PickOrderDocument(conn);
                // Any other object type, including ones the enum defines, is refused here rather
                // than returning null.
                default:
                    throw new NotSupportedException(objectType.ToString());
            }
        }

        /// The add-on's actions.
        public dynamic CreatePFAction(Core.ActionType actionType)
        {
            switch (actionType)
            {
                case Core.ActionType.CreatePickReceiptForProductionReceipt:
                    return new Actions.CreatePickReceiptForProductionReceipt.CreatePickReceiptForProductionReceiptAction(conn);
                case Core.ActionType.CreatePickOrderForProductionIssue:
                    return new Actions.CreatePickOrderForProductionIssue.CreatePickOrderForProductionIssueAction(conn);
                case Core.ActionType.CreateGoodsIssueBasedOnProductionIssue:
                    // This action is given the add-on itself, while the other two get the
                    // connection.
                    return new Actions.CreateGoodsIssueFromPickOrderBasedOnProductionIssue.CreateGoodsIssueFromPickOrderBasedOnProductionIssueAction(addOn);
                default:
                    throw new NotSupportedException(actionType.ToString());
            }
        }
    }
}
