/*
 * Records one storage-unit action line against an inventory transfer business item. It finds the
 * licence plate by SU code and the matching document line, then either creates a licence-plate
 * sub-line for that document line or adds to the existing one. Each sub-line holds one child entry
 * per distribution number (batch, serial or item code) with pick, release and display quantities.
 * When the document line has an allocation for the same distribution number and bin, that
 * allocation records the moved quantity in QuantityInSu, and with updateParent set, the
 * allocation, the document line and its bin allocation are reduced by the same amount.
 */
using CylaLia.Core;
using CylaLia.Core.DI;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Tools;
using System.Linq;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class InventoryTransferUpdater : BusinessObjectUpdater
    {
        /// <summary>
        /// updateParent decides whether the document-side quantities are decreased; QuantityInSu on
        /// the matching allocation is updated either way.
        /// </summary>
        private void AddItemDetailsToBusinessItem(WMSConnection conn, BusinessItem businessItem, bool updateParent, StorageUnitAction suactionLine)
        {
            LicensePlate licencePlate = DocumentsTools.FindLicencePlate(businessItem, suactionLine.SUCode);
            // businessItem.Childs[0] holds the document lines, and the predicate from
            // SUActionTools picks the one this action belongs to.
            SubBusinessItemContainer line = businessItem.Childs[0].Properties.FirstOrDefault(SUActionTools.FindLineInParent(suactionLine));
            // Licence-plate sub-lines link to document lines through WMSLineNum, so an existing
            // sub-line for this document line is reused rather than duplicated.
            SubBusinessItemContainer subLine = licencePlate.Childs[0].Properties.Where(k => k["WMSLineNum"] == line["WMSLineNum"]).FirstOrDefault();
            // MngTypeWms is used when the line has it; otherwise ManageType.
            var manageType = SUActionTools.GetManageTypeWMS(line.Properties.Exists(k => k.Name.EqualsICIC("MngTypeWms")) ? line.GetValue<string>("MngTypeWms") : line.GetValue<string>("ManageType"));
            // A batch number takes precedence over a serial number when both are set.
            var serialOrBatch = !string.IsNullOrEmpty(suactionLine.BatchNumber) ? suactionLine.BatchNumber : suactionLine.SerialNumber;

            if (manageType.EqualsICIC("None"))
            {
                // Items without batch or serial management use the item code as their distribution
                // key, so their quantities still group under one child entry.
                serialOrBatch = line["ItemCode"];
            }

            bool withBin = suactionLine.BinAbs > 0;
            // The allocation must match both distribution number and bin, and must carry a BinAbs
            // property; an action without a bin (BinAbs 0) only matches allocations whose BinAbs
            // is 0.
            SubBusinessItemContainer subLineParent = line.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(serialOrBatch) && k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs")) && k.GetValue<int>("BinAbs") == suactionLine.BinAbs).FirstOrDefault();
            double ordered = line != null ? line.GetValue<double>("Ordered", 0d) : 0d;

            // Converts base units to the line's unit of measure, e.g. QuantityBaseUnit 24 with
            // NumPerMsr 12 gives quantity 2; a NumPerMsr of 0 falls back to 1.
            dynamic alter_quantity = line["NumPerMsr"] != 0 ? line["NumPerMsr"] : 1;
            dynamic quantity = suactionLine.QuantityBaseUnit / alter_quantity;

            // Release mode applies only when the matching allocation has a positive RelQtty.
            bool isRelQtty = (subLineParent?.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")) ?? false) && subLineParent.GetValue<double>("RelQtty") > 0d;
            if (subLine == null)
            {
                subLine = new SubBusinessItemContainer();
                subLine["ItemCode"] = suactionLine.ItemCode;
                subLine["ManageType"] = manageType;
                subLine["ItemType"] = "IT";
                subLine["Quantity"] = quantity;
                subLine["QuantityBaseUnits"] = suactionLine.QuantityBaseUnit;
                subLine["Highlighted"] = "False";
                subLine["WMSLineNum"] = line["WMSLineNum"];
                subLine["WMSLineNumLinked"] = line["WMSLineNum"];
                subLine["ItemName"] = line["ItemName"];
                subLine["UoM"] = line["UoM"];
                subLine["DocLineNum"] = -1;
                subLine["DistNumber"] = serialOrBatch;
                subLine["OpenQuantity"] = 0d;
                subLine["NumPerMsr"] = line["NumPerMsr"];
                subLine["WhsCode"] = licencePlate["WhsCode"];
                subLine["IssuePriBy"] = line["IssuePriBy"];
                subLine["BaseDocEntry"] = line["BaseDocEntry"];
                subLine["BaseDocLineNum"] = line["BaseDocLineNum"];
                subLine["BaseDocumentType"] = line["BaseDocumentType"];
                subLine["MngMethod"] = line["MngMethod"];
                subLine["Ordered"] = line["Ordered"];
                subLine["PickLineNum"] = line["PickLineNum"];
                // The current count of plate sub-lines becomes the new sub-line's LineId, so ids
                // follow insertion order.
                subLine["LineId"] = licencePlate.Childs[0].Properties.Count;
                var toAdd = new SubBusinessItemContainer();
                toAdd["LineId"] = subLineParent != null ? subLineParent["LineId"] : 0d;
                toAdd["DistNumber"] = serialOrBatch;
                toAdd["AbsEntry"] = suactionLine.AbsEntry;
                toAdd["Quantity"] = quantity;
                toAdd["QuantityBaseUnits"] = suactionLine.QuantityBaseUnit;
                toAdd["InDb"] = true;
                // In release mode the remainder is ordered minus picked, e.g. ordered 10 and
                // quantity 2 give RelQtty 8.
                toAdd["RelQtty"] = isRelQtty ? ordered - quantity : 0d;
                toAdd["PickQtty"] = quantity;
                toAdd["BinAbsEntry"] = suactionLine.BinAbs;
                // -1 marks a child with no allocation or no Pkl2LinNum to link to.
                toAdd["Pkl2LinNum"] = subLineParent != null && subLineParent.Properties.Exists(k => k.Name.EqualsICIC("Pkl2LinNum")) ? subLineParent["Pkl2LinNum"] : -1;

                // Release mode displays picked over ordered, e.g. "2/10".
                if (isRelQtty)
                    toAdd["DisplayQty"] = $"{toAdd["Quantity"]}/{ordered.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                else
                    toAdd["DisplayQty"] = $"{toAdd["Quantity"]}";

                // With a bin, the location is the bin code looked up through the connection;
                // otherwise the plate's warehouse code.
                toAdd["Location"] = withBin ? conn.BinCode(toAdd.GetValue<int>("BinAbsEntry")) : subLine["WhsCode"];
                toAdd["LineIdLinked"] = subLineParent != null ? subLineParent["LineId"] : 0;
                subLine.SubLines.Add(toAdd);
                // The sub-line joins the plate only after its first child entry is attached.
                licencePlate.Childs[0].Properties.Add(subLine);
            }
            else
            {
                // An existing sub-line accumulates totals across all its distribution numbers.
                subLine["Quantity"] += quantity;
                subLine["QuantityBaseUnits"] += suactionLine.QuantityBaseUnit;

                // The child entry is matched by distribution number only, not by bin.
                var uniqueLine = subLine.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(serialOrBatch)).FirstOrDefault();

                if (uniqueLine != null)
                {
                    uniqueLine["Quantity"] += quantity;
                    uniqueLine["QuantityBaseUnits"] += suactionLine.QuantityBaseUnit;
                    uniqueLine["PickQtty"] += quantity;
                    // Each pick lowers the remaining release quantity by the same amount.
                    uniqueLine["RelQtty"] -= quantity;
                }
                else
                {
                    uniqueLine = new SubBusinessItemContainer();
                    // A new child entry takes the allocation's LineId when one matched; otherwise
                    // one above the highest LineId among the existing child entries.
                    uniqueLine["LineId"] = subLineParent != null ? subLineParent["LineId"] : (subLine.SubLines.Max(k => k.GetValue<int>("LineId")) + 1);
                    uniqueLine["DistNumber"] = serialOrBatch;
                    uniqueLine["AbsEntry"] = suactionLine.AbsEntry;
                    uniqueLine["Quantity"] = quantity;
                    uniqueLine["QuantityBaseUnits"] = suactionLine.QuantityBaseUnit;
                    uniqueLine["BinAbsEntry"] = suactionLine.BinAbs;
                    uniqueLine["InDb"] = true;
                    uniqueLine["RelQtty"] = isRelQtty ? ordered - quantity : 0d;
                    uniqueLine["PickQtty"] = quantity;
                    uniqueLine["Location"] = withBin ? conn.BinCode(uniqueLine.GetValue<int>("BinAbsEntry")) : subLine["WhsCode"];
                    uniqueLine["LineIdLinked"] = subLineParent != null ? subLineParent["LineId"] : 0;
                    subLine.SubLines.Add(uniqueLine);
                }

                // The display string is rebuilt from the child's updated quantity in both the new
                // and existing cases.
                if (isRelQtty)
                    uniqueLine["DisplayQty"] = $"{uniqueLine["Quantity"]}/{ordered.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                else
                    uniqueLine["DisplayQty"] = $"{uniqueLine["Quantity"]}";
            }

            // Picked plus released quantity, summed over all child entries of the sub-line.
            var sumPickAndRelQty = subLine.SubLines.Sum(k => k.GetValue<double>("PickQtty") + k.GetValue<double>("RelQtty"));

            // The sub-line itself shows only its total quantity, formatted with the configured
            // quantity format.
            subLine["DisplayQty"] = $"{subLine["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";

            if (subLineParent != null)
            {
                if (updateParent)
                {
                    // Quantity moved onto the plate is taken off both the matching allocation and
                    // the document line, in unit and base-unit terms.
                    subLineParent["Quantity"] -= quantity;
                    subLineParent["QuantityBaseUnits"] -= suactionLine.QuantityBaseUnit;
                    line["Quantity"] -= quantity;
                    line["QuantityBaseUnits"] -= suactionLine.QuantityBaseUnit;

                    // In release mode the denominator is the allocation's RelQtty plus PickQtty.
                    if (isRelQtty)
                        subLineParent["DisplayQty"] = $"{subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{ (subLineParent.Properties["RelQtty"] + subLineParent["PickQtty"]).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                    else
                        subLineParent["DisplayQty"] = $"{subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";


                    // The bin allocation is found through the allocation's LineId; when none
                    // matches, no bin allocation is changed.
                    var sumLineQty = line.BinAllocations.FirstOrDefault(k => k.GetValue<int>("LineId") == subLineParent["LineId"]);
                    if (sumLineQty != null)
                    {
                        sumLineQty["Quantity"] -= quantity;
                        sumLineQty["QuantityBaseUnits"] -= suactionLine.QuantityBaseUnit;
                    }
                }

                // QuantityInSu is created on first use and accumulated on later calls.
                if (!subLineParent.Properties.Exists(k => k.Name.EqualsICIC("QuantityInSu")))
                    subLineParent["QuantityInSu"] = quantity;
                else
                    subLineParent["QuantityInSu"] += quantity;

            }
            // Total quantity across all of the document line's sub-lines.
            var sumDocQuantity = line.SubLines.Sum(k => k.GetValue<decimal>("Quantity"));
            // Quantity only of the document line's sub-lines that carry a non-empty SUCode.
            var sumQuantity = line.SubLines.Where(k => k.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty(k["SUCode"])).Sum(k => k.GetValue<decimal>("Quantity"));
        }
    }
}
