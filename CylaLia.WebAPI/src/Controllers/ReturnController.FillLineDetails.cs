/*
 * Turns one returned document line into sub-lines and bin-allocation entries on a container,
 * branching on whether the item is managed by batch ("B"), by serial ("S") or neither. A default
 * return bin is looked up first, along with a flag that, when bins are enabled, makes the line's
 * own bin allocations drive the split instead of that default bin. Each sub-line and its bin
 * allocation are built by PreparingSubLine and PrepatingBinLine with the same lineNumber, which
 * pairs them. At the end, the container's OpenQuantity becomes the sum of its sub-lines'
 * OpenQuantity values, so it is 0 when no sub-line was added.
 */
using System;
using System.Linq;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Model.TimeActionFilter;
using DI = CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Connection;
using CylaLia.Base.Extensions.Warehouse;
using static CylaLia.WebAPI.Tools.ControllerTools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// The type tests are case-insensitive, and any other manageType value falls through to the
        /// non-managed branch; a null manageType throws on the Equals call.
        /// </summary>
        private void FillLineDetails(WMSConnection conn, string itemCode, BaseLayer.DI.Document_Lines lines, SubBusinessItemContainer container, string cardCode, string manageType, bool binEnabled)
        {
            var lineQty = lines.InventoryQuantity;
            var whsCode = lines.WarehouseCode;
            int lineNumber = 0;
            bool abateResource;


            // abateResource is set by this call and read by every branch below; it only matters
            // together with binEnabled.
            var binAbs = Tools.ControllerTools.Return.Manager.GetDefaultBinAbsToReturn(conn, whsCode, itemCode, out abateResource);

            double UnitPrice = lines.UnitPrice;
            // Written by indexer assignment, unlike Revision below, which is added as a new
            // BusinessProperty.
            container.Properties["UnitPrice"] = UnitPrice;

            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                var batches = lines.BatchNumbers;
                var bCount = batches.Count;

                // Revision is read from the U_Revision user field and is only added when
                // conn.IsPFInstalled is true.
                if (conn.IsPFInstalled)
                    container.Properties.Add(new BusinessProperty() { Name = "Revision", Value = lines.UserFields.Fields.Item("U_Revision").Value });

                for (int i = 0; i < bCount; i++)
                {
                    // The batch collection works as a cursor, so BatchNumber and Quantity refer to
                    // the line selected here; batches with an empty number are skipped.
                    batches.SetCurrentLine(i);
                    if (string.IsNullOrEmpty(batches.BatchNumber))
                        continue;

                    // Taken before any sub-line is added for this batch; the allocation loop
                    // below takes it again for each sub-line it adds.
                    lineNumber = container.SubLines.Count;

                    // With bins enabled and the flag set, one sub-line is made per
                    // positive-quantity bin allocation that belongs to this batch; otherwise one
                    // sub-line is made for the whole batch quantity.
                    if (binEnabled && abateResource)
                    {
                        // ready for bin allocations
                        var linesBinAllocations = lines.BinAllocations;
                        var baCount = linesBinAllocations.Count;

                        for (int k = 0; k < baCount; k++)
                        {
                            linesBinAllocations.SetCurrentLine(k);
                            // SerialAndBatchNumbersBaseLine ties an allocation to a batch by its
                            // index, so only allocations pointing at batch i are used here.
                            if (linesBinAllocations.SerialAndBatchNumbersBaseLine != i)
                                continue;

                            binAbs = linesBinAllocations.BinAbsEntry;
                            var qty = linesBinAllocations.Quantity;
                            // Zero or negative allocations produce neither a sub-line nor a bin
                            // entry.
                            if (qty <= 0)
                                continue;
                            lineNumber = container.SubLines.Count;
                            // preparing subLine
                            var subline = PreparingSubLine(conn, batches.BatchNumber, binAbs, qty, binEnabled, whsCode, lineNumber);

                            // creating BinAllocations
                            subline["BinAbs"] = binAbs;

                            // The bin line takes the quantity as stored on the sub-line, not the
                            // raw allocation quantity, and its BinCode becomes the sub-line's
                            // Location.
                            SubBusinessItemContainer PreparedbinAllocation = PrepatingBinLine(conn, subline["Quantity"], binAbs, lineNumber);
                            subline["Location"] = PreparedbinAllocation["BinCode"];

                            // in case of serial item, aggregating bin allocation into one sub container
                            if (binEnabled && conn.IsSerializationInstalled && conn.IsSerializedItem(itemCode))
                            {
                                // This inner pass moves the same BinAllocations cursor again; the
                                // outer loop is not disturbed, because it calls SetCurrentLine(k)
                                // at the start of each iteration.
                                linesBinAllocations = lines.BinAllocations;
                                baCount = linesBinAllocations.Count;

                                for (int n = 0; n < baCount; n++)
                                {
                                    linesBinAllocations.SetCurrentLine(n);
                                    if (linesBinAllocations.SerialAndBatchNumbersBaseLine != i)
                                        continue;

                                    // When several allocations match, BaseBinAbs ends up holding
                                    // the bin of the last one.
                                    binAbs = linesBinAllocations.BinAbsEntry;
                                    subline["BaseBinAbs"] = binAbs;
                                }
                            }

                            // Bin allocation and sub-line are added together, keeping the two
                            // lists aligned by lineNumber.
                            container.BinAllocations.Add(PreparedbinAllocation);
                            container.SubLines.Add(subline);
                        }
                    }
                    else
                    {
                        // Batches with zero or negative quantity add nothing.
                        var batchQty = batches.Quantity;
                        if (batchQty > 0)
                        {
                            // preparing subLine
                            var subline = PreparingSubLine(conn, batches.BatchNumber, binAbs, batchQty, binEnabled, whsCode, lineNumber);

                            // creating BinAllocations
                            if (binEnabled && binAbs != 0)
                            {
                                // Only reached when bins are enabled and binAbs is not 0;
                                // otherwise the sub-line has no Location and no bin entry.
                                SubBusinessItemContainer PreparedbinAllocation = PrepatingBinLine(conn, subline["Quantity"], binAbs, lineNumber);
                                subline["Location"] = PreparedbinAllocation["BinCode"];
                                container.BinAllocations.Add(PreparedbinAllocation);
                            }

                            // in case of serial item, aggregating bin allocation into one sub container
                            if (binEnabled && conn.IsSerializationInstalled && conn.IsSerializedItem(itemCode))
                            {
                                var linesBinAllocations = lines.BinAllocations;
                                var baCount = linesBinAllocations.Count;

                                for (int k = 0; k < baCount; k++)
                                {
                                    linesBinAllocations.SetCurrentLine(k);
                                    if (linesBinAllocations.SerialAndBatchNumbersBaseLine != i)
                                        continue;

                                    binAbs = linesBinAllocations.BinAbsEntry;
                                    subline["BaseBinAbs"] = binAbs;
                                }
                            }


                            container.SubLines.Add(subline);
                        }
                    }
                }
            }
            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                // Each serial number becomes a sub-line of quantity 1, but only if
                // ReturnAvailableSerialOnHandQTy for this item, card and serial is above 0.
                var serials = lines.SerialNumbers;
                for (int i = 0; i < serials.Count; i++)
                {
                    serials.SetCurrentLine(i);
                    if (string.IsNullOrEmpty(serials.InternalSerialNumber))
                        continue;

                    // Unlike the batch branch, this is not read again inside the allocation loop,
                    // so every sub-line made for one serial carries the same number.
                    lineNumber = container.SubLines.Count;

                    if (binEnabled && abateResource)
                    {
                        // ready for bin allocations
                        var linesBinAllocations = lines.BinAllocations;
                        var baCount = linesBinAllocations.Count;

                        for (int k = 0; k < baCount; k++)
                        {
                            linesBinAllocations.SetCurrentLine(k);
                            if (linesBinAllocations.SerialAndBatchNumbersBaseLine != i)
                                continue;

                            binAbs = linesBinAllocations.BinAbsEntry;

                            // The availability check is repeated for each matching allocation,
                            // because it sits inside the allocation loop.
                            var availableSerialQty = conn.ReturnAvailableSerialOnHandQTy(itemCode, cardCode, serials.InternalSerialNumber);
                            if (availableSerialQty <= 0)
                                continue;

                            // preparing subLine
                            var subline = PreparingSubLine(conn, serials.InternalSerialNumber, binAbs, 1, binEnabled, whsCode, lineNumber);

                            // creating BinAllocations
                            subline["BinAbs"] = binAbs;

                            // The quantity passed is the sub-line's own Quantity value, as in the
                            // batch branch.
                            SubBusinessItemContainer PreparedbinAllocation = PrepatingBinLine(conn, subline["Quantity"], binAbs, lineNumber);
                            subline["Location"] = PreparedbinAllocation["BinCode"];

                            container.BinAllocations.Add(PreparedbinAllocation);
                            container.SubLines.Add(subline);
                        }
                    }
                    else
                    {
                        // Here binAbs is still the default bin from the lookup, because the
                        // allocation branch that reassigns it is never taken for this line.
                        var availableSerialQty = conn.ReturnAvailableSerialOnHandQTy(itemCode, cardCode, serials.InternalSerialNumber);
                        if (availableSerialQty <= 0)
                            continue;

                        // preparing subLine
                        var subline = PreparingSubLine(conn, serials.InternalSerialNumber, binAbs, 1, binEnabled, whsCode, lineNumber);

                        // creating BinAllocations
                        if (binEnabled && binAbs != 0)
                        {
                            SubBusinessItemContainer PreparedbinAllocation = PrepatingBinLine(conn, subline["Quantity"], binAbs, lineNumber);
                            subline["Location"] = PreparedbinAllocation["BinCode"];
                            container.BinAllocations.Add(PreparedbinAllocation);
                        }

                        container.SubLines.Add(subline);
                    }
                }
            }
            else
            {
                // Non-managed items use itemCode as the identifier that the batch and serial
                // branches take from the batch or serial number.
                if (binEnabled && abateResource)
                {
                    // ready for bin allocations
                    var linesBinAllocations = lines.BinAllocations;
                    var baCount = linesBinAllocations.Count;

                    // There is no base-line filter here: every bin allocation of the line with a
                    // positive quantity becomes its own sub-line.
                    for (int k = 0; k < baCount; k++)
                    {
                        linesBinAllocations.SetCurrentLine(k);
                        binAbs = linesBinAllocations.BinAbsEntry;
                        lineNumber = container.SubLines.Count;

                        var qty = linesBinAllocations.Quantity;
                        if (qty <= 0)
                            continue;

                        // preparing subLine
                        var subline = PreparingSubLine(conn, itemCode, binAbs, qty, binEnabled, whsCode, lineNumber);

                        // creating BinAllocations
                        subline["BinAbs"] = binAbs;

                        SubBusinessItemContainer PreparedbinAllocation = PrepatingBinLine(conn, subline["Quantity"], binAbs, lineNumber);
                        subline["Location"] = PreparedbinAllocation["BinCode"];

                        container.BinAllocations.Add(PreparedbinAllocation);

                        container.SubLines.Add(subline);
                    }
                }
                else
                {
                    // Read again from the document line even though lineQty holds the same
                    // property; a quantity of 0 or less leaves the container without sub-lines, so
                    // the OpenQuantity sum below is 0.
                    var lineQtyFromDocument = lines.InventoryQuantity;
                    // A single sub-line is added with lineNumber still at its initial 0, since no
                    // branch above has changed it.
                    if (lineQtyFromDocument > 0)
                    {
                        // preparing subLine
                        var subline = PreparingSubLine(conn, itemCode, binAbs, lineQtyFromDocument, binEnabled, whsCode, lineNumber);

                        // creating BinAllocations
                        if (binEnabled && binAbs != 0)
                        {
                            SubBusinessItemContainer PreparedbinAllocation = PrepatingBinLine(conn, subline["Quantity"], binAbs, lineNumber);
                            subline["Location"] = PreparedbinAllocation["BinCode"];
                            container.BinAllocations.Add(PreparedbinAllocation);
                        }
                        // After this, the OpenQuantity of every sub-line, including any added
                        // before this call, is cast to double and summed into the container.
                        container.SubLines.Add(subline);
                    }
                }
            }

            // calculating uncovered quantity
            container.Properties["OpenQuantity"] = container.SubLines.Sum(prp => (double)prp.Properties["OpenQuantity"]);
        }
    }
}
