/*
 * Handles storage-unit scans and the filter and workflow responses around them. A scan is parsed
 * by a decoder and checked for a status block. A known SU code then leads to the SU details
 * workflow. Otherwise the decoded data becomes FilterText, FilterBin and ExtraFields values that
 * are echoed back to the client, and two cleanup endpoints reset those values. The other methods
 * build creation workflows and the existing-SU workflow, which registers or reuses a transaction
 * in a service and links it to the parent item through the SUTransactionGUID value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.SU;
using OpenNETCF.IoC;

using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.WorkflowStepSettings.Tools.Transaction.AddExistingSU;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        private HttpResponseMessage suscan([FromBody] BusinessItem value, BarcodeDecoder preferredDecoder, string scannerValue = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // A caller-supplied decoder takes precedence; otherwise the controller's own Decoder
            // parses the scanned text.
            var decoder = preferredDecoder == null ? Decoder : preferredDecoder;
            var ok = decoder.Parse(scannerValue);
            // The first status check works on the raw scan, before any SU code is resolved. A
            // non-empty result is a message key that is translated and returned as an error.
            var block = LicensePlateManager.BlockSUActionByStatus(decoder, decoder.RawData, Request.GetWMSConnection());
            if (!string.IsNullOrEmpty(block))
                return ResponseTools.GetErrorResponse(Translator.Translate(block));

            string suCode = LicensePlateManager.GetSUCodeFromScanner(decoder, decoder.RawData, Request.GetWMSConnection());
            // For an SU that already exists, a second status check runs against the resolved code.
            // Only if that passes does the client move to the SU details workflow, with SUCode set
            // on the item.
            if (LicensePlateManager.SUExists(Request.GetWMSConnection(), suCode))
            {
                string suBlock = LicensePlateManager.BlockSUActionByStatus(Request.GetWMSConnection(), suCode, false, true);
                if (!string.IsNullOrEmpty(suBlock))
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate(suBlock));
                }

                value["SUCode"] = suCode;
                return SUWorkflow(value, "sudetails");
            }

            // From here on the SU does not exist, so the scan is turned into search filters
            // instead.
            string filterText = string.Empty;
            string filterBin = string.Empty;
            string extrFields = string.Empty;
            if (decoder.HasValue(SupportedApplicationIdentifier.SUPPLIER_SERIAL_NUMBER))
            {
                filterText = decoder.GetValue(SupportedApplicationIdentifier.SUPPLIER_SERIAL_NUMBER);
            }

            if (decoder.HasValue(Decoders.SHIP_TO_LOCATION))
            {
                var tempValue = decoder.GetValue(Decoders.SHIP_TO_LOCATION);
                // A ship-to location becomes the bin filter only when the connection recognizes it
                // as a bin; any other value is dropped.
                if (Request.GetWMSConnection().IsBin(tempValue))
                    filterBin = tempValue;
            }

            if (CustomConfiguration.ReadBoolValue("chbSUEnableAndSetCustomBarCodeToExtraFieldInScanSUInfo"))
            {
                // The setting is read as "identifier,fieldName". Its first part is matched
                // case-insensitively against the decoder's recognized keys. For example, the
                // setting "KEY1,FieldA" with a decoded KEY1 of "X9" gives ExtraFields "FieldA,X9".
                string extraFieldConfig = CustomConfiguration.ReadValue("SUBarCodeExtraFieldScanSUInfo");
                if (!string.IsNullOrEmpty(extraFieldConfig))
                {
                    var tabExtraFieldPair = extraFieldConfig.Split(',');
                    var extraFieldValue = decoder.RecognizedIdentificationKeys.FirstOrDefault(prp => prp.Key.Equals(tabExtraFieldPair[0], StringComparison.InvariantCultureIgnoreCase)).Value;
                    // A missing key yields a default pair with a null Value, so ExtraFields stays
                    // empty.
                    if(!string.IsNullOrEmpty(extraFieldValue)) extrFields = $"{tabExtraFieldPair[1]},{ extraFieldValue}";
                }
            }

            // When the scan produced none of the three filters, the whole raw scan is used as
            // free-text search.
            if(string.IsNullOrEmpty(filterText) && string.IsNullOrEmpty(filterBin) && string.IsNullOrEmpty(extrFields))
                filterText = decoder.RawData;

            value["FilterText"] = filterText;
            value["FilterBin"] = filterBin;
            value["ExtraFields"] = extrFields;
            // The whole incoming business item, now carrying the three filter values, is returned
            // as JSON.
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Clears only the bin and extra-field filters in the item header; FilterText is kept.
        /// </summary>
        [HttpPut, Route("api/su/scancleanfiltertext")]
        public HttpResponseMessage ScanCleanFilterText(ScannerPlaceholder scanner)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            BusinessItem value = scanner.BusinessItem;
            value.Header["FilterBin"] = "";
            value.Header["ExtraFields"] = "";
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Resets all three filter values in the header so that a later search is unfiltered.
        /// </summary>
        [HttpPut, Route("api/su/cleanfiltertext")]
        public HttpResponseMessage CleanFilterText(BusinessItem value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            value.Header["FilterText"] = "";
            value.Header["FilterBin"] = "";
            value.Header["ExtraFields"] = "";
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
        
       
        [HttpPut, Route("api/su/CreateNewINSUWitchCreatorSU")]
        public HttpResponseMessage CreateNewINSUWitchSUWizard(BusinessItem bi, string selectedOption = "", string creatorType = "")
        {
            var response = new HttpResponseMessage();
            var connection = Connection;
            
            // The first call, without an option, returns a prompt. Its answer comes back in the
            // "selectedOption" parameter as "0" (new SU), "1" (SU wizard) or "-1" (cancel).
            if (string.IsNullOrEmpty(selectedOption))
            {
                return ResponseTools.GetOptionsResponse(
                    Translator.Translate("SU Options"),
                    "selectedOption",
                    new KeyValuePair<string, string>("0", Translator.Translate("New SU")),
                    new KeyValuePair<string, string>("1", Translator.Translate("SU Wizard")),
                    new KeyValuePair<string, string>("-1", Translator.Translate("Cancel")));
            }

            // Building the workflow is left to the storage-unit manager, which receives
            // GetWorkflow so it can load workflow definitions itself.
            Workflow workflow = ControllerTools.StorageUnit.Manager.PrepareWorkFlowCreateNewINSUWitchSUWizard(connection, bi, GetWorkflow, selectedOption, creatorType);
            response.Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter());
            // The WMSContentType header marks the body as a Workflow rather than a plain business
            // item.
            response.Headers.Add("WMSContentType", "Workflow");
            return response;
        }

        private HttpResponseMessage StartExistingSUWorkflow(BusinessItem value, string suCode, string whsCode, TransactionWMS transactionType,string parentWorkflowID="")
        {
            // Both the workflow and its business object are loaded from fixed relative paths under
            // the configured folders.
            var path = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10), @"SU\AddExistingSU\AddExistingSU.xml");
            var boPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"SU\AddExistingSU\BOAddExistingSU.xml");
            BusinessObject boPC = GetBusinessObject(boPath);
            BusinessItem bi = new BusinessItem(boPC);
            // The new item starts with one empty child line.
            bi.Childs.Add(new SubBusinessItem());
            // Given an SU code, the workflow opens that SU from the parent's license plates in
            // edit mode. Its bin is copied over and the location section is hidden.
            if (!string.IsNullOrEmpty(suCode))
            {
                var existingSU = value.LicensePlates.FirstOrDefault(prp => prp["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
                bi.LicensePlates.Add(existingSU);
                bi["ShowLocInfo"] = false;
                bi["BinCode"] = existingSU["BinCode"];
                bi["BinAbs"] = existingSU["BinAbs"];
                bi["ShowSUList"] = false;
                bi["EditMode"] = true;
                bi["DisableDelete"] = false;
                DocumentsTools.ChangeUoMsToInventory(value, existingSU);
                CylaLia.WebAPI.Controllers.SU.AddExistingSUController.PrepareSUContentForDisplay(bi,  existingSU);
            }
            else
            {
                // For a new SU, location info is shown only if bins are enabled for the warehouse.
                if (Request.GetWMSConnection().BinEnabled(whsCode))
                {
                    bi["ShowLocInfo"] = true;
                }
                else
                    bi["ShowLocInfo"] = false;
            }

            bi["WhsCode"] = whsCode;
            bi["TransactionWMS"] = transactionType;
            bi["QuantityBaseUnits"] = 0;

            var sUTransactionService = RootWorkItem.Services.Get<ISUTransactionService>();
            // The GUID links this child workflow to a transaction held by the service. On the
            // first call a transaction is registered and its GUID is stored on the parent item.
            // Later calls reattach the current parent item to the same transaction, so it works on
            // fresh data.
            string sUTransactionGUID = value.GetValue<string>("SUTransactionGUID",null);
            if (string.IsNullOrEmpty(sUTransactionGUID))
            {
                var sUTransaction  = new AddOrDeleteExistingSUTransaction(transactionType, value);
                sUTransactionGUID = sUTransactionService.RegisterTransaction(sUTransaction);
                value["SUTransactionGUID"]= sUTransactionGUID;
            }
            else
            {
                var sUTransaction = sUTransactionService.GetTransaction(sUTransactionGUID);
                sUTransaction.ParentTransactionBI = value;
            }
            
            bi["SUTransactionGUID"] =  sUTransactionGUID;
            Workflow actualWorkFlow = GetWorkflow(path,bi);
            // With a parent workflow ID, the editor adjusts the loaded workflow before it is
            // returned.
            if (!string.IsNullOrEmpty(parentWorkflowID))
            {
                var editor =
                    new AddExistingSUWorkflowEditor(actualWorkFlow, parentWorkflowID, transactionType, false);
                editor.Edit();
            }

            return ResponseTools.GetWorkflowResponse(actualWorkFlow);
        }
    }
}
