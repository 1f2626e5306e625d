/*
 * Records one storage-unit action's quantity on a delivery business item, changing the item in
 * place. The code finds the license plate with the action's SU code and the item-detail line that
 * shares the parent document line's WMSLineNum. It then either creates that line with one
 * sub-line, or adds the quantity to the existing line and to a matching or new sub-line. If the
 * parent line has a sub-line matching the action, that sub-line's quantities are reduced by the
 * same amount and its display text is rebuilt. The connection is only used to look up bin codes.
 */
using System;
using System.Linq;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;

using CylaLia.Tools.WMSConfiguration;

using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Tools;
using CylaLia.Connection;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class DeliveryUpdater : BusinessObjectUpdater
    {
        /// <summary>
        /// When updateParent is true, the parent line, its matched sub-line and that sub-line's bin
        /// allocation are all reduced; when it is false, only the parent sub-line's RelQtty is
        /// reduced. The business item must already hold a license plate for the action's SU code,
        /// since its Childs[0] is read without a null check.
        /// </summary>
        private void AddItemDetailsToBusinessItem(WMSConnection conn, BusinessItem bi, bool updateParent, StorageUnitAction suactionLine)
        {
            var itemDetailsTable = bi.LicensePlates.Where(k => k["SUCode"] == (suactionLine.SUCode)).FirstOrDefault();
            var lineParent = bi.Childs[0].Properties.FirstOrDefault(CylaLia.WMS.API.Tools.SUActionTools.FindLineInParent(suactionLine));
            // A null result means this item has not yet been added to the plate, which selects the
            // create branch below.
            var line = itemDetailsTable.Childs[0].Properties.Where(k => k["WMSLineNum"] == lineParent["WMSLineNum"]).FirstOrDefault();
            // The batch number takes precedence, and the serial number is used only when the batch
            // is empty.
            string batchOrSerial = string.IsNullOrEmpty(suactionLine.BatchNumber) ? suactionLine.SerialNumber : suactionLine.BatchNumber;
            var transactionType = (CylaLia.Tools.Documents.TransactionWMS)bi.Header.GetValue<int>("TransactionWMS");
            // MngTypeWms is read when the parent line has that property; otherwise ManageType is
            // used.
            var batchMng = SUActionTools.GetManageType((lineParent.Properties.Exists(k => k.Name.EqualsICIC("MngTypeWms"))) ? lineParent.GetValue<string>("MngTypeWms") : lineParent.GetValue<string>("ManageType"));
            // For management type "N", the item code serves as the distribution number, so such
            // items are grouped per item code.
            if (batchMng.EqualsICIC("N")) batchOrSerial = lineParent["ItemCode"];



            // A positive bin entry makes Location the bin code; otherwise Location is the
            // warehouse code.
            bool warehouseManaged = suactionLine.BinAbs > 0;


            // A parent sub-line must match both the distribution number and the bin. Sub-lines
            // that lack a BinAbs property never match. AbsEntry is also compared, but only when
            // batchOrSerial is empty and the sub-line has that property.
            var subLineParent = lineParent.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs")) && k.GetValue<int>("BinAbs") == suactionLine.BinAbs && (string.IsNullOrEmpty(batchOrSerial) ? k.Properties.Exists(w => w.Name.EqualsICIC("AbsEntry")) ? k.GetValue<int>("AbsEntry") == suactionLine.AbsEntry : true : true));
            var ordered = lineParent == null ? (double)0 : lineParent.GetValue<double>("Ordered", 0);
            // A zero NumPerMsr is treated as 1. For example, a base quantity of 24 with NumPerMsr
            // 12 gives a quantity of 2.
            var numPerMsr = lineParent["NumPerMsr"] != 0 ? lineParent["NumPerMsr"] : 1;

            var quantity =
                suactionLine.QuantityBaseUnit / numPerMsr;


            // This is true only when a parent sub-line matched and it has a positive Pkl2LinNum,
            // or the parent line has a positive PKL2BinAbs. It switches DisplayQty to the
            // "quantity/total" form.
            var linePickListPKL2 =
                subLineParent != null
                && (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("Pkl2LinNum"))
                && subLineParent.GetValue<int>("Pkl2LinNum") > 0
                || lineParent.Properties.Exists(k => k.Name.EqualsICIC("PKL2BinAbs"))
                && lineParent.GetValue<int>("PKL2BinAbs") > 0);
            if (line == null)
            {
                line = new SubBusinessItemContainer();
                line["ItemCode"] = suactionLine.ItemCode;
                line["ManageType"] = batchMng;
                line["ItemType"] = "IT";
                line["Quantity"] = quantity;
                line["QuantityBaseUnit"] = suactionLine.QuantityBaseUnit;

                line["Highlighted"] = "False";
                line["WMSLineNum"] = lineParent["WMSLineNum"];
                line["WMSLineNumLinked"] = lineParent["WMSLineNum"];
                line["ItemName"] = lineParent["ItemName"];
                line["UoM"] = lineParent["UoM"];
                line["DocLineNum"] = -1;
                line["DistNumber"] = batchOrSerial;
                line["OpenQuantity"] = 0.00;
                line["NumPerMsr"] = lineParent["NumPerMsr"];
                line["WhsCode"] = itemDetailsTable["WhsCode"];
                line["IssuePriBy"] = lineParent["IssuePriBy"];
                line["BaseDocEntry"] = lineParent["BaseDocEntry"];
                line["BaseDocLineNum"] = lineParent["BaseDocLineNum"];
                line["BaseDocumentType"] = lineParent["BaseDocumentType"];
                line["MngMethod"] = lineParent["MngMethod"];
                line["Ordered"] = lineParent["Ordered"];
                line["PickLineNum"] = lineParent["PickLineNum"];

                // The count is taken before the Add below, so new lines receive LineIds 0, 1, 2
                // and so on in insertion order.
                line["LineId"] = itemDetailsTable.Childs[0].Properties.Count;
                var subLine = new SubBusinessItemContainer();
                // Reusing the parent sub-line's LineId links the two sub-lines; without a parent
                // sub-line it is 0.
                subLine["LineId"] = subLineParent != null ? subLineParent["LineId"] : 0.0;
                subLine["DistNumber"] = batchOrSerial;
                subLine["AbsEntry"] = suactionLine.AbsEntry;
                {
                    subLine["Quantity"] = quantity;
                }
                subLine["InDb"] = true;
                {
                    subLine["RelQtty"] = 0.0;
                }
                {
                    subLine["PickQtty"] = quantity;
                }
                subLine["BinAbsEntry"] = suactionLine.BinAbs;
                subLine["Pkl2LinNum"] = ((subLineParent != null && subLineParent.Properties.Exists(k => k.Name.EqualsICIC("Pkl2LinNum"))) ? subLineParent["Pkl2LinNum"] : -1);
                if (linePickListPKL2)
                {
                    // RelQtty was just set to 0, so a quantity of 2 displays as "2/0".
                    subLine["DisplayQty"] = string.Format("{0}/{1}", subLine["Quantity"], ((double)subLine["RelQtty"]).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                }
                else
                {
                    subLine["DisplayQty"] = string.Format("{0}", subLine["Quantity"]);
                }
                subLine["Location"] = warehouseManaged ? WarehouseExtensions.BinCode(conn, subLine.GetValue<int>("BinAbsEntry")) : line["WhsCode"];
                subLine["LineIdLinked"] = subLineParent != null ? subLineParent["LineId"] : 0;

                line.SubLines.Add(subLine);

                itemDetailsTable.Childs[0].Properties.Add(line);
            }
            else
            {
                // For an existing line, the quantity is accumulated rather than replaced.
                line["Quantity"] += quantity;
                line["QuantityBaseUnit"] += suactionLine.QuantityBaseUnit;
                // The sub-line must share the distribution number. AbsEntry is compared only when
                // the sub-line carries that property.
                var subLine = line.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && ((k.Properties.Exists(w => w.Name.EqualsICIC("AbsEntry"))) ? k.GetValue<int>("AbsEntry") == suactionLine.AbsEntry : true));
                if (subLine != null)
                {
                    subLine["Quantity"] += quantity;
                    subLine["PickQtty"] += quantity;
                    // A repeat pick on the same sub-line moves quantity from RelQtty into Quantity
                    // and PickQtty.
                    subLine["RelQtty"] -= quantity;

                }
                else
                {

                    subLine = new SubBusinessItemContainer();
                    subLine["LineId"] = subLineParent != null ?
                                        subLineParent["LineId"] : line.SubLines.Max(k => k.GetValue<int>("LineId")) + 1;
                    subLine["DistNumber"] = batchOrSerial;
                    subLine["AbsEntry"] = suactionLine.AbsEntry;
                    subLine["Quantity"] = quantity;
                    subLine["BinAbsEntry"] = suactionLine.BinAbs;
                    subLine["InDb"] = true;
                    subLine["RelQtty"] = 0.0;
                    subLine["PickQtty"] = quantity;
                    subLine["Location"] = warehouseManaged ? WarehouseExtensions.BinCode(conn, subLine.GetValue<int>("BinAbsEntry")) : line["WhsCode"];
                    subLine["LineIdLinked"] = subLineParent != null ? subLineParent["LineId"] : 0;
                    line.SubLines.Add(subLine);
                }
                if (linePickListPKL2)
                {
                    // The total after the slash comes from GetTotal for this transaction type and
                    // parent sub-line.
                    subLine["DisplayQty"] = string.Format("{0}/{1}", subLine["Quantity"], GetTotal(transactionType, subLineParent).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                }
                else
                {
                    subLine["DisplayQty"] = string.Format("{0}", subLine["Quantity"]);
                }
            }

            // The line's display text always shows the formatted accumulated quantity.
            line["DisplayQty"] = string.Format("{0}", line["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));

            // The parent bookkeeping below runs only when the action matched a parent sub-line.
            if (subLineParent != null)
            {
                if (updateParent)
                {
                    // The same quantity is removed from the parent line, its sub-line, the
                    // sub-line's PickQtty when present, and the bin allocation with the same
                    // LineId. For example, a parent sub-line of 10 with a quantity of 2 becomes 8.
                    lineParent["Quantity"] -= quantity;
                    if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("PickQtty")))
                    {
                        subLineParent["PickQtty"] -= quantity;
                    }
                    subLineParent["Quantity"] -= quantity;
                    var subLineBinAllo = lineParent.BinAllocations.FirstOrDefault(k => k.GetValue<int>("LineId") == subLineParent["LineId"]);
                    if (subLineBinAllo != null)
                    {
                        subLineBinAllo["Quantity"] -= quantity;
                    }
                    // Purchase returns additionally reduce the parent sub-line's RelQtty, floored
                    // at zero.
                    if (transactionType == CylaLia.Tools.Documents.TransactionWMS.PurchaseReturn)
                    {
                        if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")))
                        {
                            subLineParent["RelQtty"] -= quantity;
                            subLineParent["RelQtty"] = Math.Max(subLineParent["RelQtty"], 0);
                        }
                    }



                }
                else
                {
                    // Without a parent update, only RelQtty drops, floored at zero; RelQtty 1 with
                    // quantity 2 gives -1, which becomes 0.
                    if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")))
                    {
                        subLineParent["RelQtty"] -= quantity;
                        subLineParent["RelQtty"] = Math.Max(subLineParent["RelQtty"], 0);

                    }
                }
                {
                    // The parent display text is rebuilt in both branches so that it reflects the
                    // reduced Quantity.
                    if (linePickListPKL2)
                    {
                        subLineParent["DisplayQty"] = string.Format("{0}/{1}", subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), GetTotal(transactionType, subLineParent).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    }
                    else
                    {


                        subLineParent["DisplayQty"] = string.Format("{0}", subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    }
                }
                // QuantityInSu is reset to 0 once the parent sub-line has been matched.
                subLineParent["QuantityInSu"] = 0;
            }
            // This sums Quantity over all of the parent line's sub-lines after the reductions
            // above.
            var itemDetailsTotalQty = lineParent.SubLines.Sum(k => k.GetValue<double>("Quantity"));
            // Only parent sub-lines with a non-empty SUCode and a SuActionType other than
            // TakeOutFromExSU (compared case-insensitively) are summed. A missing quantity counts
            // as 0, and a null parent or sub-line list gives 0.0.
            var liCount = lineParent?.SubLines?.Where(k => k != null && k.Properties != null && k.Properties.Exists(x => x.Name is { } && x.Name.EqualsICIC("SUCode")) && !String.IsNullOrEmpty(k["SUCode"]) && k.Properties.Exists(x => x.Name is { } && x.Name.EqualsICIC("SuActionType")) && !string.Equals(k.GetValue<string>("SuActionType"), "TakeOutFromExSU", StringComparison.OrdinalIgnoreCase))
                .Sum(k => k?.GetValue<double?>("Quantity") ?? 0) ?? 0.0;


        }
    }
}
