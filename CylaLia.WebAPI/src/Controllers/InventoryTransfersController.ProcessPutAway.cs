/*
 * Records one scanned put-away entry in a cached inventory-transfer business object and returns a
 * thinned copy of it. The posted placeholder holds the cached object first and the scanned item
 * second. If the scanned item's header is not marked Completed, only the item and destination
 * warehouse are stored. Otherwise the scan is booked onto the matching put-away line as sublines
 * and, when the destination uses bins, bin allocations, depending on the scan type: plain
 * quantity, batch, or semicolon-separated serials. License plates and unknown items are booked as
 * one unit through SetPutLocationForSU. Both exits write the object back with UpdateBO and return
 * the result of ThinnerBO.
 */
using CylaLia.WebAPI.Managers;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.Managers;
using System;
using System.Linq;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Web.Http;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {
        private BusinessItem ProcessPutAway([System.Web.Http.FromBody] BusinessItemPlaceholder items, string itemCode, WMS.API.BOCache.IBOCacheService boCacheService, [System.Web.Http.FromUri] string type = "")
        {
            // The placeholder must carry at least two items: index 0 is the cached transfer object
            // and index 1 is the scanned item whose header drives every decision below.
            var boItem = items.BusinessItems[0];
            var tiItem = items.BusinessItems[1];
            var wmsconnection = Request.GetWMSConnection();
            // Stays -1 unless the bin branch below runs, and is passed in that state to
            // UpdatePutAwaySelectedBinAbs.
            var toBinAbs = -1;
            var putAwaySelectedBinAbs = string.Empty;
            var putAwaySelectedBinAbsPlaceholder = (string)tiItem["PutAwaySelectedBinAbs"];
            // False for the default empty type, so the destination bin is copied only when the
            // caller asked for type "bin" and the scanned header has ToBinEnabled set.
            bool AllToWhsHeaderFieldForFromWhsCompleted =
             type.EqualsICIC("bin") &&
             tiItem.Header["ToBinEnabled"];
            if (AllToWhsHeaderFieldForFromWhsCompleted)
            {
                boItem["ToBinAbs"] = tiItem["ToBinAbs"];
                toBinAbs = tiItem["ToBinAbs"];
                boItem["ToWhsDisplay"] = wmsconnection.BinCode((int)boItem["ToBinAbs"]);
            }
            // An incomplete scan only stores the item code and destination warehouse, then returns
            // early, so no quantities, sublines or selected bin are touched on that path.
            var isComplete = (bool)tiItem.Header["Completed"];
            if (!isComplete)
            {
                boItem["ItemCode"] = itemCode;
                boItem["ToWhsCode"] = tiItem["ToWhsCode"];
                boCacheService.UpdateBO(boItem);
                boItem = boCacheService.ThinnerBO(boItem);
                return boItem;
            }
            // The query is deferred and runs in the foreach at the end, where each UDF name found
            // on the PutAwayItem child definition is copied from the scanned header onto the line.
            var udfs = boItem.BusinessObject.Childs.FirstOrDefault(c => c.Name.Equals("PutAwayItem", StringComparison.InvariantCultureIgnoreCase))
                                                  .Properties.Where(pi => pi.IsUdf)
                                                  .Select(pi => pi.Name);

            boItem.Header["ItemCode"] = "";
            // A line matches only when both the item code (case-insensitive) and WMSLineNum agree,
            // so the same item on two transfer lines is kept apart; priorityLine is looked up in
            // Childs[0] with the same keys.
            var line = boItem.Childs[1].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(tiItem.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase) &&
                                                                        p.Properties["WMSLineNum"] == tiItem.Header["WMSLineNum"]
                                                                 );
            var priorityLine = boItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(tiItem.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase) &&
                                                     p.Properties["WMSLineNum"] == tiItem.Header["WMSLineNum"]
                                                     );
            if (line != null)
            {
                double putQuantity = line.Properties["PutQuantity"];
                double putQuantityBaseUnits = line.Properties["PutQuantityBaseUnits"];
                // A missing NumPerMsr falls back to 1, so base units then equal the entered
                // quantity.
                double numPerMsr = !line.Properties.Exists(k => k.Name.EqualsICIC("NumPerMsr")) ? 1 : line.Properties["NumPerMsr"];

                var fromBin = (bool)tiItem.Header["FromBinEnabled"];
                var toBin = (bool)tiItem.Header["ToBinEnabled"];

                bool isSUItem = line.Properties.Exists(k => k.Name.EqualsICIC("ItemType")) && line.GetValue<string>("ItemType").EqualsICIC("SU");
                string binCode = string.Empty;
                bool setBinCode = false;
                if (isSUItem)
                {
                    // For SU items, earlier sublines and bin allocations are dropped first, so the
                    // entries added below are the only ones on the line.
                    line.BinAllocations.Clear();
                    line.SubLines.Clear();
                }
                // Computed before the branches and written to the object at the end; if no line
                // matched, the object's PutAwaySelectedBinAbs is set to an empty string instead.
                putAwaySelectedBinAbs = UpdatePutAwaySelectedBinAbs(boItem.Childs[1].Properties, boItem.LicensePlates, putAwaySelectedBinAbsPlaceholder, toBinAbs);
                //If is a license plate or not a known item
                if (wmsconnection.IsLicensePlate(tiItem.Header.GetValue<string>("ItemCode")) || !wmsconnection.ItemExists(tiItem.Header.GetValue<string>("ItemCode")))
                {
                    // Stays 0 when the destination has no bins, and that 0 is what
                    // SetPutLocationForSU receives.
                    int binAbsEntry = 0;
                    if (toBin)
                    {
                        binAbsEntry = tiItem.Header.GetValue<int>("ToBinAbs");
                        binCode = wmsconnection.BinCode(binAbsEntry);
                        setBinCode = true;
                    }
                    SetPutLocationForSU(boItem, tiItem["ItemCode"], tiItem["ToWhsCode"], toBin, binAbsEntry, binCode, Translator);
                    // Assigned, not added: a license plate or unknown item always leaves the line
                    // at exactly one put unit.
                    putQuantity = 1;
                    putQuantityBaseUnits = 1;
                }
                else
                {
                    if (tiItem.Header["Type"].ToString().Equals("None", StringComparison.InvariantCultureIgnoreCase))
                    {
                        double qty = tiItem.Header["Quantity"];
                        // Base units are rounded to the configured precision with midpoint away
                        // from zero, e.g. qty 3 with NumPerMsr 0.3333 gives 0.9999, which becomes
                        // 1.00 at a precision of 2.
                        double qtyBase = Math.Round(qty * numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        putQuantity += qty;
                        putQuantityBaseUnits += qtyBase;
                        var newContainer = new SubBusinessItemContainer()
                        {
                            ["DistNumber"] = "",
                            ["Quantity"] = qty,
                            ["QuantityBaseUnits"] = qtyBase,
                            ["QuantityCatchWeight"] = (double)tiItem.Header["QuantityCatchWeight"],
                        };
                        line.SubLines.Add(newContainer);
                        // LineId is the new subline's position in SubLines, so the first scan on
                        // an empty line gets 0.
                        int index = line.SubLines.Count - 1;
                        newContainer["LineId"] = index;
                        if (toBin)
                        {
                            line.BinAllocations.Add(new SubBusinessItemContainer()
                            {
                                ["BinAbsEntry"] = tiItem.Header["ToBinAbs"],
                                ["Quantity"] = qty,
                                ["QuantityBaseUnits"] = qtyBase,
                                ["BinAction"] = "to"
                            });
                        }
                    }
                    //Batch number in the scanned barcode
                    else if (tiItem.Header["Type"].ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        double qty = tiItem.Header["Quantity"];
                        double qtyBase = Math.Round(qty * numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        putQuantity += qty;
                        putQuantityBaseUnits += qtyBase;
                        var batch = (string)tiItem.Header["DistNumber"];
                        var newContainer = new SubBusinessItemContainer()
                        {
                            ["DistNumber"] = batch,
                            ["Quantity"] = qty,
                            ["QuantityBaseUnits"] = qtyBase,
                            ["QuantityCatchWeight"] = (double)tiItem.Header["QuantityCatchWeight"],
                        };
                        line.SubLines.Add(newContainer);

                        if (priorityLine != null)
                        {
                            // Serial numbers are carried over only from a priority-line subline
                            // whose batch matches case-insensitively and that has at least one
                            // serial; the Clone() result is attached, not the priority line's
                            // collection itself.
                            var rowInBoItem = priorityLine.SubLines.Where(x => x["DistNumber"].ToString().Equals(batch, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            if (rowInBoItem != null && rowInBoItem.SerialNumbers != null && rowInBoItem.SerialNumbers.Count > 0)
                            {
                                SubBusinessItemContainers serialNumbers = rowInBoItem.SerialNumbers.Clone() as SubBusinessItemContainers;
                                newContainer.SerialNumbers = serialNumbers;
                            }
                        }
                        // The bin allocation gets the same LineId so it can be paired with this
                        // batch subline.
                        int index = line.SubLines.Count - 1;
                        newContainer["LineId"] = index;
                        if (toBin)
                        {
                            line.BinAllocations.Add(new SubBusinessItemContainer()
                            {
                                ["BinAbsEntry"] = tiItem.Header["ToBinAbs"],
                                ["Quantity"] = qty,
                                ["QuantityBaseUnits"] = qtyBase,
                                ["BinAction"] = "to",
                                ["LineId"] = index
                            });
                        }
                    }
                    //Serial number in the scanned barcode
                    else if (tiItem.Header["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Each segment becomes its own subline; "A1;A2" adds two sublines and
                        // raises PutQuantity by 2, and a trailing semicolon yields an empty
                        // segment that still counts as one unit.
                        var serials = tiItem.GetValue<string>("DistNumber").Split(';');
                        foreach (var serial in serials)
                        {
                            // Each serial counts as one unit, so PutQuantity and
                            // PutQuantityBaseUnits both grow by one, matching the sublines'
                            // QuantityBaseUnits of 1.
                            putQuantity++;
                            putQuantityBaseUnits++;
                            var newContainer = new SubBusinessItemContainer()
                            {
                                ["SerialNumber"] = serial,
                                ["LineId"] = line.SubLines.Count,
                                ["Quantity"] = 1d,
                                ["QuantityBaseUnits"] = 1d,
                            };

                            DistNumberAbs distNumberAbs = EmptySerialManager.Manager.GetDistNuberAbsEntryAndSerial(serial);
                            // A positive AbsEntry from EmptySerialManager wins; otherwise the
                            // connection supplies one only when the itemCode parameter's serials
                            // are managed on release only, and in any other case the subline has
                            // no AbsEntry.
                            if (distNumberAbs.AbsEntry > 0)
                            {
                                newContainer["AbsEntry"] = distNumberAbs.AbsEntry;
                            }
                            else if (wmsconnection.GetManageSerialMethodOnReleaseOnly(itemCode))
                            {
                                newContainer["AbsEntry"] = wmsconnection.GetAbsEntryForItemSerialNumber(itemCode, serial);
                            }

                            line.SubLines.Add(newContainer);
                            if (toBin)
                            {
                                line.BinAllocations.Add(new SubBusinessItemContainer()
                                {
                                    ["BinAbsEntry"] = tiItem.Header["ToBinAbs"],
                                    ["Quantity"] = 1d,
                                    ["QuantityBaseUnits"] = 1d,
                                    ["LineId"] = line.SubLines.Count - 1,
                                    ["BinAction"] = "to"
                                });
                            }
                        }
                    }
                }
                // The priority line receives the destination warehouse as well, keeping both child
                // collections consistent for this item.
                if (priorityLine != null)
                    priorityLine["ToWhsCode"] = tiItem.Header["ToWhsCode"];
                line.Properties["WhsCode"] = tiItem.Header["ToWhsCode"];
                line.Properties["PutQuantity"] = putQuantity;
                line.Properties["PutQuantityBaseUnits"] = putQuantityBaseUnits;
                // Shows progress as put/total, e.g. "4/10" after putting 4 of 10, formatted with
                // the configured quantity number format.
                line["DisplayQty"] = string.Format("{0}/{1}",
                      line["PutQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo),
                      line["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
                // Only the license-plate or unknown-item path with a bin destination sets
                // setBinCode, so other paths leave DisplayField4 unchanged.
                if (setBinCode)
                    line["DisplayField4"] = $"{binCode} {line["UoM"]}";
                // Completion needs PutQuantity and Quantity to match at the configured quantity
                // precision, so a put total that overshoots never sets Completed.
                if (Math.Round(putQuantity, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero) == Math.Round(line.Properties.GetValue<double>("Quantity"), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero))
                    line["Completed"] = "1";
                foreach (var udf in udfs)
                    line.Properties[udf] = tiItem.Header[udf];
            }

            boItem["PutAwaySelectedBinAbs"] = putAwaySelectedBinAbs;
            // The full object is saved to the cache before being thinned, so the cache keeps every
            // line while the caller gets the reduced form.
            boCacheService.UpdateBO(boItem);
            boItem = boCacheService.ThinnerBO(boItem);
            return boItem;
        }
    }
}
