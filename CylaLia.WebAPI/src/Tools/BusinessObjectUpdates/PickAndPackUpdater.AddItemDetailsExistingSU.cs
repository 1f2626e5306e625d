/*
 * Records a storage-unit action against a pick list held in a BusinessItem tree, changing the tree
 * in place. It finds the licence-plate line and the matching pick-list line, switching to an
 * unassigned pick-list line when one is flagged. It then works out the distribution key and the
 * quantities converted by NumPerMsr, and updates the item entry inside the licence plate. Next it
 * finds or creates an SU sub-line under the pick-list line and adds the quantity to it, then
 * adjusts the linked Item sub-line. Finally it recalculates the pick-list line's totals and
 * completion flag from all of its sub-lines.
 */
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Tools;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class PickAndPackUpdater : BusinessObjectUpdater
    {
        /// <summary>
        /// Steps run in a fixed order: the SU sub-line is inserted next to the Item sub-line found
        /// earlier, and the totals at the end sum over every sub-line, including the one just added
        /// or adjusted.
        /// </summary>
        private void AddItemDetailsToBusinessItemExistingSU(WMSConnection conn, BusinessItem bi, bool updateParent, StorageUnitAction suactionLine)
        {
            string objX = bi.ToString();
            // Licence-plate line for the action's SUCode; its first child holds the items already
            // in that storage unit.
            var licencePlateLine = DocumentsTools.FindLicencePlate(bi, suactionLine.SUCode);
            // Pick-list lines are the containers in the first child of bi; the predicate from
            // SUActionTools picks the one this action belongs to.
            var pickListLine = ((SubBusinessItem)bi.Childs[0]).Properties.FirstOrDefault(SUActionTools.FindLineInParent(suactionLine));
            // The flag only checks for a positive BinAbs. Later it decides how the Item sub-line
            // is matched and whether Completed is recalculated.
            bool isSerialTransaction = suactionLine.BinAbs > 0;

            // An Unassigned line is replaced only if another line for the same item matches,
            // either by PKL2BinAbs equal to the action's bin or by an Unassigned value that parses
            // as true. Otherwise the first match stays.
            if (pickListLine.Properties.Exists((BusinessProperty p) => p.Name.Equals("Unassigned", StringComparison.InvariantCultureIgnoreCase)))
            {
                if (pickListLine.Properties.FirstOrDefault((BusinessProperty p) => p.Name.Equals("Unassigned", StringComparison.InvariantCultureIgnoreCase)).Value == true)
                {
                    string itemCode = suactionLine.ItemCode;
                    int binAbs = suactionLine.BinAbs;
                    var unassignedPickList = ((SubBusinessItem)bi.Childs[0]).Properties.FirstOrDefault(
                        (SubBusinessItemContainer p) =>
                        p.Properties["ItemCode"] == itemCode
                        && (p.Properties.FirstOrDefault((BusinessProperty prop) => prop.Name.Equals("PKL2BinAbs", StringComparison.InvariantCultureIgnoreCase)).Value == binAbs
                            || p.Properties.FirstOrDefault((BusinessProperty prop) => prop.Name.Equals("Unassigned", StringComparison.InvariantCultureIgnoreCase)) != null && bool.TryParse((string)p.Properties.FirstOrDefault((BusinessProperty prop) => prop.Name.Equals("Unassigned", StringComparison.InvariantCultureIgnoreCase)).Value.ToString(), out bool unassigned) && unassigned));

                    if (unassignedPickList != null)
                    {
                        pickListLine = unassignedPickList;
                    }
                }
            }

            // A batch number takes priority over a serial number. When both are empty, the key is
            // empty unless the next step replaces it.
            string batchOrSerial = !string.IsNullOrEmpty(suactionLine.BatchNumber) ? suactionLine.BatchNumber : suactionLine.SerialNumber;

            // && binds tighter than ||, so this is (Type is "None") or (ManageType is "N"). For
            // such items the item code is used as the DistNumber key on sub-lines.
            var managedBatches = pickListLine.Properties.Exists(k => k.Name.EqualsICIC("Type")) && pickListLine["Type"] == "None" || pickListLine.Properties.Exists(k => k.Name.EqualsICIC("ManageType"))
                                 && pickListLine["ManageType"] == "N";
            if (managedBatches)
                batchOrSerial = pickListLine["ItemCode"];
            #region Checking BusinessItem child with same LineType and BinAbs sub line
            SubBusinessItemContainer existingPickListSubLine = null;
            #region Item Details
            // With a positive BinAbs the Item sub-line must also carry a BinAbs equal to the
            // action's bin. Otherwise any sub-line with the key that has no LineType or LineType
            // "Item" matches.
            if (isSerialTransaction)
                existingPickListSubLine = pickListLine.SubLines.FirstOrDefault((SubBusinessItemContainer k)
                            => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial)
                            && k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs"))
                            && k.GetValue<int>("BinAbs") == suactionLine.BinAbs
                            && k.GetValue<string>("LineType").EqualsICIC("Item"));
            else
                existingPickListSubLine = pickListLine.SubLines.FirstOrDefault((SubBusinessItemContainer k) =>
                                            k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial)
                                            && (!k.Properties.Exists(w => w.Name.EqualsICIC("LineType"))
                                                || (k.Properties.Exists(w => w.Name.EqualsICIC("LineType"))
                                                    && k.GetValue<string>("LineType").EqualsICIC("Item"))));
            // Ordered is the target that the final total is compared with to set Completed.
            double maxQty = pickListLine != null ? pickListLine.GetValue<double>("Ordered", 0) : 0;
            // A NumPerMsr of 0 falls back to 1 so the divisions below never divide by zero.
            double itemFactor = pickListLine["NumPerMsr"] != 0 ? pickListLine["NumPerMsr"] : 1;
            // Base units are converted to the line's unit in decimal and rounded half away from
            // zero. Example: 25 base units with NumPerMsr 12 and precision 2 gives 2.0833 and then
            // 2.08.
            double itemQtyToShow = (double)Math.Round((decimal)suactionLine.QuantityBaseUnit / (decimal)itemFactor, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
            double itemQtyBaseUnits = suactionLine.QuantityBaseUnit;
            double itemQty = (double)Math.Round((decimal)suactionLine.MaxQuantityBaseUnit / (decimal)itemFactor, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

            #endregion Item Details
            #endregion Checking BusinessItem child with same LineType and BinAbs sub line

            #region Adding BusinessItem child for TakeOut StorageUnit
            #region Adding Details from TakeOut Storage Unit
            // Unlike batchOrSerial, this key is never replaced by the item code, so the
            // licence-plate lookup below matches on item only when there is no batch or serial.
            string distNumberInSU = string.Empty;
            if (!string.IsNullOrEmpty(suactionLine.BatchNumber))
                distNumberInSU = suactionLine.BatchNumber;
            else if (!string.IsNullOrEmpty(suactionLine.SerialNumber))
                distNumberInSU = suactionLine.SerialNumber;
            // Only MoveItemFromStorageUnit marks the plate "AddSU"; every other action type marks
            // it "AddOnlyItems".
            licencePlateLine["ActionAtTransactionEnd"] = suactionLine.ActionType == SuActionType.MoveItemFromStorageUnit ? "AddSU" : "AddOnlyItems";
            SubBusinessItemContainer existingPickListSubLineInSU = null;
            if (!string.IsNullOrEmpty(distNumberInSU))
            {
                existingPickListSubLineInSU = licencePlateLine.Childs[0].Properties.FirstOrDefault(x => (bool)(x["ItemCode"].ToString().Equals(suactionLine.ItemCode)
                            && x["DistNumber"].ToString().Equals(distNumberInSU)));
            }
            else
            {
                existingPickListSubLineInSU = licencePlateLine.Childs[0].Properties.FirstOrDefault(x => ((bool)x["ItemCode"].ToString().Equals(suactionLine.ItemCode)));
            }
            // The licence-plate entry and its first sub-line are kept in base units. SelectedQty
            // builds up across calls, while Quantity is overwritten with the action's maximum each
            // time.
            if (existingPickListSubLineInSU != null)
            {
                if (existingPickListSubLineInSU.Properties.Exists(x => x.Name.EqualsICIC("SelectedQty")))
                {
                    existingPickListSubLineInSU["SelectedQty"] += itemQtyBaseUnits;
                    existingPickListSubLineInSU["Quantity"] = suactionLine.MaxQuantityBaseUnit;
                    SubBusinessItemContainer itemInSU = existingPickListSubLineInSU.SubLines.FirstOrDefault();
                    itemInSU["SelectedQty"] += itemQtyBaseUnits;
                    itemInSU["Quantity"] = suactionLine.MaxQuantityBaseUnit;
                }
                else
                {
                    existingPickListSubLineInSU["SelectedQty"] = itemQtyBaseUnits;
                    existingPickListSubLineInSU["Quantity"] = suactionLine.MaxQuantityBaseUnit;
                    SubBusinessItemContainer itemInSU = existingPickListSubLineInSU.SubLines.FirstOrDefault();
                    itemInSU["SelectedQty"] = itemQtyBaseUnits;
                    itemInSU["Quantity"] = suactionLine.MaxQuantityBaseUnit;
                }
            }
            #endregion Adding Details from TakeOut Storage Unit

            #region Checking existing LP line
            SubBusinessItemContainer existingLPPickListSubLine = null;

            // The SU sub-line for this action is identified by the ItemDetails marker plus bin,
            // key and SU code, so repeated actions on the same SU and bin add to one line.
            existingLPPickListSubLine = pickListLine.SubLines.FirstOrDefault((SubBusinessItemContainer k) => k.Properties.Exists(w => w.Name.EqualsICIC("ItemDetails"))
                                                                             && k["BinAbsEntry"] == suactionLine.BinAbs
                                                                             && k["DistNumber"] == batchOrSerial
                                                                             && k["SUCode"] == suactionLine.SUCode);

            if (existingLPPickListSubLine == null)
            {
                existingLPPickListSubLine = new SubBusinessItemContainer();
                // The new LineId is one more than the highest existing LineId, or -1 when the line
                // has no sub-lines yet.
                var max = (pickListLine != null && pickListLine.SubLines.Any()) ? pickListLine.SubLines.Max(k => ((int)k["LineId"])) + 1 : -1;
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = batchOrSerial });
                // The display shows the converted picked quantity over the converted maximum, both
                // formatted with the configured quantity format.
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = $"{itemQtyToShow.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{itemQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = itemQtyToShow });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = itemQtyBaseUnits });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = suactionLine.BinAbs });

                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "SerialAbsEntry", Value = suactionLine.AbsEntry });

                // Location and SuActionType are only added for the two move types. For any other
                // action type the new line has neither, so the "with SU" total below leaves it
                // out.
                if (suactionLine.ActionType == SuActionType.MoveItemFromStorageUnit)
                {
                    existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "Location", Value = $"In SU:{suactionLine.SUCode}" });
                    existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "SuActionType", Value = "PickFromExSU" });
                }
                else if (suactionLine.ActionType == SuActionType.MoveItemToStorageUnit)
                {
                    existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "Location", Value = $"From SU:{suactionLine.SUCode}" });
                    existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "SuActionType", Value = "TakeOutFromExSU" });
                }

                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "SUCode", Value = suactionLine.SUCode });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "InDb", Value = true });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "PickQtty", Value = itemQtyToShow });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "RelQtty", Value = 0d });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "LineId", Value = max });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "ItemDetails", Value = true });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                // The links point back to the Item sub-line. With no Item sub-line both are 0, and
                // a missing Pkl2LinNum on a found line gives -1.
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "LineIdLinked", Value = existingPickListSubLine != null ? existingPickListSubLine["LineId"] : 0 });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "Pkl2LinNum", Value = existingPickListSubLine != null ? existingPickListSubLine.GetValue<int>("Pkl2LinNum", -1) : 0 });
                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "LineType", Value = "SU" });

                // WMSLineNum continues from the highest number among sub-lines that have one, so
                // the first such line gets 1.
                var ids = pickListLine.SubLines.Where(f => f.Properties.Exists(k => k.Name.EqualsICIC("WMSLineNum"))).Select(k => k.GetValue<int>("WMSLineNum"));
                int maxLineNum = 0;
                if (ids.Any())
                    maxLineNum = ids.Max();

                existingLPPickListSubLine.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = maxLineNum + 1 });

                // Putting the SU line directly after its Item sub-line keeps the pair together;
                // without an Item sub-line it goes to the end.
                var idxPickList = existingPickListSubLine != null ? pickListLine.SubLines.IndexOf(existingPickListSubLine) : -1;
                if (idxPickList >= 0)
                    pickListLine.SubLines.Insert(idxPickList + 1, existingLPPickListSubLine);
                else pickListLine.SubLines.Add(existingLPPickListSubLine);
            }
            else
            {
                // Quantities add up across calls, but the denominator of DisplayQty is the current
                // action's converted maximum, not an accumulated value.
                existingLPPickListSubLine["Quantity"] += itemQtyToShow;
                existingLPPickListSubLine["QuantityBaseUnits"] += suactionLine.QuantityBaseUnit;
                if (existingLPPickListSubLine.Properties.Exists(k => k.Name.EqualsICIC("PickQtty")))
                    existingLPPickListSubLine["PickQtty"] += itemQtyToShow;
                existingLPPickListSubLine["DisplayQty"] = string.Format("{0}/{1}", existingLPPickListSubLine["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), itemQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));

                // The location and action type are overwritten, so the latest move type decides
                // them.
                if (suactionLine.ActionType == SuActionType.MoveItemFromStorageUnit)
                {
                    existingLPPickListSubLine["Location"] = $"In SU:{suactionLine.SUCode}";
                    existingLPPickListSubLine["SuActionType"] = "PickFromExSU";
                }
                else if (suactionLine.ActionType == SuActionType.MoveItemToStorageUnit)
                {
                    existingLPPickListSubLine["Location"] = $"From SU:{suactionLine.SUCode}";
                    existingLPPickListSubLine["SuActionType"] = "TakeOutFromExSU";
                }
            }
            #endregion Checking existing LP line
            #endregion Adding BusinessItem child for TakeOut StorageUnit

            #region Updating existing PickList line
            // Only the Item sub-line found earlier is adjusted; when none matched, the new
            // quantity appears only on the SU line.
            if (existingPickListSubLine != null)
            {
                if (updateParent)
                {
                    existingPickListSubLine["PickQtty"] -= itemQtyToShow;
                    existingPickListSubLine["Quantity"] -= itemQtyToShow;
                    existingPickListSubLine["DisplayQty"] = string.Format("{0}/{1}", existingPickListSubLine["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), (existingPickListSubLine.Properties["RelQtty"] + existingPickListSubLine["PickQtty"]).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                }
                // RelQtty is reduced by the same amount but never goes below 0. Example: RelQtty 1
                // minus 2 gives 0.
                if (existingPickListSubLine.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")))
                {
                    existingPickListSubLine["RelQtty"] -= itemQtyToShow;
                    existingPickListSubLine["RelQtty"] = Math.Max(existingPickListSubLine["RelQtty"], 0);
                }
                // QuantityInSu is created on first use and then increases with each action.
                if (!existingPickListSubLine.Properties.Exists(k => k.Name.EqualsICIC("QuantityInSu")))
                    existingPickListSubLine["QuantityInSu"] = itemQtyToShow;
                else
                    existingPickListSubLine["QuantityInSu"] += itemQtyToShow;
            }
            #endregion Updating existing PickList line

            #region updating pick list totals
            // The total is recalculated from every sub-line's Quantity rather than adjusted step
            // by step, so it includes both the Item lines and the SU lines.
            var quantityInPickList = pickListLine.SubLines.Sum(k => k.GetValue<decimal>("Quantity"));
            // The "with SU" count only sums sub-lines with a non-empty SUCode and an SuActionType
            // other than TakeOutFromExSU, so take-outs from a storage unit are left out.
            var quantityInPickListWithOutSuPicked = pickListLine.SubLines
                .Where(k => k.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty(k["SUCode"])
                        && k.Properties.Exists(x => x.Name.EqualsICIC("SuActionType")) && !k.GetValue<string>("SuActionType").EqualsICIC("TakeOutFromExSU"))
                .Sum(k => k.GetValue<decimal>("Quantity"));
            pickListLine["Quantity"] = quantityInPickList;
            pickListLine["DisplayQty"] = string.Format("{0}/{1}", quantityInPickList, maxQty);
            pickListLine["QtyShowSU"] = string.Format("{0} with SU", quantityInPickListWithOutSuPicked);
            // Completed is only recalculated when BinAbs is not positive. It needs the summed
            // quantity to exactly equal Ordered, so a rounded total a little off Ordered stays
            // "0".
            if (!isSerialTransaction)
            {
                if (quantityInPickList == (decimal)maxQty)
                    pickListLine["Completed"] = "1";
                else pickListLine["Completed"] = "0";
            }
            #endregion updating pick list totals
        }
    }
}
