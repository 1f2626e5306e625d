using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    public static class BusinessItemHelper
    {
        /// Allocates the line's quantity to a bin given as "<warehouse>x...x<bin abs entry>": a sub-line of the line and a row of the
        /// document's bin allocations (when it keeps them).
        public static void SetLineBinAllocation(BusinessItem.BusinessItem document, SubBusinessItemContainer line, object bin)
        {
            var parts = bin.ToString().Split('x');
            int.TryParse(parts[parts.Length - 1], out int binAbsEntry);
            var objects = IDBusinessObjctSwitcher.GetTransferObjcts();
            var allocation = new SubBusinessItemContainer();
            allocation.SetValue("WMSLineNum", line.GetValue<int>("WMSLineNum"));
            allocation.SetValue("BinAbsEntry", binAbsEntry);
            allocation.SetValue("BinCode", string.Empty);
            allocation.SetValue("WhsCode", parts[0]);
            allocation.SetValue("ItemCode", line.GetValue<string>("ItemCode"));
            allocation.SetValue("Quantity", line.GetValue<double>("Quantity"));
            allocation.SetValue("ObjectType", objects.GetBinAllocationObjectType());
            line.SubLines.Add(allocation);
            if (document.Header.GetValueObject(objects.GetBinAllocationProperty()) is List<SubBusinessItemContainer> all)
                all.Add(allocation);
        }
    }
}
