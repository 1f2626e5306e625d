/*
 * Adds the quantities from a license plate's item entries to matching open delivery lines and
 * marks each line completed once it is filled. Each entry is matched to an open line by item code
 * and unit of measure, or by item code alone when that fails. Its nonzero sub-lines are then added
 * to the line's sub-line with the same DistNumber. When bins are enabled they are also added to a
 * bin allocation. The line's total grows only by amounts that landed on a sub-line or, failing
 * that, a bin.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        private static bool IsLicensePlate(LicensePlate licensePlate, string lplCode)
        {
            // True when the plate's SUCode equals lplCode, compared case-insensitively with the
            // invariant culture.
            return ((BusinessItem)licensePlate)["SUCode"].Equals(lplCode, StringComparison.InvariantCultureIgnoreCase);
        }

        private bool ProcessItemsDocument(LicensePlate licensePlate, BusinessItem deliveryLines, dynamic binEnabled, int binAbs)
        {
            // Only entries of the first child group whose ItemType is "IT" are used; the group
            // must exist.
            var children = ((List<SubBusinessItem>)((BusinessItem)licensePlate).Childs)[0].Properties.Where(lpl => (lpl.Properties.GetValue<string>("ItemType")).EqualsICIC("IT")).ToList();
            children.ForEach(child =>
            {
                var value = deliveryLines.Childs[0].Properties.Where(z =>
                     (z.GetValue<string>("ItemCode")).EqualsICIC(child.GetValue<string>("ItemCode")) &&
                     (z.GetValue<string>("UoM")).EqualsICIC(child.GetValue<string>("UoM")) &&
                     (z.GetValue<string>("Completed")).EqualsICIC("0")
                ).FirstOrDefault();
                // Fallback when no open line shares the unit of measure: the first open line with
                // the same item code.
                if (value == null)
                    value = deliveryLines.Childs[0].Properties.Where(z =>
                      (z.GetValue<string>("ItemCode")).EqualsICIC(child.GetValue<string>("ItemCode")) &&
                      (z.GetValue<string>("Completed")).EqualsICIC("0")
                 ).FirstOrDefault();
                if (value != null)
                {
                    // Defaults to 1, so for a catch-weight item 3 units with NumPerMsr 12 add 36.
                    var numPerMsr = value.GetValue<double>("NumPerMsr", 1);
                    var itemCode = value.GetValue<string>("ItemCode");
                    var isCatchWeightItem = ItemsExtensions.IsCatchWeightItem(Connection, itemCode);
                    double addedQuantity = 0.0;
                    child.SubLines.Where(q => q["SelectedQty"] != 0f).ToList().ForEach((subSource) =>
                    {
                        // -1 means no sub-line matched, so the bin lookup below uses binAbs
                        // instead of a LineId.
                        var lineId = -1;
                        var subTarget = value.SubLines.FirstOrDefault(z => (z.GetValue<string>("DistNumber")).EqualsICIC(subSource.GetValue<string>("DistNumber")));
                        var quantity = (double)subSource["Quantity"];
                        double quantityCatchweight = quantity * numPerMsr;
                        if (subTarget != null)
                        {
                            subTarget["Quantity"] += (!isCatchWeightItem) ? quantity : quantityCatchweight;
                            subTarget["DisplayQty"] = string.Format("{0}/{1}", subTarget["Quantity"], subTarget["OpenQuantity"]);
                            lineId = subTarget["LineId"];
                            addedQuantity += !isCatchWeightItem ? quantity : quantityCatchweight;
                            // Counts matched sub-lines, one per sub-line, not by weight.
                            if (isCatchWeightItem)
                                subTarget["QuantityCatchweight"] += 1;

                        }
                        if (binEnabled)
                        {
                            var bins = value.BinAllocations.Where(z => lineId < 0 ? z.GetValue<int>("BinAbsEntry") == binAbs : z["LineId"] == lineId).FirstOrDefault();
                            if (bins != null)
                            {
                                bins["Quantity"] += (!isCatchWeightItem) ? quantity : quantityCatchweight;
                                // Counted here only when no sub-line matched, so each amount
                                // enters addedQuantity once.
                                if (subTarget == null)
                                    addedQuantity += !isCatchWeightItem ? quantity : quantityCatchweight;
                            }
                        }
                    });
                    value["Quantity"] += addedQuantity;
                    // The line is completed once its quantity reaches or passes the open quantity
                    // (within a rounding margin).
                    if (value["Quantity"] >= value["OpenQuantity"] - .00001)
                        value["Completed"] = "1";
                }
            });
            // The result is false in every case.
            return false;
        }
    }
}
