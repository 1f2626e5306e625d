/*
 * Writes the picked batches, serials or bin quantities held in a business item container onto a
 * draft document line, with the path chosen by the item's manage type. For batch items the
 * container is regrouped, the removal helpers are run against the line's batches and bins, and
 * each batch is then updated or added, with its bins attached to the base line that call returns.
 * Serial items follow the same pattern but touch bins only when serials are not managed on release
 * only. Other items get bin entries directly, or a summed quantity in a user field.
 */
using System;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core.DI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using Force.DeepCloner;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            private void UpdateBatchesSerialsToDocumentLine(WMSConnection conn, Document_Lines lines, SubBusinessItemContainer itm, string itemCode, string whsCode)
            {
                var binEnabled = WarehouseExtensions.BinEnabled(conn, whsCode);
                var isInventoryItem = ItemsExtensions.IsInventoryItem(conn, itemCode);
                var itmManageType = ItemUtils.GetItemManageType(conn.Token, itemCode);
                // Manage type codes are compared without regard to case, so "b" and "B" both take
                // the batch path.
                if (itmManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A missing IsCatchItem property counts as false. When it is true, the
                    // container is deep-cloned so the regrouping below works on a copy rather than
                    // the instance the caller passed in.
                    var isCacheItem = BusinessItemExtensions.GetValue<bool>(itm, "IsCatchItem", false);
                    if(isCacheItem)
                        itm = itm.DeepClone();

                    UpdateBatchesAndBinLocationsByGroupDistNumber(itm);
                    var batchNumbers = lines.BatchNumbers;
                    RemoveNotUseBatch(batchNumbers, itm);
                    RemoveAllBin(lines.BinAllocations, itm);
                    foreach (var batch in itm.SubLines)
                    {
                        // Both branches overwrite this value. The OnDocument property only decides
                        // whether the batch's bin entry below is updated or added.
                        var baseLine = -1;
                        var overrideSerialQty = false;
                        if (batch.Properties.Exists((pr) => pr.Name.Equals("OnDocument", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            overrideSerialQty = true;
                            baseLine = UpdateOrAddBatchNumberOnDocument(conn, batchNumbers, batch);
                        }
                        else
                            baseLine = UpdateOrAddBatchNumberOnDocument(conn, batchNumbers, batch);

                        if (binEnabled)
                        {
                            // All allocations sharing this LineId collapse into one entry at the
                            // first allocation's BinAbsEntry. For example, quantities 2 and 5 on
                            // LineId 3 give a single entry of 7.
                            var lineId = (int)batch["LineId"];
                            var bins = itm.BinAllocations.Where(b => b.GetValue<int>("LineId") == lineId);
                            if (bins.Count() > 0)
                            {
                                if (overrideSerialQty)
                                    DocumentsTools.UpdateBinEntryOnDocument(lines, bins.First().GetValue<int>("BinAbsEntry"), bins.Sum((b) => b.GetValue<double>("Quantity")), baseLine);
                                else
                                    DocumentsTools.AddBinEntryOnDocument(lines, bins.First().GetValue<int>("BinAbsEntry"), bins.Sum((b) => b.GetValue<double>("Quantity")), baseLine, true, true);
                            }
                        }
                    }
                }
                else if (itmManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    var serialNumbers = lines.SerialNumbers;
                    RemoveNotUseSerial(serialNumbers, itm);
                    // For items whose serials are managed on release only, the bin clearing and
                    // bin attachment in this branch are both skipped.
                    var isSerialOnRelease = ItemsExtensions.GetManageSerialMethodOnReleaseOnly(conn, itemCode);

                    if (binEnabled && !isSerialOnRelease)
                        RemoveAllBin(lines.BinAllocations, itm);

                    foreach (var serial in itm.SubLines)
                    {
                        // The returned base line ties the bin entry below to this serial's row in
                        // the document.
                        int baseLine = UpdateOrAddSerialNumberOnDocument(conn, itemCode, serialNumbers, serial);

                        if (binEnabled && !isSerialOnRelease)
                        {
                            var lineId = (int)serial["LineId"];
                            var bins = itm.BinAllocations.Where(b => b.GetValue<int>("LineId") == lineId);
                            if (bins.Count() > 0)
                                DocumentsTools.AddBinEntryOnDocument(lines, bins.First().GetValue<int>("BinAbsEntry"), bins.Sum((b) => b.GetValue<double>("Quantity")), baseLine, true, true);
                        }
                    }
                }
                else
                {
                    // This branch covers items managed by neither batch nor serial. Bins are
                    // written only for inventory items in bin-enabled warehouses.
                    if (binEnabled && isInventoryItem)
                    {
                        RemoveAllBin(lines.BinAllocations, itm);
                        // No batch or serial rows exist here, so every bin entry in this loop is
                        // written with base line -1.
                        var baseLine = -1;
                        var overrideSerialQty = false;
                        foreach (var bAlloc in itm.BinAllocations)
                        {
                            // The flag is recomputed for each allocation. An allocation that
                            // carries OnDocument updates its existing entry, and any other
                            // allocation adds a new one.
                            if (bAlloc.Properties.Count((pr) => pr.Name.Equals("OnDocument", StringComparison.InvariantCultureIgnoreCase)) > 0)
                                overrideSerialQty = true;
                            else
                                overrideSerialQty = false;

                            if (!overrideSerialQty)
                                DocumentsTools.AddBinEntryOnDocument(lines, bAlloc.GetValue<int>("BinAbsEntry"), bAlloc.GetValue<double>("Quantity"), baseLine, true, true);
                            else
                                DocumentsTools.UpdateBinEntryOnDocument(lines, bAlloc.GetValue<int>("BinAbsEntry"), bAlloc.GetValue<double>("Quantity"), baseLine);
                        }
                    }
                    else
                    {
                        // Without bins, only the total quantity is kept. For example, sublines of
                        // 1.5 and 2 store 3.5, and an empty SubLines list stores 0.
                        lines.UserFields.Fields.Item("U_NoItmQtyDrf").Value = itm.SubLines.Sum(ln => (double)ln.GetValue<double>("Quantity"));
                    }
                }
            }
        }
    }
}
