/*
 * Reshapes the sublines and catch-weight figures of pick-and-pack document lines. GroupSubs merges
 * sublines that share a batch number and bin into one subline and rebuilds the bin allocations to
 * match. FixCWWhenPrecision6 and FixCWPrecision reconcile a line's Quantity, InventoryQuantity and
 * unit of measure. They write the catch-weight sum to U_CTCWQty and adjust the last subline and
 * last bin allocation. RecalculationUoMForItemInSU walks a license-plate tree and scales subline
 * quantities by a unit factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Tools;
using Force.DeepCloner;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Replaces the sublines and bin allocations in place. If the container has no sublines,
        /// both lists are left as they were. Example: two sublines of batch A in bin 5 holding
        /// 1.2345 and 2.0001 become one subline of 3.235 with LineId 0, plus a bin allocation of
        /// 3.235 for bin 5.
        /// </summary>
        private static void GroupSubs(SubBusinessItemContainer documentItem)
        {
            var grouppedDocumentLine = documentItem.SubLines.GroupBy(gsbi => new
            {
                DistNumber = (string) gsbi["DistNumber"], BinAbs = (int) gsbi["BinAbs"]
            });

            var newDocumentItemContainer = new SubBusinessItemContainer();
            foreach (var item in grouppedDocumentLine)
            {
                // Finds the group being iterated, matching the batch number exactly as it was grouped.
                var group = grouppedDocumentLine.FirstOrDefault(b => b.Key.BinAbs == item.Key.BinAbs && b.Key.DistNumber.Equals(item.Key.DistNumber,StringComparison.Ordinal));
                if (group != null)
                {

                    var sumOfBatches = group.Sum(gsbi => (double) gsbi["Quantity"]);
                    var res = Math.Round(sumOfBatches, 3, MidpointRounding.AwayFromZero);
                    var oneOfGroupItem = group.FirstOrDefault();
                    var newBatch = oneOfGroupItem.DeepClone();
                    newBatch["DistNumber"] = group.Key.DistNumber;
                    newBatch["Quantity"] = res;
                    // LineId counts the sublines already added, so new lines are numbered 0, 1, 2
                    // in group order. Each bin allocation carries its subline's LineId.
                    newBatch["LineId"] = newDocumentItemContainer.SubLines.Count();
                    newDocumentItemContainer.SubLines.Add(newBatch);
                    // A BinAbs of zero or below yields a subline with no bin allocation.
                    if (group.Key.BinAbs > 0)
                    {
                        var newBinAllocation = new SubBusinessItemContainer();
                        newBinAllocation["Quantity"] = newBatch["Quantity"];
                        newBinAllocation["BinAbsEntry"] = group.Key.BinAbs;
                        newBinAllocation["LineId"] = newBatch["LineId"];
                        newDocumentItemContainer.BinAllocations.Add(newBinAllocation);
                    }
                }
            }

            if (newDocumentItemContainer.SubLines.Count > 0)
            {
                documentItem.SubLines.RemoveAll(k => true);
                documentItem.BinAllocations.RemoveAll(k => true);
                documentItem.SubLines.AddRange(newDocumentItemContainer.SubLines);
                documentItem.BinAllocations.AddRange(newDocumentItemContainer.BinAllocations);
            }
        }
        
        
        /// <summary>
        /// The correction needs all five nested conditions to hold. Example: Quantity 3, unit 1.5
        /// and InventoryQuantity 4.6 give 4.5 &lt; 4.6 and a line ratio of about 1.5333. With catch
        /// weights 1.5, 1.5, 1.6 and precision 6, the last catch weight becomes 1.5.
        /// </summary>
        private static void FixCWWhenPrecision6(Document_Lines lines, SubBusinessItemContainer documentItem)
        {
            // Computed in decimal, so a zero Quantity makes the division throw.
            var lineUoM = (double)((decimal)lines.InventoryQuantity / (decimal)lines.Quantity);
            var itemUom = lines.UnitsOfMeasurment;
            var qtyCatchWeigthFirst = documentItem.SubLines.FirstOrDefault().GetValue<double>("QuantityCatchWeight");
            var qtyCatchWeigthLast = documentItem.SubLines.LastOrDefault().GetValue<double>("QuantityCatchWeight");

            var quantity = lines.Quantity;
            var inventoryQty = lines.InventoryQuantity;
            var sumCw = (double)(decimal)documentItem.SubLines.Sum(k => k.GetValue<double>("QuantityCatchWeight"));

            var shouldBeQty = (decimal)quantity*(decimal)lines.UnitsOfMeasurment;
            // The sum is written before any condition is tested, so the field is updated even when
            // no correction follows.
            lines.UserFields.Fields.Item("U_CTCWQty").Value = sumCw;
            decimal diff = Math.Abs((decimal)inventoryQty - shouldBeQty);

            if (shouldBeQty < (decimal)inventoryQty)
                if (FormattingSapSettings.Manager.QtyPrecision >= 6)
                    if (lineUoM != itemUom)
                        if (qtyCatchWeigthFirst != qtyCatchWeigthLast)
                            if (diff != 0.000015m)
                            {
                                documentItem.SubLines.LastOrDefault()["QuantityCatchWeight"] = qtyCatchWeigthFirst;

                                if (documentItem.BinAllocations.Any())
                                    documentItem.BinAllocations.LastOrDefault()["Quantity"] = qtyCatchWeigthFirst;
                                    
                            }
        }

        /// <summary>
        /// Corrects Quantity from InventoryQuantity or InventoryQuantity from Quantity, depending
        /// on the mode. Any other mode changes nothing.
        /// </summary>
        private static void FixCWPrecision(CatchWeightQuantityDifferenceCorrectionEnum correction, Document_Lines lines, SubBusinessItemContainer documentItem)
        {
            double itemUom = lines.UnitsOfMeasurment;
            double quantity = lines.Quantity;
            double currentInventoryQty = lines.InventoryQuantity;

            if (correction == CatchWeightQuantityDifferenceCorrectionEnum.CalculateQuantity)
            {
                var bqty = (decimal)currentInventoryQty / (decimal)itemUom;
                if (bqty != (decimal)quantity)
                {
                    // The padded string parses to 10^7, so the ratio is truncated to seven
                    // decimals and then rounded to six. Example: InventoryQuantity 10 with unit 3
                    // gives 3.3333333... → 3.3333333 → 3.333333.
                    var roundedVal = (double)(Math.Truncate(decimal.Parse("1".PadRight(8, '0')) * bqty) / decimal.Parse("1".PadRight(8, '0')));
                    lines.Quantity = Math.Round(roundedVal,6,MidpointRounding.AwayFromZero);
                }
            }
            else if (correction == CatchWeightQuantityDifferenceCorrectionEnum.CalculateInventoryQuantity)
            {
                var newInvQty = (double)((decimal)itemUom * (decimal)quantity);
                var rInvetoryQty = Math.Round(newInvQty, 7, MidpointRounding.AwayFromZero);
                if(rInvetoryQty != currentInventoryQty)
                {
                    var sumCw = (double)(decimal)documentItem.SubLines.Sum(k => k.GetValue<double>("QuantityCatchWeight"));
                    lines.UserFields.Fields.Item("U_CTCWQty").Value = sumCw;
                    // Example: unit 1.5, Quantity 3, InventoryQuantity 5 and catch weights 2, 2, 1
                    // give a target of 4.5. The remainder 0.5 is taken off the last catch weight,
                    // which becomes 0.5.
                    var toBeDistributed = (double)((decimal)sumCw - (decimal)rInvetoryQty);
                    var qty = documentItem.SubLines.LastOrDefault().GetValue<double>("QuantityCatchWeight");
                    qty -= toBeDistributed;
                    if (toBeDistributed != 0)
                    {
                        documentItem.SubLines.LastOrDefault()["QuantityCatchWeight"] = qty;
                        if (documentItem.BinAllocations.Any())
                            documentItem.BinAllocations.LastOrDefault()["Quantity"] = qty;
                    }
                        // InventoryQuantity is replaced whenever the rounded product differs, even
                        // if the catch weights needed no change.
                        lines.InventoryQuantity = rInvetoryQty;
                    
                }
            }
        }
        /// <summary>
        /// Nested calls always pass addAllowNoBase false, so below the top unit only properties
        /// tied to the base-document line are scaled. Repeated calls multiply the quantities again.
        /// </summary>
        public void RecalculationUoMForItemInSU(LicensePlate su, SubBusinessItemContainer lineBaseDoc, double unitsOfMeasurment, bool addAllowNoBase = false)
        {
            // Because && binds tighter than ||, addAllowNoBase true selects every property
            // regardless of base-document fields. Only the first child is searched; a unit
            // without one (only sub-units) yields none.
            var matchingLines = su.Childs.Take(1)
                .SelectMany(child => child.Properties).Where(pr => addAllowNoBase || pr.Properties.Exists(z => z.Name.EqualsICIC("BaseDocEntry")) && pr.Properties.Exists(z => z.Name.EqualsICIC("BaseDocLineNum")) &&
                                        pr["BaseDocEntry"] == lineBaseDoc["BaseDocEntry"] &&
                                        pr["BaseDocLineNum"] == lineBaseDoc["BaseDocLineNum"]);

            foreach (var item in matchingLines)
            {
                item.SubLines.ForEach(subLine => subLine["Quantity"] *= unitsOfMeasurment);
            }

            foreach (var childSu in su.LicensePlates)
                RecalculationUoMForItemInSU(childSu, lineBaseDoc, unitsOfMeasurment, false);
        }
    }
}
