/*
 * Lets a put-away query string filter or sort by the ItemCode or DistNumber of the pallet content
 * lines.
 */
using System.Collections.Generic;

namespace CylaLia.WMS.API.Filters
{
    public class InventoryInPutawayQuery : SubQuery
    {
        protected override Dictionary<string, string> Fields => new Dictionary<string, string> { ["ItemCode"] = FilterConsts.InventoryInPutaway.Fields.ItemCode, ["DistNumber"] = FilterConsts.InventoryInPutaway.Fields.DistNumber };
    }
}
