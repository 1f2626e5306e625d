using System.Collections.Generic;

namespace CylaLia.WebAPI.Model
{
    /// One item of a transfer: its source warehouse/SU, UoMs and the stock details it is taken from.
    public class InventoryTransferLine
    {
        public string ItemCode { get; set; }
        public string Warehouse { get; set; }
        public string FromWarehouse { get; set; }
        public string Uom { get; set; }
        public string FromSUCode { get; set; }
        public string FromLicensePlateId { get; set; }
        public ManagedBy ManagedBy { get; set; }
        public List<InventoryTransferLineUoM> Uoms { get; set; } = new List<InventoryTransferLineUoM>();
        public List<LineDetail> Details { get; set; } = new List<LineDetail>();
        public List<InventoryTransferLineDetail> Lines { get; set; } = new List<InventoryTransferLineDetail>();
    }
}
