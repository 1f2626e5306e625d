/*
 * Pre-fills a pick-and-pack line's PreviousQuantity and Quantity with the total already recorded
 * in the parent document for the same item and batch or serial number. SetQty reads the lookup
 * keys from the line's header and asks Connection whether the warehouse uses bins. It then walks
 * the first child collection of parent: item rows, then their sub-lines. It sums the Quantity of
 * the matching sub-lines and writes that total into both fields of value.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Controllers {
public partial class PickAndPackController : BaseController {
    private void SetQty(Model.BusinessItem.BusinessItem parent, Model.BusinessItem.BusinessItem value) {
        // Header names are matched case-sensitively here, while row properties below are matched
        // ignoring case. A missing header key yields an empty string, or -1 for BinAbsEntry.
        var whsCode = (((Model.BusinessItem.Base.BusinessItemBase)value).Header.Any((Model.BusinessItem.BusinessProperty p) => p.Name.Equals("WhsCode")) ? ((Model.BusinessItem.Base.BusinessItemBase)value).Header.GetValue<string>("WhsCode") : string.Empty);
        var itemCode = (((Model.BusinessItem.Base.BusinessItemBase)value).Header.Any((Model.BusinessItem.BusinessProperty p) => p.Name.Equals("ItemCode")) ? ((Model.BusinessItem.Base.BusinessItemBase)value).Header.GetValue<string>("ItemCode") : string.Empty);
        var uoM = (((Model.BusinessItem.Base.BusinessItemBase)value).Header.Any((Model.BusinessItem.BusinessProperty p) => p.Name.Equals("UoM")) ? ((Model.BusinessItem.Base.BusinessItemBase)value).Header.GetValue<string>("UoM") : string.Empty);
        // Decides whether sub-lines must also match on bin location, not just on DistNumber.
        var selectedBin = (Connection.BinEnabled(whsCode));
        var binAbs = (((Model.BusinessItem.Base.BusinessItemBase)value).Header.Any((Model.BusinessItem.BusinessProperty p) => p.Name.Equals("BinAbsEntry")) ? ((Model.BusinessItem.Base.BusinessItemBase)value).Header.GetValue<int>("BinAbsEntry") : -1);
        var distNumber = (((Model.BusinessItem.Base.BusinessItemBase)value).Header.Any((Model.BusinessItem.BusinessProperty p) => p.Name.Equals("DistNumber")) ? ((Model.BusinessItem.Base.BusinessItemBase)value).Header.GetValue<string>("DistNumber") : string.Empty);
        if (selectedBin)
        {
            // Indexing Childs[0] throws if parent has no child collections. Item rows are matched
            // on ItemCode, then their SubLines are flattened and filtered by exact DistNumber and
            // BinAbs. Sub-lines whose value is null are excluded.
            var rows = parent.Childs[0].Properties
                .Where(subline => ((subline.Properties.FirstOrDefault(p => p.Name.Equals("ItemCode", StringComparison.InvariantCultureIgnoreCase))) != null) && subline.Properties.FirstOrDefault(p => p.Name.Equals("ItemCode", StringComparison.InvariantCultureIgnoreCase)).Value == itemCode)
                .SelectMany(subline => subline.SubLines)
                .Where(subsub => ((subsub.Properties.FirstOrDefault(p => p.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase))) != null) && (subsub.Properties.FirstOrDefault(p => p.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase))).Value?.Equals(distNumber) == true && (subsub.Properties.FirstOrDefault(p => p.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase))) != null && (subsub.Properties.FirstOrDefault(p => p.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase))).Value?.Equals(binAbs) == true);

            if (rows != null)
            {
                double expectedQty = 0;
                // The query is lazy and runs only here. For example, two matching sub-lines with
                // quantities 5 and 3 give 8. No match leaves the total at 0.
                foreach (var row in rows)
                {
                    expectedQty = expectedQty + row.Properties.GetValue<double>("Quantity");
                }
                // Both fields receive the same total, so the line starts out unchanged relative to
                // what is already recorded.
                value["PreviousQuantity"] = expectedQty;
                value["Quantity"] = expectedQty;
            }
            else
            {
                value["PreviousQuantity"] = 0.0;
                value["Quantity"] = 0.0;
            }
        }
        else
        {
            // Without bins, the sub-line's location is ignored. All sub-lines of the item with the
            // same DistNumber are summed together, whatever their BinAbs.
            var rows = parent.Childs[0].Properties
                .Where(subline => ((subline.Properties.FirstOrDefault(p => p.Name.Equals("ItemCode", StringComparison.InvariantCultureIgnoreCase))) != null) && subline.Properties.FirstOrDefault(p => p.Name.Equals("ItemCode", StringComparison.InvariantCultureIgnoreCase)).Value == itemCode)
                .SelectMany(subline => subline.SubLines)
                .Where(subsub => ((subsub.Properties.FirstOrDefault(p => p.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase))) != null) && (subsub.Properties.FirstOrDefault(p => p.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase))).Value?.Equals(distNumber) == true);

            if (rows != null)
            {
                double expectedQty = 0;
                foreach (var row in rows)
                {
                    expectedQty = expectedQty + row.Properties.GetValue<double>("Quantity");
                }
                // Same outcome as the bin case: the total from this looser match is written to
                // both fields.
                value["PreviousQuantity"] = expectedQty;
                value["Quantity"] = expectedQty;
            }
            else
            {
                value["PreviousQuantity"] = 0.0;
                value["Quantity"] = 0.0;
            }
        }
    }
}
}
