/*
 * Two helpers that edit the lines in the parent document's first child collection, which both
 * expect to exist. AddFromLP inserts a copy of an SU line for a license plate, placed right after
 * the line whose ItemCode matches suCode. UpdatePackageInfo moves a child's selected sublines into
 * the matching parent line: it adds their quantities to that line, optionally adds one bin
 * allocation per copied subline, and then renumbers both lists.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model;
using Microsoft.Owin;
using CylaLia.Base;
using System.Net.Http.Headers;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using System.Net.Http.Formatting;
using System.Web.Http.Results;
using Force.DeepCloner;
using Hangfire;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        private void AddFromLP(LicensePlate lpl, string suCode, BusinessItem parent, SubBusinessItemContainer childWithSU)
        {
            // Inserted lines get their ItemCode padded with three leading spaces, so trimming
            // before the comparison makes a plate that was already added count as a duplicate.
            var exists = parent.Childs[0].Properties.Any(k => k.GetValue<string>("ItemCode")?.Trim().EqualsICIC(((BusinessItem)lpl).GetValue<string>("SUCode", null)) == true);
            if (exists)
                return;
            // Finds the line the new copy is placed after; when no line matches, the copy is
            // appended at the end.
            var suChild = parent.Childs[0].Properties.FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(suCode));
            var newChild = childWithSU.DeepClone();
            newChild["ClonedFromSU"] = newChild["ItemCode"];
            newChild["ItemCode"] = "   " + ((BusinessItem)lpl)["SUCode"];
            newChild["ItemName"] = "   " + ((BusinessItem)lpl)["SSCC"];
            newChild["FirstLocation"] = string.Empty;
            // The new line takes the next free WMSLineNum, so a highest value of 7 gives 8. Max on
            // an empty sequence throws, so at least one line must already exist.
            var max = parent.Childs[0].Properties.Max(z => z.GetValue<int>("WMSLineNum"));
            newChild["WMSLineNum"] = ++max;
            if (suChild != null)
            {
                var suChildIndex = parent.Childs[0].Properties.IndexOf(suChild);
                parent.Childs[0].Properties.Insert(suChildIndex + 1, newChild);
            }
            else
            {
                parent.Childs[0].Properties.Add(newChild);
            }
        }

        private void UpdatePackageInfo(SubBusinessItemContainer child, BusinessItem parent, object masterSUCode, bool binEnabled, int binAbs, dynamic conn)
        {
            // Looks for a line with the same ItemCode and UoM first, then falls back to matching
            // ItemCode alone.
            var item = parent.Childs[0].Properties.FirstOrDefault(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("UoM").EqualsICIC(child.GetValue<string>("UoM")));
            if (item == null)
            {
                item = parent.Childs[0].Properties.FirstOrDefault(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")));
            }

            if (item != null)
            {
                var manageType = item.GetValue<string>("ManageType");
                // NumPerMsr defaults to 1, so base units equal quantity when no conversion factor
                // is stored.
                var childNumPerMsr = item.GetValue<double>("NumPerMsr", 1);
                float addedQuantity = 0;
                // Only sublines with a nonzero SelectedQty move. For example, a SelectedQty of 3
                // with NumPerMsr 12 becomes Quantity 3 and QuantityBaseUnits 36.
                child.SubLines.Where(q => q["SelectedQty"] != 0f).ToList().ForEach(subSource =>
                {
                    var clone = subSource.DeepClone();
                    clone["Quantity"] = clone["SelectedQty"];
                    clone["QuantityBaseUnits"] = clone["SelectedQty"] * childNumPerMsr;
                    clone["FromSUCode"] = masterSUCode;
                    subSource["OutFromSU"] = true;
                    addedQuantity += clone["Quantity"];

                    // For S and SN managed items, the serial number is copied from the DistNumber.
                    if (manageType.EqualsICIC("S") || manageType.EqualsICIC("SN"))
                        clone["SerialNumber"] = clone["DistNumber"];

                    item.SubLines.Add(clone);

                    dynamic LineId = clone["LineId"];
                    // Each bin allocation carries the same LineId as its copied subline, which
                    // ties the two together.
                    if (binEnabled)
                    {
                        var newBinLine = new SubBusinessItemContainer();
                        newBinLine["OutFromSU"] = true;

                        newBinLine["BinAbsEntry"] = binAbs;
                        newBinLine["BinCode"] = WarehouseExtensions.BinCode(conn, binAbs);
                        newBinLine["Quantity"] = clone["Quantity"];
                        newBinLine["QuantityBaseUnits"] = clone["Quantity"] * childNumPerMsr;
                        newBinLine["DistNumber"] = clone["DistNumber"];
                        newBinLine["LineId"] = LineId;
                        item.BinAllocations.Add(newBinLine);
                    }
                });
                // The line total grows by the sum of the moved quantities, and its base units are
                // recomputed from the new total.
                item["Quantity"] += addedQuantity;
                item["QuantityBaseUnits"] = item["Quantity"] * childNumPerMsr;
                addedQuantity = 0;

                DocumentsTools.RenumerateLines(item.SubLines);
                DocumentsTools.RenumerateLines(item.BinAllocations);
            }
        }


    }
}
