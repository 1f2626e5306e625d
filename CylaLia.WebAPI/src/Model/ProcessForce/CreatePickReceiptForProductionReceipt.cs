using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.ProcessForce
{
    /// A production receipt to pick: the manufacturing orders (@CT_PF_OMOR) whose products go on one new pick receipt, DocEntry and DocNum
    /// that pick receipt's once made; IncludeProperty names a property of the answer to send along.
    public class CreatePickReceiptForProductionReceipt
    {
        public List<int> ManufacturingOrders { get; set; } = new List<int>();
        public int DocEntry { get; set; }
        public int DocNum { get; set; }
        public string IncludeProperty { get; set; }
    }
}
