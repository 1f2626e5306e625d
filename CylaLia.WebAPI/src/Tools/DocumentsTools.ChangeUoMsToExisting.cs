/*
 * Converts the item lines of a license plate from base-unit quantities into the unit of measure of
 * matching lines in a business document. The plate is wrapped so the shared iteration helper can
 * collect its lines. Each collected line is matched to a document line, and its quantities,
 * sub-line quantities and bin allocations are divided by that line's NumPerMsr, with the
 * pre-division Quantity kept in QuantityBaseUnits. A final pass fills QuantityBaseUnits wherever
 * no conversion set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using Microsoft.CSharp.RuntimeBinder;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.Tools;

namespace CylaLia.WebAPI.Tools
{
    using CylaLia.BaseLayer;

    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static void ChangeUoMsToExisting(WMSConnection conn, BusinessItem value, LicensePlate suToAdd)
        {
            // A null plate, or one with no children, leaves everything unchanged.
            if (suToAdd == null || suToAdd.Childs.Count == 0)
                return;
            var wrapperItem = new BusinessItem();
            wrapperItem.LicensePlates.Add(suToAdd);
            // Skips lines whose ItemType is "SU", and lines whose SelectedQty property exists and
            // equals zero; lines with no SelectedQty property are kept.
            var regenList = IterateActionOverItemsLicencePlates(wrapperItem, (List<SubBusinessItemContainer>)null, suLine => (suLine["ItemType"] != "SU") &&
                                                                                (!suLine.Properties.Exists(h =>
                                                                                    h.Name.EqualsICIC("SelectedQty")) ||
                                                                                 suLine["SelectedQty"] != 0f));
            var list = new List<ItemIndex>();
            var suTools = new CylaLia.Base.SU.SUTools();
            suTools.Connection = conn;
            suTools.ListItemInSU(suToAdd, list);
            regenList.ForEach(line =>
            {
                var itemCode = line.GetValue<string>("ItemCode");
                var uom = line.GetValue<string>("UoM");
                var WMSLineNum = line.GetValue<int>("WMSLineNum");
                // InvUoM is written on every collected line, even when no document line matches
                // later.
                var sapUoM = conn.GetInventoryUoM(itemCode);
                line["InvUoM"] = sapUoM;
                // Matching tries three keys in turn: WMSLineNum plus ItemCode, then ItemCode plus
                // UoM, then ItemCode alone. Only value.Childs[0] is searched.
                var itemUom = value.Childs[0].Properties.FirstOrDefault(k =>
                    k["WMSLineNum"] == WMSLineNum && k.GetValue<string>("ItemCode").EqualsICIC(itemCode));
                if (itemUom == null)
                    itemUom = value.Childs[0].Properties.FirstOrDefault(k =>
                        k.GetValue<string>("ItemCode").EqualsICIC(itemCode) && k.GetValue<string>("UoM").EqualsICIC(uom));
                if (itemUom == null)
                    itemUom = value.Childs[0].Properties.FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode));
                if (itemUom != null)
                {
                    // A missing NumPerMsr defaults to 1. A zero value skips the whole conversion,
                    // so nothing is divided by zero.
                    var numPerMsr = itemUom.GetValue("NumPerMsr", 1d);
                    if (numPerMsr != 0)
                    {
                        line["UoM"] = itemUom["UoM"];
                        // Example: Quantity 24 with NumPerMsr 12 gives QuantityBaseUnits 24 and
                        // Quantity 2, rounded to QtyPrecision.
                        line["QuantityBaseUnits"] = line["Quantity"];
                        line["Quantity"] = Math.Round(line["Quantity"] / numPerMsr,
                            CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);
                        // A missing SelectedQty is taken as the full base quantity before it is
                        // divided like Quantity.
                        if (!line.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                            line["SelectedQty"] = line["QuantityBaseUnits"];
                        line["SelectedQty"] = Math.Round(line["SelectedQty"] / numPerMsr,
                            CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);
                        line["NumPerMsr"] = numPerMsr;
                        line.SubLines.ForEach(sub =>
                        {
                            sub["QuantityBaseUnits"] = sub["Quantity"];
                            sub["Quantity"] = Math.Round(sub["Quantity"] / numPerMsr,
                                CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);
                            if (!sub.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                                sub["SelectedQty"] = sub["QuantityBaseUnits"];
                            sub["SelectedQty"] = Math.Round(sub["SelectedQty"] / numPerMsr,
                                CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);
                            // The bin allocation is paired with the sub-line by LineId, and its
                            // Quantity is divided with no base value saved.
                            var binAlloc = line.BinAllocations.FirstOrDefault(k =>
                                k.GetValue<int>("LineId") == sub.GetValue<int>("LineId"));
                            if (binAlloc != null)
                            {
                                binAlloc["Quantity"] = Math.Round(binAlloc["Quantity"] / numPerMsr,
                                    CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);
                            }
                        });
                    }
                }
            });
            // This pass covers lines left unconverted, because nothing matched or NumPerMsr was
            // zero. On such lines QuantityBaseUnits equals Quantity, and a zero QuantityBaseUnits
            // is also overwritten.
            regenList.ForEach(item =>
            {
                if (!item.Properties.Exists(k => k.Name.EqualsICIC("QuantityBaseUnits")) || item.Properties["QuantityBaseUnits"] == 0.0f)
                    item.Properties["QuantityBaseUnits"] = item.Properties["Quantity"];
                item.SubLines.ForEach(sub =>
                {
                    // Sub-lines get a value only when the property is missing, so an existing zero
                    // stays.
                    if (!sub.Properties.Exists(k => k.Name.EqualsICIC("QuantityBaseUnits")))
                        sub["QuantityBaseUnits"] = sub["Quantity"];
                });
            });
        }
    }
}
