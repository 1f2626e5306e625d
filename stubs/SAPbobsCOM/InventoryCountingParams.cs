// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the key of an inventory counting.
namespace SAPbobsCOM
{
    public class InventoryCountingParams
    {
        public int DocumentEntry { get; set; }
        public int DocumentNumber { get; set; }
    }
}
