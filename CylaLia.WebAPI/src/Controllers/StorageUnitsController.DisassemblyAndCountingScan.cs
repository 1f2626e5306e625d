/*
 * Web API actions for disassembling a storage unit (SU) line by line, closing an SU, and finding
 * an SU for stock counting. The disassembly scan takes two rounds when a scan matches several
 * lines: it returns an options response whose chosen key comes back as wmsLineNum, and that value
 * skips parsing and goes straight to SUWorkflow with "pickitem". Closing an SU is a dialog over
 * repeated calls: a confirmation, then a question about included SUs when there are any, then the
 * close and the inventory register save. Both stock counting scans resolve an SU code, check that
 * the SU exists and is open, run checkpoint validation and return the business item as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;

using CylaLia.Barcode.Decoder;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Tools.Extensions;

using CylaLia.Connection;

using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;


using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.ApplicationIdentifiers;

using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
namespace CylaLia.WebAPI.Controllers
{ 
    public partial class StorageUnitsController : BaseController
    {

        /// <summary>
        /// Matches a scan against the lines of the first child of the business item; Childs[0] must
        /// exist. With zero matches it returns an error, with one it picks that line, and with more
        /// it asks the user to choose.
        /// </summary>
        [Route("api/su/disassembly/scanitems", Name = "disassemblyscanitems"), HttpPut]
        [SupportedScanningSegments(ApplicationIdentifierFieldsNamingsConstants.ItemCode, ApplicationIdentifierFieldsNamingsConstants.BatchNumber)]
        public HttpResponseMessage SUDisassemblyItemScan(ScannerPlaceholder scannerData, string scannerValue = "", string wmsLineNum = "-1")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var businessItem = scannerData.BusinessItem;
            // The barcoder is chosen from the decoder, the scanner data, the connection token and
            // the HANA flag; each branch below reads what Parse stores in it.
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);


            int iwmsLineNum = -1;

            // A value that does not parse is treated as -1, so the scan is matched as usual.
            if (!Int32.TryParse(wmsLineNum, out iwmsLineNum))
                iwmsLineNum = -1;
            // A chosen line wins over scannerValue, so the follow-up call after an options
            // response does not parse or match again.
            if (iwmsLineNum > -1)
                return SUWorkflow(businessItem, "pickitem", iwmsLineNum);

            barcoder.Parse(scannerValue);

            // Checks run in order: item code first, then batch, then a lookup through the
            // connection. A barcode holding both is therefore matched by item code.
            if (barcoder.HasValue(SupportedApplicationIdentifier.ItemCode))
            {
                var itemCode = barcoder.GetValue(SupportedApplicationIdentifier.ItemCode);
                // Matching ignores case, so a scanned "abc1" finds a line with item code "ABC1".
                var matchingLines = businessItem.Childs[0].Properties.Where(pr => pr.GetValue<string>(ApplicationIdentifierFieldsNamingsConstants.ItemCode).Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).ToList();
                var matchCount = matchingLines.Count();

                if (matchCount == 0)
                    return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Item '{0}' not found on the list"), itemCode));
                else if (matchCount == 1)
                    return SUWorkflow(businessItem, "pickitem", matchingLines.First()[ApplicationIdentifierFieldsNamingsConstants.WMSLineNum]);

                var lineOptions = new List<KeyValuePair<string, string>>();

                foreach (var selectedItem in matchingLines)
                {
                    var value = selectedItem.GetValue<int>(ApplicationIdentifierFieldsNamingsConstants.WMSLineNum);
                    lineOptions.Add(new KeyValuePair<string, string>(value.ToString(), (value + 1).ToString()));
                }

                // The option name "wmsLineNum" makes the client send the choice back in that
                // parameter, which the check at the top handles.
                return ResponseTools.GetOptionsResponse("Select line to pick", "wmsLineNum", lineOptions.ToArray());
            }
            else if (barcoder.HasValue(SupportedApplicationIdentifier.Batch))
            {
                var batch = barcoder.GetBatch();
                // A batch is matched against the DistNumber field of each line, not against a
                // batch field.
                var matchingLines = businessItem.Childs[0].Properties.Where(pr => pr.GetValue<string>(ApplicationIdentifierFieldsNamingsConstants.DistNumber).Equals(batch, StringComparison.InvariantCultureIgnoreCase)).ToList();
                var matchCount = matchingLines.Count();
                if (matchCount == 0)
                    return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Batch '{0}' not found on the list"), batch));
                else if (matchCount == 1)
                    return SUWorkflow(businessItem, "pickitem", matchingLines.First()[ApplicationIdentifierFieldsNamingsConstants.WMSLineNum]);

                var lineOptions = new List<KeyValuePair<string, string>>();
                foreach (var selectedItem in matchingLines)
                {
                    var value = selectedItem.GetValue<int>(ApplicationIdentifierFieldsNamingsConstants.WMSLineNum);
                    lineOptions.Add(new KeyValuePair<string, string>(value.ToString(), (value + 1).ToString()));
                }

                return ResponseTools.GetOptionsResponse("Select line to pick", "wmsLineNum", lineOptions.ToArray());
            }
            else
            {
                // When no item code or batch is found in the parsed scan, the whole scanner value
                // is resolved to an item code through the connection.
                var itemCode = Connection.GetItemCode(scannerValue);
                var matchingLines = businessItem.Childs[0].Properties.Where(pr => pr.GetValue<string>(ApplicationIdentifierFieldsNamingsConstants.ItemCode).Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).ToList();
                var matchCount = matchingLines.Count();

                if (matchCount == 0)
                    return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Item '{0}' not found on the list"), itemCode));
                else if (matchCount == 1)
                    return SUWorkflow(businessItem, "pickitem", matchingLines.First()[ApplicationIdentifierFieldsNamingsConstants.WMSLineNum]);

                var lineOptions = new List<KeyValuePair<string, string>>();
                foreach (var selectedItem in matchingLines)
                {
                    var value = selectedItem.GetValue<int>(ApplicationIdentifierFieldsNamingsConstants.WMSLineNum);
                    lineOptions.Add(new KeyValuePair<string, string>(value.ToString(), (value + 1).ToString()));
                }

                return ResponseTools.GetOptionsResponse("Select line to pick", "wmsLineNum", lineOptions.ToArray());
            }
        }

        /// <summary>
        /// Each step needs a new call. Without ignoreQuestion only the confirmation is returned.
        /// After that, an SU with license plates gets a Yes/No/Cancel question whose answer comes
        /// back in selectedOption.
        /// </summary>
        [Route("api/su/disassembly/closesu", Name = "disassemblyclosesu"), HttpPut]
        public HttpResponseMessage SUDissasemblyCloseSU(string suCode, bool ignoreQuestion = false, string selectedOption = "")
        {
            // Nothing is loaded, validated or changed until the client confirms.
            if (ignoreQuestion == false)
            {
                return ResponseTools.GetConfirmationResponse(Translator.Translate("Are you sure to perform close SU operation"),
                                                             Translator.Translate("Yes"),
                                                             Translator.Translate("No"),
                                                             "");
            }

            var suManager = new SUManager(Connection);
            var irManager = new IRManager(Connection);

            var su = suManager.GetSU(suCode, false, false);

            // Validation runs before the included-SU question, so it runs again on the call that
            // carries selectedOption.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.SUClosing, CheckPointTypeEnum.OnApplies, su, null, null, su.UserFields);

            // With no license plates the question is skipped and the close goes ahead with
            // closeParent = true.
            if (String.IsNullOrEmpty(selectedOption) && su.LicensePlates.Count > 0)
                return ResponseTools.GetOptionsResponse(Translator.Translate("Close also included Storage Units?"), "selectedOption",
                                                     new[]{
                                                    new KeyValuePair<string,string>("0", Translator.Translate("Yes")),
                                                    new KeyValuePair<string,string>("1", Translator.Translate("No")),
                                                    new KeyValuePair<string,string>("-1", Translator.Translate("Cancel"))
                                                });            

            bool closeParent = true;

            // "-1" (Cancel) stops the close. Only "1" (No) turns off closeParent. Any other value,
            // including an empty option, closes with closeParent = true.
            if (selectedOption.Equals("-1", StringComparison.InvariantCultureIgnoreCase))
                return ResponseTools.GetErrorResponse(Translator.Translate("Operation cancelled"));

            if (selectedOption.Equals("1", StringComparison.InvariantCultureIgnoreCase))
                closeParent = false;


            // Closing comes before the register save because the items that CloseSU returns are
            // what get written.
            var items = suManager.CloseSU(su, closeParent);
            irManager.SaveInventoryRegister(items, -2, -2, true, "", "");

            // A successful close returns 204 with no body.
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }


        /// <summary>
        /// Wraps a bare business item in a new ScannerPlaceholder with an empty form id and
        /// transaction -1, then uses the same lookup as the scanning route.
        /// </summary>
        [Route("api/su/stockcounting/searchSU1", Name = "stockcountingsearchsu1"), HttpPut]
        public HttpResponseMessage SearchSUForStockCounting(BusinessItem bi, string suCodeOrSSCC = "", bool decode = true, bool useSSCC = false)
        {
            var scannerData = new ScannerPlaceholder();
            scannerData.BusinessItem = bi;
            scannerData.ScannerData.WMSFormId = string.Empty;
            scannerData.ScannerData.WMSTransaction = -1;
            return ScanSUForStockCounting(scannerData, suCodeOrSSCC, decode, useSSCC);
        }


        [Route("api/su/stockcounting/searchSU", Name = "stockcountingsearchsu"), HttpPut]
        [SupportedScanningSegments(ApplicationIdentifierFieldsNamingsConstants.SUCode, ApplicationIdentifierFieldsNamingsConstants.SSCC)]
        public HttpResponseMessage ScanSUForStockCounting(ScannerPlaceholder scannerData, string suCodeOrSSCC = "", bool decode = true, bool useSSCC = false)
        {
            // An empty input is rejected before any barcoder is built or any lookup is made.
            if (String.IsNullOrEmpty(suCodeOrSSCC))
            {
                return ResponseTools.GetErrorResponse("Not valid SU code");
            }

            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            // The SU code is resolved with the caller's decode and useSSCC flags. The SSCC below
            // is always resolved with decoding on.
            string code = GetSUCodeFromScanner(suCodeOrSSCC, decode, barcoder, useSSCC);

            string sscc = string.Empty;

            if (!String.IsNullOrEmpty(suCodeOrSSCC))
                sscc = GetSSCCCodeFromScanner(suCodeOrSSCC, true);

            // The existence check comes first so a missing SU and a closed SU give different
            // errors.
            if (LicensePlateManager.SUExists(Connection, code, true, false, false))
            {
                if (LicensePlateManager.IsSUAvailbleForOperation(Connection, code, false))
                {
                    scannerData.BusinessItem[ApplicationIdentifierFieldsNamingsConstants.SUCode] = code;
                    // SUCodeOrSSCC gets the resolved SSCC when there is one, or else the raw
                    // input, while SUCode always gets the resolved code.
                    if (!String.IsNullOrEmpty(sscc)) { scannerData.BusinessItem[ApplicationIdentifierFieldsNamingsConstants.SUCodeOrSSCC] = sscc; }
                    else { scannerData.BusinessItem[ApplicationIdentifierFieldsNamingsConstants.SUCodeOrSSCC] = suCodeOrSSCC; }

                    // The fields are set before validation so the OnScanning checks see the
                    // resolved SU.
                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.SUStockCounting, CheckPointTypeEnum.OnScanning, scannerData.BusinessItem);

                    var response = new HttpResponseMessage(HttpStatusCode.OK);
                    // On success the business item, with its fields filled in, is returned as JSON
                    // with 200.
                    response.Content = new ObjectContent<BusinessItem>(scannerData.BusinessItem, new JsonMediaTypeFormatter());
                    return response;
                }
                return ResponseTools.GetErrorResponse("SU is closed");
            }
            return ResponseTools.GetErrorResponse("SU was not found");
        }

        /// <summary>
        /// The code is taken from the scanner's raw data, not from suCodeOrSSCC, which only has to
        /// be non-empty here.
        /// </summary>
        [Route("api/su/stockcountingwms/searchSU", Name = "stockcountingwmssearchsu"), HttpPut]
        [SupportedScanningSegments(ApplicationIdentifierFieldsNamingsConstants.SUCode, ApplicationIdentifierFieldsNamingsConstants.SSCC)]
        public HttpResponseMessage ScanSUForStockCountingWMS(ScannerPlaceholder scannerData, string suCodeOrSSCC = "", bool decode = true, bool useSSCC = false)
        {
            if (String.IsNullOrEmpty(suCodeOrSSCC))
            {
                return ResponseTools.GetErrorResponse("Not valid SU code");
            }

            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            bool decoded = barcoder.Parse(scannerData.ScannerData.RawData);

            // The lookup uses the WMS connection taken from the request, while the existence and
            // availability checks use the controller's Connection.
            var conn = Request.GetWMSConnection(true);

            string code = LicensePlateManager.GetSUCodeFromScanner(barcoder, barcoder.RawData, conn, false);
            if (LicensePlateManager.SUExists(Connection, code, true, false, false))
            {
                if (LicensePlateManager.IsSUAvailbleForOperation(Connection, code, false))
                {
                    BusinessItem bi = scannerData.BusinessItem;
                    // Only SUCodeOrSSCC is set, and it holds the resolved SU code; SUCode is left
                    // as it came in.
                    bi[ApplicationIdentifierFieldsNamingsConstants.SUCodeOrSSCC] = code;

                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.SUStockCounting, CheckPointTypeEnum.OnScanning, bi);

                    var response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
                    return response;
                }
                // Same error texts as the plain stock counting scan, so clients can handle both
                // routes alike.
                return ResponseTools.GetErrorResponse("SU is closed");
            }
            return ResponseTools.GetErrorResponse("SU was not found");
        }
    }
}
