// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the lines of an inventory counting (INC1).
namespace SAPbobsCOM
{
    public class InventoryCountingLines : ItemList<InventoryCountingLine>
    {
    }
}
