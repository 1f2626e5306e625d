/*
 * Builds or refreshes the put-away lines of a cached inventory transfer business item and returns
 * the item as JSON. The transfer lines in the first child drive the work. For each one, a matching
 * line in the second child (the put-away list) is created or updated, and its destination
 * warehouse, bin, put quantity and display texts are resolved through the WMS connection. The
 * header ToBinAbs is shared state: each line starts from its original value, but the
 * skip-selection configuration can overwrite it during the loop. After the loop, empty and
 * out-of-SU lines are dropped, the header display fields are set, and the full item is stored in
 * the cache before a thinned copy is serialized.
 */
using CylaLia.Core;
using CylaLia.Core.DI;
using CylaLia.WebAPI.Model.Services;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Core2.DI;
using System;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Web.Http;
using Newtonsoft.Json;
using NLog;
using CylaLia.WebAPI;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API;
using CylaLia.WMS.API.BOCache;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.SAP;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        private HttpResponseMessage DoPutAway([FromBody] BusinessItem item, IBOCacheService boCacheService, bool skip = false)
        {
            var wmsConnection = this.Request.GetWMSConnection();
            // When skip is set and either selection screen is flagged, the method answers 204
            // without changing the item or the cache.
            if (skip)
            {

                if (item.Header["ShowToBinSelection"] || item.Header["ShowDestinationWarehouses"])
                    return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            item.Header["ShowToBinSelection"] = false;
            var warehouseOnItem = (string)item.Header["ToWhsCode"];
            var toBinAbs = item.GetValue<int>("ToBinAbs");
            var headerToBinAbs = toBinAbs;
            SubBusinessItem putAwayItems = null;
            if (item.Childs.Count == 2)
                putAwayItems = item.Childs[1];
            else
            {
                putAwayItems = new SubBusinessItem()
                {
                    Id = "PutAwayItems"
                };
                item.Childs.Add(putAwayItems);
            }
            CleanPutAwayNonExistingSU(item);

            // Skips lines that have ItemType "SU" and also carry an SUOutFromSU property. Every
            // other transfer line gets a put-away line.
            var items = item.Childs[0].Properties.Where(c => !(c.Properties.Exists(it => it.Name.EqualsICIC("ItemType")) && c["ItemType"] == "SU" &&
           c.Properties.Exists(suout => suout.Name.EqualsICIC("SUOutFromSU"))));

            foreach (var itm in items)
            {
                toBinAbs = headerToBinAbs;
                // The check also runs for a header bin of 0. For example, header bin 12 and a line
                // allocated from bin 12 aborts the whole request.
                if (toBinAbs >= 0 && itm.BinAllocations.Any(k => (int)k["BinAbsEntry"] == toBinAbs))
                {
                    throw new Exception(this.Translator.Translate("From and To Bin Location can not be the same."));
                }
                // Transfer and put-away lines are paired by WMSLineNum, so a line seen again is
                // refreshed instead of duplicated.
                var putAwayLine = putAwayItems.Properties.FirstOrDefault(it => it["WMSLineNum"] == itm["WMSLineNum"]);
                double putAwayDefaultQty = 0;
                // A new put-away line copies every property and bin allocation of the transfer line. Quantity and
                // QuantityBaseUnits are therefore refreshed only on existing lines, because new
                // ones already carry them.
                if (putAwayLine == null)
                {
                    putAwayLine = new SubBusinessItemContainer();
                    foreach (var prp in itm.Properties)
                    {
                        var newProperty = new BusinessProperty() { DataType = prp.DataType, Name = prp.Name, Required = prp.Required, Value = prp.Value };
                        putAwayLine.Properties.Add(newProperty);
                    }
                    putAwayLine.BinAllocations.AddRange(itm.BinAllocations.Select(bin => (SubBusinessItemContainer)bin.Clone()));
                    putAwayLine.Properties["ItemCode"] = putAwayLine.Properties.GetValue<string>("ItemCode").TrimStart();
                    putAwayLine.Properties["ItemName"] = putAwayLine.Properties.GetValue<string>("ItemName").TrimStart();
                    putAwayLine.Properties["Completed"] = "0";
                    putAwayItems.Properties.Add(putAwayLine);
                }
                else
                {
                    putAwayLine["Quantity"] = itm["Quantity"];
                    putAwayLine["QuantityBaseUnits"] = itm["QuantityBaseUnits"];
                }
                putAwayLine["DisplayField4"] = itm["UoM"];

                var itemCode = (string)putAwayLine["ItemCode"];
                var uom = (string)putAwayLine["UoM"];
                // A base-unit line is one whose UoM is "STU" and whose code is not known to the
                // connection as an item.
                var isBaseUnit = uom.EqualsICIC("STU") && (!wmsConnection.ItemExists(itemCode));
                warehouseOnItem = (string)item.Header["ToWhsCode"];
                if (isBaseUnit)
                {
                    // For base-unit lines the warehouse comes from the line's own ToWhsCode first.
                    // Otherwise it comes from the license plate whose SUCode equals the code, and
                    // that plate value is also written back onto the transfer line.
                    if (itm.Properties.Exists(k => k.Name.EqualsICIC("ToWhsCode")) && !string.IsNullOrEmpty((string)itm["ToWhsCode"]))
                    {
                        warehouseOnItem = (string)itm["ToWhsCode"];
                    }
                    else
                    {
                        var licensePlate = item.LicensePlates.FirstOrDefault(x => x["SUCode"].Equals(itemCode));
                        if (licensePlate != null)
                        {
                            var firstItemWithToWhsCode = licensePlate.Childs[0].Properties.Where(x => x["ItemType"].ToString().Equals("IT") &&
                                x.Properties.Exists(e => e.Name.EqualsICIC("ToWhsCode")) && !string.IsNullOrEmpty((string)x["ToWhsCode"])).FirstOrDefault();
                            // The plate's warehouse is used only if every line of the plate, not
                            // just the IT lines, has the same ToWhsCode as the first IT line that
                            // has one.
                            if (firstItemWithToWhsCode != null && licensePlate.Childs[0].Properties.All(k => k["ToWhsCode"] == firstItemWithToWhsCode["ToWhsCode"]))
                            {
                                warehouseOnItem = (string)firstItemWithToWhsCode["ToWhsCode"];
                                itm["ToWhsCode"] = firstItemWithToWhsCode["ToWhsCode"];
                            }
                        }
                    }
                }

                putAwayLine["ItemsOutOfSU"] = itm.Properties.Exists(k => k.Name.EqualsICIC("ItemsOutOfSU")) && itm["ItemsOutOfSU"];

                // Only license plates and base-unit lines with a known warehouse get a
                // destination. Other lines keep a default put quantity of 0.
                if (!string.IsNullOrEmpty(warehouseOnItem) && (wmsConnection.IsLicensePlate(itemCode) || isBaseUnit))
                {
                    bool isBinEnabled = wmsConnection.BinEnabled(warehouseOnItem);
                    if (isBinEnabled == false)
                    {
                        // Without bins the line counts as fully put away at once (default quantity
                        // 1).
                        putAwayDefaultQty = 1;
                    }
                    else
                    {
                        // With the configuration flag on and no header bin, the header ToBinAbs is
                        // filled from the first IT line of the matching plate that has a
                        // ToBinCode, or else from the warehouse default. Once it is positive,
                        // later lines skip this block. The local toBinAbs is unaffected and still
                        // starts from headerToBinAbs.
                        if (this.CustomConfiguration.ReadBoolValue("StockTransferSkipDestinationWhsAndBinSelection") && item["ToBinAbs"] <= 0)
                        {
                            int suToBinAbs = -1;
                            string toBinCode = string.Empty;
                            var licensePlate = item.LicensePlates.FirstOrDefault(x => x["SUCode"].Equals(itemCode));
                            if (licensePlate != null)
                            {
                                var itemInSU = licensePlate.Childs[0].Properties.Where(x => x["ItemType"].ToString().Equals("IT") &&
                                    x.Properties.Exists(e => e.Name.EqualsICIC("ToBinCode")) && !string.IsNullOrEmpty((string)x["ToBinCode"])).FirstOrDefault();
                                if (itemInSU != null)
                                {
                                    toBinCode = (string)itemInSU["ToBinCode"];
                                    suToBinAbs = wmsConnection.BinAbsEntry(toBinCode, "");
                                }
                            }
                            if (suToBinAbs > 0)
                            {
                                item["ToBinAbs"] = suToBinAbs;
                            }
                            else
                            {
                                item["ToBinAbs"] = wmsConnection.DefaultBinAbsForWarehouse(warehouseOnItem);
                            }
                        }
                        // A base-unit line's own ToBinAbs is used only when the header supplied
                        // none.
                        if (isBaseUnit && toBinAbs <= 0 && itm.Properties.Exists(k => k.Name.EqualsICIC("ToBinAbs")) && itm.Properties.GetValue<int>("ToBinAbs") > 0)
                            toBinAbs = (int)itm["ToBinAbs"];

                        if (toBinAbs > 0)
                        {
                            putAwayLine["ToWhsCode"] = warehouseOnItem;
                            putAwayLine["ToBinAbs"] = toBinAbs;
                            putAwayLine["ToBinCode"] = wmsConnection.BinCode(toBinAbs);
                            putAwayDefaultQty = 1;
                            // Pushes the chosen warehouse and bin to the matching storage unit, so
                            // its contents share the destination.
                            SetPutLocationForSU(item, itemCode, warehouseOnItem, isBinEnabled, Convert.ToInt32(putAwayLine["ToBinAbs"]), putAwayLine["ToBinCode"], this.Translator);
                            putAwayLine["DisplayField4"] = $"{putAwayLine["ToBinCode"]} {putAwayLine["UoM"]}";
                        }
                    }
                }

                // Put quantity is the default plus the quantities of the sub-lines. For example, a
                // default of 1 with sub-lines of 2 and 3 gives 6.
                putAwayLine["PutQuantity"] = putAwayDefaultQty + putAwayLine.SubLines.Sum(prp => (double)prp.Properties["Quantity"]);
                putAwayLine["PutQuantityBaseUnits"] = putAwayDefaultQty + putAwayLine.SubLines.Sum(prp => (double)prp.Properties["QuantityBaseUnits"]);

                // The line's own ToWhsCode wins over the header warehouse. Either way WhsCode is
                // cleared to "" unless the warehouse is enabled for the item, the code is a
                // license plate, or the line is base-unit.
                if (itm.Properties.Count(pr => pr.Name.Equals("ToWhsCode", StringComparison.InvariantCultureIgnoreCase)) > 0 && !string.IsNullOrEmpty(itm.Properties.GetValue<string>("ToWhsCode")))
                {
                    var itemToWhsCode = itm.Properties.GetValue<string>("ToWhsCode");
                    if (wmsConnection.IsWarehouseEnabledForItem(itemToWhsCode, itemCode) || wmsConnection.IsLicensePlate(itemCode) || isBaseUnit)
                        putAwayLine["WhsCode"] = itemToWhsCode;
                    else
                        putAwayLine["WhsCode"] = "";
                }
                else
                {
                    if ((wmsConnection.IsWarehouseEnabledForItem(warehouseOnItem, itemCode) || wmsConnection.IsLicensePlate(itemCode) || isBaseUnit))
                        putAwayLine["WhsCode"] = warehouseOnItem;
                    else
                        putAwayLine["WhsCode"] = "";
                }
                // Shows "put/total" in the SAP quantity format. For example, a resolved license
                // plate of quantity 1 shows "1/1".
                putAwayLine["DisplayQty"] = string.Format("{0}/{1}", putAwayLine["PutQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), putAwayLine["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
            }
            // Drops put-away lines whose Quantity is 0 or that are flagged ItemsOutOfSU, including
            // lines kept from earlier calls.
            putAwayItems.Properties.RemoveAll(prp => prp.Properties.GetValue<double>("Quantity") == 0 || prp.Properties.GetValue<bool>("ItemsOutOfSU"));

            // warehouseOnItem holds the value from the last processed line, or the header value if
            // no line was processed. The header bin shown here may have been set by the
            // skip-selection block.
            int putItemAbs = (int)item["ToBinAbs"];
            if (!string.IsNullOrEmpty(warehouseOnItem) && wmsConnection.BinEnabled(warehouseOnItem) && putItemAbs > 0)
                item["ToWhsDisplay"] = wmsConnection.BinCode(putItemAbs);
            else
            {
                // Falls back to the ToBinCode of the first transfer line with a non-zero Quantity.
                // If that is empty, ToWhsDisplay is left unchanged.
                var itemPutAwayBin = item.Childs.FirstOrDefault()
                 .Properties.FirstOrDefault(k => (double)k["Quantity"] != 0.0)?.GetValue<string>("ToBinCode", string.Empty);
                if (!string.IsNullOrEmpty(itemPutAwayBin))
                    item["ToWhsDisplay"] = itemPutAwayBin;
            }

            string itemPutAwayBinAbs = (string)item["PutAwaySelectedBinAbs"];
            // Childs[1] is the put-away list prepared above. The previous selection and the header
            // bin are merged into a new selection string.
            string selectedPutAwayBinAbs = UpdatePutAwaySelectedBinAbs(item.Childs[1].Properties, item.LicensePlates, itemPutAwayBinAbs, putItemAbs);
            item["PutAwaySelectedBinAbs"] = selectedPutAwayBinAbs;

            // The cache keeps the full item, while the response carries only the thinned copy.
            boCacheService.UpdateBO(item);
            item = boCacheService.ThinnerBO(item);
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StringContent(JsonConvert.SerializeObject(item));
            return result;
        }
    }
}
