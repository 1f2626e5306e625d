/*
 * PutAwayAll takes a business document from the cache service and walks the lines of its first
 * child collection. For each line it finds the matching bin-info line in the second collection,
 * works out a destination warehouse and bin, and rewrites that line's quantities, sublines, serial
 * numbers and bin allocations. A line that fails a check is skipped and left as it was. The
 * document is then stored back in the cache, and a thinned copy is returned as JSON. qtyScan reads
 * a quantity from a scanned barcode, falls back to a typed value, and writes it onto the posted
 * item.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.BOCache;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut]
        [Route("api/inventorytransfers/putawayall")]
        public HttpResponseMessage PutAwayAll([FromBody] BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connectionContext = this.Request.GetWMSConnection(true);
            var cacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            // value is replaced by the result of GetCachedBO. Every edit below goes to that
            // object, which UpdateBO stores after the loop.
            value = cacheService.GetCachedBO(value);
            // The selected put-away bin value is read once here, passed through each processed
            // line, and written back after the loop.
            string selectedPutAwayBinAbs = value["PutAwaySelectedBinAbs"];
            // The loop is driven by an index, so every skip path must increment i before continue.
            // Otherwise the same line would be checked forever.
            var i = 0;
            // Loop Through Lines and process
            while (i < value.Childs[0].Properties.Count)
            {
                SubBusinessItemContainer item = value.Childs[0].Properties[i];
               
                #region Put Away Assigned

                string itemCode = item["ItemCode"].ToString();
                string uomCode = item["UoM"].ToString();
                // Item codes recognised as license plates are skipped and get no put-away.
                if (connectionContext.IsLicensePlate(itemCode))
                {
                    i++; continue;
                }
                double qty = item["Quantity"];
                double qtyBaseUnit = item["QuantityBaseUnits"];

                // The comparison is exact, so only a quantity of exactly zero skips the line.
                if (qty == 0)
                { 
                    i++; continue;
                }

                int WMSLineNum = item.GetValue<int>("WMSLineNum") ;
                
                // Find Matching Bin Infor Line
                SubBusinessItemContainer binInfoLine = value.Childs[1].Properties.FirstOrDefault(ln => ln.GetValue<int>("WMSLineNum") == WMSLineNum);
                // Lines are paired across the two collections by WMSLineNum, and the first match
                // is used. A line with no matching bin-info line is skipped.
                if (binInfoLine == null)
                {
                    i++; continue;
                }
                // Check whether Destination Lines match total qty
                if (binInfoLine.BinAllocations.ToList().SelectMany(k => k.Properties).ToList()
                        .Where(p => p.Name.EqualsICIC("Quantity")).ToList().Select(g => (double)g.Value).Sum() != qty)
                {
                    // This skip is reached when the Quantity values in the bin-info line's
                    // allocations do not sum exactly to qty. For example, qty 10 against
                    // allocations of 4 and 5 gives 9, so the line is left unchanged.
                    i++;
                    continue;
                }

                // A ManageType of "N" keeps the line out of the subline branch below.
                string managementType = item.GetValue<string>("ManageType");

                // WhsCode on the bin-info line overrides ToWhsCode when present, even if it is
                // empty. The document's ToWhsCode fills in only when both leave the code empty.
                string destinationWhsCode = "";
                if (binInfoLine.Properties.Count(prop => prop.Name.Equals("ToWhsCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    destinationWhsCode = binInfoLine["ToWhsCode"];
                if (binInfoLine.Properties.Count(prop => prop.Name.Equals("WhsCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    destinationWhsCode = binInfoLine["WhsCode"];

                if (String.IsNullOrEmpty(destinationWhsCode))
                    destinationWhsCode = value["ToWhsCode"];

                // Lines whose item is not enabled for the destination warehouse are skipped.
                if (!connectionContext.IsWarehouseEnabledForItem(destinationWhsCode, itemCode))
                {
                    i++;
                    continue;
                }
                // Lookup Destination Bin
                int destinationBin = 0;
                // The bin is resolved in this order: a ToBinCode user field, then a ToBinCode
                // property, then the header's ToBinAbs. A blank user field falls straight back to
                // the header. Codes are turned into bin AbsEntry values within the destination
                // warehouse.
                if (item.UserFields.Exists(pr => pr.Name.Equals("ToBinCode", StringComparison.InvariantCultureIgnoreCase)))
                {
                    string toBinText = item.UserFields["ToBinCode"];
                    if (!string.IsNullOrEmpty(toBinText))
                        destinationBin = connectionContext.BinAbsEntry(toBinText, destinationWhsCode);
                    else
                        destinationBin = value.Header.GetValue<int>("ToBinAbs");
                }
                else if (!string.IsNullOrEmpty(item.GetValue("ToBinCode", "")))
                {
                    string toBinCode = item["ToBinCode"];
                    destinationBin = connectionContext.BinAbsEntry(toBinCode, destinationWhsCode);
                }
                else
                    destinationBin = value.Header.GetValue<int>("ToBinAbs");
                // For Allow default bin
                if (this.CustomConfiguration.ReadBoolValue("StockTransferSkipDestinationWhsAndBinSelection"))
                {
                    // When this setting is on, a missing bin (0 or less) is replaced by the
                    // warehouse's default bin.
                    if (destinationBin <= 0)
                    {
                        destinationBin = connectionContext.DefaultBinAbsForWarehouse(destinationWhsCode);
                    }
                }
                if (destinationBin > 0 && string.IsNullOrEmpty(destinationWhsCode))
                {
                    // The warehouse code is taken from the bin only when a bin is known but the
                    // warehouse code is still empty.
                    destinationWhsCode = connectionContext.WhsCodeFromBin(destinationBin);
                }
                // Update - If bin enabled, bin must have value
                if (!string.IsNullOrEmpty(destinationWhsCode))
                {
                    // In a bin-enabled warehouse, the line needs a positive bin that belongs to
                    // the same warehouse, compared case-insensitively. Otherwise it is skipped. If
                    // the warehouse code is still empty, this whole update block is bypassed, but
                    // the selected-bin update after it still runs.
                    if (connectionContext.BinEnabled(destinationWhsCode) && destinationBin <= 0)
                    {
                        i++; continue;
                    }
                    if (connectionContext.BinEnabled(destinationWhsCode) && destinationBin > 0 && !destinationWhsCode.Equals(connectionContext.WhsCodeFromBin(destinationBin), StringComparison.CurrentCultureIgnoreCase))
                    {
                        i++; continue;
                    }

                    // - Update line values
                    binInfoLine.Properties["PutQuantity"] = qty;
                    // DisplayQty combines the two values as "Quantity/PutQuantity" in the quantity
                    // number format, for example "10/10".
                    binInfoLine.Properties["PutQuantityBaseUnits"] = qtyBaseUnit;
                    binInfoLine["DisplayQty"] = $"{binInfoLine["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{binInfoLine["PutQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                    // => Update WhsCode
                    binInfoLine["WhsCode"] = destinationWhsCode;
                    // The item line records the same destination warehouse as its bin-info line.
                    item["ToWhsCode"] = destinationWhsCode;
                    // => Update SerialNumbers
                    binInfoLine.SerialNumbers.Clear();
                    // => Update SubLines
                    binInfoLine.SubLines.Clear();
                    // => Update Bin Allocations
                    binInfoLine.BinAllocations.Clear();

                    /* Sublines processing */
               
                    if (item.SubLines.Count > 0 && !(managementType.EqualsICIC("N")))
                    {
                        // For managed items, each subline is added to the bin-info line and
                        // renumbered with its index there: 0, 1, 2 and so on.
                        foreach (SubBusinessItemContainer subitem in item.SubLines)
                        {
                            binInfoLine.SubLines.Add(subitem);
                            subitem["LineId"] = binInfoLine.SubLines.Count - 1;
                            if (destinationBin > 0)  // -----------> If only any destination bin selected / matched -> if bin line was updated
                            {
                                // find proper binLine
                                SubBusinessItemContainer binLine = new SubBusinessItemContainer();
                                // SN / QTY
                                binLine["BinAbsEntry"] = destinationBin;
                                binLine["Quantity"] = subitem["Quantity"];
                                binLine["QuantityBaseUnits"] = subitem["QuantityBaseUnits"];
                                binLine["BinAction"] = "to";
                                // The allocation's LineId equals the index of the subline just
                                // added, which ties each allocation to its subline.
                                binLine["LineId"] = binInfoLine.SubLines.Count - 1;
                                // The bin code is queried from OBIN by AbsEntry once per subline,
                                // even though destinationBin is the same for all of them.
                                string binCode = connectionContext.ExecuteScalar<string>($"SELECT \"BinCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = N'{destinationBin}'");
                                binLine["BinCode"] = binCode;
                                //  <---------- Add reference to proper bin
                                binInfoLine.BinAllocations.Add(binLine);
                            }
                        }
                    }
                    else if (item.SerialNumbers.Count > 0)
                    {
                        // Each serial number gets its own allocation pointing at destinationBin,
                        // with LineId equal to the serial's index. No Quantity or BinAction is set
                        // in this branch.
                        foreach (SubBusinessItemContainer subitem in item.SerialNumbers)
                        {
                            binInfoLine.SerialNumbers.Add(subitem);
                            var binLine = new SubBusinessItemContainer();
                            binLine["BinAbsEntry"] = destinationBin;
                            binLine["LineId"] = binInfoLine.SerialNumbers.Count - 1;
                            binInfoLine.BinAllocations.Add(binLine);
                        }
                    }
                    else
                    {
                        // Items with neither sublines nor serial numbers get one "to" allocation
                        // for the whole quantity. They also get one subline carrying the same
                        // quantity, whose LineId is 0 because SubLines was cleared above.
                        var binLine = new SubBusinessItemContainer();
                        binLine["BinAbsEntry"] = destinationBin;
                        binLine["Quantity"] = qty;
                        binLine["QuantityBaseUnits"] = qtyBaseUnit;
                        binLine["BinAction"] = "to";

                        binInfoLine.BinAllocations.Add(binLine);

                        var sLine = new SubBusinessItemContainer();
                        sLine["Quantity"] = qty;
                        sLine["QuantityBaseUnits"] = qtyBaseUnit;
                        binInfoLine.SubLines.Add(sLine);
                        sLine["LineId"] = binInfoLine.SubLines.Count - 1;
                    }
                }
                // This runs for every line that passed the earlier skips, including lines whose
                // update block was bypassed. In that case destinationBin may be 0.
                selectedPutAwayBinAbs = UpdatePutAwaySelectedBinAbs(value.Childs[1].Properties, value.LicensePlates, selectedPutAwayBinAbs, destinationBin);
                

                #endregion

                i++;
            }
            // The accumulated selected-bin value is stored on the document before it is written
            // back to the cache. The response then carries the ThinnerBO result rather than the
            // full cached object.
            value["PutAwaySelectedBinAbs"] = selectedPutAwayBinAbs;
            cacheService.UpdateBO(value);
            value = cacheService.ThinnerBO(value);
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Adding QtyScan
        /// </summary>
        /// <param name="scannerData"></param>
        /// <param name="scannerValue"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/inventorytransfers/fromqtyscan")]
        public HttpResponseMessage qtyScan([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            BarcodeDecoder decoder = this.Decoder;
            BusinessItem item = scannerData.BusinessItem;
            // The raw scanner characters are joined into one string for the decoder, and any
            // quantity it recognises is read next.
            bool test = decoder.Parse(new string(scannerData.ScannerData.RawData));
            double qty = decoder.GetQuantity();

            // The typed scannerValue is used only when the barcode gave no quantity and no
            // identification keys at all. For example, a bare "5" entered by hand becomes 5.
            if (qty == 0 && decoder.RecognizedIdentificationKeys.Count == 0)
            {
                qty = NumberParser.ParseToDouble(scannerValue);
            }
            // A quantity of zero from both sources throws a translated exception instead of
            // writing zero to the item.
            if (qty == 0) throw new Exception(this.Translator.Translate("Scanned barcode does not contain quantiy"));
            item["Quantity"] = qty;
            response.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
