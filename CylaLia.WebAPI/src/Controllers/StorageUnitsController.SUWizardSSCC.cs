/*
 * Three PUT endpoints on the storage-unit controller: two attach an SSCC to a storage unit held in
 * a posted business item, and one starts a workflow that creates a new storage unit. The SSCC
 * endpoints take the number either from a second business item or from a scanned barcode. They
 * reject it through ValidationSSCC if it is already in use, write it to a row of the second child
 * collection and to the license plate with the same SUCode, and return the edited business item as
 * JSON. The new-SU endpoint first asks the client to pick an option and builds the workflow only
 * once one is sent back.
 */
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

using CylaLia.Base.Extensions.SU;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : Base.BaseController
    {
        #region Storage Unit Wizard
        [HttpPut]
        [Route("api/su/SUWizard/SetSSCCForSU")]
        public HttpResponseMessage SUWizardSetSSCCForSU(Model.Placeholders.BusinessItemPlaceholder bi)
        {
            HttpResponseMessage message = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            // The first item is the one edited and returned; the second carries the entered SSCC
            // and the WMSLineNum of the target row.
            var value = bi.BusinessItems[0];
            var transferValue = bi.BusinessItems[1];

            string SSCC = transferValue["SSCC"];
            if (string.IsNullOrEmpty(SSCC))
                return ResponseTools.GetErrorResponse(Translator.Translate("SSCC can no be empty"));
            if (ValidationSSCC(this.Connection, value, SSCC))
                return ResponseTools.GetErrorResponse(Translator.Translate("This unique number is already used"));
            // The row is chosen by matching WMSLineNum against the value sent in the transfer
            // item.
            var su = value.Childs[1].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == transferValue["WMSLineNum"]);
            su["SSCC"] = SSCC;

            ((((value.LicensePlates.
                FirstOrDefault(prp => prp.Header["SUCode"]
                .Equals(su["SUCode"], StringComparison.InvariantCultureIgnoreCase))))))
                .Header["SSCC"] = SSCC;
            message.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return message;
        }

        [HttpPut]
        [Route("api/su/SUWizard/ScanSetSSCCForSUList")]
        [SupportedScanningSegments("SSCC")]
        public HttpResponseMessage ScanSUWizardSetSSCCForSUList(Model.Placeholders.ScannerPlaceholder scannerData)
        {
            HttpResponseMessage message = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            // The barcoder is picked from the scan data, connection token and HANA flag; only an
            // SSCC application identifier is accepted from the parsed string.
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawDataString);

            string delivery = "";
            if (barcoder.HasValue(Barcode.Decoder.SupportedApplicationIdentifier.SerialShippingContainerCode))
                delivery = barcoder.GetValue(Barcode.Decoder.SupportedApplicationIdentifier.SerialShippingContainerCode);
            else
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid barcode"));
            var value = scannerData.BusinessItem;
            if (ValidationSSCC(this.Connection, value, delivery))
                return ResponseTools.GetErrorResponse(Translator.Translate("This unique number is already used"));
            // The scan path fills the first row whose SSCC is empty. For rows with SSCC "A", ""
            // and "", the second row gets the number; if every row is filled, an error is
            // returned.
            var su = value.Childs[1].Properties.FirstOrDefault(prp => string.IsNullOrEmpty(prp.Properties["SSCC"]));
            if (su != null)
            {
                su["SSCC"] = delivery;
                ((((value.LicensePlates.
                    FirstOrDefault(prp => prp.Header["SUCode"]
                    .Equals(su["SUCode"], StringComparison.InvariantCultureIgnoreCase))))))
                    .Header["SSCC"] = delivery;
            }
            else return ResponseTools.GetErrorResponse(Translator.Translate("All SU have SSCC"));

            message.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return message;
        }

        /// <summary>
        /// Returns true when the SSCC is in use: on any license plate (case-insensitive), in the
        /// ExistSSCC list, or per SUExtensions.SSCCCodeExist for this connection; the database
        /// check runs even after a local match.
        /// </summary>
        private bool ValidationSSCC(WMSConnection conn, Model.BusinessItem.BusinessItem value, string sscc)
        {
            bool error = false;
            string existSSCCText = value["ExistSSCC"];
            // ExistSSCC is a semicolon list; ";111;;222;" becomes ["111","222"], since empty
            // entries are dropped.
            List<string> ExistSSCC = existSSCCText.Trim(new char[] { ';' }).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if ((value.LicensePlates.
                FirstOrDefault(bb => (bb["SSCC"]).Equals(sscc, StringComparison.InvariantCultureIgnoreCase))) == null
                && !ExistSSCC.Exists(prp => prp.Equals(sscc, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Doesnt exist
            }
            else
                error = true;
            if (SUExtensions.SSCCCodeExist(conn, sscc))
                error = true;
            return error;
        }
        #endregion

        #region SU

        [HttpPut]
        [Route("api/su/newsu")]
        public HttpResponseMessage CreateNewINSU([FromBody] Model.BusinessItem.BusinessItem bi, string selectedOption = "", string defaultItemCode = "", string creatorType = "")
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var conn = Connection;
            // An empty selectedOption returns a choice of "0" (New SU) or "-1" (Cancel) under the
            // key selectedOption, which the client sends back on the next call.
            if (string.IsNullOrEmpty(selectedOption))
            {
                return ResponseTools.GetOptionsResponse(
                    Translator.Translate("SU Options"),
                  "selectedOption",
                  new KeyValuePair<string, string>("0", Translator.Translate("New SU")),
                  new KeyValuePair<string, string>("-1", Translator.Translate("Cancel"))
                );
            }
            // The chosen option and creatorType are handed to the manager, which builds the
            // workflow returned to the client.
            var workflow = ControllerTools.StorageUnit.Manager.PrepareWorkFlowCreateNewINSUWitchSUWizard(conn, bi, GetWorkflow, selectedOption, creatorType);

            ObjectContent<Workflow> objectContent = new ObjectContent<Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.Content = objectContent;
            // The WMSContentType header tells the client that the body is a Workflow rather than a
            // business item.
            response.Headers.Add("WMSContentType", "Workflow");
            return response;
        }

        #endregion SU
    }
}
