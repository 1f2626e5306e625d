/*
 * Records one storage-unit action in a pick-and-pack business item by updating two views of the
 * same picked quantity: a line under the storage unit's license plate, and a per-SU detail line
 * under the order line it belongs to. The method finds the order line, the license plate line and
 * any matching batch, serial or item sub-line. It converts the action's base-unit quantity into
 * the line's unit of measure, then either creates or adds to each target. When updateParent is
 * set, the same quantity is subtracted from the source sub-line, so it moves between lines instead
 * of being added. The quantity display strings are rebuilt after each change.
 */
using System;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Connection;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class PickAndPackUpdater : BusinessObjectUpdater
    {
        /// <summary>
        /// Applies suactionLine to bi. bi must hold a license plate whose SUCode equals the
        /// action's SUCode, and that plate's first child holds its packed lines. conn is used only
        /// to turn bin entries into bin codes. Every existing line found is incremented rather than
        /// replaced, so applying the same action twice counts its quantity twice.
        /// </summary>
        private void AddItemDetailsToBusinessItem(Connection.WMSConnection conn, BusinessItem bi, bool updateParent, StorageUnitAction suactionLine)
        {
            // Uses the dynamic == on the SUCode property, which is a plain equality test with no
            // case folding.
            var licensePlate = bi.LicensePlates.Where(k =>
               ((BusinessItem)k)["SUCode"] == suactionLine.SUCode
            ).FirstOrDefault();
            // The predicate built by FindLineInParent selects the order line for this action; when
            // none matches, the method returns at the null check below.
            SubBusinessItemContainer lineParent = bi.Childs[0].Properties
                    .FirstOrDefault(CylaLia.WMS.API.Tools.SUActionTools.FindLineInParent(suactionLine));

            // The lineParent null test lets this query run before the early return: with no parent
            // it simply matches nothing.
            SubBusinessItemContainer lineToUpdate = ((BusinessItem)licensePlate).Childs[0].Properties.Where(k =>
                lineParent != null && k["WMSLineNum"] == lineParent["WMSLineNum"]
            ).FirstOrDefault();

            // A non-empty batch number takes precedence over the serial number as the distribution
            // key.
            var batchOrSerial = !string.IsNullOrEmpty(suactionLine.BatchNumber) ? suactionLine.BatchNumber : suactionLine.SerialNumber;
            // The header's integer TransactionWMS is read as the enum; it decides RelQtty on new
            // SU lines and is passed to every GetTotal call.
            var serialOrBatchAcknowledgment = (TransactionWMS)((BusinessItemBase)bi).Header.GetValue<int>("TransactionWMS");

            if (lineParent is null)
            {
                return;
            }
            // MngTypeWms is used when the order line has it; otherwise ManageType is used.
            var manageTypeWms = SUActionTools.GetManageTypeWMS(lineParent.Properties.Exists(k => k.Name.EqualsICIC("MngTypeWms")) ? lineParent.GetValue<string>("MngTypeWms") : lineParent.GetValue<string>("ManageType"));
            // Lines with manage type "none" have no batch or serial, so the item code becomes the
            // DistNumber key for every lookup and every new line below.
            if (manageTypeWms.EqualsICIC("none"))
            {
                batchOrSerial = lineParent["ItemCode"];
            }
            bool manageWMSbyBinLocation = suactionLine.BinAbs > 0;
            // Source sub-line: LineType missing or "Item", same DistNumber (case-insensitive),
            // same bin. AbsEntry is compared only when the key is empty, and a sub-line without
            // AbsEntry still matches.
            var subLineParent = lineParent.SubLines
                .FirstOrDefault(k => 
                ((!k.Properties.Exists(w => w.Name.EqualsICIC("LineType"))) ||
                (
                    k.Properties.Exists(w => w.Name.EqualsICIC("LineType")) && k.GetValue<string>("LineType").EqualsICIC("Item")
                ))
                       && k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial)
                       && k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs")) && k.GetValue<int>("BinAbs") == suactionLine.BinAbs
                       && ((string.IsNullOrEmpty(batchOrSerial)) ?
                            (!k.Properties.Exists(w => w.Name.EqualsICIC("AbsEntry")) || k.Properties.Exists(w => w.Name.EqualsICIC("AbsEntry") && k.GetValue<int>("AbsEntry") == suactionLine.AbsEntry)) : true
                       )
                );
            var lineParentOrdered = lineParent != null ? lineParent.GetValue<double>("Ordered", 0) : (double)0;
            // Zero is treated as 1 to avoid dividing by zero. Example: 24 base units with
            // NumPerMsr 12 gives quantity 2; with NumPerMsr 0 it stays 24.
            var numPerMsr = lineParent["NumPerMsr"] != 0 ? lineParent["NumPerMsr"] : 1;
            dynamic quantity = suactionLine.QuantityBaseUnit / numPerMsr;
            // True when a source sub-line exists and either it has Pkl2LinNum > 0 or the order
            // line has PKL2BinAbs > 0. In that case quantities are displayed as "picked/total",
            // with the total from GetTotal.
            bool isThereSubLineParent = subLineParent != null && ((subLineParent.Properties.Exists(k => k.Name.EqualsICIC("Pkl2LinNum")) && subLineParent.GetValue<int>("Pkl2LinNum") > 0) || (lineParent.Properties.Exists(k => k.Name.EqualsICIC("PKL2BinAbs")) && lineParent.GetValue<int>("PKL2BinAbs") > 0));
            if (lineToUpdate is null)
            {
                #region Add new
                // Builds a new license plate line by copying identity, base-document and unit
                // fields from the order line. It gets exactly one batch/serial sub-line for this
                // action.
                lineToUpdate = new SubBusinessItemContainer();
                lineToUpdate["ItemCode"] = suactionLine.ItemCode;
                lineToUpdate["ManageType"] = manageTypeWms;
                lineToUpdate["ItemType"] = "IT";
                lineToUpdate["Quantity"] = quantity;
                lineToUpdate["QuantityBaseUnit"] = suactionLine.QuantityBaseUnit;
                lineToUpdate["Highlighted"] = "False";
                lineToUpdate["WMSLineNum"] = lineParent["WMSLineNum"];
                lineToUpdate["WMSLineNumLinked"] = lineParent["WMSLineNum"];
                lineToUpdate["ItemName"] = lineParent["ItemName"];
                lineToUpdate["UoM"] = lineParent["UoM"];
                lineToUpdate["DocLineNum"] = -1;
                lineToUpdate["DistNumber"] = batchOrSerial;
                lineToUpdate["OpenQuantity"] = (double)0;
                lineToUpdate["NumPerMsr"] = lineParent["NumPerMsr"];
                lineToUpdate["WhsCode"] = ((BusinessItem)licensePlate)["WhsCode"];
                lineToUpdate["IssuePriBy"] = lineParent["IssuePriBy"];

                lineToUpdate["BaseDocEntry"] = lineParent["BaseDocEntry"];
                lineToUpdate["BaseDocLineNum"] = lineParent["BaseDocLineNum"];
                lineToUpdate["BaseDocumentType"] = lineParent["BaseDocumentType"];
                lineToUpdate["MngMethod"] = lineParent["MngMethod"];
                lineToUpdate["Ordered"] = lineParent["Ordered"];
                lineToUpdate["PickLineNum"] = lineParent["PickLineNum"];
                // Zero-based position of the line about to be appended. Example: a plate with 3
                // lines gives LineId 3.
                lineToUpdate["LineId"] = ((BusinessItem)licensePlate).Childs[0].Properties.Count;
                var batchSerial = new SubBusinessItemContainer();
                // Links the sub-line to the source sub-line's LineId, or 0 when no source sub-line
                // matched.
                batchSerial["LineId"] = (subLineParent != null ? subLineParent["LineId"] : 0d);
                batchSerial["DistNumber"] = batchOrSerial;
                batchSerial["AbsEntry"] = suactionLine.AbsEntry;
                batchSerial["Quantity"] = quantity;
                batchSerial["InDb"] = true;
                batchSerial["RelQtty"] = (double)0;
                batchSerial["PickQtty"] = quantity;
                batchSerial["BinAbsEntry"] = suactionLine.BinAbs;
                // Uses -1 when there is no source sub-line or the source has no Pkl2LinNum.
                batchSerial["Pkl2LinNum"] = subLineParent != null && subLineParent.Properties.Exists(k => k.Name.EqualsICIC("Pkl2LinNum")) ? subLineParent["Pkl2LinNum"] : (-1);
                if (isThereSubLineParent)
                    batchSerial["DisplayQty"] = string.Format("{0}/{1}", batchSerial["Quantity"], GetTotal(serialOrBatchAcknowledgment, subLineParent).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                else
                    batchSerial["DisplayQty"] = string.Format("{0}", batchSerial["Quantity"]);
                // Bin-managed actions (BinAbs > 0) show the bin code resolved through conn.
                // Otherwise the plate's warehouse code is shown.
                batchSerial["Location"] = manageWMSbyBinLocation ? conn.BinCode(batchSerial.GetValue<int>("BinAbsEntry")) : lineToUpdate["WhsCode"];
                batchSerial["LineIdLinked"] = subLineParent != null ? subLineParent["LineId"] : 0;
                lineToUpdate.SubLines.Add(batchSerial);
                ((BusinessItem)licensePlate).Childs[0].Properties.Add(lineToUpdate);
                #endregion
            }
            else
            {
                // Creates the property before the += below, so adding to it never reads a missing
                // value.
                if(!lineToUpdate.Properties.Exists(k => k.Name.EqualsICIC("QuantityBaseUnit"))) lineToUpdate["QuantityBaseUnit"] = 0;
                lineToUpdate["Quantity"] += quantity;
                lineToUpdate["QuantityBaseUnit"] += suactionLine.QuantityBaseUnit;
                // Finds the batch/serial sub-line by DistNumber and, when it carries one, by
                // AbsEntry.
                SubBusinessItemContainer batchserial = lineToUpdate.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && (!k.Properties.Exists(w => w.Name.EqualsICIC("AbsEntry")) || k.Properties.Exists(w => w.Name.EqualsICIC("AbsEntry") && k.GetValue<int>("AbsEntry") == suactionLine.AbsEntry)));
                if (batchserial != null)
                {
                    batchserial["Quantity"] += quantity;
                    if (batchserial.Properties.Exists(k => k.Name.EqualsICIC("PickQtty"))) batchserial["PickQtty"] += quantity;
                    // Release quantity falls by what is picked, so PickQtty + RelQtty stays
                    // constant for an existing sub-line.
                    if (batchserial.Properties.Exists(k => k.Name.EqualsICIC("RelQtty"))) batchserial["RelQtty"] -= quantity;
                }
                else
                {
                    batchserial = new SubBusinessItemContainer();
                    // Without a source sub-line, the new LineId is one more than the largest
                    // LineId already on this plate line.
                    batchserial["LineId"] = subLineParent != null ? subLineParent["LineId"] : lineToUpdate.SubLines.Max(k => k.GetValue<int>("LineId")) + 1;
                    batchserial["DistNumber"] = batchOrSerial;
                    batchserial["AbsEntry"] = suactionLine.AbsEntry;
                    batchserial["Quantity"] = quantity;
                    batchserial["BinAbsEntry"] = suactionLine.BinAbs;
                    batchserial["InDb"] = true;
                    batchserial["RelQtty"] = (double)0;
                    batchserial["PickQtty"] = quantity;
                    batchserial["Location"] = manageWMSbyBinLocation ? conn.BinCode(batchserial.GetValue<int>("BinAbsEntry")) : lineToUpdate["WhsCode"];
                    batchserial["LineIdLinked"] = subLineParent != null ? subLineParent["LineId"] : 0;
                    lineToUpdate.SubLines.Add(batchserial);
                }
                if (isThereSubLineParent)
                    batchserial["DisplayQty"] = string.Format("{0}/{1}", batchserial["Quantity"], GetTotal(serialOrBatchAcknowledgment, subLineParent).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                else
                    batchserial["DisplayQty"] = string.Format("{0}", batchserial["Quantity"]);
            }
            // Shows the plate line's total quantity, which includes this action after either
            // branch.
            lineToUpdate["DisplayQty"] = string.Format("{0}", lineToUpdate["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));

            SubBusinessItemContainer line = null;
            // An SU detail line is keyed by the ItemDetails flag, bin, DistNumber and SUCode, plus
            // SerialAbsEntry when the line has one. DistNumber and SUCode are compared with the
            // case-sensitive dynamic ==.
            line = lineParent.SubLines.FirstOrDefault(k =>
                    (k.Properties.Exists(w => w.Name.EqualsICIC("ItemDetails")) && k["BinAbsEntry"] == suactionLine.BinAbs) && k["DistNumber"] == batchOrSerial
                    && k["SUCode"] == suactionLine.SUCode
                    && (!k.Properties.Exists(w => w.Name.EqualsICIC("SerialAbsEntry")) || k.Properties.Exists(w => w.Name.EqualsICIC("SerialAbsEntry") && k.GetValue<int>("SerialAbsEntry") == suactionLine.AbsEntry))
            );
            if (line is null)
            {
                line = new SubBusinessItemContainer();
                // One more than the highest LineId among the order line's sub-lines, or -1 when it
                // has none.
                int lineId = (lineParent != null && lineParent.SubLines.Any()) ? lineParent.SubLines.Max(k => (int)k["LineId"]) + 1 : -1;
                line.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = batchOrSerial });
                line.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = string.Format("{0}", quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                line.Properties.Add(new BusinessProperty { Name = "Quantity", Value = quantity });
                // The SU line uses the key "QuantityBaseUnits", unlike the plate line's
                // "QuantityBaseUnit"; the increment below uses the same key.
                line.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = suactionLine.QuantityBaseUnit });
                line.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = suactionLine.BinAbs });
                line.Properties.Add(new BusinessProperty { Name = "SerialAbsEntry", Value = suactionLine.AbsEntry });
                line.Properties.Add(new BusinessProperty { Name = "Location", Value = string.Format("In SU:{0}", suactionLine.SUCode) });
                line.Properties.Add(new BusinessProperty { Name = "SuActionType", Value = "Insert" });
                line.Properties.Add(new BusinessProperty { Name = "SUCode", Value = suactionLine.SUCode });
                line.Properties.Add(new BusinessProperty { Name = "InDb", Value = true });
                // On a transfer, the whole quantity is also recorded as released; for other
                // transaction types RelQtty starts at 0.
                if (serialOrBatchAcknowledgment == TransactionWMS.Transfer)
                    line.Properties.Add(new BusinessProperty { Name = "RelQtty", Value = quantity });
                else
                    line.Properties.Add(new BusinessProperty { Name = "RelQtty", Value = (double)0 });
                line.Properties.Add(new BusinessProperty { Name = "PickQtty", Value = quantity });
                line.Properties.Add(new BusinessProperty { Name = "LineId", Value = lineId, DataType = PropertyDataType.Int });
                line.Properties.Add(new BusinessProperty { Name = "ItemDetails", Value = true });
                line.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                line.Properties.Add(new BusinessProperty { Name = "LineIdLinked", Value = subLineParent != null ? subLineParent["LineId"] : 0, DataType = PropertyDataType.Int });
                line.Properties.Add(new BusinessProperty { Name = "Pkl2LinNum", Value = subLineParent != null ? subLineParent.GetValue<int>("Pkl2LinNum", -1) : 0, DataType = PropertyDataType.Int });
                line.Properties.Add(new BusinessProperty { Name = "LineType", Value = "SU" });
                // The new line takes one more than the highest WMSLineNum among sub-lines that
                // have one, so it gets 1 when none do.
                var maxWMSLineNum = 0;
                var wmsLineNums = lineParent.SubLines.Where(f => f.Properties.Exists(k => k.Name.EqualsICIC("WMSLineNum"))).Select(k => k.GetValue<int>("WMSLineNum"));
                if (wmsLineNums.Any())
                    maxWMSLineNum = wmsLineNums.Max();
                line.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = maxWMSLineNum + 1, DataType = PropertyDataType.Int });
                // The SU line is placed directly after its source sub-line so they stay adjacent.
                // Without a source it goes at the end.
                int indexToAdd = subLineParent != null ? lineParent.SubLines.IndexOf(subLineParent) : -1;
                if (indexToAdd >= 0) lineParent.SubLines.Insert(indexToAdd + 1, line); else lineParent.SubLines.Add(line);

                // A bin allocation is added only for bin-managed actions. It shares the SU line's
                // LineId so later calls can find it.
                if (suactionLine.BinAbs > 0)
                {
                    dynamic bin_allocation = new SubBusinessItemContainer();
                    bin_allocation["LineId"] = lineId;
                    bin_allocation["BinAbsEntry"] = suactionLine.BinAbs;
                    bin_allocation["Quantity"] = quantity;
                    lineParent.BinAllocations.Add(bin_allocation);
                }
            }
            else
            {
                // Adds to the existing SU line. Its DisplayQty is then based on PickQtty rather
                // than Quantity.
                line["Quantity"] += quantity;
                line["QuantityBaseUnits"] += suactionLine.QuantityBaseUnit;
                line["PickQtty"] += quantity;
                if (isThereSubLineParent)
                    line["DisplayQty"] = string.Format("{0}/{1}", line["PickQtty"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), GetTotal(serialOrBatchAcknowledgment, subLineParent).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                else
                    line["DisplayQty"] = string.Format("{0}", line["PickQtty"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                // Resets the action type to "Insert" even if the line had another type before.
                line["SuActionType"] = "Insert";
                var lineId = line["LineId"];
                // The bin allocation with the same LineId grows with the line. Nothing is added
                // when no allocation exists.
                var existingBinsAllocation = lineParent.BinAllocations.Where(k => k["LineId"] == lineId).FirstOrDefault();
                if (existingBinsAllocation != null)
                {
                    existingBinsAllocation["Quantity"] += quantity;
                }
            }


            if (subLineParent != null)
            {
                // With updateParent, the picked quantity, the quantity, the source's bin
                // allocation and the release quantity are all reduced.
                if (updateParent)
                {
                    if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("PickQtty")))
                    {
                        subLineParent["PickQtty"] -= quantity;
                        subLineParent["PickQtty"] = Math.Max(subLineParent["PickQtty"], 0);
                    }
                    subLineParent["Quantity"] -= quantity;
                    subLineParent["Quantity"] = Math.Max(subLineParent["Quantity"], 0);
                    var existingBinsAllocation = lineParent.BinAllocations.Where(k => k.GetValue<int>("LineId") == subLineParent["LineId"]).FirstOrDefault();
                    if (existingBinsAllocation != null)
                    {
                        existingBinsAllocation["Quantity"] -= quantity;
                        existingBinsAllocation["Quantity"] = Math.Max(existingBinsAllocation["Quantity"], 0);

                    }
                    if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")))
                    {
                        subLineParent["RelQtty"] -= quantity;
                        subLineParent["RelQtty"] = Math.Max(subLineParent["RelQtty"], 0);
                    }
                }
                else
                {
                    // Without updateParent, only the release quantity is reduced, so the source
                    // keeps its quantity and the order total grows.
                    if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")))
                    {
                        subLineParent["RelQtty"] -= quantity;
                        subLineParent["RelQtty"] = Math.Max(subLineParent["RelQtty"], 0);
                    }
                }
                if (isThereSubLineParent)
                    subLineParent["DisplayQty"] = string.Format("{0}/{1}", subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), GetTotal(serialOrBatchAcknowledgment, subLineParent).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                else
                    subLineParent["DisplayQty"] = string.Format("{0}", subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                // The source sub-line's QuantityInSu is cleared after every action that matched
                // it.
                subLineParent["QuantityInSu"] = 0;
            }

            // The order line total sums Quantity over all sub-lines. The SU total counts only
            // sub-lines with a non-empty SUCode whose action type is not "TakeOutFromExSU".
            var XAllLines = lineParent.SubLines.Sum(k => (decimal)k.GetValue<decimal>("Quantity"));
            var XAllLinesWithSu = lineParent.SubLines.Where(k => k.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty(k["SUCode"]) && !k.GetValue<string>("SuActionType").EqualsICIC("TakeOutFromExSU")).Sum(k => (decimal)k.GetValue<decimal>("Quantity"));
            dynamic quantityDisplaying = XAllLines;
            // Example: a source sub-line of 3 and an SU line of 2 on an order of 10 show "5/10"
            // and "2 with SU".
            lineParent["DisplayQty"] = string.Format("{0}/{1}", quantityDisplaying, lineParentOrdered);
            lineParent["QtyShowSU"] = string.Format("{0} with SU", XAllLinesWithSu);
        }
    }
}
