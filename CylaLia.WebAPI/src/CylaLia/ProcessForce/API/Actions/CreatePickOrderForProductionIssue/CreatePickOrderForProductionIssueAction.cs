using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents.ManufacturingOrder;
using CylaLia.ProcessForce.API.Documents.PickOrder;

namespace CylaLia.ProcessForce.API.Actions.CreatePickOrderForProductionIssue
{
    /// The add-on's action: a material line to pick (@CT_PF_POR1) for each manually issued line of the manufacturing orders, on a new or a given pick order.
    public class CreatePickOrderForProductionIssueAction : ICreatePickOrderForProductionIssue
    {
        private readonly WMSConnection conn;
        private readonly List<int> orders = new List<int>();

        public CreatePickOrderForProductionIssueAction(WMSConnection conn)
        {
            this.conn = conn;
        }

        public OutputType Return_type { get; set; }

        public void AddMORDocEntry(int docEntry) => orders.Add(docEntry);

        public bool DoAction(out object newDocEntry)
        {
            var pick = new PickOrderDocument(conn);
            IPickOrder pickOrder = pick;
            DoAction(ref pickOrder);
            newDocEntry = pick.Add();
            return true;
        }

        /// Adds the orders' materials to the pick order, from its current line on (a blank current line is filled first).
        public void DoAction(ref IPickOrder pickOrder)
        {
            var lines = pickOrder.RequiredItems;
            foreach (int docEntry in orders)
            {
                var order = new ManufacturingOrderDocument(conn);
                if (!order.GetByKey(docEntry))
                    throw new System.Exception("Manufacturing order not found: " + docEntry);
                foreach (var material in order.Items.Where(m => m.U_IssueType != "B").ToList())
                {
                    if (lines.Count == 0 || !string.IsNullOrEmpty(lines.U_ItemCode))
                        lines.Add();
                    lines.U_ItemCode = material.U_ItemCode;
                    lines.U_BaseEntry = docEntry;
                    lines.U_BaseLineNo = material.U_LineNum;
                    lines.U_SrcWhsCode = material.U_WhsCode;
                    lines.U_PlannedQty = material.U_PlannedQty;
                }
            }
        }
    }
}
