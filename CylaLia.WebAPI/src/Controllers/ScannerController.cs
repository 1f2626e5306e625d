/*
 * Turns raw scanner input into field updates on a business item sent with the request and returns
 * the updated item as JSON. The scan endpoints pick a barcode decoder per request through
 * BarcoderSelector, using the inherited Decoder and the connection's token and HANA flag, then
 * parse the raw string and copy the batch or quantity into the item. When the decoder recognizes
 * no identification keys, the raw text itself serves as a fallback batch or quantity. Quantity
 * scans can instead derive a default quantity from an item's unit-of-measure barcode, scaled by
 * NumPerMsr and capped by StockQuantity. CheckBin resolves a bin from an open license plate and
 * marks whether bin entry is shown.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class ScannerController : BaseController
    {
        [HttpGet]
        [Route("api/scanner/test", Name = "ScannerTest")]
        public string Test() => "Hello.";

        [HttpPut]
        [Route("api/scanner/scanbatchandqty", Name = "scanbatchandqty")]
        [SupportedScanningSegments("BatchNumber", "Quantity")]
        public HttpResponseMessage ScanBatch(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            Model.BusinessItem.BusinessItem businessItem = scannerData.BusinessItem;
            // A decoder is chosen for each request from the scanner data and connection, so
            // different requests may be parsed by different decoders.
            BarcodeDecoder barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            barcoder.Parse(scannerData.ScannerData.RawDataString);
            string batch = barcoder.GetBatch();
            double quantity = barcoder.GetQuantity();

            // Only a non-empty batch and a positive quantity overwrite the item, so otherwise the
            // values the client sent are kept.
            if (!string.IsNullOrEmpty(batch)) businessItem["DistNumber"] = batch;
            if (quantity > 0) businessItem["Quantity"] = quantity;

            // Fallback when no identification keys were recognized: the whole raw text becomes the
            // batch if the item has none. Only when a batch is already present is the raw text
            // tried as a number, so a raw "12" then gives Quantity 12.
            if (barcoder.RecognizedIdentificationKeys.Count == 0 && string.IsNullOrEmpty(businessItem["DistNumber"].ToString()))
                businessItem["DistNumber"] = barcoder.RawData;
            else if (barcoder.RecognizedIdentificationKeys.Count == 0 && businessItem["Quantity"] == 0)
                if (double.TryParse(barcoder.RawData, out quantity))
                    businessItem["Quantity"] = quantity;

            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(businessItem, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/scanner/ScanQty")]
        [SupportedScanningSegments("Quantity")]
        public HttpResponseMessage ScanQty(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var businessItem = scannerData.BusinessItem;
            // The transaction type is read up front because it decides at the end whether the
            // scanned quantity is added or replaces.
            var transactionType = Base.Tools.BusinessItemTools.GetTransactionWMS(businessItem);
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawDataString);

            double quantity = barcoder.GetQuantity();

            // A zero quantity means the barcode gave none, so the code is tried as an item or
            // unit-of-measure barcode.
            if (quantity == 0)
            {
                var itemCode = barcoder.GetItemCodeIdentifier();
                // The decoded item code is used only if it resolves to an item; otherwise the raw
                // data is tried as the code.
                if (string.IsNullOrEmpty(itemCode) || string.IsNullOrEmpty(ItemsExtensions.GetItemCode(Connection, itemCode, "")))
                    itemCode = barcoder.RawData;
                if (!string.IsNullOrEmpty(itemCode))
                {
                    var itemId = ItemsExtensions.GetItemCode(Connection, itemCode, "");

                    var uomGroupEntry = ItemsExtensions.GetItemUomGroupEntry(Connection, itemId);
                    quantity = ItemsExtensions.GetItemDefaultQtyFromUomBarcode(Connection, itemId, itemCode, uomGroupEntry);
                    if (businessItem?.Header?.Where(pr => pr.Name.Equals("NumPerMsr", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                    {
                        // Converts to the line's unit by dividing and rounding to the configured
                        // precision, e.g. a default of 12 with NumPerMsr 6 gives 2.
                        double numPerMsr = (double)businessItem.Header["NumPerMsr"];
                        quantity = Math.Round(quantity / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    }

                    if (businessItem?.Header?.Where(pr => pr.Name.Equals("StockQuantity", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                    {
                        // Caps the quantity at the available stock, e.g. 10 computed against
                        // StockQuantity 4 gives 4.
                        if (businessItem.Header.GetValue<double>("StockQuantity") < quantity)
                            quantity = businessItem.Header.GetValue<double>("StockQuantity");
                    }
                }
            }

            // Last resort: the scanner value is parsed directly, but only when the decoder
            // recognized no keys.
            if (quantity == 0 && barcoder.RecognizedIdentificationKeys.Count == 0)
                quantity = NumberParser.ParseToDouble(scannerData.ScannerData.ScannerValue);

            // A quantity still zero after all fallbacks ends the request with an error response
            // and leaves the item unchanged.
            if (quantity == 0)
                return ResponseTools.GetErrorResponse("");

            // For IssueTransfer, scans accumulate: Quantity 3 plus a scan of 2 gives 5 with
            // PreviousQuantity 3. Other types take the scanned value as is.
            if (transactionType == CylaLia.Tools.Documents.TransactionWMS.IssueTransfer)
            {
                businessItem["PreviousQuantity"] = businessItem["Quantity"];
                businessItem["Quantity"] += quantity;
            }
            else
            {
                businessItem["Quantity"] = quantity;
            }

            businessItem["FromScan"] = true;

            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(businessItem, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Accepts a scan and always answers 204 No Content without reading the input.
        /// </summary>
        [HttpPut]
        [Route("api/scanner/scan", Name = "scannerplaceholder")]
        public IHttpActionResult Scanner(ScannerPlaceholder scannerData) => StatusCode(HttpStatusCode.NoContent);

        [HttpPut]
        [Route("api/scanner/checkbin")]
        public HttpResponseMessage CheckBin([FromBody]ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;
            // At least two business items are expected: index 0 holds the license plates, and
            // index 1 is the line whose header is read and updated.
            var baseBusinessItem = scannerData.PlaceHolder.BusinessItems[0];
            var baseLine = scannerData.PlaceHolder.BusinessItems[1];
            var type = (string)baseLine.Header["Type"];

            bool binEnabled = baseLine.Header["BinEnabled"];
            int binAbsEntry = baseLine.Header["BinAbsEntry"];
            // WhsCode falls back to an empty string when the header lacks it.
            string whsCode = baseLine.Header.Any(prp => prp.Name.Equals("WhsCode", StringComparison.InvariantCultureIgnoreCase)) ? (string)baseLine.Header["WhsCode"] : "";
            if (baseLine.Header.GetValue<bool>("LplEnabled"))
            {
                // Takes the first license plate whose status is "O", compared case-insensitively.
                var lpl = baseBusinessItem.LicensePlates.FirstOrDefault(l => l["Status"].ToString().Equals("O", StringComparison.InvariantCultureIgnoreCase));
                if (lpl != null && binEnabled && !string.IsNullOrEmpty(lpl["BinCode"]))
                {
                    var binCode = (string)lpl["BinCode"];
                    // The bin's absolute entry found from the plate's bin code and warehouse
                    // replaces the header value and is written to the line.
                    binAbsEntry = Base.Extensions.Warehouse.WarehouseExtensions.BinAbsEntry(connection, binCode, whsCode);
                    baseLine["BinAbsEntry"] = binAbsEntry;
                }
            }

            // ShowBinEntry is set false only with bins enabled and a positive entry. Otherwise the
            // line's existing value is left as it was.
            if (binEnabled && binAbsEntry > 0)
                baseLine["ShowBinEntry"] = false;

            response.StatusCode = HttpStatusCode.OK;
            // The response carries the line item, not the base item.
            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(baseLine, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
