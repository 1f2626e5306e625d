/*
 * Resolves bin locations for batch-managed document lines, builds batch sub lines, and merges a
 * line's batch sub lines and bin allocations by batch number. GetLineBinAbs reads bin data from a
 * document line's bin allocations, falling back to a SQL lookup on the warehouse tables.
 * AddSubLine appends one batch entry to a line container.
 * UpdateBatchesAndBinLocationsByGroupDistNumber keeps bin allocations tied to sub lines through
 * LineId, so it numbers lines, copies batch numbers onto bins, merges, and then relinks the bins
 * in that order.
 */
using CylaLia.BaseLayer.DI;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using Force.DeepCloner;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            /// <summary>
            /// Returns the bin AbsEntry for a batch on a document line, or -1 when nothing is
            /// found. An empty BinAllocations collection returns -1 without any query.
            /// </summary>
            private static int GetLineBinAbs(WMSConnection connection, Document_Lines lines,
                int binRefLineId, string batchNumber, int baseLineNumBatches)
            {
                DocumentLinesBinAllocations binAllocations = lines.BinAllocations;
                for (int i = 0; i < binAllocations.Count; i++)
                {
                    // The COM-style collection is positional, so reading the current row's fields
                    // depends on this call.
                    binAllocations.SetCurrentLine(i);
                    int serialAndBatchBaseLine = binAllocations.SerialAndBatchNumbersBaseLine;
                    // A base line of -1 means the allocation is not tied to a serial or batch row,
                    // so the bin has to be looked up in the warehouse instead.
                    if (serialAndBatchBaseLine != -1)
                    {
                        if (serialAndBatchBaseLine == baseLineNumBatches)
                        {
                            return binAllocations.BinAbsEntry;
                        }
                    }
                    else
                    { 
                        // The lookup runs only when the batch sits in exactly one bin of that
                        // warehouse. If it sits in several bins, the loop moves on and may end
                        // with -1.
                        if (connection.BatchBinLocationOnWhsCount(lines.WarehouseCode, lines.ItemCode,
                            batchNumber) == 1)
                        {
                            return connection.ExecuteScalar<int>(
                                $"SELECT T0.\"AbsEntry\" FROM \"OBIN\" T0 INNER JOIN \"OBBQ\" T1 ON T0.\"AbsEntry\" = T1.\"BinAbs\" INNER JOIN \"OBTN\" T2 ON T2.\"AbsEntry\" = T1.\"SnBMDAbs\" WHERE T1.\"WhsCode\" = N'{EscapeSqlLiteral(lines.WarehouseCode)}' AND T1.\"ItemCode\" = N'{EscapeSqlLiteral(lines.ItemCode)}'  AND  T1.\"OnHandQty\" > 0 AND T2.\"DistNumber\" = N'{EscapeSqlLiteral(batchNumber)}'");
                        }
                    }
                }
                return -1;
            }

            /// <summary>
            /// Appends one batch sub line for distNumber. Catch-weight quantities are the quantity
            /// times numPerMsr, so quantity 3 with numPerMsr 2.5 gives 7.5 and DisplayQty "7.5".
            /// BinAbs starts at -1 because no bin is assigned yet.
            /// </summary>
            private void AddSubLine(SubBusinessItemContainer line, string distNumber, double batchQuantity, double openQty, double numPerMsr)
            {
                SubBusinessItemContainer subLine = new SubBusinessItemContainer();
                subLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = distNumber });
                subLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = batchQuantity });
                subLine.Properties.Add(new BusinessProperty { Name = "QuantityCatchWeight", Value = (batchQuantity * numPerMsr)});
                subLine.Properties.Add(new BusinessProperty { Name = "OpenQuantity", Value = openQty });
                subLine.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = (batchQuantity * numPerMsr).ToString()});
                subLine.Properties.Add(new BusinessProperty { Name = "DocQuantity", Value = batchQuantity });
                subLine.Properties.Add(new BusinessProperty { Name = "BinAbs", Value = -1});
                subLine.Properties.Add(new BusinessProperty { Name = "OnDocument", Value = true});
                line.SubLines.Add(subLine);
            }

            protected internal void UpdateBatchesAndBinLocationsByGroupDistNumber(SubBusinessItemContainer itm)
            {
                // Bin allocations are linked to sub lines by LineId, so every entry needs one
                // before the batch numbers can be copied across.
                if(!itm.BinAllocations.All(k => k.Properties.Exists(w => w.Name.EqualsICIC("LineId"))))
                    RenumerateLines(itm.BinAllocations);

                if (!itm.SubLines.All(k => k.Properties.Exists(w => w.Name.EqualsICIC("LineId"))))
                    RenumerateLines(itm.SubLines);

                itm.SubLines.ForEach(k =>
                {
                    // Copies each sub line's DistNumber onto the bin allocation whose LineId
                    // compares equal, so the bins can later be grouped by batch.
                    var bin = itm.BinAllocations.Where(c => c.Properties.Exists(e => e.Name.EqualsICIC("LineId")))
                        .FirstOrDefault(b => b["LineId"] == k["LineId"]);
                    if (bin != null)
                        bin["DistNumber"] = k["DistNumber"];
                });

                // Merges sub lines of the same batch, summing Quantity and QuantityCatchWeight and
                // keeping the first line's LineId and OnDocument. For example, LineId 0 "B1" qty
                // 2, LineId 1 "B1" qty 3 and LineId 2 "B2" qty 1 become "B1" qty 5 with LineId 0,
                // and "B2" qty 1 with LineId 2.
                var nlines = itm.SubLines.GroupBy(slne => slne.GetValue<string>("DistNumber"))
                       .Select(c1 => new SubBusinessItemContainer()
                       {
                           Properties = new BusinessProperties()
                           {
                               new BusinessProperty{Value = c1.Key, Name = "DistNumber" },
                               new BusinessProperty{Value = c1.Sum(s => (double)s["Quantity"]), Name = "Quantity" },
                               new BusinessProperty{Value = c1.Sum(s => s.GetValue<double>("QuantityCatchWeight")), Name = "QuantityCatchWeight" },
                               new BusinessProperty{Value = c1.FirstOrDefault().GetValue<int>("LineId"), Name = "LineId" },
                               (!c1.FirstOrDefault().Properties.Exists(w => w.Name.EqualsICIC("OnDocument"))
                            ? new BusinessProperty()
                            : new BusinessProperty
                            {
                                Value = c1.FirstOrDefault().GetValue<bool>("OnDocument"),
                                Name = "OnDocument"
                            }),
                           }
                       }).ToList();

                // A smaller count means duplicate batches existed. Without duplicates, both lists
                // are left untouched.
                if (nlines.Count() < itm.SubLines.Count)
                { 
                    itm.SubLines.RemoveRange(0, itm.SubLines.Count);
                    itm.SubLines.AddRange(nlines);
                    // Bins are merged per bin and batch pair, summing Quantity and keeping the
                    // first LineId.
                    var nbins = itm.BinAllocations.GroupBy(slne => new { BinAbsEntry = slne.GetValue<int>("BinAbsEntry"), DistNumber = slne.GetValue<string>("DistNumber") })
                   .Select(c1 => new SubBusinessItemContainer()
                   {
                       Properties = new BusinessProperties()
                        {
                           new BusinessProperty{Value = c1.Key.BinAbsEntry, Name = "BinAbsEntry" },
                           new BusinessProperty{Value = c1.Key.DistNumber, Name = "DistNumber" },
                           new BusinessProperty{Value = c1.Sum(s => (double)s["Quantity"]), Name = "Quantity" },
                           new BusinessProperty{Value = c1.FirstOrDefault().GetValue<int>("LineId"), Name = "LineId" },
                        }
                   }).ToList();

                    // The merged bins replace the originals only if there are no more of them than
                    // merged sub lines. Otherwise the original bins are kept and only relinked
                    // below.
                    if (nbins.Count() <= nlines.Count())
                    {
                        itm.BinAllocations.RemoveRange(0, itm.BinAllocations.Count);
                        itm.BinAllocations.AddRange(nbins);
                    }
                    // Bins that pointed at a sub line merged away, such as LineId 1 in the
                    // example, are re-pointed to the surviving sub line with the same batch
                    // number, compared case-insensitively. Bins with no such line keep their
                    // LineId.
                    foreach (var bin in itm.BinAllocations)
                    {
                        var line = itm.SubLines.FirstOrDefault(k => k["LineId"] == bin["LineId"]);
                        if (line is null)
                        {
                            var sameBatchLine = itm.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(bin.GetValue<string>("DistNumber")));
                            if (sameBatchLine != null)
                                bin["LineId"] = sameBatchLine["LineId"];
                        }
                    }
                }
            }
        }
    }
}
