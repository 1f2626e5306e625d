// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: an inventory counting document (OINC).
using System;

namespace SAPbobsCOM
{
    public class InventoryCounting : BusinessObject
    {
        public int DocumentEntry { get => G<int>("DocEntry"); set => S(value, "DocEntry"); }
        public int DocumentNumber { get => G<int>("DocNum"); set => S(value, "DocNum"); }
        public int Series { get => G<int>(); set => S(value); }
        public DateTime CountDate { get => G<DateTime>(); set => S(value); }
        public string Remarks { get => G<string>(); set => S(value); }
        public InventoryCountingLines InventoryCountingLines => Kid<InventoryCountingLines>();
    }
}
