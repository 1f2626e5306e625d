/*
 * Serves the quick transfer of a whole storage unit (SU) to another warehouse or bin. A
 * BusinessItem travels back and forth with the client, and each endpoint edits its header fields.
 * Workflow builds the screen. Scanner, saveWhsAndBin and SelectExistingSU fill in the source
 * location and the SU. SelectWhs and SelectBinCode fill in the destination. resetSU clears the
 * selection. Post turns the selected SU into a stock transfer document and saves the SU movement
 * records in the same database transaction. The steps depend on header fields written by earlier
 * calls: Series, SUSelectByScanOnly, WhsCode and ToWhsCode must already be set when the later
 * endpoints run.
 */
using CylaLia.Core.DI.Tools;
using CylaLia.Base.ServiceLayer;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Core2.DI;
using CylaLia.Core2.DI.Database;
using CylaLia.Base.CustomQuery;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using NLog;
using System.IO;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.Base.Session;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.CustomConfig;
using CylaLia.Barcode.Decoder;

using CylaLia.Base.Extensions.Warehouse;
using System.Text;
using SDK = CylaLia.ProcessForce.API;
using OpenNETCF.IoC;
using CylaLia.Tools;
using System.Web;
using CylaLia.Base.HttpTools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Tools.Translations;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.Barcoder;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public class SUQuickTranferController : BaseController
    {
        /// <summary>
        /// General log; Post writes a one-line summary here when saving the transfer fails.
        /// </summary>
        private static NLog.Logger _log = LogManager.GetLogger("CylaLia WMS Server");
        /// <summary>
        /// Detailed log; Post writes the full XML of a failed transfer document here, between
        /// separator lines.
        /// </summary>
        private static NLog.Logger _detailedLog = LogManager.GetLogger("WMSDetailed");
        /// <summary>
        /// The id picks the screen. "sulist" builds the main transfer workflow from the BO
        /// definition, and "changewhs" builds the warehouse-change workflow on the caller's item.
        /// Any other id returns an empty response with the default OK status.
        /// </summary>
        [HttpGet, HttpPut, Route("api/suquicktransfer/workflow/{id}")]
        public HttpResponseMessage Workflow(BusinessItem bi, string id = "", int wmsLineNum = -1, string whsCode = "")
        {
            var response = new HttpResponseMessage();
            var connection = Connection;
            // Keys are matched case-insensitively to the BO header below; a key only becomes a
            // default if the BO defines a property with that name.
            var defaults = new Dictionary<string, object>
            {
                { "ShowWhs",false},{ "ToWhsCode",string.Empty},{"SUCode",string.Empty },
                { "ShowWarehouses",false}
            };
             // Read once per request; when true, SelectExistingSU rejects any SU that was not
             // marked as scanned (SUScan).
             var scanOnly = CustomConfiguration.ReadBoolValue("QuickSuTransferSUOnlyByScanning");

      defaults["ShowWhs"] = false;
      defaults["ToWhsCode"] = string.Empty;
      defaults["SUCode"] = string.Empty;
      defaults["ShowWarehouses"] = false;
      // Added here as a fifth key, so the scan-only setting reaches the client as a BO default.
      defaults["SUSelectByScanOnly"] = scanOnly;

      if (id.Equals("sulist", StringComparison.InvariantCultureIgnoreCase))
            {
                var workflowPath = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(), "suquicktransfer/SUQuickTranfer.xml");
                var boPath = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "SUQuickTransfer/BOSUQuickTransfer.xml");
                var businessObj = GetBusinessObject(boPath);
                if (defaults.Count > 0)
                {
                    foreach (var item in defaults)
                    {
                        // A default whose key has no matching header property is skipped without
                        // error.
                        var property = businessObj.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                        if (property != null)
                            property.DefaultValue = item.Value;
                    }
                }
                var workflowItem = new CylaLia.WebAPI.Model.BusinessItem.BusinessItem(businessObj);
                // When the client sends its current item, the chosen source location is carried
                // into the new workflow item. Missing fields fall back to an empty string, or to
                // -1 for the bin entries, which means "no bin". The area panel is reset to closed
                // with its status shown.
                if (bi != null)
                {
                    workflowItem["WhsCode"] = bi.Header.Any(p => p.Name.Equals("WhsCode")) ? bi["WhsCode"] : string.Empty;
                    workflowItem["BinCode"] = bi.Header.Any(p => p.Name.Equals("BinCode")) ? bi["BinCode"] : string.Empty;
                    workflowItem["BinAbs"] = bi.Header.Any(p => p.Name.Equals("BinAbs")) ? bi["BinAbs"] : -1;
                    workflowItem["BinAbsEntry"] = bi.Header.Any(p => p.Name.Equals("BinAbsEntry")) ? bi["BinAbsEntry"] : -1;
                    workflowItem["AbsEntry"] = bi.Header.Any(p => p.Name.Equals("AbsEntry")) ? bi["AbsEntry"] : -1;
                    workflowItem["EnableArea"] = false;
                    workflowItem["AreaInfoStatus"] = true;
                    workflowItem["AreaInfo"] = bi.Header.Any(p => p.Name.Equals("AreaInfoWhs")) ? bi["AreaInfoWhs"] : string.Empty;
                }
                var wf = GetWorkflow(workflowPath, workflowItem);
                // Fixed workflow identifier, independent of the XML file name.
                wf.Uid = "QuickSUTransfer";
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("changewhs", StringComparison.InvariantCultureIgnoreCase))
            {
                var workflowPath = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(), "suquicktransfer/ChangeWhs.xml");
                // Built on the client's own item rather than on a fresh BO, so the warehouse
                // screen starts from the current values; it is translated before being serialized.
                var wf = GetWorkflow(workflowPath, bi);
                WorkflowTranslator.TranslateWorkflow(wf, Translator);
                response.Content = new ObjectContent<Workflow>(wf, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            return response;
        }
        /// <summary>
        /// Clears AreaInfoStatus and echoes the item back as JSON; no other field is changed.
        /// </summary>
        [HttpPut, Route("api/suquicktransfer/SetFirst")]
        public HttpResponseMessage SetFirst([FromBody]BusinessItem item, bool ignoreQuestion = false)
        {
            item.Header["AreaInfoStatus"] = false;
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(JsonConvert.SerializeObject(item));
            return response;
        }
        /// <summary>
        /// Closes the area panel. AreaInfo is restored from AreaInfoWhs when that field exists
        /// (matched through EqualsICIC); otherwise it stays empty.
        /// </summary>
        [HttpPut, Route("api/suquicktransfer/CloseArea")]
        public HttpResponseMessage CloseArea([FromBody]BusinessItem item, bool ignoreQuestion = false)
        {
            item.Header["EnableArea"] = false;
            item.Header["AreaInfo"] = string.Empty;
            item.Header["AreaInfoStatus"] = true;
            if (item.Header.Exists(k => k.Name.EqualsICIC("AreaInfoWhs")))
                item.Header["AreaInfo"] = item.Header["AreaInfoWhs"];
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(JsonConvert.SerializeObject(item));
            return response;
        }


        /// <summary>
        /// Expects at least two items. Index 0 is the current screen item, swapped for its full
        /// cached copy. Index 1 carries the chosen WhsCode and, optionally, BinAbsEntry. With fewer
        /// than two items the indexer throws.
        /// </summary>
        [HttpPut, Route("api/suquicktransfer/saveWhsAndBin")]
        public HttpResponseMessage ChangeDefaultWhs2(BusinessItemPlaceholder value)
        {
            var response = new HttpResponseMessage();
            var connection = Connection;

            var source = value.BusinessItems[0];
            var boCache = RootWorkItem.Services.Get<IBOCacheService>();
            source = boCache.GetCachedBO(source);

            var bi = value.BusinessItems[1];
            string whsCode = bi["WhsCode"];
            string binCode = string.Empty;
            // Without a BinAbsEntry field the location is the warehouse alone: the bin entry stays
            // -1 and the bin code stays empty.
            int binAbsEntry = -1;
            if (bi.Header.Exists(k => k.Name.EqualsICIC("BinAbsEntry")))
            {
                binAbsEntry = bi["BinAbsEntry"];
                binCode = connection.BinCode(binAbsEntry);
            }
            // The same AbsEntry is written into BinAbsEntry, BinAbs and AbsEntry because later
            // code reads different ones of these names.
            source["WhsCode"] = whsCode;
            source["BinAbsEntry"] = binAbsEntry;
            source["BinAbs"] = binAbsEntry;
            source["AbsEntry"] = binAbsEntry;
            source["BinCode"] = binCode;
            // Example: whsCode "" gives the translated "Warehouse not selected"; whsCode "W1" with
            // bin "B-01" gives "B-01"; "W1" with no bin gives "W1".
            source["AreaInfo"] = string.IsNullOrEmpty(whsCode) ? Translator.Translate("Warehouse not selected") : !string.IsNullOrEmpty(binCode) ? binCode : whsCode;
            source["AreaInfoWhs"] = source["AreaInfo"];
            // resetSU later keeps the source bin only while this value is greater than zero.
            source["AreaInfoBin"] = binAbsEntry;
            // The cache is updated with the full item before thinning, so the server keeps every
            // field while the client receives the reduced copy.
            boCache.UpdateBO(source);
            source = boCache.ThinnerBO(source);
            response.Content = new ObjectContent<BusinessItem>(source, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }

        /// <summary>
        /// Handles every scan field of the screen; ScannerAction (case-insensitive) chooses the
        /// branch, and an unknown action returns OK with no content. For location scans the
        /// barcode's AI_421 value is used when parsing succeeded and it exists, otherwise the raw
        /// scanned text. Unknown values produce a 500 response with a translated message, while a
        /// rejection by the custom query validation is thrown as an exception.
        /// </summary>
        [HttpPut, Route("api/suquicktransfer/Scanner")]
        [SupportedScanningSegmentsAttribute("BinOrWhs", "SUCode", "SSCC")]
        public HttpResponseMessage Scanner([FromBody]ScannerPlaceholder scannerData, string scannerValue = "", string ScannerAction = "")
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var connection = Connection;
            var bo = RootWorkItem.Services.Get<IBOCacheService>();
            // Works on the cached full copy of the posted item, so the header edits below apply to
            // that object.
            var source = bo.GetCachedBO(scannerData.BusinessItem);

            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, connection.Token, connection.IsHana);
            var parsed = barcoder.Parse(scannerValue);

            // Destination scan. A warehouse code goes straight to SelectWhs. A bin code first
            // resolves its warehouse, then runs SelectWhs only for its header changes and its
            // same-warehouse check, then hides the bin picker because the bin is already known,
            // and finally lets SelectBinCode produce the response.
            if (ScannerAction.Equals("ToWhs", StringComparison.InvariantCultureIgnoreCase))
            {
                var whsCode = string.Empty;
                var binCode = string.Empty;
                int binAbs = -1;
                if (parsed && barcoder.HasValue(SupportedApplicationIdentifier.AI_421))
                    whsCode = barcoder.GetValue(SupportedApplicationIdentifier.AI_421);
                else
                    whsCode = barcoder.RawData;


                if (connection.IsWarehouse(whsCode))
                    response = SelectWhs(source, whsCode);
                else if (connection.IsBin(whsCode))
                {
                    binCode = whsCode;
                    whsCode = connection.WhsCodeFromBin(whsCode);
                    binAbs = connection.BinAbsEntry(binCode);
                    SelectWhs(source, whsCode);
                    source.Header["ShowToBinSelection"] = false;
                    response = SelectBinCode(source, binAbs);
                }
                else
                {
                    // Clearing the code skips the custom query check below, so only the 500
                    // response is returned.
                    whsCode = string.Empty;
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                }

                if (!string.IsNullOrEmpty(whsCode))
                {

                    // Runs after the header has already been changed; a rejected value throws
                    // instead of returning an error response.
                    if (!CustomQueryManager.Manager.ValidScannerValue(whsCode, connection, Request, TransactionWMS.QuickSUTransfer, QueryTypeEnum.Warehouses, source, null, null, source.UserFields, false))
                        throw new Exception(Translator.Translate("Incorrect WhsCode"));
                }
            }


            // Source scan. A warehouse sets only WhsCode. A bin sets WhsCode resolved from the
            // bin, BinAbs and BinCode, and the item is returned as it is.
            if (ScannerAction.Equals("FromWhs", StringComparison.InvariantCultureIgnoreCase))
            {
                var whsCode = string.Empty;
                var binCode = string.Empty;
                int binAbs = -1;
                if (parsed && barcoder.HasValue(SupportedApplicationIdentifier.AI_421))
                    whsCode = barcoder.GetValue(SupportedApplicationIdentifier.AI_421);
                else
                    whsCode = barcoder.RawData;


                if (connection.IsWarehouse(whsCode))
                {
                    source.Header["WhsCode"] = whsCode;
                    response.Content = new ObjectContent<BusinessItem>(source, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                }
                else if (connection.IsBin(whsCode))
                {
                    binCode = whsCode;
                    whsCode = connection.WhsCodeFromBin(whsCode);
                    binAbs = connection.BinAbsEntry(binCode);
                    source.Header["WhsCode"] = whsCode;
                    source.Header["BinAbs"] = binAbs;
                    source.Header["BinCode"] = binCode;

                    response.Content = new ObjectContent<BusinessItem>(source, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                }
                else
                {
                    whsCode = string.Empty;
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                }

                if (!string.IsNullOrEmpty(whsCode))
                {
                    if (!CustomQueryManager.Manager.ValidScannerValue(whsCode, connection, Request, TransactionWMS.QuickSUTransfer, QueryTypeEnum.Warehouses, source, null, null, source.UserFields, false))
                        throw new Exception(Translator.Translate("Incorrect WhsCode"));
                }
            }
            // One scan may name a location, an SU, or both. The SU code comes from
            // LicensePlateManager. The location is taken from AI_421 or from the raw text, the
            // same as in the other branches.
            if (ScannerAction.Equals("SUList", StringComparison.InvariantCultureIgnoreCase))
            {
                var suCode = LicensePlateManager.GetSUCodeFromScanner(barcoder, scannerValue, connection, true);
                var whsCode = string.Empty;
                var binCode = string.Empty;
                int binAbs = -1;
                if (parsed && barcoder.HasValue(SupportedApplicationIdentifier.AI_421))
                    whsCode = barcoder.GetValue(SupportedApplicationIdentifier.AI_421);
                else
                    whsCode = barcoder.RawData;


                // Because the raw text is used when AI_421 is missing, a plain SU barcode also
                // goes through the location checks. It lands in the error branch, and a known SU
                // found below then replaces that error response.
                if (!string.IsNullOrEmpty(whsCode))
                {
                    // A warehouse scan clears every bin field to -1 or empty. AreaInfoBin gets
                    // binAbs, which is still -1 here, so resetSU will not keep a bin.
                    if (connection.IsWarehouse(whsCode))
                    {
                        source.Header["WhsCode"] = whsCode;
                        source.Header["AreaInfoWhs"] = string.IsNullOrEmpty(whsCode) ? Translator.Translate("Warehouse not selected") : whsCode;
                        source.Header["AreaInfoBin"] = binAbs;
                        source.Header["AreaInfo"] = source.Header["AreaInfoWhs"];
                        source.Header["BinAbs"] = -1;
                        source.Header["BinCode"] = string.Empty;
                        source.Header["BinAbsEntry"] = -1;
                        source.Header["AbsEntry"] = -1;
                        response.Content = new ObjectContent<BusinessItem>(source, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    }
                    else if (connection.IsBin(whsCode))
                    {
                        binCode = whsCode;
                        whsCode = connection.WhsCodeFromBin(whsCode);
                        binAbs = connection.BinAbsEntry(binCode);
                        source.Header["WhsCode"] = whsCode;
                        source.Header["BinAbs"] = binAbs;
                        source.Header["BinCode"] = binCode;
                        source.Header["BinAbsEntry"] = binAbs;
                        source.Header["AbsEntry"] = binAbs;
                        // binCode is always non-empty in this branch, so the label is the bin code
                        // unless the warehouse lookup returned an empty code.
                        source.Header["AreaInfoWhs"] = string.IsNullOrEmpty(whsCode) ? Translator.Translate("Warehouse not selected") : !string.IsNullOrEmpty(binCode) ? binCode : whsCode;
                        source.Header["AreaInfoBin"] = binAbs;
                        source.Header["AreaInfo"] = source.Header["AreaInfoWhs"];
                        response.Content = new ObjectContent<BusinessItem>(source, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                    }
                    else
                    {
                        // Emptying the code both skips the validation below and lets the "nothing
                        // found" block choose the final error.
                        whsCode = string.Empty;
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        response.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                    }
                    if (!string.IsNullOrEmpty(whsCode))
                    {
                        if (!CustomQueryManager.Manager.ValidScannerValue(whsCode, connection, Request, TransactionWMS.QuickSUTransfer, QueryTypeEnum.Warehouses, source, null, null, source.UserFields, false))
                            throw new Exception(Translator.Translate("Incorrect WhsCode"));
                    }

                }

                // SUScan marks the selection as scanned, which satisfies the scan-only rule
                // checked in SelectExistingSU.
                if (!string.IsNullOrEmpty(suCode))
                {
                    if (LicensePlateManager.SUExists(connection, suCode))
                    {
                        source.Header["SUScan"] = true;
                        response = SelectExistingSU(source, suCode);
                    }
                    else
                    {
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        response.Content = new StringContent(Translator.Translate("Incorrect SU Code or SSCC"));
                    }
                }

                // Nothing usable was found, so the message follows which identifiers the barcode
                // held: AI_91 or AI_00 give the SU error, AI_421 gives the warehouse error, and
                // anything else gives "Invalid barcode". This replaces an earlier "Incorrect
                // WhsCode" response.
                if (string.IsNullOrEmpty(suCode) && string.IsNullOrEmpty(whsCode))
                {
                    if (barcoder.HasValue(SupportedApplicationIdentifier.AI_91) || barcoder.HasValue(SupportedApplicationIdentifier.AI_00))
                    {
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        response.Content = new StringContent(Translator.Translate("Incorrect SU Code or SSCC"));
                    }
                    else
                    {
                        if (barcoder.HasValue(SupportedApplicationIdentifier.AI_421))
                        {
                            response.StatusCode = HttpStatusCode.InternalServerError;
                            response.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                        }
                        else
                        {
                            response.StatusCode = HttpStatusCode.InternalServerError;
                            response.Content = new StringContent(Translator.Translate("Invalid barcode"));
                        }
                    }
                }



            }
            // The destination bin is looked up within the already chosen ToWhsCode through the
            // two-argument BinAbsEntry, then stored by SelectBinCode.
            if (ScannerAction.Equals("ToBinCode", StringComparison.InvariantCultureIgnoreCase))
            {
                var binCode = string.Empty;
                int binAbs = -1;
                if (parsed && barcoder.HasValue(SupportedApplicationIdentifier.AI_421))
                    binCode = barcoder.GetValue(SupportedApplicationIdentifier.AI_421);
                else
                    binCode = barcoder.RawData;

                if (connection.IsBin(binCode))
                {
                    string toWhsCode = source.Header["ToWhsCode"];
                    binAbs = connection.BinAbsEntry(binCode, toWhsCode);
                    response = SelectBinCode(source, binAbs);
                }
                else
                {
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.Content = new StringContent(Translator.Translate("Incorrect Bin Code"));
                }

                // binAbs stays -1 when the scan was not a bin, so this check still runs in that
                // case, with "-1" as its value.
                if (binAbs != 0)
                {
                    if (!CustomQueryManager.Manager.ValidScannerValue(binAbs.ToString(), connection, Request, TransactionWMS.QuickSUTransfer, QueryTypeEnum.Bins, source, null, null, source.UserFields, false))
                        throw new Exception(Translator.Translate("Incorrect Bin Code"));
                }
            }



            return response;
        }
        /// <summary>
        /// Manual selection from the list. SUScan is not set here, so when scanning is required the
        /// client's current SUScan value decides.
        /// </summary>
        [HttpPut, Route("api/suquicktransfer/selectexistingsu")]
        public HttpResponseMessage SelectExistingSUEntryPoint(BusinessItem value, string code = "")
        {
            return SelectExistingSU(value, code);
        }
        /// <summary>
        /// Checks run in this order: the scan-only rule, SU existence, block status, and
        /// catch-weight items (which throw). Then the SU is attached and the default series set.
        /// Then the SU is compared with any source location already chosen. Finally the source
        /// location is overwritten with the SU's own. An error response does not include the item,
        /// so the SU attached before a mismatch never reaches the client.
        /// </summary>
        private HttpResponseMessage SelectExistingSU(BusinessItem value, string code = "")
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var connection = Connection;
            value["TransactionWMS"] = (int)TransactionWMS.QuickSUTransfer;
            // Example: with SUSelectByScanOnly true and SUScan false (a pick from the list), the
            // selection is refused.
            if (value["SUSelectByScanOnly"] && !value["SUScan"])
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("SU selection is only possible via scanning"));
            }
            if (LicensePlateManager.SUExists(connection, code))
            {
                // A non-empty message means the SU's status blocks this action; the message is
                // translated and returned.
                var blockStatusMessage = LicensePlateManager.BlockSUActionByStatus(connection, code, false);
                if (!string.IsNullOrEmpty(blockStatusMessage))
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate(blockStatusMessage));
                }

                var suManager = new SUManager(connection);
                var su = suManager.GetSU(code);
                ValidateCatchWeight(su);
                value.LicensePlates.Add(su);
                // Default stock transfer series for the user. Post later casts Header["Series"] to
                // int, so this must be set before posting.
                value["Series"] = DocumentSeriesTool.DefaultSeriesForUer(Request.GetWMSConnection(), ((int)BoObjectTypes.oStockTransfer).ToString());

                value["SUCode"] = code;
                value["SSCC"] = su.Header["SSCC"];
                string whsCode = value.Header["WhsCode"];
                int binAbs = value.Header["BinAbs"];
                string binCode = value.Header["BinCode"];
                string suWhsCode = su.Header["WhsCode"];
                int suBinAbs = su.Header["BinAbs"];
                string suBinCode = su.Header["BinCode"];
                // Checked only when a source warehouse is already chosen. Warehouses are compared
                // case-insensitively. Bins are compared case-sensitively, and only when a source
                // bin is set, the warehouse uses bins and the SU has a bin.
                if (!string.IsNullOrEmpty(whsCode))
                {
                    if (!whsCode.Equals(suWhsCode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return ResponseTools.GetErrorResponse(Translator.Translate("Selected SU does not match selected warehouse"));
                    }
                    else if (!string.IsNullOrEmpty(binCode) && (connection.BinEnabled(whsCode)))
                    {
                        if (!string.IsNullOrEmpty(suBinCode))
                        {
                            if (!binCode.Equals(suBinCode))
                            {
                                return ResponseTools.GetErrorResponse(Translator.Translate("Selected SU does not match selected bin code"));
                            }
                        }
                    }
                }

                // The remark shows the SU's bin when it has one, otherwise its warehouse.
                value.Header["RemarksInfoFromWhsBin"] = !string.IsNullOrEmpty(suBinCode) ? suBinCode : suWhsCode ?? "";
                value.Header["WhsCode"] = suWhsCode ?? "";
                // A bin entry of zero or below is stored as -1, meaning no bin.
                value.Header["BinAbs"] = suBinAbs <= 0 ? -1 : suBinAbs;
                value.Header["BinCode"] = suBinCode ?? "";

                // The SU's child lines are appended to the item; resetSU removes them again.
                foreach (var item in su.Childs)
                {
                    value.Childs.Add(item);
                }

            }
            else
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("SU does not exists"));
            }
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        /// <summary>
        /// Wraps the SU in a temporary item so the DocumentsTools iterator can walk its license
        /// plates. For each one, the first child's lines with ItemType "IT" are checked, and any
        /// catch-weight item code makes it throw.
        /// </summary>
        private void ValidateCatchWeight(LicensePlate su)
        {
            List<LicensePlate> sus = null;
            var conn = Request.GetWMSConnection();

            var localValue = new BusinessItem();
            localValue.LicensePlates.Add(su);
            CylaLia.WebAPI.Tools.DocumentsTools.IterateActionOverItemsLicencePlates(localValue, sus, (stu) =>
            {
                var items = stu.Childs[0].Properties.Where(lpl => lpl.Properties.GetValue<string>("ItemType").EqualsICIC("IT")).ToList();

                var anyCatchWeightItem = items.Any(k => conn.IsCatchWeightItem(k.GetValue<string>("ItemCode")));
                if (anyCatchWeightItem)
                    throw new Exception(Translator.Translate("SU with Catch Weight item is not supported"));

                return false;
            });
        }
        /// <summary>
        /// Route for choosing the destination warehouse from a list; the scanner reaches the same
        /// logic through the private method.
        /// </summary>
        [HttpPut, Route("api/suquicktransfer/selectwhs")]
        public HttpResponseMessage SelectWhsEntryPoint(BusinessItem value, string ToWhsCode = "")
        {
            return SelectWhs(value, ToWhsCode);
        }

        /// <summary>
        /// Sets the destination warehouse and tells the client whether to show a bin picker. A
        /// destination without bins may not equal the source warehouse (compared
        /// case-insensitively), because there is no other location inside it to move to. A
        /// destination with bins may equal the source; SelectBinCode then rejects only an identical
        /// bin.
        /// </summary>
        private HttpResponseMessage SelectWhs(BusinessItem value, string ToWhsCode = "")
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var connection = Connection;
            value.Header["ToWhsCode"] = ToWhsCode;
            if (connection.BinEnabled(ToWhsCode))
            {
                value.Header["ShowToBinSelection"] = true;
            }
            else
            {
                value.Header["ShowToBinSelection"] = false;

                if (value.Header["WhsCode"].Equals(value.Header["ToWhsCode"], StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception(Translator.Translate("Destination warehouse must be different from source"));
                }
            }
            // The remark shows the warehouse for now; SelectBinCode replaces it with the bin code.
            value.Header["RemarksInfoToWhsBin"] = ToWhsCode;
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }


        [HttpPut, Route("api/suquicktransfer/tobincode")]
        public HttpResponseMessage SelectBinCodeEntryPoint(BusinessItem value, int ToBinAbs = 0)
        {
            return SelectBinCode(value, ToBinAbs);
        }
        /// <summary>
        /// Example: WhsCode and ToWhsCode both "01" with BinAbs 5 and ToBinAbs 5 throws; ToBinAbs 6
        /// passes. When BinAbs is 0 the check is skipped. After the check the destination bin
        /// entry, its code and the remark are stored.
        /// </summary>
        private HttpResponseMessage SelectBinCode(BusinessItem value, int ToBinAbs = 0)
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var connection = Connection;
            if (value.Header["WhsCode"].Equals(value.Header["ToWhsCode"], StringComparison.InvariantCultureIgnoreCase) && value.Header["BinAbs"] == ToBinAbs && value.Header["BinAbs"] != 0)
                throw new Exception(Translator.Translate("Destination bin must be different from source"));

            value.Header["ToBinAbs"] = ToBinAbs;
            var toBinCode = connection.BinCode(ToBinAbs);
            string toWhsCode = value.Header["ToWhsCode"];
            value.Header["ToBinCode"] = toBinCode;
            value.Header["RemarksInfoToWhsBin"] = toBinCode;

            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }


        /// <summary>
        /// Undoes an SU selection, and only when the header has an SUCode field. The destination is
        /// always cleared. The source warehouse is kept while AreaInfoWhs is set, and the source
        /// bin while AreaInfoBin is above zero, so a location chosen by scan or saveWhsAndBin
        /// survives the reset.
        /// </summary>
        [HttpPut, Route("api/suquicktransfer/resetSU")]
        public HttpResponseMessage resetSU(BusinessItem value, bool ClearAll = false)
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var connection = Connection;
            value.Header["SUScan"] = false;

            if (value.Header.Any(p => p.Name.Equals("SUCode")))
            {
                // Removes the SU added by SelectExistingSU, which is expected to be the first
                // license plate.
                if (value.LicensePlates.Count > 0)
                    value.LicensePlates.RemoveAt(0);

                if (value.Childs.Count > 0)
                {
                    // The first child is removed, and the remaining children are kept but their
                    // properties are cleared.
                    value.Childs.RemoveAt(0);
                    foreach (var sbi in value.Childs)
                    {
                        sbi.Properties.Clear();
                    }
                }
                if (ClearAll)
                {
                    value.Header["AreaInfoWhs"] = string.Empty;
                    value.Header["AreaInfoBin"] = -1;
                    // With ClearAll the area label is set to this text without translation, and
                    // the source location is then cleared by the checks below.
                    value.Header["AreaInfo"] = "Warehouse not selected";
                }
                value.Header["SUCode"] = string.Empty;
                if (string.IsNullOrEmpty(value.Header["AreaInfoWhs"]))
                    value.Header["WhsCode"] = string.Empty;
                if (value.Header["AreaInfoBin"] <= 0)
                {
                    value.Header["BinCode"] = string.Empty;
                    value.Header["BinAbs"] = -1;
                    value.Header["BinAbsEntry"] = -1;
                    value.Header["AbsEntry"] = -1;
                }
                value.Header["ToWhsCode"] = string.Empty;
                value.Header["ToBinAbs"] = -1;
                value.Header["ToBinCode"] = string.Empty;
            }
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Fills the transfer header and writes one line per distinct ItemCode in the SU's first
        /// child, using the summed quantity. A row of type "su" is a nested SU: it is loaded by its
        /// code and handled by a recursive call with the same locations, and all its lines are
        /// added to the same document. An existing series or matching warehouse on the document is
        /// kept.
        /// </summary>
        public StockTransfer prepareStockTransferForSU(StockTransfer qst, LicensePlate su, string fromWhsCode, string toWhsCode, int fromBinAbs, int toBinAbs, int Series)
        {
            var connection = Connection;
            var fromWhsBinEnabled = connection.BinEnabled(fromWhsCode);
            var toWhsBinEnabled = connection.BinEnabled(toWhsCode);
            var blockNegativeInventory = connection.IsBlockNegativeInventoryBy();
            // The header warehouse is replaced only when it differs case-insensitively, so in the
            // end it always equals the argument, ignoring case.
            qst.FromWarehouse = !qst.FromWarehouse.Equals(fromWhsCode, StringComparison.InvariantCultureIgnoreCase) ? fromWhsCode : qst.FromWarehouse;
            qst.ToWarehouse = !qst.ToWarehouse.Equals(toWhsCode, StringComparison.InvariantCultureIgnoreCase) ? toWhsCode : qst.ToWarehouse;
            qst.Series = qst.Series == 0 ? Series : qst.Series;
            // For nested SU rows the group key is the SU code, which is why it is passed to GetSU
            // below.
            var content = su.Childs[0].Properties.GroupBy(prp => prp.Properties["ItemCode"]);
            foreach (var line in content)
            {
                var itemCode = $"{line.Key}";
                var manageType = ItemUtils.GetItemManageType(connection.Token, itemCode);
                var isSU = line.FirstOrDefault(p => $"{p.Properties["ItemType"]}".Equals("su", StringComparison.InvariantCultureIgnoreCase)) != null;
                if (isSU)
                {
                    try
                    {
                        var suManager = new SUManager(connection);
                        var exSU = suManager.GetSU($"{line.Key}");
                        qst = prepareStockTransferForSU(qst, exSU, fromWhsCode, toWhsCode, fromBinAbs, toBinAbs, Series);
                        continue;
                    }
                    catch (Exception)
                    {
                        // Any failure while loading or processing a nested SU is reported as "SU
                        // does not exists", without the original message.
                        throw new Exception(Translator.Translate("SU does not exists"));

                    }
                }
                // These are cursor objects on the document: property setters fill the current row,
                // and Add() commits it and starts a new one. Every value below must therefore be
                // set before the matching Add().
                var transferLine = qst.Lines;
                var lineBatches = transferLine.BatchNumbers;
                var lineSerials = transferLine.SerialNumbers;
                var binAllocations = transferLine.BinAllocations;
                // A bin entry of 0 means "no bin" and leaves the code empty.
                var fromBinCode = fromBinAbs != 0 ? connection.BinCode(fromBinAbs) : "";
                var toBinCode = toBinAbs != 0 ? connection.BinCode(toBinAbs) : "";
                var lineQuantity = line.Sum(prp => (double)prp.Properties["Quantity"]);
                transferLine.ItemCode = itemCode;
                transferLine.Quantity = lineQuantity;
                transferLine.FromWarehouseCode = fromWhsCode;
                transferLine.WarehouseCode = toWhsCode;
                // The destination bin code goes into the U_ToBinCode user field only when a
                // destination bin exists.
                if (!string.IsNullOrEmpty(toBinCode))
                    transferLine.UserFields.Fields.Item("U_ToBinCode").Value = toBinCode;

                // Batch items: each sub-line becomes one batch row, with DistNumber and Quantity
                // defaulting to "" and 0 when missing. The batch count is read before
                // lineBatches.Add(), and AllocateBins subtracts one, which links each bin
                // allocation to the batch row being filled.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    var subContent = line.SelectMany(s => s.SubLines.Select(p => p.Properties));
                    foreach (var batch in subContent)
                    {
                        var distNumber = $"{(batch.Any(b => b.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)) ? batch.FirstOrDefault(p => p.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)).Value : "")}";
                        var quantity = (double)(batch.Any(b => b.Name.Equals("Quantity", StringComparison.InvariantCultureIgnoreCase)) ? batch.FirstOrDefault(p => p.Name.Equals("Quantity", StringComparison.InvariantCultureIgnoreCase)).Value : 0);

                        lineBatches.BatchNumber = distNumber;
                        lineBatches.Quantity = quantity;
                        AllocateBins(binAllocations, quantity, toBinAbs, fromBinAbs, transferLine.BatchNumbers.Count, fromWhsBinEnabled, toWhsBinEnabled, -1);
                        lineBatches.Add();
                    }
                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    var subContent = line.SelectMany(s => s.SubLines.Select(p => p.Properties));
                    foreach (var batch in subContent)
                    {
                        var distNumber = $"{(batch.Any(s => s.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)) ? batch.FirstOrDefault(p => p.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)).Value : "")}";
                        var quantity = (double)(batch.Any(s => s.Name.Equals("Quantity", StringComparison.InvariantCultureIgnoreCase)) ? batch.FirstOrDefault(p => p.Name.Equals("Quantity", StringComparison.InvariantCultureIgnoreCase)).Value : 0);

                        lineSerials.BaseLineNumber = transferLine.LineNum;
                        lineSerials.SystemSerialNumber = WarehouseExtensions.SysNumberForSerialNumber(connection, itemCode, distNumber);
                        lineSerials.InternalSerialNumber = distNumber;

                        AllocateBins(binAllocations, quantity, toBinAbs, fromBinAbs, transferLine.SerialNumbers.Count, fromWhsBinEnabled, toWhsBinEnabled, transferLine.LineNum);
                        lineSerials.Add();
                    }
                }
                else
                {
                    // Items without batches or serials get a single set of allocations covering
                    // the whole summed quantity.
                    AllocateBins(binAllocations, lineQuantity, toBinAbs, fromBinAbs, transferLine.BatchNumbers.Count, fromWhsBinEnabled, toWhsBinEnabled, -1);
                }
                transferLine.Add();
            }
            return qst;
        }
        /// <summary>
        /// Adds up to two allocation rows with the same quantity: into toBinAbs when the
        /// destination uses bins, and out of fromBinAbs when the source does. Example: quantity 10
        /// with both warehouses using bins gives a 10-unit to-row and a 10-unit from-row; without
        /// bins on either side nothing is added. A negative lineNum leaves BaseLineNumber unset.
        /// </summary>
        private void AllocateBins(StockTransferLinesBinAllocations binAllocations, double lineQuantity, int toBinAbs, int fromBinAbs, int serialandBatchNumebrsBaseLine, bool fromWhsBinEnabled, bool toWhsBinEnabled, int lineNum)
        {
            if (toWhsBinEnabled)
            {
                binAllocations.Quantity = lineQuantity;
                binAllocations.BinAbsEntry = toBinAbs;
                binAllocations.BinActionType = BinActionTypeEnum.batToWarehouse;
                binAllocations.SerialAndBatchNumbersBaseLine = serialandBatchNumebrsBaseLine - 1;
                if (lineNum >= 0)
                    binAllocations.BaseLineNumber = lineNum;
                binAllocations.Add();
            }
            if (fromWhsBinEnabled)
            {
                binAllocations.Quantity = lineQuantity;
                binAllocations.BinAbsEntry = fromBinAbs;
                binAllocations.BinActionType = BinActionTypeEnum.batFromWarehouse;
                binAllocations.SerialAndBatchNumbersBaseLine = serialandBatchNumebrsBaseLine - 1;
                if (lineNum >= 0)
                    binAllocations.BaseLineNumber = lineNum;
                binAllocations.Add();
            }
        }
        /// <summary>
        /// Builds the transfer from the first attached SU. Under a per-request lock it adds the
        /// document and saves the SU records in one transaction. It commits, or on failure rolls
        /// back and returns 500. After a commit, serialization (when enabled), printing and the
        /// semaphore release run in background tasks.
        /// </summary>
        [HttpPost, Route("api/suquicktransfer")]
        public HttpResponseMessage Post(BusinessItem value, string printerName = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;
            var qst = (StockTransfer)conn.Company.GetBusinessObject(BoObjectTypes.oStockTransfer);
            var docKey = 0;
            var docKeyStr = string.Empty;

            string fromWhsCode = value.Header["WhsCode"];
            string toWhsCode = value.Header["ToWhsCode"];


            var remark = $"{value["Remarks"]}";

            // Missing bin fields become 0, which prepareStockTransferForSU treats as "no bin".
            int fromBinAbs = value.Header.Exists(p => p.Name.Equals("BinAbs")) ? value.Header["BinAbs"] : 0;
            int toBinAbs = value.Header.Exists(p => p.Name.Equals("ToBinAbs")) ? value.Header["ToBinAbs"] : 0;
            var toBinCode = toBinAbs != 0 ? WarehouseExtensions.BinCode(conn, toBinAbs) : "";
            var suCode = $"{value.Header["SUCode"]}";
            // Cast directly, so the header must already hold Series (set in SelectExistingSU).
            Int32 Series = (int)value.Header["Series"];

            var suManager = new SUManager(conn);
            // Only the first license plate is transferred. With none attached, su is null and
            // preparing the transfer throws.
            var su = value.LicensePlates.FirstOrDefault();
            qst = prepareStockTransferForSU(qst, su, fromWhsCode, toWhsCode, fromBinAbs, toBinAbs, Series);
            List<SimpleBusinessItem> irLines = new List<SimpleBusinessItem>();
            List<SimpleBusinessItem> postedIrLines = new List<SimpleBusinessItem>();
            var irManager = new IRManager(conn);
            var companyService = conn.Company.GetCompanyService();
            var ostu = companyService.GetGeneralService("CT_WMS_OSTU");
            var oirg = companyService.GetGeneralService("CT_WMS_OIRG");
            // Posting requests that map to the same lock object run one at a time. Remarks are
            // applied before the transaction starts.
            lock (LockObject(Request))
            {
                DocumentsTools.SetDocumentRemarks(remark, qst);
                conn.StartTransaction();
                docKey = 0;
                docKeyStr = string.Empty;
                try
                {


                    // A return value of 0 means the document was added. Its new key is parsed so
                    // the inventory register rows can be linked to this stock transfer.
                    var ret = qst.Add();
                    if (ret == 0)
                    {
                        docKeyStr = conn.Company.GetNewObjectKey();
                        var id = Int32.Parse(docKeyStr);
                        // Records from saving the SU and from moving it to the destination are
                        // saved together. A copy is kept in postedIrLines because irLines is
                        // cleared, and serialization needs the records afterwards.
                        irLines.AddRange(suManager.SaveSU(su));
                        irLines.AddRange(suManager.TransferSU(su, toWhsCode, toBinAbs, toBinCode));
                        irManager.SaveInventoryRegister(irLines, id, (int)BoObjectTypes.oStockTransfer);
                        postedIrLines.AddRange(irLines);
                        irLines.Clear();
                        // Reads the company's last error again, so a failure recorded during the
                        // SU and register steps also leads to the rollback below.
                        ret = conn.Company.GetLastErrorCode();
                    }

                    // Rolls back only if the transaction is still open. The failed document's XML
                    // goes to the detailed log, and the client gets the error description after
                    // AddInformationBinCode has processed it.
                    if (ret != 0)
                    {
                        if (conn.InTransaction)
                            conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        var xml = qst.GetAsXML();
                        _detailedLog.Error("=====================================================");
                        _detailedLog.Error(xml);
                        _detailedLog.Error("=====================================================");
                        _log.Error("Error when saving inventory transfer. SAP Code: {0}, SAP Message: {1}", conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent(ControllerTools.Common.Manager.AddInformationBinCode(conn, conn.Company.GetLastErrorDescription()));

                        return response;
                    }

                    var docMsg = string.Empty;
                    // The commit happens before docKey is set, so the background tasks below only
                    // ever see a committed document entry.
                    conn.EndTransaction(BoWfTransOpt.wf_Commit);
                    docKey = Int32.Parse(docKeyStr);
                    var customConfiguration = CustomConfigurationManager.GetReader(conn);
                    // Runs without blocking the response, and its errors are only logged. The user
                    // id is looked up by the WMS user name, passed through ParamBuilder.
                    if (customConfiguration.ReadBoolValue("SerializationEnabled"))
                    {
                        Task.Run(() =>
                        {
                            try
                            {
                                var serviceLayer = ServiceLayerConnection.GetSericeLayerConnection(conn, Session);
                                int userId = conn.ExecuteScalar<int>($"SELECT \"USERID\" FROM \"OUSR\" WHERE \"USER_CODE\" = {ParamBuilder.ParseParameter(conn.UserName)}");
                                SerializationExtensions.Manager.PostSerializationDataForST(serviceLayer, value, postedIrLines, docKey, ((int)BoObjectTypes.oStockTransfer).ToString(), userId, 0);
                            }
                            catch (Exception exc)
                            {
                                _log.Error(exc, exc.Message);
                            }
                        });
                    }
                }

                catch (Exception exc)
                {
                    if (conn.InTransaction)
                        conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw new Exception(exc.Message, exc);
                }
                finally
                {
                    // Runs on every path, including the early 500 return, and releases the
                    // document object and the company service.
                    qst.Dispose();
                    companyService.Dispose();
                }
            }
            // Reached only after a successful commit; the early 500 return and thrown exceptions
            // skip both printing and this semaphore release. Print errors are logged, and the
            // semaphore for this user and device address is released even when printing fails.
            Task.Run(() =>
            {
                try
                {
                    var printer = new Printer("StockTransfer", conn, printerName);
                    printer.PrintAfterAddDoc(docKey);
                }
                catch (Exception exc)
                {
                    _log.Error(exc, exc.Message);
                }
                finally
                {
                    try
                    {
                        SemaphorTools.Manager.DecelerateSemaphorForUserAndDevId(conn, RequestTools.GetAddressIPv4(Request), RequestTools.GetUserNameWMS(Request));
                    }
                    catch (Exception exc)
                    {
                        _log.Error(exc, exc.Message);
                    }
                }
            });
            // Success returns 201 Created with no body, without waiting for printing or
            // serialization.
            response = new HttpResponseMessage(HttpStatusCode.Created);
            return response;


        }
    }
}
