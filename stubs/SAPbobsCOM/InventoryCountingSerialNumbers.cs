// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the counted serial numbers of a counting line (INC2).
namespace SAPbobsCOM
{
    public class InventoryCountingSerialNumbers : ItemList<InventoryCountingSerialNumber>
    {
    }
}
