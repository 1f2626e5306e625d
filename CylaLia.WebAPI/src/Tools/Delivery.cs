/*
 * Builds packing-slip item lines for a storage unit and, recursively, for each storage unit nested
 * in it. Each SU adds its lines to the header already in packingSlipData whose Number is the SU's
 * doc entry and whose type is "SU". Quantities are summed from the component items' sublines. For
 * receipts, the UoM entry and units per measure come from the matching business item line. Lines
 * with the same item code, UoM entry and units per measure are merged by adding their quantities.
 */
#region using

using System;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using PackingSlip = CylaLia.WebAPI.Model.PackingSlip;
using CylaLia.WebAPI.Model;
using System.Data;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Extensions;
#endregion

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        internal partial class Delivery
        {
            private void GatherPackingSlipItemsData(CylaLia.Connection.WMSConnection conn, Documents doc, WebAPI.Model.BusinessItem.LicensePlate su, WebAPI.Model.BusinessItem.BusinessItem businessItem, PackingSlip.PackingSlip packingSlipData)
            {
                // No grouping - every SU on packing slip
                string packageType = "SU";
                string suCode = su.GetValue<string>("SUCode");
                int suDocEntry = conn.GetSUDocEntry(suCode);
                string parent = su.GetValue<string>("Parent");
                var parentHeader = packingSlipData.Headers.FirstOrDefault(h => h.Number == suDocEntry && h.Type.EqualsICIC(packageType));
                // Returning here also skips this SU's child SUs, because the recursion at the end
                // is never reached.
                if (parentHeader == null) return;

                bool isReceipt = businessItem["BaseDocumentType"] > 0;
                // Keeps lines that have sublines or use UoM "STU", but drops lines whose ItemCode
                // equals a child SU's SUCode, since nested SUs are handled by the recursion. Reads
                // su.Childs[0], so the SU needs at least one child container.
                var componentitems = (from subbis in su.Childs[0].Properties
                                      where ((subbis.SubLines.Count > 0) || subbis["UoM"].ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                                       && (!su.LicensePlates.Any(s => s["SUCode"].Equals(subbis["ItemCode"],StringComparison.InvariantCultureIgnoreCase))) // get only component items
                                      select subbis).ToList();

                for (int i = 0; i < componentitems.Count(); i++)
                {
                    var suItem = componentitems[i];
                    string itemCode = suItem["ItemCode"];
                    bool isCW = conn.IsCatchWeightItem(itemCode);
                    
                    // Only receipts look up the business line with the same WMSLineNum; otherwise
                    // the value is null and the UoM values below fall back to the SU item's own.
                    SubBusinessItemContainer businesItemData = isReceipt ? businessItem.Childs[0].Properties.FirstOrDefault(k => k["WMSLineNum"] == suItem["WMSLineNum"]) : null;

                    bool IsUnitSetToBase = (businesItemData?.Properties?.Any(p => p.Name.Equals("UseBaseUn")) ?? false)
                                                ? (businesItemData.Properties.GetValue<string>("UseBaseUn").EqualsICIC("Y"))
                                                : false;

                    var subLines = suItem.SubLines;
                    decimal quantity  = 0;
                    if (isCW)
                    {
                        // Each subline contributes SelectedQtyCW if it has that property, else
                        // QuantityCatchWeight; e.g. sublines {SelectedQtyCW 2.5} and
                        // {QuantityCatchWeight 3} sum to 5.5.
                        quantity = subLines.Sum(gsbi => gsbi.Properties.Exists(k => k.Name.EqualsICIC("SelectedQtyCW")) ? gsbi.GetValue<decimal>("SelectedQtyCW") : gsbi.Properties.GetValue<decimal>("QuantityCatchWeight"));
                    }
                    else
                    {
                        quantity = subLines.Sum(gsbi => gsbi.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")) ? gsbi.GetValue<decimal>("SelectedQty") : gsbi.Properties.GetValue<decimal>("Quantity"));
                    }

                    var itemUomGroupEntry = conn.GetItemUomGroupEntry(itemCode);
                    // A group entry of -1 means the item has no UoM group, which forces uomEntry
                    // to -1 below.
                    var isItemWithNoUoMGroup = (itemUomGroupEntry == -1);
                    var uom = businesItemData?.GetValue<string>("UoM") ?? String.Empty;
                    var numPerMsr = (businesItemData != null) ? businesItemData.GetValue<double>("NumPerMsr", 1) : 1;

                    // A UoM from the business line takes precedence over the SU item's UoM.
                    var uomcode = string.IsNullOrEmpty(uom) ? suItem.GetValue<string>("UoM") : uom;
                    var uomEntry = string.IsNullOrEmpty(uomcode) || isItemWithNoUoMGroup ? -1 : conn.GetUomEntryByUomCode(uomcode);

                    // A factor of exactly 1 from the business line falls back to the SU item's
                    // NumPerMsr. For example, business 1 with SU 12 gives 12, while business 6
                    // gives 6.
                    double unitMsr =  (numPerMsr == 1.0) ? (suItem.Properties.Exists(k => k.Name.Equals("NumPerMsr")) ? (double)suItem["NumPerMsr"] : 1.0) : numPerMsr;

                    PackingSlip.PackingSlipItem itemData = new PackingSlip.PackingSlipItem { ItemCode = itemCode, Quantity = (double)quantity };

                    // For non-receipts, catch-weight items and lines set to the base unit,
                    // UoMEntry and UnitsOfMeasurement keep the values PackingSlipItem starts with.
                    if (isReceipt && !isCW && !IsUnitSetToBase)
                    {
                        if (string.IsNullOrEmpty(uomcode) || businesItemData?["ManageType"] == "S" || uomEntry <= 0)
                            itemData.UoMEntry = -1;
                        else
                            itemData.UoMEntry = uomEntry;

                        itemData.UnitsOfMeasurement = unitMsr;
                    }

                    // Units per measure are compared after conversion to decimal, so a line only
                    // merges when item, UoM entry and factor all match.
                    var item = parentHeader.Items.FirstOrDefault(it => it.ItemCode.EqualsICIC(itemData.ItemCode)
                        && it.UoMEntry == itemData.UoMEntry
                        && (decimal)it.UnitsOfMeasurement == (decimal)itemData.UnitsOfMeasurement);

                    // For example, two component lines of the same item and UoM, with quantities 4
                    // and 6, end up as one line with quantity 10.
                    if (item == null) parentHeader.Items.Add(itemData);
                    else item.Quantity += itemData.Quantity;
                }

                // Child SUs share the same businessItem and packingSlipData, and each one looks up
                // its own header by its own doc entry.
                foreach (var childSU in su.LicensePlates)
                    GatherPackingSlipItemsData(conn, doc, childSU, businessItem, packingSlipData);
            }
        }
    }
}
