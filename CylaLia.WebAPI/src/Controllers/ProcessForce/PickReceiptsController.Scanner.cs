/*
 * Handles barcode scans for pick receipts. A scan is decoded by a selected barcode decoder and
 * checked so that its SSCC is not already taken. The decoded item code, quantity, serial or batch,
 * dates, bin and SSCC are then written onto the second business item of the request, with the
 * first item serving as its parent. The other endpoints pass the request's placeholder or business
 * item on to the controller's ShowMessageAfterUpdate, OpenPickReceiptsDetails, ProcessItemWorkflow
 * and RefreshItemData. The receipt-on-scan path rolls back any open connection transaction before
 * rethrowing a failure.
 */
using CylaLia.WMS.API.Attributes.Barcoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Style = CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum;
using Wf = CylaLia.Tools.Documents.TransactionWMS;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using System.Globalization;
using CylaLia.Base.Extensions.SU;
using CylaLia.Configuration;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model;
using System.Web.Http.Controllers;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns true when the SSCC counts as already used, which callers treat as an error. An
        /// empty SSCC returns false, so no check is made.
        /// </summary>
        private bool ValidationSSCC(WMSConnection conn, BusinessItem value, string sscc)
        {
            if (string.IsNullOrEmpty(sscc))
                return false;
        
            bool result = false;
        
            // Each license plate header may hold several codes separated by semicolons. Joining
            // and re-splitting them gives one flat list: headers "A;B" and "C" become [A, B, C].
            var resultValues = value.LicensePlates.Where(prp => !string.IsNullOrEmpty(prp.Header["SSCC"])).Select(prp => prp.Header["SSCC"]);
            var joined = string.Join(";", resultValues);
            var list = joined.Trim(';').Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        
            // The result is true if any license plate's own SSCC matches, if the flattened header
            // list contains the code (both compared case-insensitively), or if the code already
            // exists in the database.
            if (!(value.LicensePlates.FirstOrDefault(bb => bb["SSCC"].Equals(sscc, StringComparison.InvariantCultureIgnoreCase)) is null && !list.Exists(prp => prp.Equals(sscc, StringComparison.InvariantCultureIgnoreCase))) || CylaLia.Base.Extensions.SU.SUExtensions.SSCCCodeExist(conn, sscc))
                result = true;
        
            return result;
        }
        #region Scanner methods

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/PickReceipts/Scanner/NewSubLine")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "Quantity", "WhsCode", "BinAbs", "ProductionDate", "ExpiryDate", "BestBefore", "SSCC")]
        public HttpResponseMessage ScannerNewSubLine([FromBody] ScannerPlaceholder scannerData)
        {
            // The decoder is chosen from the scan data, the connection token and whether the
            // connection is HANA. The private overload falls back to the controller's default
            // Decoder if this yields null.
            BarcodeDecoder scanningCodeParsor = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            return ScannerNewSubLine(scannerData, scanningCodeParsor);
        }
        
        private HttpResponseMessage ScannerNewSubLine(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder)
        {
            var decoder = preferredDecoder ?? Decoder;
            // Parse must run first, because every later Get/HasValue call on the decoder reads
            // what it parsed from the raw data.
            decoder.Parse(scannerData.ScannerData.RawData);
        
            // The placeholder must hold at least two business items: index 0 is the parent and
            // index 1 is the sub-line that gets filled.
            BusinessItem parent = scannerData.PlaceHolder.BusinessItems[0];
            BusinessItem value = scannerData.PlaceHolder.BusinessItems[1];
        
            HelperScanner helperScanner = new HelperScanner(decoder, Connection);
        
            // The SSCC is taken from the raw string and validated before anything is written, so a
            // duplicate leaves the sub-line untouched.
            string SSCC = helperScanner.GetSSCC(scannerData.ScannerData.RawDataString);
            if (ValidationSSCC(Connection, value, SSCC))
                return ResponseTools.GetErrorResponse(Translator.Translate("This unique number is already used"));
        
            FillInScannedData(decoder, parent, value, SSCC);
        
            return ResponseTools.GetResponse(value);
        }
        
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/PickReceipts/Scanner/ShowMessageAfterUpdate")]
        public HttpResponseMessage ScannerShowMessageAfterUpdate([FromBody] ScannerPlaceholder scannerData)
        { 
            return  ShowMessageAfterUpdate(scannerData.BusinessItem);
        }
        
        
        
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/PickReceipts/Scanner/OpenPickReceiptsDetails")]
        [SupportedScanningSegments("BatchNumber", "Quantity")]
        public HttpResponseMessage ScannerOpenPickReceiptsDetails([FromBody] ScannerPlaceholder scannerData)
        {
            // Only BatchNumber and Quantity segments are declared for this scan, and the request's
            // single BusinessItem is forwarded.
            return OpenPickReceiptsDetails(scannerData.BusinessItem);
        }
      
        
        
        /// <summary>
        /// Fills the sub-line from the decoded scan. It throws if the scanned item differs from the
        /// selected item, or if a scanned bin fails the custom-query validation.
        /// </summary>
        private void FillInScannedData(BarcodeDecoder decoder, BusinessItem parent, BusinessItem value, string SSCC)
        {
            WMSConnection conn = Connection;
            string itemCode = value.GetValue<string>("ItemCode");
            string itemCodeGS1 = decoder.GetItemCodeIdentifier();
        
            if (!string.IsNullOrEmpty(itemCodeGS1))
            {
                // A GS1 item identifier is mapped to the item code, which is then compared
                // case-insensitively with the line's ItemCode.
                itemCodeGS1 = conn.GetItemCode(itemCodeGS1);
        
                if (!itemCode.Equals(itemCodeGS1, StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception(Translator.Translate("Scanned item does not match selected item"));
            }
        
            // The management type is looked up for the scanned item if there is one, otherwise for
            // the line's item.
            string manageType = conn.GetManageType(!string.IsNullOrEmpty(itemCodeGS1) ? itemCodeGS1 : itemCode);
            double quantity = decoder.GetQuantity();
        
            if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                // Serial-managed items always get quantity 1, whatever quantity was decoded.
                quantity = 1;
                string serial = decoder.GetSerial();
                if (!string.IsNullOrEmpty(serial))
                    value["DistNumber"] = serial;
            }
            else if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                string batch = decoder.GetBatch();
                if (!string.IsNullOrEmpty(batch))
                    value["DistNumber"] = batch;
                // When the configuration flag is set and the barcode carries a batch segment, that
                // raw batch value is also handed to the copy routine for receipts.
                if (CustomConfiguration.ReadBoolValue("ScanningGeneralDecoderCopyBatchNumberToMnfSerialWhenReceipt") && decoder.HasValue(SupportedApplicationIdentifier.BatchNumbers))
                {
                    CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.ExecuteScannerCopyFieldBatchWhenReceiptPFObject(Connection, value, decoder.GetValue(SupportedApplicationIdentifier.BatchNumbers));
                }
            }
        
            // Only a positive quantity is written. A negative one leaves Quantity as it was and
            // skips the fallback below.
            if (quantity > 0)
                value["Quantity"] = quantity;
        
            // With no decoded quantity, a default quantity is looked up from the item's UoM group
            // for the scanned GTIN, or for the whole raw data if there is no GTIN. A result of 0
            // leaves Quantity unchanged.
            if (quantity == 0)
            {
                string itemCodeName = value.GetValue<string>("ItemCode");
                string gtinBarcode = decoder.GetItemCodeIdentifier();
                if (string.IsNullOrEmpty(gtinBarcode))
                    gtinBarcode = decoder.RawData;
                int uomId = Connection.GetItemUomGroupEntry(itemCodeName);
                if (uomId > -1)
                {
                    double defaultQty = Connection.GetItemDefaultQtyFromUomBarcode(itemCodeName, gtinBarcode, uomId);
                    if (defaultQty != 0)
                        value["Quantity"] = defaultQty;
                }
            }
        
            // All three scanned dates are parsed as six-digit year-month-day text using this
            // configured culture. A value that fails to parse is skipped silently.
            CultureInfo provider = DateTools.GetCultureInfoForScannedDateParsing(CustomConfiguration);
        
            if (decoder.HasValue(SupportedApplicationIdentifier.ProductionDate))
            {
                string productionDate = decoder.GetValue(SupportedApplicationIdentifier.ProductionDate);
                if (DateTime.TryParseExact(productionDate, "yyMMdd", provider, DateTimeStyles.None, out DateTime dt))
                    value["BnMnfDate"] = dt;
            }
        
            if (decoder.HasValue(SupportedApplicationIdentifier.ExpirationDate))
            {
                string dateString = decoder.GetValue(SupportedApplicationIdentifier.ExpirationDate);
                if (DateTime.TryParseExact(dateString, "yyMMdd", provider, DateTimeStyles.None, out DateTime dt))
                    value["BnExpDate"] = dt;
            }
        
            if (decoder.HasValue(SupportedApplicationIdentifier.BestBefore))
            {
                string dateString = decoder.GetValue(SupportedApplicationIdentifier.BestBefore);
                if (DateTime.TryParseExact(dateString, "yyMMdd", provider, DateTimeStyles.None, out DateTime dt))
                {
                    // The best-before value goes into BestBefDate if the header has that field,
                    // otherwise into BnBestBefDate.
                    string keyName = value.Header.Exists(k => k.Name.EqualsICIC("BestBefDate")) ? "BestBefDate" : "BnBestBefDate";
                    value[keyName] = dt;
                }
            }
        
            if (decoder.HasValue(SupportedApplicationIdentifier.BinCode))
            {
                string binCode = decoder.GetValue(SupportedApplicationIdentifier.BinCode);
                // A scanned bin is only used if the connection recognises it as a bin. Its
                // absolute entry and code are resolved within the sub-line header's WhsCode.
                if (conn.IsBin(binCode))
                {
                    int BinAbsEntry = conn.BinAbsEntry(binCode, value.Header.GetValue<string>("WhsCode"));
                    string BinCode = conn.BinCode(binCode, value.Header.GetValue<string>("WhsCode"));
                    value["BinCode"] = BinCode;
                    // BinCode is written before validation, so the line already holds the new code
                    // when the custom query rejects it and the exception is thrown.
                    if (!CustomQueryManager.Manager.ValidScannerValue(BinAbsEntry.ToString(), conn, Request, Wf.PickReceipt, Style.PickListValidateBinCode, parent, value, null, value.UserFields, false))
                        throw new Exception(Translator.Translate("Incorrect BinCode"));
                }
            }
        
            #region SSCC
        
             // The SSCC is stored only on the first license plate. If there are no plates, nothing
             // is written.
             if (!string.IsNullOrEmpty(SSCC))
             {
                 var licensePlates =  value.LicensePlates;
                 if (licensePlates != null && licensePlates.Count > 0)
                 {
                     licensePlates[0]["SSCC"] = SSCC;
                 }
             }
        
            #endregion
        }
        
        /// <summary>
        /// Builds the display texts that split a line's quantity between storage-unit content and
        /// the rest. For example, line Quantity 10 with SUContent sub-lines of 4 and 3 gives "7
        /// with SU" and "3 without SU".
        /// </summary>
        private void SetQuantityDisplayedForLineAfterAddingSU(BusinessItem parent, BusinessItem value, SubBusinessItemContainer line)
        {
            // HelperQty receives an empty license plate list, so the quantity property is set
            // without regard to any plates.
            HelperQty qty = new HelperQty(parent, line.Properties, Connection, line["ItemCode"], value.Header["WMSLineNum"], new List<LicensePlate>());
            qty.SetQuantityProperty();
            var suContentLines = line.SubLines.Where(sl => sl.Properties.GetValue<bool>("SUContent"));
            double suQty = suContentLines.Sum(sl => sl.Properties.GetValue<double>("Quantity"));
            double pickBaseQty = line.GetValue<double>("Quantity") - suQty;
            
            string qtyWithoutSU = $"{pickBaseQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)} {Translator.Translate("without SU")}";
            string qtyWithSU = $"{suQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)} {Translator.Translate("with SU")}";
            
            line["QtyWithoutSU"] = qtyWithoutSU;
            line["QtyWithSU"] = qtyWithSU;
            // QtyShowSU repeats the with-SU text.
            line["QtyShowSU"] = qtyWithSU;
        }
        
        private HttpResponseMessage ScannerReceiptOnSuccessfulScan(HelperScanner helperScanner, string scannerValue, BusinessItem parent, BusinessItem value)
        {
            // The items are added as parent then value, matching the index 0 and index 1 order
            // that the other scanner paths read.
            BusinessItemPlaceholder placeholder = new BusinessItemPlaceholder();
            placeholder.BusinessItems.Add(parent);
            placeholder.BusinessItems.Add(value);
        
            // Validation runs outside the try block, so a validation failure propagates without
            // the transaction rollback below.
            ValidateItemWorkflow(placeholder);
        
            try
            {
                // With this setting enabled, each successful scan creates a new storage unit
                // carrying the scanned SSCC. A code already in the database is answered with an
                // error response instead.
                if (CustomConfiguration.ReadBoolValue("PFPickReceiptSUDefaultAction"))
                {
                    string sscc = helperScanner.GetSSCC(scannerValue);
                    if (CylaLia.Base.Extensions.SU.SUExtensions.SSCCCodeExist(Connection, sscc))
                        return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Storage Unit with SSCC code {0} already exists"), sscc));
        
                    LicensePlate licensePla = GetNewStorageUnit(value);
                    licensePla["SSCC"] = sscc;
                    value.LicensePlates.Add(licensePla);
                }
        
                return ProcessItemWorkflow(placeholder);
            }
            catch (Exception ex)
            {
                // Any open transaction is rolled back before the exception is rethrown to the
                // caller.
                if (Connection.InTransaction)
                    Connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                throw ex;
            }
        }
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/PickReceipts/Scanner/ProcessItemWorkflow")]
        public HttpResponseMessage ScannnerProcessItemWorkflow([FromBody] ScannerPlaceholder scannerData, bool ignoreQuestion = false, string printerName = "")
        {
            try
            {
                // The ignoreQuestion and printerName query values are passed through unchanged to
                // the workflow.
                return ProcessItemWorkflow(scannerData.PlaceHolder, ignoreQuestion, printerName);
            }
            catch (Exception ex)
            {
                // Any open transaction is rolled back and the failure is returned as an error
                // response carrying the exception message.
                if (Connection.InTransaction)
                    Connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                return ResponseTools.GetErrorResponse(ex.Message);
            }
        }
        #endregion
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/PickReceipts/Scanner/RefreshItemData")]
        public HttpResponseMessage ScannnerRefreshItemData([FromBody] ScannerPlaceholder scannerData)
        { 
            // The placeholder is refreshed with the flags true and false, as fixed by this
            // endpoint.
            return RefreshItemData(scannerData.PlaceHolder, true, false);
        }
    }
}
