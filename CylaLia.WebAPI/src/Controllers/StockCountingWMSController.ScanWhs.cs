/*
 * Turns barcode scans made during stock counting into updates on the posted business item, which
 * is returned as JSON. ScanWhs fills in the warehouse, and sometimes the bin, in one of two ways
 * chosen by a configuration switch: by looking the scanned batch up in the batch quantity tables,
 * or by pulling a warehouse code out of the scan. The batch, non-managed and serial endpoints each
 * pick a barcoder for the request and parse the raw scan string. They then write batch, quantity
 * or serial fields onto the item, or return an error response when the scan does not fit. The
 * scanner wrapper endpoints unpack values from the posted item and pass them to
 * OpenNewItemDetails, OpenNewItemDetailsSU or AddNewSU.
 */
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController : BaseController
    {
        #region PRIVATE METHODS

        /// <summary>
        /// Returns 200 with the updated item as JSON, or 500 with a translated message when no
        /// single warehouse can be settled on.
        /// </summary>
        private HttpResponseMessage ScanWhs(BusinessItem bi, string scannerValue, BarcodeDecoder preferredDecoder)
        {
            HttpResponseMessage oRes = new HttpResponseMessage(HttpStatusCode.OK);

            // When no preferred decoder is passed, the controller's shared Decoder is used.
            BarcodeDecoder oDecoder = preferredDecoder ?? Decoder;

            bool res = oDecoder.Parse(scannerValue);
            // From here on, scannerValue holds the decoder's RawData, not the string that was
            // passed in.
            scannerValue = oDecoder.RawData;

            if (CustomConfiguration.ReadBoolValue("StockCountingCheckAutomaticallyChooseBinForBatch"))
            {
                string query = "";
                var batch = "";
                // If the barcode carries a batch application identifier, that batch is used;
                // otherwise the whole raw value is treated as the batch number.
                if (oDecoder.HasValue(SupportedApplicationIdentifier.BatchNumber))
                    batch = oDecoder.GetBatch();
                else
                    batch = scannerValue;

                // The batch is spliced into string literals in the query, so any single quotes are
                // doubled, e.g. A'1 becomes A''1.
                batch = batch?.Replace("'", "''");
                string itemCode = bi.Header.GetValue<string>("ItemCode");
                // The item filter is bound as parameter @p0 from itemCode through
                // WMSConnection.Args; when the header has no item code, the filter is left out and
                // the batch is matched across all items.
                string itemFilter = string.IsNullOrEmpty(itemCode) ? "" : @" AND T0.""ItemCode"" = @p0";

                // The first SELECT covers warehouses without bins and reports BinAbs 0. The second
                // covers bin-activated warehouses and reports the bin entry. Both keep only rows
                // with a positive quantity, so each row is one place where the batch is in stock.
                query = $@"SELECT T2.""BinCode"", 0 AS ""BinAbs"", T1.""WhsCode"" FROM ""OBTN"" T0
INNER JOIN ""OBTQ"" T1 ON T1.""MdAbsEntry"" = T0.""AbsEntry""
INNER JOIN ""OWHS"" T3 ON T1.""WhsCode"" = T3.""WhsCode"" and T3.""BinActivat"" = 'N'
LEFT OUTER JOIN ""OBIN"" T2 ON T2.""AbsEntry"" = T1.""MdAbsEntry"" 
WHERE T0.""DistNumber"" = '{batch}'{itemFilter} 
    AND T1.""Quantity"" > 0 
UNION ALL
SELECT T2.""BinCode"", T1.""BinAbs"", T1.""WhsCode"" FROM ""OBTN"" T0
INNER JOIN ""OBBQ"" T1 ON T1.""SnBMDAbs"" = T0.""AbsEntry""
INNER JOIN ""OWHS"" T3 ON T1.""WhsCode"" = T3.""WhsCode"" and T3.""BinActivat"" = 'Y'
LEFT OUTER JOIN ""OBIN"" T2 ON T2.""AbsEntry"" = T1.""BinAbs""
WHERE T0.""DistNumber"" = '{batch}'{itemFilter} AND T1.""OnHandQty"" > 0
";
                var count = 0;
                List<SimpleBusinessItem> resList = Connection.ExecuteList(query, WMSConnection.Args(itemCode), out count);
                // One location settles both warehouse and bin, so the bin field is hidden. For a
                // warehouse without bins, BinAbsEntry becomes 0.
                if (count == 1)
                {
                    bi.Header["WhsCode"] = resList[0].Header["WhsCode"];
                    bi.Header["BinAbsEntry"] = resList[0].Header["BinAbs"];
                    bi["ShowBinEntry"] = false;
                }
                else if (count == 0)
                {
                    // No stock row for the batch means nothing can be chosen automatically.
                    oRes.StatusCode = HttpStatusCode.InternalServerError;
                    oRes.Content = new StringContent(Translator.Translate("Batch does not exit. Choose warehouse manualy."));
                    return oRes;
                }
                else
                {
                    // Several rows: each later row is compared with the first to decide whether
                    // they differ by warehouse or only by bin.
                    string firstWhsCode = resList[0].Header["WhsCode"];
                    int firstBinAbs = resList[0].Header["BinAbs"];

                    // True when any row lies in another warehouse. Example: rows (W1, 5) and (W2,
                    // 0) give true and lead to the error below.
                    var whsExists = resList.Any(prp => prp.Header["WhsCode"] != firstWhsCode);
                    bi["ShowWarehouses"] = whsExists;
                    
                    // All rows share one warehouse, so it is set on the header, and only the bin
                    // may still need a choice.
                    if (!whsExists)
                    {
                        bi.Header["WhsCode"] = firstWhsCode;
                        // Example: rows (W1, 5) and (W1, 7) give true. Rows (W1, 5) and (W1, 5)
                        // give false, and bin 5 is assigned.
                        var binsExists = resList.Any(prp => prp.Header["BinAbs"] != firstBinAbs);
                        if (!binsExists)
                        {
                            bi.Header["BinAbsEntry"] = firstBinAbs;
                            bi["ShowBinEntry"] = false;
                        }
                        else
                        {
                            // The bin field is shown only if bins are enabled for that warehouse.
                            // Otherwise ShowBinEntry keeps whatever value it already had.
                            if (Connection.BinEnabled(firstWhsCode))
                            {
                                bi["ShowBinEntry"] = true;
                            }
                        }
                    }
                    else
                    {
                        oRes.StatusCode = HttpStatusCode.InternalServerError;
                        oRes.Content = new StringContent(Translator.Translate("Batch exists in more than one warehouse. Choose warehouse manualy."));
                        return oRes;
                    }
                }

                // Reached only when a warehouse was settled; the item goes back with its header
                // and flags updated.
                oRes.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
                return oRes;
            }
            else
            {
                HelperScanner hs = new HelperScanner(oDecoder, Connection);
                Dictionary<string, string> whsExtracted = hs.FindWhsCode(scannerValue);
                // The WhsCode entry is read directly from the dictionary FindWhsCode returns. A
                // null or empty value produces the Incorrect WhsCode error.
                string whsCodeFromScanner = whsExtracted["WhsCode"];
                if (!string.IsNullOrEmpty(whsCodeFromScanner))
                {
                    bi.Header["WhsCode"] = whsCodeFromScanner;
                    oRes.StatusCode = HttpStatusCode.OK;
                    oRes.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
                }
                else
                {
                    oRes.StatusCode = HttpStatusCode.InternalServerError;
                    oRes.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                }

                return oRes;
            }
        }

        #endregion PRIVATE METHODS

        #region Methds For Stock Change Form

        /// <summary>
        /// Checks a batch scan against the selected item and copies the batch and quantity from the
        /// barcode onto it.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/ScanBatchEntry")]
        [SupportedScanningSegments("BatchNumber")]
        public HttpResponseMessage ScanBatchEntry(ScannerPlaceholder scannerData, string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection oConnection = this.Connection;

            BusinessItem scannedBusinessItem = scannerData.BusinessItem;

            string selectedBusinessItemCode = scannedBusinessItem.Header.GetValue<String>("ItemCode");

            // The barcoder is chosen per request from the controller's decoder, the scanner data,
            // the connection token and the HANA flag.
            var barcoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, Connection.Token, Connection.IsHana);
            // Parsing uses the scanner data's RawDataString; the scannerValue argument is not
            // read.
            barcoder.Parse(scannerData.ScannerData.RawDataString);

            // The barcode's item identifier is resolved to an item code through the connection. An
            // empty result means the barcode named no item.
            string itemCodeFromBarcode = Connection.GetItemCode(barcoder.GetItemCodeIdentifier(), "");
            string batchFromBarcode = barcoder.GetBatch();
            double quantityFromBarcode = barcoder.GetQuantity();

            // The match check runs only when an item code was found, so a batch-only barcode is
            // accepted for any selected item.
            if (!string.IsNullOrEmpty(itemCodeFromBarcode))
            {
                if (!selectedBusinessItemCode.Equals(itemCodeFromBarcode))
                    return ResponseTools.GetErrorResponse("Scanned item does not match selected item");
            }

            // A batch is required. The quantity is written together with it, as the barcoder
            // reports it.
            if (!String.IsNullOrEmpty(batchFromBarcode))
            {
                scannedBusinessItem["DistNumber"] = batchFromBarcode;
                scannedBusinessItem["Quantity"] = quantityFromBarcode;
            }
            else
            {
                return ResponseTools.GetErrorResponse("Invalid BarCode");
            }

            // Type is cleared to an empty string before the item is returned.
            scannedBusinessItem["Type"] = "";

            // The response keeps HttpResponseMessage's default 200 status.
            response.Content = new ObjectContent<BusinessItem>(scannedBusinessItem, new JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Same flow as ScanBatchEntry for items without batch or serial management, but no batch
        /// is required.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/ScanNonEntry")]
        [SupportedScanningSegments("ItemCode", "Quantity")]
        public HttpResponseMessage ScanNonEntry(ScannerPlaceholder scannerData, string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection oConnection = this.Connection;

            BusinessItem scannedBusinessItem = scannerData.BusinessItem;

            string selectedBusinessItemCode = scannedBusinessItem.Header.GetValue<String>("ItemCode");

            var barcoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawDataString);

            string itemCodeFromBarcode = Connection.GetItemCode(barcoder.GetItemCodeIdentifier(), "");
            double quantityFromBarcode = barcoder.GetQuantity();

            if (!string.IsNullOrEmpty(itemCodeFromBarcode))
            {
                if (!selectedBusinessItemCode.Equals(itemCodeFromBarcode))
                    return ResponseTools.GetErrorResponse("Scanned item does not match selected item");
            }

            // The quantity is always written, whatever GetQuantity returns for a barcode without a
            // quantity segment.
            scannedBusinessItem["Quantity"] = quantityFromBarcode;
            scannedBusinessItem["Type"] = "";

            response.Content = new ObjectContent<BusinessItem>(scannedBusinessItem, new JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Reads a serial from the scan and sets the item up either as a new count line or as an
        /// edit of an already counted serial.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/ScanSerialEntry")]
        [SupportedScanningSegments("SerialNumber")]
        public HttpResponseMessage ScanSerialEntry(ScannerPlaceholder scannerData,string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection oConnection = this.Connection;

            BusinessItem item = scannerData.BusinessItem;

            var barcoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawDataString);

            string serial = barcoder.GetSerial();

            if (string.IsNullOrEmpty(serial))
            {
                return ResponseTools.GetErrorResponse("Invalid BarCode");
            }

            string code = item["Code"];
            // SUCode is read only when the header has that property; otherwise null is passed to
            // the service.
            string sUCode = item.Header.Exists(prp => prp.Name.Equals("SUCode")) ? item["SUCode"] : null;
            string itemCode = item["itemCode"];
            string whsCode = item["WhsCode"];
            int binAbsEntry = item["BinAbsEntry"];
            // Bin entries of zero or below become an empty string, e.g. 0 gives "" and 12 gives
            // "12".
            string binAbs = binAbsEntry <= 0 ? string.Empty : binAbsEntry.ToString();
            

            // The counting service is obtained for the counting document identified by Code.
            var countingService = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, oConnection);

            int count = countingService.GetSerialCount(serial, sUCode, itemCode, whsCode, binAbs);

            item["SerialNumber"] = serial;
            // A serial always counts as one unit.
            item["Quantity"] = 1;
            // Count 0 means the serial has not been counted yet, so a new line is created and the
            // serial may still be changed by hand. Otherwise the line switches to EDIT and manual
            // serial changes are blocked.
            if (count == 0)
            {
                item["BlockChangeSerialManual"] = false;
                item["Type"] = "";                
            }
            else
            {
                item["BlockChangeSerialManual"] = true;
                item["Type"] = "EDIT";
            }

            response.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return response;
        }

        #region SCANNER methods

        /// <summary>
        /// Method to support change of Scanned code on the IC for stock counting
        /// </summary>
        [HttpPut, HttpPost]
        [Route("api/stockcountingwms/newitemdetailsscannerWrapper")]
        public HttpResponseMessage OpenItemDetailsScannerWrapper(ScannerPlaceholder scannerData)
        {
            // Unpacks the values that OpenItemDetailsScanner takes as separate arguments from the
            // posted item.
            BusinessItem item = scannerData.BusinessItem;

            string code = item["Code"];
            string itemCode = item["ItemCode"];
            string whsCode = item["WhsCode"];
            // A missing bin value from the scanner becomes an empty string.
            string binAbs = item["BinAbsEntryScanner"] != null ? item["BinAbsEntryScanner"].ToString() : String.Empty;//This value is from BarCode Scanner!!!!

            return OpenItemDetailsScanner(item, code, itemCode, whsCode, binAbs);
        }

        /// <summary>
        /// method to support change of Scanned code on the IC for stock counting
        /// </summary>
        [HttpPut, HttpPost]
        [Route("api/stockcountingwms/newitemdetailsscanner")]
        public HttpResponseMessage OpenItemDetailsScanner(BusinessItem bi, string code, string itemCode, string whsCode, string binAbs)
        {
            //If serial number exists on planned serials (SUCode) this method should be called
            //otherwise method with parameters OpenItemDetails should be called.
            string sUCode = bi.Header.Exists(prp => prp.Name.Equals("SUCode")) ? bi["SUCode"] : null;
            // With no SUCode, the ordinary item-detail path is used; with one, the SU variant is
            // used.
            if (string.IsNullOrEmpty(sUCode))
                return OpenNewItemDetails(bi, code, itemCode, whsCode, binAbs);
            // The final argument is passed as false on this path.
            return OpenNewItemDetailsSU(bi, code, sUCode, itemCode, whsCode, binAbs, false);
        }

        /// <summary>
        /// method for adding SUCode from scanner
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/addSUfromScanner")]
        public HttpResponseMessage AddSuFromScanner(ScannerPlaceholder scannerData)
        {
            // The posted item is handed on to AddNewSU unchanged.
            BusinessItem item = scannerData.BusinessItem;
            return AddNewSU(item);
        }

        #endregion SCANNER methods
        #endregion Methods For Stock Change Form
    }
}
