// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the counted batches of a counting line (INC3).
namespace SAPbobsCOM
{
    public class InventoryCountingBatchNumbers : ItemList<InventoryCountingBatchNumber>
    {
    }
}
