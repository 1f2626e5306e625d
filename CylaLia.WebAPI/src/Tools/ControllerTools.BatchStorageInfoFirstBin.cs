/*
 * Builds a "StorageInfo" sub-item with one entry for each qualifying batch sub-line of a transfer
 * line. Each entry carries the batch number, the quantity to show and move, catch weight, line id
 * and the batch's user fields. When bins are off, every entry gets placeholder bin and serial
 * values of -1 and an empty location. When bins are on, the bin and location come from the line's
 * first bin allocation with the same batch number, and otherwise stay as placeholders.
 */
namespace CylaLia.WebAPI.Tools
{
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using CylaLia.Base.Extensions;
    using CylaLia.BaseLayer;
    using CylaLia.Connection;
    using CylaLia.WebAPI.Model;
    using CylaLia.WebAPI.Model.BusinessItem;

    public partial class ControllerTools
    {
        public partial class InventoryTransfer
        {
            public SubBusinessItem AddStorageInfoForBatch(WMSConnection conn, SubBusinessItemContainer line, bool binEnabled, bool includeOutFromSU = false)
            {
                var storageInfo = new SubBusinessItem { Id = "StorageInfo" };
                if (!binEnabled)
                {
                    // Because && binds tighter than ||, a sub-line qualifies in one of two ways:
                    // it has a DistNumber user field plus either both Quantity and SelectedQty or
                    // QuantityCatchWeight, or it has SerialAbsEntry and one of its own sub-lines
                    // matches the batch-record query built from its DistNumber. ToList fixes the
                    // set before entries are built.
                    foreach (var batch in line.SubLines.Where(sl => sl.HasUserField("DistNumber") && (sl.HasUserField("Quantity") && sl.HasUserField("SelectedQty") || sl.HasUserField("QuantityCatchWeight")) || (sl.HasUserField("SerialAbsEntry") && (sl.SubLines.QueryByUserField("ucoreMDTBatchRecord { Accessory { DistNumber: \"" + sl["DistNumber"] + "\" } }", "").Any()))).ToList())
                    {
                        var SubType = new SubBusinessItemContainer();
                        SubType.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = batch["DistNumber"] });
                        // SelectedQty is looked up in Properties, not user fields, and wins over
                        // Quantity when present: SelectedQty 3 with Quantity 10 gives DisplayQty 3
                        // and Quantity 3.
                        SubType.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = batch.Properties.Exists(x => x.Name == "SelectedQty") ? batch["SelectedQty"] : batch["Quantity"] });
                        SubType.Properties.Add(new BusinessProperty { Name = "Quantity", Value = batch.Properties.Exists(x => x.Name == "SelectedQty") ? batch["SelectedQty"] : batch["Quantity"] });
                        // QuantityBaseUnits appears only when the batch has it, so readers of an
                        // entry cannot count on it.
                        if (batch.Properties.Exists(x => x.Name == "QuantityBaseUnits"))
                            SubType.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = batch.GetValue("QuantityBaseUnits", 0.0) });
                        // -1, -1 and an empty location mean no bin, serial or location is known
                        // for this entry.
                        SubType.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = -1 });
                        SubType.Properties.Add(new BusinessProperty { Name = "SerialAbsEntry", Value = -1 });
                        SubType.Properties.Add(new BusinessProperty { Name = "Location", Value = string.Empty });
                        // Catch weight falls back to 0.0 when the batch has none.
                        SubType.Properties.Add(new BusinessProperty { Name = "QuantityCatchWeight", Value = batch.GetValue("QuantityCatchWeight", 0.0) });
                        SubType.Properties.Add(new BusinessProperty { Name = "LineId", Value = batch["LineId"] });
                        // The batch's user fields travel with the entry.
                        SubType.UserFields.AddRange(batch.UserFields);
                        storageInfo.Properties.Add(SubType);
                    }
                }
                else
                {
                    // Same filter and same fields as the branch without bins; only the bin lookup
                    // below differs.
                    foreach (var batch in line.SubLines.Where(sl => sl.HasUserField("DistNumber") && (sl.HasUserField("Quantity") && sl.HasUserField("SelectedQty") || sl.HasUserField("QuantityCatchWeight")) || (sl.HasUserField("SerialAbsEntry") && (sl.SubLines.QueryByUserField("ucoreMDTBatchRecord { Accessory { DistNumber: \"" + sl["DistNumber"] + "\" } }", "").Any()))).ToList())
                    {
                        var storageInfoLine = new SubBusinessItemContainer();
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = batch["DistNumber"] });
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = batch.Properties.Exists(x => x.Name == "SelectedQty") ? batch["SelectedQty"] : batch["Quantity"] });
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = batch.Properties.Exists(x => x.Name == "SelectedQty") ? batch["SelectedQty"] : batch["Quantity"] });
                        if (batch.Properties.Exists(x => x.Name == "QuantityBaseUnits"))
                            storageInfoLine.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = batch.GetValue("QuantityBaseUnits", 0.0) });
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = -1 });
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "SerialAbsEntry", Value = -1 });
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "Location", Value = string.Empty });
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "QuantityCatchWeight", Value = batch.GetValue("QuantityCatchWeight", 0.0) });
                        // Only the first allocation with the same batch number counts. If batch B1
                        // has allocations in bins X and Y, the entry shows bin X with the batch's
                        // full quantity. With no match, the placeholders stay.
                        var batchBinAlloc = line.BinAllocations.Where(ba => ba["DistNumber"] == batch["DistNumber"]).FirstOrDefault();
                        if (batchBinAlloc != null)
                        {
                            // This overwrites the placeholders added above, so those adds must
                            // come before it.
                            storageInfoLine.Properties["BinAbsEntry"] = batchBinAlloc["BinAbsEntry"];
                            storageInfoLine.Properties["Location"] = batchBinAlloc["BinCode"];
                        }
                        storageInfoLine.Properties.Add(new BusinessProperty { Name = "LineId", Value = batch["LineId"] });
                        storageInfoLine.UserFields.AddRange(batch.UserFields);
                        storageInfo.Properties.Add(storageInfoLine);
                    }
                }

                // The result has no entries when no sub-line passes the filter.
                return storageInfo;
            }
        }
    }
}
