/*
 * Builds the add-on's pick receipt for manufacturing orders' products: ProcessAsync queues
 * ProductionReceipt's orders, DoAction(out) fills a new PickReceiptDocument through DoAction(ref)
 * and adds it, and the DocEntry and header DocNum go back onto ProductionReceipt. Failures come
 * out as OnErrorOccured plus false, not as exceptions.
 */
using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents.ManufacturingOrder;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using System;
using System.Threading.Tasks;
using CylaLia.ProcessForce.API.Errors;
using ProductionReceiptToPick = CylaLia.WebAPI.Model.ProcessForce.CreatePickReceiptForProductionReceipt;

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    /// The add-on's action: a line to receive (@CT_PF_PRE1) for each manufacturing order's product, on a new or a given pick receipt.
    public partial class CreatePickReceiptForProductionReceiptAction : ICreatePickReceiptForProductionReceipt
    {
        private readonly WMSConnection conn;
        /// <summary>
        /// Collected by AddManufacturingOrderDocEntry and never cleared, so every DoAction on this
        /// instance covers all orders added so far.
        /// </summary>
        private readonly List<int> orders = new List<int>();

        public CreatePickReceiptForProductionReceiptAction(WMSConnection conn)
        {
            this.conn = conn;
        }

        public PickOrderdReceiptType ReceiptType { get; set; }

        public void AddManufacturingOrderDocEntry(int docEntry) => orders.Add(docEntry);

        public void DoAction(out object newDocEntry)
        {
            var pick = new PickReceiptDocument(conn);
            IPickReceipt receipt = pick;
            DoAction(ref receipt);
            newDocEntry = pick.Add();
        }

        /// Adds the orders' products to the pick receipt, from its current line on (a blank current line is filled first).
        public void DoAction(ref IPickReceipt pickReceipt)
        {
            var lines = pickReceipt.RequiredItems;
            foreach (int docEntry in orders)
            {
                var order = new ManufacturingOrderDocument(conn);
                if (!order.GetByKey(docEntry))
                    throw new System.Exception("Manufacturing order not found: " + docEntry);
                // A line is added unless the current one is still blank: on a new receipt the
                // first order adds line one, and each later order, finding an item code there,
                // adds another.
                if (lines.Count == 0 || !string.IsNullOrEmpty(lines.U_ItemCode))
                    lines.Add();
                lines.U_ItemCode = order.U_ItemCode;
                lines.U_BaseEntry = docEntry;
                lines.U_WhsCode = order.U_Warehouse;
                lines.U_PlannedQty = order.U_PlannedQty;
            }
        }

        public ProductionReceiptToPick ProductionReceipt { get; set; }

        public event EventHandler<ProcessErrorEventArgs> OnErrorOccured;

        public Task<bool> ProcessAsync(out ProductionReceiptToPick result)
        {
            // result is the same object as ProductionReceipt, so the DocEntry and DocNum set below
            // change the caller's object too.
            result = ProductionReceipt;
            try
            {
                foreach (int docEntry in ProductionReceipt.ManufacturingOrders)
                    AddManufacturingOrderDocEntry(docEntry);
                DoAction(out object newDocEntry);
                result.DocEntry = Convert.ToInt32(newDocEntry);
                // Add returns only the DocEntry, so DocNum is read from the pick receipt header
                // table.
                result.DocNum = conn.ExecuteScalar<int>("SELECT \"DocNum\" FROM \"@CT_PF_OPRE\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(result.DocEntry));
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                // Any failure, a missing order or a null ProductionReceipt included, is reported
                // as a Validation error with code -1 and the exception's message.
                OnErrorOccured?.Invoke(this, new ProcessErrorEventArgs(ErrorType.Validation, -1, e.Message));
                return Task.FromResult(false);
            }
        }
    }
}
