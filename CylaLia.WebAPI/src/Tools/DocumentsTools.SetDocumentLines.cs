/*
 * Fills in line quantities on a document and adds stock transfer lines for items not yet recorded.
 * SetDocumentLines either copies each line's catch-weight quantity into Quantity or scales
 * Quantity by the base document's unit-of-measure factor. It then mirrors the result into the bin
 * allocation with the same LineId. SetStockTransferBinAllocationAndLines adds a line for each item
 * code missing from the container's properties and can return those new lines.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        public void SetDocumentLines(SubBusinessItemContainer documentItem)
        {
            // True only when a property named SalesUoMFromBaseDocument exists (case-insensitive
            // match) and its value is true; a missing property takes the catch-weight path.
            var salesUoMFromBaseDocument = documentItem.Properties.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument") && documentItem.Properties.GetValue<bool>("SalesUoMFromBaseDocument"));

            foreach (SubBusinessItemContainer subLine in documentItem.SubBusinessItemContainerLines)
            {
                if (salesUoMFromBaseDocument == false)
                {
                    subLine["Quantity"] = subLine["QuantityCatchWeight"];
                }
                else
                {
                    var saleUoMFactor = documentItem.baseDocumentLines.UnitsOfMeasurment;

                    // For example, Quantity 2.5 with factor 12 gives 30; rounding uses
                    // QtyPrecision with midpoints away from zero, so 0.125 at precision 2 becomes
                    // 0.13.
                    subLine["Quantity"] = Math.Round((double)subLine["Quantity"] * saleUoMFactor,
                        CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                }

                // Only the first allocation with a matching LineId is updated; with no match, the
                // allocations are left unchanged.
                var additionalLine = documentItem.BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLine["LineId"]);
                if (additionalLine != null)
                    additionalLine["Quantity"] = subLine["Quantity"];
            }
        }

        List<SubBusinessItemContainer> SetStockTransferBinAllocationAndLines(SubBusinessItem c, LicensePlate suToAdd, BusinessItem value, bool synchronizeWSMLineNum)
        {
            var addedItems = new List<SubBusinessItemContainer>();
            // ToList evaluates the filter once, before the loop body calls AddLineToBusinessItem
            // on c.
            foreach (SubBusinessItemContainer line in c.SubBusinessItemContainerLines.Where(k => !c.Properties.Any(z => z["ItemCode"] == k["ItemCode"])).ToList())
            {
                var itemCode = (string)line["ItemCode"];
                // This case-insensitive check runs on top of the == filter above, so a line must
                // pass both.
                if (!c.Properties.Any(w => w.GetValue<string>("ItemCode").EqualsICIC(itemCode)))
                {
                    var itemName = line["ItemName"];
                    var suNumber = string.Empty;
                    var binCode = suToAdd["whsCode"];
                    var cardCode = suToAdd["CardCode"];
                    var uom = line["UoM"];
                    var numberPerSale = -1;
                    var qtyPerPallet = -1;
                    var grossWeight = 0f;
                    // Uses SelectedQty when that property exists, otherwise Quantity.
                    var quantity = (line.Properties).Exists((BusinessProperty k) => k.Name.EqualsICIC("SelectedQty")) == false ? line["Quantity"] : line["SelectedQty"];
                    var itemStatus = line["ManageType"];

                    Common.Manager.CheckEnableAddingNewItem(value);

                    SubBusinessItemContainer newAdditionalTransferInputLine = BusinessItemTools.AddLineToBusinessItem(c, itemCode, itemName, binCode, suNumber, cardCode, string.Format("{0}/{1}", 0, 0), uom, "IT", numberPerSale, qtyPerPallet, 0, grossWeight, quantity, string.Format("0/{0}", quantity), "0", itemStatus);

                    // The new line starts with zero base-unit quantities and a per-measure factor
                    // of 1.
                    newAdditionalTransferInputLine["QuantityBaseUnits"] = 0;
                    newAdditionalTransferInputLine["OpenQuantityBaseUnits"] = 0;
                    newAdditionalTransferInputLine["NumPerMsr"] = 1;
                    // The line is added to c either way; it is returned only when
                    // synchronizeWSMLineNum is set, so otherwise the list stays empty.
                    if (synchronizeWSMLineNum)
                        addedItems.Add(newAdditionalTransferInputLine);
                }
            }
            return addedItems;
        }
    }
}
