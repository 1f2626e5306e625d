/*
 * Handles barcode scans during stock counting. Each raw scan is decoded into item, batch, quantity
 * and location values, those values are written onto the business item the client sent, and the
 * code then decides which form opens next. ScannerAddItem finds the item for an add-item step,
 * rejects catch weight items in the ADDITEMTOSU workflow, and opens item details. Scanner finds
 * the item from its code, its batch or the raw text. It then takes the warehouse and bin from the
 * scan, from a single matching count line or from the header, and either opens item details (plain
 * or within an SU) or asks for a location. When no item is found, it sets the location or opens an
 * SU instead.
 */
#region Using
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Barcode.Decoder;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.Extensions.ItemsExtensions;

using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
#endregion
namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController : BaseController
    {
        [HttpPut]
        [Route("api/stockcountingwms/ScannerAddItem")]
        [SupportedScanningSegments("ItemCode", "Quantity")]
        public HttpResponseMessage ScannerAddItem(ScannerPlaceholder scannerData)
        {
            // The decoder is chosen per request from the scan data and the connection's token and
            // database type. Parse has to run before any Get call can read decoded segments.
            var objectFromSegmentDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            objectFromSegmentDecoder.Parse(new string(scannerData.ScannerData.RawData));
            var businessItem = scannerData.BusinessItem;
            // Quantity is overwritten from the scan even when the client already supplied an item
            // code.
            businessItem["Quantity"] = objectFromSegmentDecoder.GetQuantity();
            var SUBatch = "";
            var itemCode = $"{businessItem["ItemCode"]}";
            // The barcode is searched for an item only when the client sent no item code. With an
            // item code present, every lookup is skipped and DistNumber is left as it came.
            if (string.IsNullOrEmpty(itemCode))
            {
                // The chained assignment keeps the batch in SUBatch so the fallbacks below can
                // test whether the scan had a batch segment.
                businessItem["DistNumber"] = SUBatch = objectFromSegmentDecoder.GetBatch();
                itemCode = objectFromSegmentDecoder.GetItemCodeIdentifier();
                itemCode = Connection.GetItemCode(itemCode);
                if (string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(SUBatch)) itemCode = Connection.GetItemCode(SUBatch);
                // Example: a scan with neither an item identifier nor a batch segment reaches this
                // branch. The whole raw string is tried as an item code, and it is stored as
                // DistNumber only when it is a known batch number; otherwise DistNumber becomes an
                // empty string.
                if (string.IsNullOrEmpty(itemCode) && string.IsNullOrEmpty(SUBatch))
                {
                    itemCode = Connection.GetItemCode(objectFromSegmentDecoder.RawData);
                    businessItem["DistNumber"] = Connection.IsBatchNumber(objectFromSegmentDecoder.RawData) ? objectFromSegmentDecoder.RawData : "";
                }
                // When every lookup fails, this method throws instead of returning an error
                // response.
                if (string.IsNullOrEmpty(itemCode))
                    throw new Exception(Translator.Translate(@"Invalid barcode"));
            }
            var isCatchWeightItem = Connection.IsCatchWeightItem(itemCode);
            var isAddUnlisted = false;
            // Only the workflow id ADDITEMTOSU counts as adding an unlisted item; any other value,
            // including an empty one, gives false.
            switch ($"{businessItem["WorkflowID"]}")
            {
                case "ADDITEMTOSU":
                    isAddUnlisted = true; break;
                default: isAddUnlisted = false; break;
            }

            if (isCatchWeightItem && isAddUnlisted)
                throw new Exception(Translator.Translate($"Adding Catch Weight item to SU is forbidden - ({itemCode})"));

            // The document's Code is passed as the document entry, together with the item's
            // warehouse and bin entry as text.
            var docEntry = $"{businessItem["Code"]}";
            var whsCode = $"{businessItem["WhsCode"]}";
            var binCode = $"{(businessItem["BinAbsEntry"]).ToString()}";
            return OpenNewItemDetails(businessItem, docEntry, itemCode, whsCode, binCode);
        }

        // Finally - MOST complicated - Single item or within Warehouse or within SU
        [HttpPut]
        [Route("api/stockcountingwms/scanner")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "BinOrWhs", "Quantity", "SUCode", "SSCC")]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var objectFromSegmentDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var wasParsed = objectFromSegmentDecoder.Parse(new string(scannerData.ScannerData.RawData));
            var helperScanner = new HelperScanner(objectFromSegmentDecoder, Connection);
            // The warehouse and bin found in the scan are read later through the WhsCode and
            // BinCode keys, both when an item is found and when it is not.
            var selectedWhsBin = helperScanner.FindWhsCode(scannerValue);
            var checkAutomaticallyChooseBinForBatch = CustomConfiguration.ReadBoolValue("StockCountingCheckAutomaticallyChooseBinForBatch");

            var businessItem = scannerData.BusinessItem;

            // Current document:
            var itemCode = objectFromSegmentDecoder.GetItemCodeIdentifier();
            // The identifier decoded from the barcode is turned into the item code known to the
            // connection; an empty result means no match.
            itemCode = Connection.GetItemCode(itemCode);
            var stockCountingDoc = $"{businessItem["Code"]}";

            var whsCode = string.Empty;
            var binCode = string.Empty;
            var batchNumber = objectFromSegmentDecoder.GetBatch();
            // As in ScannerAddItem, quantity always comes from the scan.
            businessItem["Quantity"] = objectFromSegmentDecoder.GetQuantity();



            // if somebody scanned batch and ItemCode is empty, the item is looked up by the batch
            if (string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(batchNumber))
            {
                itemCode = Connection.GetItemCode(batchNumber);
                businessItem["DistNumber"] = batchNumber;
            }
            else if (!string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(batchNumber)) businessItem["DistNumber"] = batchNumber;
            else if (objectFromSegmentDecoder.HasValue(SupportedApplicationIdentifier.Batch))
            {
                // This branch is reached only when GetBatch returned nothing but the decoder still
                // reports a Batch application identifier. The lookup uses a connection taken from
                // the request, and the item code is replaced only when that lookup succeeds.
                var applicationIdentifierBatch = objectFromSegmentDecoder.GetValue(SupportedApplicationIdentifier.Batch);
                var item = Request.GetWMSConnection(true).GetItemCode(applicationIdentifierBatch);
                itemCode = !string.IsNullOrEmpty(item) ? item : itemCode;
                if (!string.IsNullOrEmpty(itemCode)) businessItem["DistNumber"] = applicationIdentifierBatch;
            }
            else if (string.IsNullOrEmpty(itemCode))
            {
                // Last resort when there is neither an item code nor a batch: the raw scan is
                // treated as an item code or a batch number.
                itemCode = Connection.GetItemCode(objectFromSegmentDecoder.RawData);
                businessItem["DistNumber"] = Connection.IsBatchNumber(objectFromSegmentDecoder.RawData) ? objectFromSegmentDecoder.RawData : "";
            }
            // SUCode is read only if the header defines such a property. Otherwise it is null, and
            // the scan is handled as outside any SU.
            var SUCode = ((BusinessItemBase)businessItem).Header.Exists(prp => prp.Name.Equals("SUCode")) ? $"{businessItem["SUCode"]}" : null;
            if (!string.IsNullOrEmpty(itemCode))
            {
                businessItem["ItemCode"] = itemCode;  // ---> New Item form to open
                // When the configuration flag is on, ScanWhs also runs against the raw scan string
                // before the location is chosen.
                if (checkAutomaticallyChooseBinForBatch) ScanWhs(businessItem, scannerData.ScannerData.RawDataString, objectFromSegmentDecoder);


                businessItem["ScanAction"] = true;
                // A warehouse found in the scan takes priority; when it is empty, the location is
                // looked for on the count document.
                whsCode = selectedWhsBin["WhsCode"];

                // if item is single on IC document -> take it's whsCode & Bin
                if (string.IsNullOrEmpty(whsCode))
                {
                    InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(stockCountingDoc, Connection);
                    // Only an item that appears exactly once on the count document lends its
                    // line's warehouse and bin. For example, an item on two lines gives a count of
                    // 2, and nothing is taken.
                    if (service.GetItemCount(itemCode) == 1)
                    {
                        StockCountingLine item = service.GetSingleItem(itemCode);
                        string headerWhsCode = ((BusinessItemBase)businessItem).Header["WhsCode"].ToString();
                        string headerBinAbsEntry = ((BusinessItemBase)businessItem).Header["BinAbsEntry"].ToString();
                        // The line's location is used when the header has neither a warehouse nor
                        // a bin entry, or when both match the line without regard to case.
                        if ((string.IsNullOrEmpty(headerWhsCode) && string.IsNullOrEmpty(headerBinAbsEntry))
                            || (headerWhsCode.EqualsICIC(item.Whs) && headerBinAbsEntry.EqualsICIC(item.BinAbs)))
                        {
                            whsCode = item.Whs;
                            binCode = item.BinAbs;
                        }
                    }
                }
                // Inside an SU, catch weight items come back as an error response rather than an
                // exception.
                if (!string.IsNullOrEmpty(itemCode) && Connection.IsCatchWeightItem(itemCode) && !string.IsNullOrEmpty(SUCode))
                    return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));
                else
                {
                    if (string.IsNullOrEmpty(SUCode))
                    {
                        if (string.IsNullOrEmpty(whsCode)) whsCode = ((BusinessItemBase)businessItem).Header["WhsCode"];
                        // With no warehouse from the scan, the single line or the header, the
                        // client is sent to the scannerwhs workflow to pick one.
                        if (string.IsNullOrEmpty(whsCode))
                            return Workflow(businessItem, "scannerwhs");
                        // For a bin-enabled warehouse that still has no bin, the scanned bin code
                        // is written to the header and then looked up for its AbsEntry.
                        if (Connection.BinEnabled(whsCode) && string.IsNullOrEmpty(binCode))
                        {
                            var selectedBinCode = selectedWhsBin["BinCode"];
                            ((BusinessItemBase)businessItem).Header["BinCode"] = selectedBinCode;
                            // Doubling single quotes keeps a bin code that contains an apostrophe
                            // inside the SQL text literal.
                            var escapedBinCode = selectedBinCode?.Replace("'", "''");
                            var selectedBinAbsEntry = Connection.ExecuteScalar<int>($"SELECT \"AbsEntry\" FROM \"OBIN\" WHERE \"BinCode\" = '{escapedBinCode}' ");
                            // A result of 0 means no bin was found. In that case the header's
                            // existing BinAbsEntry is used, and if that is also 0 the client is
                            // asked for a location.
                            if (selectedBinAbsEntry != 0)
                                ((BusinessItemBase)businessItem).Header["BinAbsEntry"] = selectedBinAbsEntry;
                            if (selectedBinAbsEntry == 0) selectedBinAbsEntry = ((BusinessItemBase)businessItem).Header["BinAbsEntry"];
                            if (selectedBinAbsEntry == 0)
                                return Workflow(businessItem, "scannerwhs");
                        }
                    }
                    else
                    {
                        // Inside an SU, the location always comes from the header; scanned and
                        // single-line values are ignored.
                        whsCode = ((BusinessItemBase)businessItem).Header["WhsCode"];
                        binCode = $"{((BusinessItemBase)businessItem).Header["BinAbsEntry"]}";
                    }
                    // If no bin has been chosen yet, the item's own BinAbsEntry is used.
                    if (string.IsNullOrEmpty(binCode)) binCode = businessItem["BinAbsEntry"].ToString();
                    if (string.IsNullOrEmpty(SUCode))
                        return OpenNewItemDetails(businessItem, stockCountingDoc, itemCode, whsCode, binCode);
                    else return OpenNewItemDetailsSU(businessItem, stockCountingDoc, SUCode, itemCode, whsCode, binCode, false);
                }
            }
            // if item is not recognized, trying to set WhsCode
            else
            {
                stockCountingDoc = $"{businessItem["Code"]}";
                whsCode = $"{((BusinessItemBase)businessItem).Header["WhsCode"]}";
                binCode = businessItem["BinAbsEntry"].ToString();
                // The scan is read again, this time as an SU code; true is passed here, while the
                // item path passes false to OpenNewItemDetailsSU.
                var newSUCode = GetSUCodeFromScanner(scannerValue, true, objectFromSegmentDecoder);
                // An SU opens only when the document is already in an SU and the scan held another
                // SU code.
                if (!string.IsNullOrEmpty(SUCode) && !string.IsNullOrEmpty(newSUCode))
                {
                    return OpenNewItemDetailsSU(businessItem, stockCountingDoc, SUCode, newSUCode, whsCode, binCode, true);
                }
                var wmsScanned = selectedWhsBin["WhsCode"];
                var binScanned = selectedWhsBin["BinCode"];

                // A scanned bin-enabled warehouse needs a scanned bin as well. Without one, the
                // code falls through to the error below.
                if (!string.IsNullOrEmpty(wmsScanned))
                {
                    if (Connection.BinEnabled(wmsScanned))
                    {
                        if (!string.IsNullOrEmpty(binScanned))
                        {
                            businessItem["WhsCode"] = wmsScanned;
                            // The scanned bin code is turned into its AbsEntry, and the updated
                            // item is returned as JSON with status OK.
                            businessItem["BinAbsEntry"] = Connection.BinAbsEntry(binScanned);
                            businessItem["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(wmsScanned, binScanned);
                            response.Content = new ObjectContent<BusinessItem>(businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                            return response;
                        }
                    }
                    else
                    {
                        businessItem["WhsCode"] = wmsScanned;
                        // For a warehouse without bins, BinAbsEntry is set to -1, and the area
                        // text shows only the warehouse code.
                        businessItem["BinAbsEntry"] = -1;
                        businessItem["AreaInfo"] = $"{wmsScanned}";
                        response.Content = new ObjectContent<BusinessItem>(businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                        return response;
                    }
                }
                // Reached when the scan held no item, no SU to open and no usable warehouse, or a
                // bin-enabled warehouse without a bin.
                return ResponseTools.GetErrorResponse("Invalid BarCode");
            }
        }
    }
}
