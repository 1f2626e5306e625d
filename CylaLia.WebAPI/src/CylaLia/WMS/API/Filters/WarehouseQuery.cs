/*
 * Supplies SubQuery with the warehouse fields: four keys, each mapped to its field name in
 * FilterConsts.Warehouse.
 */
using System.Collections.Generic;

namespace CylaLia.WMS.API.Filters
{
    public class WarehouseQuery : SubQuery
    {
        /// <summary>
        /// Built anew on each read, so changes made to the returned dictionary are not kept.
        /// </summary>
        protected override Dictionary<string, string> Fields => new Dictionary<string, string> { ["WhsCode"] = FilterConsts.Warehouse.Fields.WhsCode, ["WhsName"] = FilterConsts.Warehouse.Fields.WhsName, ["Obsolete"] = FilterConsts.Warehouse.Fields.Obsolete, ["Reserved"] = FilterConsts.Warehouse.Fields.Reserved };
    }
}
