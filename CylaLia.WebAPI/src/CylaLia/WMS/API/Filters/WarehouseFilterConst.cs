/*
 * Gives the warehouse code field of FilterConsts.Warehouse a constant of its own.
 */
namespace CylaLia.WMS.API.Filters
{
    public static class WarehouseFilterConst
    {
        public const string WhCode = FilterConsts.Warehouse.Fields.WhsCode;
    }
}
