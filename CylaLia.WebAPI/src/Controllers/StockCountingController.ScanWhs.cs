/*
 * Stock-counting scanner endpoints turn a scanned barcode or posted item into fields on a business
 * item. They resolve the warehouse and bin for a counted batch and match a batch scan to the
 * selected count line, then either add the batch or edit its quantity. They also find the open
 * stock count assigned to the current user and reset quantities for catch-weight items. The scan
 * endpoints parse the raw scan with the shared Decoder before reading identifiers from it, and
 * queries use the lock hint that Connection supplies. Responses carry either the updated item as
 * JSON or a translated error text.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingController : BaseController
    {

        /// <summary>
        /// Fills WhsCode, and where it can BinAbsEntry, on the posted item from a scan, together
        /// with flags that tell the client which location inputs to show.
        /// </summary>
        [HttpPut]
        // PUT api/stockcounting/scanwhs
        [Route("api/stockcounting/scanwhs")]
        public HttpResponseMessage ScanWhs(BusinessItem bi, string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            BarcodeDecoder decoder = Decoder;
            bool parsed = decoder.Parse(scannerValue);
            // From here on the decoder's raw data is used instead of the query-string value, for
            // both the batch lookup and the warehouse lookup.
            scannerValue = decoder.RawData;
            // With this setting on, the scan is treated as a batch and its location comes from
            // stock quantities. Otherwise the scan is treated as a warehouse code.
            if (CustomConfiguration.ReadBoolValue("StockCountingCheckAutomaticallyChooseBinForBatch"))
            {
                string withNoLock = "";
                string odistNumberForWhsScan = "";
                // A barcode that carries a batch application identifier supplies the batch from
                // that field. Any other scan is used whole as the batch number.
                if (decoder.HasValue(SupportedApplicationIdentifier.BatchNumber))
                    odistNumberForWhsScan = decoder.GetBatch();
                else
                    odistNumberForWhsScan = scannerValue;
                withNoLock = Connection.GetWithNoLock();
                string itemCodeForWhsScan = bi.Header.GetValue<string>("ItemCode");
                // The item filter is added only when the header holds an ItemCode. Its @p0
                // placeholder is bound from the Args passed to ExecuteList below.
                string itemFilterForWhsScan = string.IsNullOrEmpty(itemCodeForWhsScan) ? "" : @" AND T0.""ItemCode"" = @p0";
                // The first part covers warehouses with BinActivat 'N' and reports BinAbs as 0.
                // The second covers warehouses with BinActivat 'Y' and takes BinAbs from the
                // per-bin rows. Both parts keep only rows with a positive quantity, so each row is
                // one place where the batch is in stock.
                var sqlWhsScan = $@"SELECT T2.""BinCode"", 0 AS ""BinAbs"", T1.""WhsCode"" FROM ""OBTN"" T0 {withNoLock}
INNER JOIN ""OBTQ"" T1 {withNoLock} ON T1.""MdAbsEntry"" = T0.""AbsEntry""
INNER JOIN ""OWHS"" T3 {withNoLock} ON T1.""WhsCode"" = T3.""WhsCode"" and T3.""BinActivat"" = 'N'
LEFT OUTER JOIN ""OBIN"" T2 {withNoLock} ON T2.""AbsEntry"" = T1.""MdAbsEntry"" 
WHERE T0.""DistNumber"" = '{EscapeSqlValue(odistNumberForWhsScan)}'{itemFilterForWhsScan} 
    AND T1.""Quantity"" > 0 
UNION ALL
SELECT T2.""BinCode"", T1.""BinAbs"", T1.""WhsCode"" FROM ""OBTN"" T0 {withNoLock}
INNER JOIN ""OBBQ"" T1 {withNoLock} ON T1.""SnBMDAbs"" = T0.""AbsEntry""
INNER JOIN ""OWHS"" T3 {withNoLock} ON T1.""WhsCode"" = T3.""WhsCode"" and T3.""BinActivat"" = 'Y'
LEFT OUTER JOIN ""OBIN"" T2 {withNoLock} ON T2.""AbsEntry"" = T1.""BinAbs""
WHERE T0.""DistNumber"" = '{EscapeSqlValue(odistNumberForWhsScan)}'{itemFilterForWhsScan} AND T1.""OnHandQty"" > 0
";
                int numRows = 0;
                List<SimpleBusinessItem> binCodes = Connection.ExecuteList(sqlWhsScan, WMSConnection.Args(itemCodeForWhsScan), out numRows);
                // A single stock location settles both warehouse and bin, so bin entry is hidden.
                if (numRows == 1)
                {
                    bi.Header["WhsCode"] = binCodes[0].Header["WhsCode"];
                    bi.Header["BinAbsEntry"] = binCodes[0].Header["BinAbs"];
                    bi["ShowBinEntry"] = false;
                }
                else if (numRows == 0)
                {
                    // No rows means the batch has no positive stock anywhere, within the item
                    // filter when one is set, so the user must pick the warehouse.
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.Content = new StringContent(Translator.Translate("Batch does not exit. Choose warehouse manualy."));
                    return response;
                }
                else
                {
                    // With several rows, the first row is the reference. For example, rows (W1, 5)
                    // and (W1, 7) set WhsCode W1 and leave the bin open. Rows (W1, 0) and (W2, 0)
                    // end in the error below.
                    string firstWhsCode = binCodes[0].Header["WhsCode"];
                    int firstBinAbs = binCodes[0].Header["BinAbs"];
                    bool showWarehouses;
                    bool showBins = false;
                    showWarehouses = binCodes.Any(prp => prp.Header["WhsCode"] != firstWhsCode);
                    bi["ShowWarehouses"] = showWarehouses;
                    if (!showWarehouses)
                    {
                        bi.Header["WhsCode"] = firstWhsCode;
                        showBins = binCodes.Any(prp => prp.Header["BinAbs"] != firstBinAbs);
                        if (!showBins)
                        {
                            bi.Header["BinAbsEntry"] = firstBinAbs;
                            bi["ShowBinEntry"] = false;
                        }
                        else
                        {
                            // ShowBinEntry is set only when the warehouse has bins enabled;
                            // otherwise the flag keeps whatever value the posted item carried.
                            if (WarehouseExtensions.BinEnabled(Connection, firstWhsCode))
                            {
                                bi["ShowBinEntry"] = true;
                            }
                        }
                    }
                    else
                    {
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        response.Content = new StringContent(Translator.Translate("Batch exists in more than one warehouse. Choose warehouse manualy."));
                        return response;
                    }
                }
                response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return response;
            }
            else
            {
                // The warehouse lookup result is read by its "WhsCode" key. A null or empty value
                // is reported as an incorrect code.
                HelperScanner _scanner = new HelperScanner(decoder, Connection);
                Dictionary<string, string> results = _scanner.FindWhsCode(scannerValue);
                string outputWhsCode = results["WhsCode"];
                if (!string.IsNullOrEmpty(outputWhsCode))
                {
                    bi.Header["WhsCode"] = outputWhsCode;
                    response.StatusCode = HttpStatusCode.OK;
                    response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                }
                else
                {
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                }
                return response;
            }
        }

        /// <summary>
        /// Handles a batch scan for the selected count line. It either adds the batch with the
        /// scanned quantity or opens the existing batch for editing.
        /// </summary>
        [HttpPut]
        // PUT api/stockcounting/ScanBatchEntry
        [Route("api/stockcounting/ScanBatchEntry")]
        public HttpResponseMessage ScanBatchEntry(ScannerPlaceholder scannerData, string scannerValue)
        {
            WMSConnection Connection = this.Connection;
            BusinessItem businessItem = scannerData.BusinessItem;
            string BatchScanItemCode = businessItem.Header.GetValue<string>("ItemCode");
            BarcodeDecoder decoder = Decoder;
            // Decodes the raw string held in the posted scanner data.
            decoder.Parse(scannerData.ScannerData.RawDataString);
            string itemcode = ItemsExtensions.GetItemCode(Connection, decoder.GetItemCodeIdentifier(), "");
            var batchNumber = decoder.GetBatch();
            var quantity = decoder.GetQuantity();
            // The item check runs only when the barcode resolves to an item code. A barcode
            // without one is accepted for any selected item.
            if (!string.IsNullOrEmpty(itemcode))
            {
                if (!BatchScanItemCode.Equals(itemcode))
                    return ResponseTools.GetErrorResponse("Scanned item does not match selected item");
            }

            // Automatic add needs three things: manual quantity not forced, a batch number and a
            // positive quantity. AddBatch then receives the line's DocEntry and LineNum with Type
            // cleared. A barcode with batch B1 and quantity 0 goes to the edit path instead.
            if (!CustomConfiguration.ReadBoolValue("StockCountingForceManualQty") && !string.IsNullOrEmpty(batchNumber) && quantity > 0)
            {
                businessItem["DistNumber"] = batchNumber;
                businessItem["Quantity"] = quantity;
                businessItem["Type"] = "";
                return this.AddBatch(businessItem, businessItem.Header.GetValue<int>("DocEntry"), businessItem.Header.GetValue<int>("LineNum"));
            }
            else
            {
                if (!string.IsNullOrEmpty(batchNumber))
                {
                    int DocEntry = businessItem.Header["DocEntry"];
                    int LineNum = businessItem.Header["LineNum"];
                    // The batch's absolute entry, found from the item and batch number, identifies
                    // its row on the count line. That row's current quantity is what EditBatch
                    // starts from.
                    int ObjAbs = WarehouseExtensions.BatchAbs(Connection, BatchScanItemCode, batchNumber);
                    var withNoLock = Connection.GetWithNoLock();
                    var sql =
$@"SELECT T0.""Quantity"" FROM ""INC3"" T0 {withNoLock}
WHERE T0.""DocEntry"" = '{DocEntry}' 
AND T0.""LineNum"" = '{LineNum}'
AND T0.""ObjAbs"" = '{ObjAbs}' ";
                    var currentBatchQty = Connection.ExecuteScalar<double>(sql);
                    return EditBatch(businessItem, currentBatchQty, batchNumber);
                }
                else
                    return ResponseTools.GetErrorResponse("Invalid BarCode");
            }
        }

        /// <summary>
        /// Resolves a scanned count-document number to the DocEntry of an open stock count whose
        /// first counter is the logged-in user.
        /// </summary>
        [HttpPut]
        // PUT api/stockcounting/Scanner/StockCounting
        [Route("api/stockcounting/Scanner/StockCounting")]
        public HttpResponseMessage ScannerStockCounting(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            BarcodeDecoder decoder = Decoder;
            WMSConnection Connection = this.Connection;
            BusinessItem businessItem = scannerData.BusinessItem;

            decoder.Parse(scannerData.ScannerData.RawData);
            int scannedNum = 0;
            // The barcode's document number must parse as an integer, or the scan is rejected
            // before any query runs.
            bool success = int.TryParse(decoder.GetDocNumber(), out scannedNum);
            if (!success)
                return ResponseTools.GetErrorResponse("Invalid barcode");
            var withNoLock = Connection.GetWithNoLock();
            // Matches counts with status 'O', CountType '1' and Taker1Type 12 whose Taker1Id is
            // the current user's signature. The number condition is appended below.
            string sql = string.Format($@"SELECT
T0.""DocEntry"" 
FROM ""OINC"" T0 {withNoLock} 
WHERE T0.""Status"" <> 'C' 
    AND T0.""Status"" = 'O'
    AND T0.""CountType"" = '1'
    AND T0.""Taker1Type"" = 12
    AND T0.""Taker1Id"" = {Connection.Company.UserSignature}
    AND ");
            // This setting decides whether the scanned number is compared with DocNum or with
            // DocEntry.
            if (CustomConfiguration.ReadBoolValue("StockCountingScanDocNum"))
                sql += string.Format($@"T0.""DocNum"" = {scannedNum}");
            else
                sql += string.Format($@"T0.""DocEntry"" = {scannedNum}");
            var result = Connection.ExecuteScalar<int>(sql);
            // A result of 0 is taken as no matching count. Otherwise the found DocEntry is written
            // to the returned item.
            if (result != 0)
            {
                businessItem["DocEntry"] = result;
                response.Content = new ObjectContent<BusinessItem>(businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return response;
            }
            else
                return ResponseTools.GetErrorResponse(Translator.Translate("Stock Counting not found"));
        }

        [HttpPut]
        // PUT api/stockcounting/GetSpecificMessageAfterAddBatch
        [Route("api/stockcounting/GetSpecificMessageAfterAddBatch")]
        public HttpResponseMessage GetSpecificMessageAfterAddBatch(BusinessItem value)
        {
            // Echoes the item's SpecificMessage as a plain-text body with status 201 Created.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.Created)
            {
                Content = new StringContent(value["SpecificMessage"])
            };
            return response;
        }

        [HttpPut]
        // PUT api/stockcounting/RefreshItemData
        [Route("api/stockcounting/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItem to)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection Connection = this.Connection;
            string itemCode = to["ItemCode"];
            // For a catch-weight item the entered quantity is taken off the open quantity and the
            // entry is reset. For example, OpenQuantity 10 and Quantity 3 become 7 and 0, and
            // QuantityCatchWeight becomes 1. Other items come back unchanged.
            if (ItemsExtensions.IsCatchWeightItem(Connection, itemCode))
            {
                to["OpenQuantity"] -= to["Quantity"];
                to["Quantity"] = 0;
                to["QuantityCatchWeight"] = 1d;
            }
            response.Content = new ObjectContent<BusinessItem>(to, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        /// <summary>
        /// Returns false only when the automatic-bin setting is on and the header's batch has
        /// positive stock in exactly one bin of the header's warehouse. In that case it also fills
        /// BinAbsEntry and hides bin entry. It returns true when the setting is off or when zero or
        /// several bins match.
        /// </summary>
        private bool CheckBinLocationIfBatchNumberScan(BusinessItem value)
        {
            if (CustomConfiguration.ReadBoolValue("StockCountingCheckAutomaticallyChooseBinForBatch"))
            {
                var withNoLock = Connection.GetWithNoLock();
                // The inner join to the bin table limits the result to bin rows, unlike the
                // warehouse scan query above.
                string sql = $@"SELECT 
T2.""BinCode"", 
T1.""BinAbs"", 
T1.""WhsCode"" 
FROM ""OBTN"" T0 {withNoLock}
    INNER JOIN ""OBBQ"" T1 {withNoLock} ON T1.""SnBMDAbs"" = T0.""AbsEntry""
    INNER JOIN ""OBIN"" T2 {withNoLock} ON T2.""AbsEntry"" = T1.""BinAbs"" 
WHERE
    T0.""DistNumber"" = '{EscapeSqlValue((object)value.Header["DistNumber"])}' 
    AND T1.""OnHandQty"" > 0 
    AND T1.""WhsCode"" = '{EscapeSqlValue((object)value.Header["WhsCode"])}' ";
                int numRows = 0;
                List<SimpleBusinessItem> binCodes = Connection.ExecuteList(sql, ref numRows);
                if (binCodes.Count == 1)
                {
                    value.Header["BinAbsEntry"] = binCodes[0].Header["BinAbs"];
                    value["ShowBinEntry"] = false;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, so AB'1
        /// becomes AB''1.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
