/*
 * Gathers storage-location entries for one item across the license plates of a business item, for
 * use in inventory transfers. AddSUStorageInfoForItem picks the plates that hold the item and
 * picks the matching lines on each plate. For each line, it calls a storage-info builder chosen by
 * the line's ManageType. Each entry it gets back is tagged with the plate's SUCode and an SU
 * location text, then appended to childsToAdd. AddStorageInfoForBatch is one of those builders: it
 * produces one entry for each batch, or for each bin of a batch.
 */
using CylaLia.Base.Enums;
#region using

using CylaLia;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.BaseLayer;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

#endregion using

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        #region Classes

        public partial class InventoryTransfer
        {
            public void AddSUStorageInfoForItem(BusinessItem value, int wmsLineNum, string itemCode, string whsCode, SubBusinessItem childsToAdd, WMSConnection conn, bool fromWhsBinEnabled, bool useWMSLineNum = true)
            {
                // With no plates there is nothing to match, so childsToAdd is left untouched and
                // its LineIds are not renumbered.
                if (value.LicensePlates.Count == 0) return;

                var sutools = new SUTools();

                var valueCopy = new BusinessItem();
                // The plates are put in a new BusinessItem so the iteration below runs over this
                // item instead of the caller's value.
                valueCopy.LicensePlates.AddRange(value.LicensePlates);

                List<LicensePlate> toRemove = null;

                List<LicensePlate> platesWithItem = DocumentsTools.IterateActionOverItemsLicencePlates(valueCopy, toRemove, kk => kk.Childs.Any(z => z.Properties.Any(p => p.GetValue<string>("ItemCode").EqualsICIC(itemCode)))).ToList();

                platesWithItem.ForEach(lp =>
                {
                    // A line is kept only when it has a nonzero quantity. SelectedQty is checked
                    // when that property exists, otherwise Quantity. The WMSLineNum filter applies
                    // only when useWMSLineNum is true.
                    var childslines = lp.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode) &&
                             (!useWMSLineNum || (k["WMSLineNum"] == wmsLineNum))
                        && (k.Properties.Exists(z => z.Name.EqualsICIC("SelectedQty")) ? k["SelectedQty"] != 0f : k["Quantity"] != 0f)
                        );
                    foreach (var line in childslines)
                    {
                        SubBusinessItem res = null;
                        // A ManageType not listed here leaves res null, so that line adds no
                        // entries.
                        switch (line.GetValue<string>("ManageType"))
                        {
                            case "BN":
                            case "B":
                                res = Manager.AddStorageInfoForBatch(conn, line, fromWhsBinEnabled, includeOutFromSU: true); break;

                            case "SN":
                            case "S":
                                res = Manager.AddStorageInfoForSerial(conn, line, fromWhsBinEnabled, includeOutFromSU: true); break;

                            case "N":
                            case "None":
                                res = Manager.AddStorageInfoForNonItem(conn, line, fromWhsBinEnabled, includeOutFromSU: true); break;

                            default: break;
                        }

                        if (res != null)
                        {
                            res.Properties.ForEach(k =>
                            {
                                k["SUCode"] = lp["SUCode"];
                                // The text is " From SU:<code>" only when the plate's InDB is true
                                // and the line's first sub-line has an OutFromSU property.
                                // Otherwise it is " In SU:<code>". The leading space is part of
                                // the value. This replaces any Location the builder set, such as a
                                // bin code.
                                k["Location"] = string.Format(" {0} SU:{1}", lp.GetValue<bool>("InDB", false) && line.SubLines.Count > 0 && line.SubLines.FirstOrDefault().Properties.Exists(v => v.Name.EqualsICIC("OutFromSU")) ? "From" : "In", lp["SUCode"]);
                            });
                            childsToAdd.Properties.AddRange(res.Properties);
                        }
                    }
                });

                int lineId = 0;
                // Renumbers every entry in childsToAdd from 0, including any that were there
                // before this call. For example, two builder results with LineIds 0,1 and 0 end up
                // as 0,1,2.
                childsToAdd.Properties.ForEach(k => k.Properties["LineId"] = lineId++);
            }

            /// Builds a "StorageInfo" item with one entry per batch sub-line (per bin allocation of that batch when bins are used).
            public SubBusinessItem AddStorageInfoForBatch(WMSConnection conn, SubBusinessItemContainer line, bool binEnabled, bool includeOutFromSU = false)
            {
                var storageInfo = new SubBusinessItem { Id = "StorageInfo" };
                int lineId = 0;
                // Sub-lines without a DistNumber are skipped. Sub-lines marked OutFromSU are kept
                // only when includeOutFromSU is true.
                foreach (var batch in line.SubLines.Where(k => !string.IsNullOrEmpty(k.GetValue<string>("DistNumber")) && (includeOutFromSU || !k.Properties.Exists(z => z.Name.EqualsICIC("OutFromSU")))).ToList())
                {
                    var bins = binEnabled ? line.BinAllocations.Where(b => b.GetValue<string>("DistNumber").EqualsICIC(batch.GetValue<string>("DistNumber"))).ToList() : new List<SubBusinessItemContainer>();
                    // A single null stands in for "no bin", so a batch with no matching
                    // allocations still yields one entry, built from the batch itself.
                    if (bins.Count == 0) bins.Add(null);
                    foreach (var bin in bins)
                    {
                        // For example, batch X with bin allocations of 3 and 2 gives two entries
                        // with quantities 3 and 2. Without bins it gives one entry with the
                        // batch's own quantity.
                        var source = bin ?? batch;
                        var container = new SubBusinessItemContainer();
                        container.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = batch["DistNumber"] });
                        container.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = source.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")) ? source["SelectedQty"] : source["Quantity"] });
                        container.Properties.Add(new BusinessProperty { Name = "Quantity", Value = source.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")) ? source["SelectedQty"] : source["Quantity"] });
                        if (source.Properties.Exists(k => k.Name.EqualsICIC("QuantityBaseUnits")))
                            container.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = source["QuantityBaseUnits"] });
                        // -1 marks an entry with no bin. SerialAbsEntry is always -1 for batch
                        // entries.
                        container.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = bin == null ? -1 : bin["BinAbsEntry"] });
                        container.Properties.Add(new BusinessProperty { Name = "SerialAbsEntry", Value = -1 });
                        container.Properties.Add(new BusinessProperty { Name = "Location", Value = bin == null ? string.Empty : bin["BinCode"] });
                        // The counter runs across all batches and bins within this call only.
                        container.Properties.Add(new BusinessProperty { Name = "LineId", Value = lineId++ });
                        container.UserFields.AddRange(line.UserFields);
                        storageInfo.Properties.Add(container);
                    }
                }
                return storageInfo;
            }

            #endregion Classes
        }
    }
}
