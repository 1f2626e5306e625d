/*
 * Writes the batch, serial or bin details of one warehouse item onto a document line, based on how
 * the item is managed. A batch item gets one batch row per sub-line, and its bin rows point at
 * that batch row's index. A serial item passes its non-zero sub-lines to AddSerialsToLine, ordered
 * to match their bin allocations. AddBinsEntryOnDocument then links each serial index to its bins,
 * starting from the first serial index that was added. An item with neither gets bin rows summed
 * per bin, or a draft quantity field.
 */
#region "using"

#endregion

using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core.DI.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using Force.DeepCloner;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Extensions;
using NLog;
using CylaLia.Tools.Documents;


namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        /// <summary>
        /// The choice between batch, serial or plain handling comes from the manage type code "B",
        /// "S" or anything else; bin handling in each branch also depends on whether the warehouse
        /// uses bins.
        /// </summary>
        private static void AddBatchesSerialsToDocumentLine(CylaLia.Tools.Documents.TransactionWMS transactionWMS, CylaLia.Connection.WMSConnection conn, CylaLia.BaseLayer.DI.Document_Lines lines, CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer itm, string itemCode, string whsCode, bool savingDraft = false)
        {
            bool bBinEnabled = WarehouseExtensions.BinEnabled(conn, whsCode);
            bool isInventoryItem = ItemsExtensions.IsInventoryItem(conn, itemCode);
            bool binOrSerialOnRelease = ItemsExtensions.GetManageSerialMethodOnReleaseOnly(conn, itemCode);

            string itemBatchOrSerial = ItemUtils.GetItemManageType(conn.Token, itemCode);

            if (itemBatchOrSerial.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                CylaLia.BaseLayer.DI.BatchNumbers batches = lines.BatchNumbers;
                // Sub-lines may be merged below, so a deep clone is edited and the caller's
                // container is left as it was.
                var newItm = itm.DeepClone();

                var isCatchWeight = ItemsExtensions.IsCatchWeightItem(conn, itemCode);


                if (transactionWMS == TransactionWMS.wmsRelease || isCatchWeight) // zabezpieczenie  przed problemami z sublines. Przy releasie, pickingu gdy 
                //                  pozycje moga byc takie sama jak i partie musimy te pozycje scalic. Inaczej partie nie sa wspolne przez wszystkie pozycje dzialajac 
                //                  z problemami na blad sapa -2003
                {
                    GroupSubs(newItm);
                }
                foreach (var l in newItm.SubLines)
                {
                    // Bins are added only when the warehouse uses bins and the returned index is
                    // zero or more; that index becomes the batch base line of each bin row.
                    var index = AddBatchToLine(conn, batches, l);

                    if (!bBinEnabled || index<0)
                        continue;                    

                    var lineId = l.GetValue<int>("LineId");
                    // Bin allocations belong to a sub-line through a shared LineId; a sub-line may
                    // own several bins.
                    var binAllocationForCurrent = newItm.BinAllocations.Where(b => b.GetValue<int>("LineId") == lineId);

                    if (binAllocationForCurrent.Count()>0)
                    {
                        foreach (var o in binAllocationForCurrent)
                        {
                            // Zero-quantity bin allocations are skipped, so no empty bin row is
                            // written.
                            if (o["Quantity"] == 0)
                                continue;

                            AddBinEntryOnDocument(lines, o.GetValue<int>("BinAbsEntry"), o.GetValue<double>("Quantity"), index, true);
                        }
                    }

                }
            }
            else if (itemBatchOrSerial.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                CylaLia.BaseLayer.DI.SerialNumbers serials = lines.SerialNumbers;
                var binAllocations = lines.BinAllocations;
                // A line that already has a DocEntry makes the bin step merge into bin rows that
                // already exist instead of just appending new ones.
                bool bFromPickList = (lines.DocEntry > 0);

                // Sub-lines with zero or negative quantity are dropped before serials and bins are
                // paired.
                var nonZeroSubLines = itm.SubLines.Where(k => k["Quantity"] > 0).ToArray();

                // If bins are on but any sub-line has an explicit BinAbs of zero or less, the bin
                // join is not used for picking serials and all non-zero sub-lines are passed, those
                // with bin rows first so serial positions match the bin rows.
                var filterOut = bBinEnabled && nonZeroSubLines.Any(k => k.Properties.Exists(z => z.Name.EqualsICIC("BinAbs")) && k.GetValue<int>("BinAbs") <= 0);

                // Inner join on LineId: a sub-line with no bin allocation is left out, and a
                // sub-line with two bins yields two pairs.
                var serialsWithBins =
                    nonZeroSubLines
                    .Join(itm.BinAllocations,
                    s => s.GetValue<int>("LineId"),
                    b => b.GetValue<int>("LineId"),
                    (s, b) => new DataAggregator<SubBusinessItemContainer>(s, b));

                // With no bins, every non-zero sub-line is passed. With filterOut, the joined
                // sub-lines come first and the unjoined ones follow. Otherwise only joined
                // sub-lines are passed. The returned value is the first serial index that was
                // added, which the bin step counts up from.
                var serialsForLine = AddSerialsToLine(conn, itemCode, serials,
                        !bBinEnabled ? nonZeroSubLines : filterOut ? serialsWithBins.Select(p => p.Key).Concat(nonZeroSubLines.Except(serialsWithBins.Select(p => p.Key))) : serialsWithBins.Select(p => p.Key), binOrSerialOnRelease);

                if (bBinEnabled)
                    AddBinsEntryOnDocument(lines, serialsForLine, serialsWithBins, bFromPickList);
            }
            else
            {
                // Items that track neither batches nor serials only get bin rows when the
                // warehouse uses bins and the item is an inventory item.
                if (bBinEnabled && isInventoryItem)
                {
                    bool shouldBlockNegativeInventory = WarehouseExtensions.IsBlockNegativeInventoryBy(conn);
                    // Allocations on the same bin are merged, e.g. 2 and 3 in bin 10 become one
                    // row of 5.
                    var subLinesByBin = itm.BinAllocations.GroupBy(b => b.GetValue<int>("BinAbsEntry"));

                    foreach (var bin in subLinesByBin)
                    {
                        var quantity = bin.Sum(b => b.GetValue<double>("Quantity"));
                        if (quantity == 0) continue;
                        // -1 stands in for a batch or serial index, since this item tracks
                        // neither.
                        AddBinEntryOnDocument(lines, bin.Key, quantity, -1, true, shouldBlockNegativeInventory);
                    }
                }
                else if (savingDraft)
                {
                    // Without bins, a draft keeps the summed sub-line quantity in this user field.
                    lines.UserFields.Fields.Item("U_NoItmQtyDrf").Value = itm.SubLines.Sum(ln => ln.GetValue<double>("Quantity"));
                }
            }
        }

        /// <summary>
        /// Writes bin rows for serials. The k-th pair in baseLineInformation links to serial index
        /// firstAddedSerialId + k, e.g. a first index of 3 with two pairs gives indexes 3 and 4.
        /// </summary>
        static void AddBinsEntryOnDocument(CylaLia.BaseLayer.DI.Document_Lines lines, int firstAddedSerialId, IEnumerable<DataAggregator<SubBusinessItemContainer>> baseLineInformation, bool searchInExistingBins)
        {
            var binAllocations = lines.BinAllocations;
            var distinctBinsToBeRemoved = 0;
            var serialCount = firstAddedSerialId;

            // A new row is added only when the last bin row is already filled, so a blank trailing
            // row is used instead of skipped.
            binAllocations.SetCurrentLine(binAllocations.Count - 1);

            if (binAllocations.BinAbsEntry != 0)
                binAllocations.Add();

            foreach (var item in baseLineInformation)
            {
                foreach (var bin in item.Values)
                {
                    var absEntry = bin.GetValue<int>("BinAbsEntry");
                    var binQty = bin.GetValue<double>("Quantity");
                    if (searchInExistingBins)
                    {
                        int lastLine = binAllocations.Count - 1;
                        bool wasBinFoundOnDoc = false;
                        distinctBinsToBeRemoved = 0;
                        // The scan begins just above the blank trailing row and walks back through
                        // rows of the current serial. It stops at a row for an earlier serial.
                        for (int i = lastLine - 1; i >= 0; i--)
                        {
                            binAllocations.SetCurrentLine(i);

                            // The count of unfilled rows passed is later used to step back from
                            // the end onto a free row.
                            if (binAllocations.BinAbsEntry <= 0)
                                distinctBinsToBeRemoved++;

                            if (binAllocations.SerialAndBatchNumbersBaseLine == serialCount && binAllocations.BinAbsEntry == absEntry)
                            {
                                wasBinFoundOnDoc = true;
                                break;
                            }
                            if (binAllocations.SerialAndBatchNumbersBaseLine > 0
                                && binAllocations.SerialAndBatchNumbersBaseLine < serialCount)
                            {
                                break;
                            }
                        }

                        if (wasBinFoundOnDoc)
                        {
                            // The sum is done in decimal so that, for example, 0.1 plus 0.2 is
                            // stored as 0.3.
                            binAllocations.Quantity = (double)((decimal)binQty + (decimal)binAllocations.Quantity);
                        }
                        else
                        {
                            if (searchInExistingBins)
                            {
                                // A row with a nonzero bin is never overwritten; a new row is
                                // added after it instead.
                                binAllocations.SetCurrentLine(lastLine - distinctBinsToBeRemoved);
                                if (binAllocations.BinAbsEntry != 0)
                                    binAllocations.Add();
                                binAllocations.BinAbsEntry = absEntry;
                                binAllocations.Quantity = binQty;
                                binAllocations.SerialAndBatchNumbersBaseLine = serialCount;
                                binAllocations.Add();
                            }
                        }

                    }
                    else
                    {
                        // This branch fills the current row and then adds a new one, so rows go in
                        // the same order as the serials.
                        binAllocations.SerialAndBatchNumbersBaseLine = serialCount;
                        binAllocations.BinAbsEntry = absEntry;
                        binAllocations.Quantity = binQty;
                        binAllocations.Add();
                    }
                }
                // Moves on to the next serial index for each pair, not for each bin in it.
                serialCount++;
            }
        }
    }
}
