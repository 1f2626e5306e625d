/*
 * Removes the sub-line with a given DistNumber, and its matching bin allocation, from an item line
 * inside the license plates of a goods receipt. It then lowers that line's quantity by one and
 * recalculates its quantity properties through HelperQty, using the controller's connection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using CylaLia.Base.Extensions;
using Force.DeepCloner;
namespace CylaLia.WebAPI.Controllers {
    using BusinessItem = Model.BusinessItem;
    [Model.TimeActionFilter.TimeActionFilter]
    [System.Web.Mvc.SessionStateAttribute(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        private void AddBinAllocationLine(BusinessItem.BusinessItem parent, dynamic itemCode, dynamic wmsLineNum, dynamic distNumber)
        {
            BusinessItem.SubBusinessItemContainer childSubLine;
            BusinessItem.SubBusinessItemContainer childBinAllocations;
            // The lambda always returns false, so Any never stops early: every license plate is
            // visited, and a removal can happen on more than one plate.
            parent.LicensePlates.Any(stu =>
            {
                // Only the first child of each plate is searched, and a line must match both
                // ItemCode and WMSLineNum.
                var itemLine = stu.Childs[0].Properties.Where(x => x["ItemCode"] == itemCode && x["WMSLineNum"] == wmsLineNum).FirstOrDefault();
                if (itemLine != null)
                {
                    childSubLine = itemLine.SubLines.FirstOrDefault(x => x["DistNumber"] == distNumber);
                    if (childSubLine != null)
                    {
                        // The bin allocation is linked to the sub-line by LineId, so it is found
                        // before the sub-line is removed.
                        childBinAllocations = itemLine.BinAllocations.FirstOrDefault(x => x["LineId"] == childSubLine["LineId"]);
                        if (childBinAllocations != null)
                            itemLine.BinAllocations.Remove(childBinAllocations);
                        itemLine.SubLines.Remove(childSubLine);
                        // Bin allocations are renumbered only when one was removed; sub-lines are
                        // always renumbered.
                        if (childBinAllocations!=null)
                        Tools.DocumentsTools.RenumerateLines(itemLine.BinAllocations);
                        Tools.DocumentsTools.RenumerateLines(itemLine.SubLines);
                        // Each removed sub-line counts as one unit, so a Quantity of 5 becomes 4.
                        itemLine["Quantity"] -= 1;
                        dynamic uom = itemLine["UoM"];
                        string suCode = stu.GetValue<string>("SUCode", string.Empty);
                        // With no SUCode, all of the parent's plates are used; otherwise the list
                        // holds a clone of the plate found by that code.
                        var licencePlate = string.IsNullOrEmpty(suCode) ? parent.LicensePlates.ToList() : new List<BusinessItem.LicensePlate>() { Tools.DocumentsTools.FindLicencePlate(parent, suCode).DeepClone() };
                        // Cloning the list first means clearing the nested plates below changes
                        // only the copies, not the parent's own plates.
                        licencePlate = licencePlate.DeepClone();
                        licencePlate.FirstOrDefault().LicensePlates.Clear();
                        Base.SU.SUTools tools = new Base.SU.SUTools();
                        var helperQty = new Model.Helper.HelperQty(parent, itemLine.Properties, this.Connection, itemLine["ItemCode"], wmsLineNum, tools.GetLicensePlateFromShortValue(this.Connection, licencePlate, true), uom: uom, doNotUseQtyWithoutSU: true, useWMSLineNumInSU: true, allowNegativeQuantity: false, doNotUseSelected: true);
                        helperQty.SetQuantityProperty();
                    }
                }
                return false;
            });
        }
    }
}
