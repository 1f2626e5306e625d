/*
 * Records a storage-unit action line against an inventory transfer business item. It keeps three
 * views of one quantity in step: the license plate content of the SU, the transfer line's item
 * detail sub lines, and its bin allocations. The method resolves the license plate, the transfer
 * line and the distribution number, then updates the license plate's item entry. It runs that
 * plate through SU decomposition to flag whether the SU is now empty. A dismantle also creates or
 * grows an item detail line tagged with the source SU, plus its bin allocation, and the matching
 * parent detail line is then reduced and its in-SU quantity accumulated.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;

using CylaLia.Base.Extensions;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class InventoryTransferUpdater : BusinessObjectUpdater
    {
        private void AddItemDetailsToBusinessItemExistingSU(CylaLia.Connection.WMSConnection conn, BusinessItem bi, bool updateParent, CylaLia.WMS.API.Services.SUAction.StorageUnitAction suactionLine)
        {
            var lp = DocumentsTools.FindLicencePlate(bi, suactionLine.SUCode);
            // c is the transfer line that the action line belongs to; the rest of the method reads
            // and writes quantities on it and on its sub lines and bin allocations.
            var c = bi.Childs[0].Properties.FirstOrDefault(SUActionTools.FindLineInParent(suactionLine));
            // Batch number takes precedence over serial number; for items the line marks as
            // unmanaged (Type "None" or ManageType "N"), the item code is used as the distribution
            // number so detail lines can still be matched by DistNumber.
            var isAbsEntry = !string.IsNullOrEmpty(suactionLine.BatchNumber);
            string batchOrSerial = isAbsEntry ? suactionLine.BatchNumber : suactionLine.SerialNumber;
            if ((c.Properties.Exists(k => k.Name.EqualsICIC("Type")) && c["Type"] == "None") || (c.Properties.Exists(k => k.Name.EqualsICIC("ManageType")) && c["ManageType"] == "N"))
                batchOrSerial = c["ItemCode"];
            bool isBinActivated = suactionLine.BinAbs > 0;
            // subLineParent is the ordinary detail line for this distribution number, one without
            // FromSUCode and so not a dismantle line created below; when the action has a bin, it
            // must also sit in that bin.
            SubBusinessItemContainer subLineParent = null;
            if (isBinActivated)
                subLineParent = c.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && !k.Properties.Exists(w => w.Name.EqualsICIC("FromSUCode")) && k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs")) && k.GetValue<int>("BinAbs") == suactionLine.BinAbs).FirstOrDefault();
            else
                subLineParent = c.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && !k.Properties.Exists(w => w.Name.EqualsICIC("FromSUCode"))).FirstOrDefault();
            double qtyToSelect = c != null ? c.GetValue<double>("Ordered", 0d) : 0;

            // A NumPerMsr of zero is treated as 1 so the conversions below never divide by zero.
            var numPerMsr = (c["NumPerMsr"] != 0 ? c["NumPerMsr"] : 1);


            // Base-unit quantities are converted to the line's unit of measure, e.g. 24 base units
            // with NumPerMsr 12 gives 2; the maximum below is converted the same way.
            var quantity = (double)(suactionLine.QuantityBaseUnit / numPerMsr);
            var maxQuantity = (double)(suactionLine.MaxQuantityBaseUnit / numPerMsr);
            // Decides later whether DisplayQty shows a released total next to the remaining
            // quantity.
            bool hasItemDetailsItemTransaction = subLineParent != null && subLineParent.GetValue<double>("RelQtty") > 0;
            // Unlike batchOrSerial, this never falls back to the item code, so for unmanaged items
            // the license plate entry is matched by item code alone.
            string distNumberInSU = string.Empty;
            if (!string.IsNullOrEmpty(suactionLine.BatchNumber))
                distNumberInSU = suactionLine.BatchNumber;
            else if(!string.IsNullOrEmpty(suactionLine.SerialNumber))
                distNumberInSU = suactionLine.SerialNumber;
            // A move keeps the whole SU, while any other action type asks for only its items to be
            // added when the transaction ends.
            lp["ActionAtTransactionEnd"] = suactionLine.ActionType == SuActionType.IOMoveSU ? "AddSU" : "AddOnlyItems";
            var subLine = string.IsNullOrEmpty(distNumberInSU) ? lp.Childs[0].Properties.Where(x => x["ItemCode"].ToString().Equals(suactionLine.ItemCode)).FirstOrDefault() :
                lp.Childs[0].Properties.Where(x => x["ItemCode"].ToString().Equals(suactionLine.ItemCode) && x["DistNumber"].ToString().Equals(distNumberInSU)).FirstOrDefault(); // wykorzysta dystrybucjnum z SU
            if (subLine != null)
            {
                subLine["WMSLineNum"] = c["WMSLineNum"];
                // An existing SelectedQty means the entry was handled before, so the selection
                // accumulates across calls while Quantity is overwritten with the maximum;
                // otherwise both values are initialised. The entry's first sub line receives the
                // same values.
                if (subLine.Properties.Exists(x => x.Name.EqualsICIC("SelectedQty")))
                {
                    subLine["SelectedQty"] += quantity;
                    subLine["Quantity"] = maxQuantity;
                    var firstSubLine = subLine.SubLines.FirstOrDefault();
                    firstSubLine["SelectedQty"] += quantity;
                    firstSubLine["Quantity"] = maxQuantity;
                    // OutFromSU is removed first and re-added only for a dismantle, so an action
                    // of another type clears a flag left by an earlier dismantle.
                    BusinessProperty toRemove = firstSubLine.Properties.Where(z => z.Name.EqualsICIC("OutFromSU")).FirstOrDefault();
                    if (toRemove != null)
                        firstSubLine.Properties.Remove(toRemove);

                    if (suactionLine.ActionType == SuActionType.IODismantSU)
                        firstSubLine["OutFromSU"] = true;
                }
                else
                {
                    subLine["SelectedQty"] = quantity;
                    subLine["Quantity"] = maxQuantity;
                    var firstSubLine = subLine.SubLines.FirstOrDefault();
                    firstSubLine["SelectedQty"] = quantity;
                    firstSubLine["Quantity"] = maxQuantity;

                    BusinessProperty toRemove = firstSubLine.Properties.Where(z => z.Name.EqualsICIC("OutFromSU")).FirstOrDefault();
                    if (toRemove != null)
                        firstSubLine.Properties.Remove(toRemove);

                    if (suactionLine.ActionType == SuActionType.IODismantSU)
                        firstSubLine["OutFromSU"] = true;

                }
                // NewSUParent follows the same remove-and-reset pattern: a dismantle records the
                // new master SU, or "None" when the action names none.
                BusinessProperty newSUParent = subLine.Properties.Where(z => z.Name.EqualsICIC("NewSUParent")).FirstOrDefault();
                if (newSUParent != null)
                    subLine.Properties.Remove(newSUParent);
                if (suactionLine.ActionType == SuActionType.IODismantSU)
                    subLine["NewSUParent"] = string.IsNullOrEmpty(suactionLine.NewSUMaster) ? "None" : suactionLine.NewSUMaster;
            }
            // The license plate is wrapped in a new business item so the decomposition manager
            // evaluates just this SU.
            BusinessItem bItem = new BusinessItem();
            bItem.LicensePlates.Add(lp);
            var res = SUDecompose.Manager.GetDecompose(bItem);
            // The SU's own line on the transfer carries its SUCode in unit STU, and it is marked
            // as unpacked when decomposition returns no license plates.
            var suLine = bi.Childs[0].Properties.Where(k => k.Properties.Exists(p => p.Name.EqualsICIC("SUCode")) && k.GetValue<string>("SUCode").EqualsICIC(suactionLine.SUCode) && k.GetValue<string>("UoM").EqualsICIC("STU")).FirstOrDefault();
            if (suLine != null)                            
                suLine["ItemsOutOfSU"] = (res.susDecomposed.LicensePlates.Count == 0); //wypakowany SU

            // A dismantle moves items out of the SU into a separate detail line keyed by
            // distribution number and source SU code, so repeated dismantles of the same SU and
            // batch add to one line.
            if (suactionLine.ActionType == SuActionType.IODismantSU)
            {
                SubBusinessItemContainer itemDetailsLine = c.SubLines.Where(k =>
                {
                    bool isTrue = k.Properties.Exists(q => q.Name.EqualsICIC("FromSUCode")) && k["DistNumber"] == batchOrSerial && k["FromSUCode"] == suactionLine.SUCode;
                    return isTrue;
                }).FirstOrDefault();
                int itemDetailsLineId = -1;

                if (itemDetailsLine == null) //nowa transakcja
                {
                    itemDetailsLine = new SubBusinessItemContainer();
                    // A new LineId is one above the highest existing one, e.g. 0, 1 and 3 give 4;
                    // with no detail lines it is -1.
                    itemDetailsLineId = c != null && c.SubLines.Any() ? c.SubLines.Max(k => (int)k["LineId"]) + 1 : -1;
                    itemDetailsLine.Properties.Add(new BusinessProperty() { Name = "LineId", Value = itemDetailsLineId });
                    itemDetailsLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = batchOrSerial });
                    itemDetailsLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = quantity });
                    itemDetailsLine.Properties.Add(new BusinessProperty { Name = "SelectedQty", Value = quantity });
                    itemDetailsLine.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = suactionLine.QuantityBaseUnit });
                    itemDetailsLine.Properties.Add(new BusinessProperty { Name = "AbsEntry", Value = suactionLine.AbsEntry });
                    itemDetailsLine.Properties.Add(new BusinessProperty { Name = "FromSUCode", Value = suactionLine.SUCode });

                    if (!string.IsNullOrEmpty(suactionLine.SerialNumber))
                        itemDetailsLine.Properties.Add(new BusinessProperty { Name = "SerialNumber", Value = batchOrSerial });
                    // The new line goes directly after its parent detail line so the two stay
                    // adjacent; without a parent, it is appended at the end.
                    int position = subLineParent != null ? c.SubLines.IndexOf(subLineParent) : -1;
                    if (position >= 0)
                        c.SubLines.Insert(position + 1, itemDetailsLine);
                    else
                        c.SubLines.Add(itemDetailsLine);

                }
                else // będzie aktualizacja
                {
                    itemDetailsLineId = itemDetailsLine["LineId"];
                    itemDetailsLine["Quantity"] += quantity;
                    itemDetailsLine["SelectedQty"] += quantity;
                    itemDetailsLine["QuantityBaseUnits"] += suactionLine.QuantityBaseUnit;
                }
                //update
                c["Quantity"] += quantity;
                // The transfer line grows by the dismantled amount here. When updateParent is set
                // and a parent line exists, the same amount is subtracted again below, so the
                // quantity moves from the parent line to the SU line rather than being added
                // twice.
                c["QuantityBaseUnits"] += suactionLine.QuantityBaseUnit;

                if (suactionLine.BinAbs > 0)
                {
                    // Bin allocations for dismantled items are identified by OutFromSU and tied to
                    // their detail line through LineId, so each dismantle line has at most one
                    // such allocation.
                    var alloc = c.BinAllocations.Where(x => x.Properties.Exists(prp => prp.Name.EqualsICIC("OutFromSU")) && x.GetValue<bool>("OutFromSU") && x.GetValue<int>("LineId") == itemDetailsLineId).FirstOrDefault();
                    if (alloc == null)
                    {
                        SubBusinessItemContainer newAllocation = new SubBusinessItemContainer();
                        newAllocation.Properties.Add(new BusinessProperty { Name = "OutFromSU", Value = true });
                        newAllocation.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = suactionLine.BinAbs, DataType = PropertyDataType.Integer });
                        newAllocation.Properties.Add(new BusinessProperty { Name = "BinCode", Value = conn.BinCode(suactionLine.BinAbs) });
                        newAllocation.Properties.Add(new BusinessProperty { Name = "Quantity", Value = quantity });
                        newAllocation.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = suactionLine.QuantityBaseUnit });
                        newAllocation.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = batchOrSerial });
                        newAllocation.Properties.Add(new BusinessProperty { Name = "LineId", Value = itemDetailsLineId });
                        c.BinAllocations.Add(newAllocation);
                    }
                    else
                    {
                        alloc["Quantity"] += quantity;
                        alloc["QuantityBaseUnits"] += suactionLine.QuantityBaseUnit;

                    }
                }

            }
            if (subLineParent != null)
            {
                // updateParent controls whether the amount is taken off the parent detail line,
                // the transfer line and the parent's bin allocation; QuantityInSu below is
                // accumulated either way.
                if (updateParent)
                {
                    subLineParent["Quantity"] -= quantity;
                    subLineParent["QuantityBaseUnits"] -= suactionLine.QuantityBaseUnit;
                    c["Quantity"] -= quantity;
                    c["QuantityBaseUnits"] -= suactionLine.QuantityBaseUnit;
                    // With a released quantity, the display reads remaining over released plus
                    // picked, e.g. 3/10 for Quantity 3, RelQtty 8 and PickQtty 2; otherwise it
                    // shows only the remaining quantity.
                    if (hasItemDetailsItemTransaction)
                    {
                        subLineParent["DisplayQty"] = String.Format("{0}/{1}", subLineParent["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo), (subLineParent.Properties["RelQtty"] + subLineParent["PickQtty"]).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    }
                    else
                    {
                        subLineParent["DisplayQty"] = String.Format("{0}", subLineParent["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    }
                    // The parent's bin allocation is found by the parent's LineId; if none
                    // matches, only the lines are reduced.
                    var alloc = c.BinAllocations.Where(k => k.GetValue<int>("LineId") == subLineParent["LineId"]).FirstOrDefault();
                    if(alloc != null)
                    {
                        alloc["Quantity"] -= quantity;
                        alloc["QuantityBaseUnits"] -= suactionLine.QuantityBaseUnit;
                    }
                }
                // QuantityInSu counts how much of this parent line has been handled through SU
                // actions; it is created on first use and added to afterwards.
                if (!subLineParent.Properties.Exists(k => k.Name.EqualsICIC("QuantityInSu")))
                    subLineParent["QuantityInSu"] = quantity;
                else
                    subLineParent["QuantityInSu"] += quantity;
            }

            decimal qty = c.SubLines.Sum( k=> k.GetValue<decimal>("Quantity"));
            decimal qtySelected = c.SubLines.Where(k => k.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty(k["SUCode"])).Sum(k => k.GetValue<decimal>("Quantity"));
        }
    }


}
