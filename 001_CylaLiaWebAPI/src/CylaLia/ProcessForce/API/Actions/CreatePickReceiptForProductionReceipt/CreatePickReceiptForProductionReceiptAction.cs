using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents.ManufacturingOrder;
using CylaLia.ProcessForce.API.Documents.PickReceipt;

namespace CylaLia.ProcessForce.API.Actions.CreatePickReceiptForProductionReceipt
{
    /// The add-on's action: a line to receive (@CT_PF_PRE1) for each manufacturing order's product, on a new or a given pick receipt.
    public partial class CreatePickReceiptForProductionReceiptAction : ICreatePickReceiptForProductionReceipt
    {
        private readonly WMSConnection conn;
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
                if (lines.Count == 0 || !string.IsNullOrEmpty(lines.U_ItemCode))
                    lines.Add();
                lines.U_ItemCode = order.U_ItemCode;
                lines.U_BaseEntry = docEntry;
                lines.U_WhsCode = order.U_Warehouse;
                lines.U_PlannedQty = order.U_PlannedQty;
            }
        }
    }
}
