/*
 * Collects storage-unit entries for one item code from a business item's license plates and
 * appends them to a shared child collection. Each matching plate line with a nonzero quantity is
 * turned into batch, serial or plain storage info, depending on its manage type. Each new entry is
 * tagged with the plate's SUCode and location text. Finally every entry in the collection is
 * renumbered.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class InventoryTransfer
        {
            public void AddSUStorageInfoForItem(BusinessItem value, string itemCode, string whsCode, SubBusinessItem childsToAdd, WMSConnection conn, bool fromWhsBinEnabled)
            {
                // With no plates there is nothing to add, and existing LineIds are left as they
                // are.
                if (value.LicensePlates.Count == 0) return;
                var su = new CylaLia.Base.SU.SUTools();
                var val = new BusinessItem();
                val.LicensePlates.AddRange(value.LicensePlates);
                List<LicensePlate> plates = null;
                // Keeps only plates where some child property's ItemCode matches itemCode through
                // EqualsICIC.
                var licencePlates = DocumentsTools.IterateActionOverItemsLicencePlates(val, plates, kk => kk.Childs.Any(z => z.Properties.Any(p => p.GetValue<string>("ItemCode").EqualsICIC(itemCode)))).ToList();
                licencePlates.ForEach(lp =>
                {
                    // Only the first child of each plate is scanned. SelectedQty decides when that
                    // property exists; otherwise Quantity is used, so zero-quantity lines are
                    // skipped.
                    foreach (var line in ((IEnumerable<SubBusinessItemContainer>)lp.Childs[0].Properties).Where(k => k["ItemCode"] == itemCode && (k.Properties.Exists(z => z.Name.EqualsICIC("SelectedQty")) ? k["SelectedQty"] != 0f : k["Quantity"] != 0f)))
                    {
                        SubBusinessItem newStorageInfo = null;
                        var m = line.GetValue<string>("ManageType");
                        // An unlisted ManageType leaves newStorageInfo null, and the line adds
                        // nothing.
                        switch (m)
                        {
                            case "B":
                            case "BN":
                                newStorageInfo = Manager.AddStorageInfoForBatch(conn, line, fromWhsBinEnabled, true);
                                break;
                            case "S":
                            case "SN":
                                newStorageInfo = Manager.AddStorageInfoForSerial(conn, line, fromWhsBinEnabled, true);
                                break;
                            case "N":
                            case "None":
                                newStorageInfo = Manager.AddStorageInfoForNonItem(conn, line, fromWhsBinEnabled, true);
                                break;
                        }
                        if (newStorageInfo != null)
                        {
                            newStorageInfo.Properties.ForEach(k =>
                            {
                                k["SUCode"] = lp["SUCode"];
                                // Example: Location "A1" and SUCode "X" give "A1 In SU:X". "From"
                                // is used only when the plate has InDB set and the line's first
                                // sub-line has an OutFromSU property.
                                k["Location"] += string.Format(" {0} SU:{1}", (lp.GetValue<bool>("InDB", false) && line.SubLines.Count > 0 && line.SubLines.FirstOrDefault().Properties.Exists(v => v.Name.EqualsICIC("OutFromSU"))) ? "From" : "In", lp["SUCode"]);
                            });
                            childsToAdd.Properties.AddRange(newStorageInfo.Properties);
                        }
                    }
                });
                var lineId = 0;
                // Numbers every entry from 0, including entries that were in childsToAdd before
                // this call.
                childsToAdd.Properties.ForEach(k => { k.Properties["LineId"] = lineId++; });
            }
        }
    }
}
