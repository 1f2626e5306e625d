/*
 * Handles stock-counting endpoints that remove batches, serials or whole storage units (SUs) from
 * a counting document, and that resolve, validate and select an SU from typed or scanned input.
 * The removal endpoints work in two rounds: a call without ignoreQuestion returns a translated
 * Yes/No confirmation and changes nothing, and only a repeat call with ignoreQuestion set to true
 * builds an action and executes it through the inventory counting service fetched for the document
 * Code. The SU endpoints resolve a value as either an SU code or an SSCC. They then check it in
 * order: availability, presence on the current list, and presence in another open counting.
 * SelectSUFromScanner decodes the scan first, then either hands a new SU to AddNewSU or the addsu
 * workflow, or shows the details of an SU already on the list.
 */
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using NLog;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Configuration;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Removes one batch from an SU line of the counting identified by Code. The client is
        /// expected to call it twice: once to receive the confirmation question, and again with
        /// ignoreQuestion true to perform the deletion.
        /// </summary>
        [HttpPut, Route("api/stockcountingwms/{Code}/removebatchfromsu", Name = "removebatchfromsu")]
        public HttpResponseMessage RemoveBatchFromSU(BusinessItem bi, string Code, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage();
            var dbConnectionParams = Connection;

            string suCode = bi["SUCode"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = (int)bi["BinAbsEntry"];
            // A bin entry of zero or below is passed on as an empty string, and any positive value
            // as its digits. For example, 0 gives "" and 15 gives "15".
            string binAbsEntryStr = binAbsEntry <= 0 ? string.Empty : binAbsEntry.ToString();
            string distNumber = bi["DistNumber"];
            string biType = bi["Type"];

            // The service is fetched before the Type check, even though only the EDIT branch below
            // uses it.
            var scSercive = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, dbConnectionParams);
            // Only items whose Type is EDIT, in any letter case, lead to a question or a deletion.
            // Any other Type skips both, and the item is echoed back unchanged.
            if (biType.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
            {
                DeleteBatchManagedItemAction action;
                // Returning the confirmation here ends the request, so nothing is deleted on this
                // first round.
                if (!ignoreQuestion)
                {
                    var question = string.Format(Translator.Translate("Are you sure to delete batch '{0}' from the list?"), distNumber);
                    var negativeAnswerText = Translator.Translate("No");
                    var positiveAnswerText = Translator.Translate("Yes");
                    return CylaLia.WebAPI.Tools.ResponseTools.GetConfirmationResponse(question, positiveAnswerText, negativeAnswerText);
                }
                else
                {
                    action = new DeleteBatchManagedItemAction(itemCode, whsCode, binAbsEntryStr, distNumber, suCode);
                    scSercive.Execute(action, dbConnectionParams.Token);
                }
            }
            // The incoming item is echoed back as JSON with the default status of a new
            // HttpResponseMessage, which is 200 OK.
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Works like RemoveBatchFromSU but targets one serial number. It uses the same Type check,
        /// the same confirmation round and the same bin entry conversion.
        /// </summary>
        [HttpPut, Route("api/stockcountingwms/{Code}/removeserialfromsu", Name = "removeserialfromsu")]
        public HttpResponseMessage RemoveSerialFromSU(BusinessItem bi, string Code, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage();
            var dbConnectionParams = Connection;

            string suCode = bi["SUCode"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = (int)bi["BinAbsEntry"];
            string binAbsEntryStr = binAbsEntry <= 0 ? string.Empty : binAbsEntry.ToString();
            string serialNumber = bi["SerialNumber"];
            string biType = bi["Type"];



            var scSercive = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, dbConnectionParams);
            // As with batches, a non-EDIT Type returns the item untouched without asking.
            if (biType.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
            {
                DeleteSerialManagedItemAction action;
                if (!ignoreQuestion)
                {
                    var question = string.Format(Translator.Translate("Are you sure to delete serial '{0}' from the list?"), serialNumber);
                    var negativeAnswerText = Translator.Translate("No");
                    var positiveAnswerText = Translator.Translate("Yes");
                    return CylaLia.WebAPI.Tools.ResponseTools.GetConfirmationResponse(question, positiveAnswerText, negativeAnswerText);
                }
                else
                {
                    action = new DeleteSerialManagedItemAction(itemCode, whsCode, binAbsEntryStr, serialNumber, suCode);
                    scSercive.Execute(action, dbConnectionParams.Token);
                }
            }
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Removes an entire SU from the counting. Unlike the batch and serial endpoints, it has no
        /// Type check, so every call without ignoreQuestion gets the confirmation question.
        /// </summary>
        [HttpPut, Route("api/stockcountingwms/{Code}/removesu", Name = "removesu")]
        public HttpResponseMessage RemoveSU(BusinessItem bi, string Code, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage();
            var dbConnectionParams = Connection;

            string suCode = bi["SUCode"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = (int)bi["BinAbsEntry"];
            string binAbsEntryStr = binAbsEntry <= 0 ? string.Empty : binAbsEntry.ToString();



            var scSercive = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, dbConnectionParams);
            RemoveSUAction action;
            if (!ignoreQuestion)
            {
                var question = string.Format(Translator.Translate("Are you sure to delete SU '{0}' from the list?"), suCode);
                var negativeAnswerText = Translator.Translate("No");
                var positiveAnswerText = Translator.Translate("Yes");
                return CylaLia.WebAPI.Tools.ResponseTools.GetConfirmationResponse(question, positiveAnswerText, negativeAnswerText);
            }
            else
            {
                // The action receives only the SU code, warehouse and bin. The item code is read
                // above but not passed.
                action = new RemoveSUAction(suCode, whsCode, binAbsEntryStr);
                scSercive.Execute(action, dbConnectionParams.Token);
                response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
                return response;
            }

        }
        /// <summary>
        /// Replaces SUCodeOrSSCC with the code of an open SU record that matches the value either
        /// as a code or as an SSCC. If neither query finds a match, the typed value is returned as
        /// it came in.
        /// </summary>
        [HttpPut, Route("api/stockcountingwms/setSUCode")]
        public HttpResponseMessage SetSUCode(BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;
            // The text from GetWithNoLock is inserted right after the table name in both queries
            // below.
            var tableLock = conn.GetWithNoLock();
            string code = bi["Code"];
            string suCodeOrSSCC = bi["SUCodeOrSSCC"];
            if (!string.IsNullOrEmpty(suCodeOrSSCC))
            {
                // Doubling each single quote lets the value sit inside the single-quoted SQL
                // literals of the two queries.
                var escapedValue = suCodeOrSSCC.Replace("'", "''");
                var sqlSSCC = string.Format("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" {0} WHERE \"U_SSCC\" = '{1}' AND \"U_Status\" = 'O'", tableLock, escapedValue);
                var sqlCode = string.Format("SELECT \"U_Code\" FROM \"@CT_WMS_OSTU\" {0} WHERE \"U_Code\" = '{1}' AND \"U_Status\" = 'O'", tableLock, escapedValue);
                string suCodeByCode = conn.ExecuteScalar<string>(sqlCode);
                string suCodeBySSCC = conn.ExecuteScalar<string>(sqlSSCC);
                if (!string.IsNullOrEmpty(suCodeByCode)) bi["SUCodeOrSSCC"] = suCodeByCode;
                // This assignment runs after the code match, so when both queries find a row, the
                // SSCC result wins.
                if (!string.IsNullOrEmpty(suCodeBySSCC)) bi["SUCodeOrSSCC"] = suCodeBySSCC;
            }
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Returns 204 No Content when the SU passes every check, or when no SU value was sent.
        /// Otherwise it returns an error response for the first check that fails, in the order
        /// shown.
        /// </summary>
        [HttpPut, Route("api/stockcountingwms/ValidateSUCode")]
        public HttpResponseMessage ValidateSUCode(BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.NoContent);
            var conn = Connection;
            string code = bi["Code"];
            string suCode = bi["SUCodeOrSSCC"];
            // An empty value is not treated as an error, and none of the checks run.
            if (string.IsNullOrEmpty(suCode)) return response;

            if (!LicensePlateManager.IsSUAvailbleForOperation(Connection, suCode, false))
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("SU was not found"));

            var scSercive = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, conn);
            var suLine = scSercive.GetSUInfo(suCode);
            // A non-null line from the service means this counting already lists the SU.
            if (suLine != null)
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("This SU already exists on the list"));
            else
            {
                // The query object is built for the database type of the connection, as reported
                // by IsHana.
                var scQuery = new InventoryCountingQueries(conn.IsHana);
                var existsInSC = scQuery.SUExistsInStockCounting(conn.Token, suCode);
                if(existsInSC) return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("This SU already exists in another open stock counting"));
                return response;
            }
        }
        /// <summary>
        /// Runs the same checks as ValidateSUCode, but reads the item from the scanner placeholder.
        /// The scanned value is used as it stands, without barcode decoding.
        /// </summary>
        [HttpPut, Route("api/stockcountingwms/ValidateSUCodeScanner")]
        public HttpResponseMessage ValidateSUCodeScanner(ScannerPlaceholder scannerData)
        {

            var response = new HttpResponseMessage(HttpStatusCode.NoContent);
            
            var conn = Connection;
            var bi = scannerData.BusinessItem;
            string code = bi["Code"];
            string suCode = bi["SUCodeOrSSCC"];
            if (string.IsNullOrEmpty(suCode)) return response;

            if (!LicensePlateManager.IsSUAvailbleForOperation(Connection, suCode, false))
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("SU was not found"));

            var scSercive = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, conn);
            var suLine = scSercive.GetSUInfo(suCode);
            if (suLine != null)
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("This SU already exists on the list"));
            else
            {
                var scQuery = new InventoryCountingQueries(conn.IsHana);
                var existsInSC = scQuery.SUExistsInStockCounting(conn.Token, suCode);
                if (existsInSC) return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("This SU already exists in another open stock counting"));
                return response;
            }

        }
        /// <summary>
        /// Turns a scanned or typed value into an SU code and routes the request. An SU that is not
        /// yet on the list is checked and then added, while an SU already listed leads to its
        /// details.
        /// </summary>
        [HttpPut, Route("api/stockcountingwms/selectSUFromScanner", Name = "stockcountingwmsselectsufromscanner")]
        [SupportedScanningSegments("SUCode", "SSCC")]
        public HttpResponseMessage SelectSUFromScanner(ScannerPlaceholder scannerData, string suCodeOrSSCC = "", bool decode = true, bool useSSCC = false)
        {
            var conn = Connection;
            // The value comes from the route or query string, not from the scanner item, and an
            // empty value is rejected immediately.
            if (string.IsNullOrEmpty(suCodeOrSSCC))
            {
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("Not valid SU code");
            }

            // The decoder picked here is passed on to GetSUCodeFromScanner. When it is null, that
            // method falls back to the controller's Decoder.
            var preferredDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var suCode = GetSUCodeFromScanner(suCodeOrSSCC, decode, preferredDecoder, useSSCC);
            var bi = scannerData.BusinessItem;
            // Both SU fields receive the resolved code, and MasterSUCode is cleared, before the
            // item is passed to any of the follow-up methods below.
            bi["SUCode"] = suCode;
            bi["SUCodeOrSSCC"] = suCode;
            bi["MasterSUCode"] = string.Empty ;
            string code = bi["Code"];
            var scService = CylaLia.WMS.API.Services.InventoryCounting.InventoryCountingServiceManager.GetInventoryCountingSerivice(code, conn);
            var line = scService.GetSUInfo(suCode);
            // For an SU not yet on the list, it must first exist and then be available for the
            // operation. These two checks produce the separate "SU was not found" and "SU is
            // closed" errors.
            if (line == null)
            {
                if (LicensePlateManager.SUExists(Connection, suCode, true))
                {
                    if (LicensePlateManager.IsSUAvailbleForOperation(Connection, suCode, false))
                    {
                        string whsCode = bi["WhsCode"];
                        // When a warehouse is already known, the SU is added directly. Otherwise
                        // the addsu workflow is started.
                        if (!string.IsNullOrEmpty(whsCode))
                            return AddNewSU(bi);
                        else
                            return Workflow(bi, "addsu");
                    }
                    else
                    {
                        return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("SU is closed");
                    }
                }
                else
                {
                    return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("SU was not found");
                }
            }
            // For an SU already on the list, its existing line supplies the warehouse and bin used
            // to show the details.
            string whs = line.Whs;
            string binAbs = line.BinAbs;

            return ShowSUDetails(bi, whs, binAbs);
        }
        /// <summary>
        /// Resolves the SU code from a raw scan. With decoding on, an SU code identifier takes
        /// priority over an SSCC identifier. With decoding off, useSSCC alone decides whether the
        /// value is looked up as an SSCC.
        /// </summary>
        private string GetSUCodeFromScanner(string scannerValue, bool decodeBarcode, BarcodeDecoder preferredDecoder, bool useSSCC = false)
        {
            string suValue = "";
            InventoryCountingQueries invQueries = new InventoryCountingQueries(Connection.IsHana);

            if (decodeBarcode)
            {
                // When no preferred decoder is given, the controller's Decoder parses the scan.
                BarcodeDecoder decoder = preferredDecoder == null ? Decoder : preferredDecoder;
                decoder.Parse(scannerValue);
                if (decoder.HasValue(SupportedApplicationIdentifier.USCODE))
                {
                    suValue = decoder.GetValue(SupportedApplicationIdentifier.USCODE);
                }
                else if (decoder.HasValue(SupportedApplicationIdentifier.SSCC))
                {
                    // An SSCC is mapped to its SU code through a database lookup, so the result
                    // depends on what that query returns.
                    suValue = invQueries.GetSUFromSSCC(Connection.Token, decoder.GetValue(SupportedApplicationIdentifier.SSCC));
                }
                else
                {
                    // When the decoder finds neither identifier, the raw scanned text is used as
                    // the SU code.
                    suValue = scannerValue;
                }
            }
            else
            {
                if (useSSCC)
                {
                    suValue = invQueries.GetSUFromSSCC(Connection.Token, scannerValue);
                }
                else
                {
                    // For example, with decode false and useSSCC false, a value of "SU001" is
                    // returned unchanged as "SU001".
                    suValue = scannerValue;
                }
            }

            return suValue;
        }
    }

}
