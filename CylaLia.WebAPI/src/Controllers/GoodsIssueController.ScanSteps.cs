/*
 * Serves the goods-issue scanning steps over HTTP PUT. These steps open a quick-look workflow for
 * license plates with status "CR", set that plate's weights, resolve scanned warehouse and
 * customer codes against database tables, clear selection fields when quantity entry is left, and
 * run GS1 handling on item scans. Most actions take a BusinessItem from the body, change it and
 * send it back as JSON, so the client carries the state from one step to the next. Scanned text is
 * parsed by a barcode decoder first, and the raw scanned value is used when no matching identifier
 * is found.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        [HttpPut, Route("api/goodsissue/lplquicklook")]
        public HttpResponseMessage Workflow([FromUri]string id, [FromBody]BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            // The match on "CR" ignores case, so "cr" counts too; with no such plate the client
            // gets 204 and no workflow is loaded.
            if(value.LicensePlates.Count(l => l["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase)) == 0){
                response.StatusCode = HttpStatusCode.NoContent;
                return response;
            }
            Workflow workflow = new Workflow();
            string applicationDirectory = FileTools.GetApplicationDirectory();
            string path = "";

            Dictionary<string, object> placeholders = new Dictionary<string, object>();
            WMSConnection wmsConnection = Request.GetWMSConnection(true);
            
            // The workflow definition is read from an XML file under the workflow folder and
            // deserialized through the shared serWorkflow serializer.
            path = Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), "Delivery/AddLplQuickLook.xml");
            using (XmlReader reader = XmlReader.Create(path))
            {
                workflow = (Workflow)serWorkflow.Deserialize(reader);
                // This uses the same predicate as the count check above, so the bound object is
                // the first "CR" plate and is never null at this point.
                workflow.DataBinding.Object = value.LicensePlates.FirstOrDefault(l => l["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase));
            }
            // Translation runs after binding and deserialization, so the texts loaded from the XML
            // reach the client translated.
            WorkflowTranslator.TranslateWorkflow(workflow, base.Translator);
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/goodsissue/createlpl")]
        public HttpResponseMessage createlpl([FromBody]Model.Placeholders.BusinessItemPlaceholder items) {
            // Position matters: item 0 is the quick-look being edited and item 1 holds the form
            // values; a placeholder with fewer than two items throws here.
            BusinessItem quicklook = items.BusinessItems[0];
            BusinessItem formParams = items.BusinessItems[1];
            WMSConnection connection = Request.GetWMSConnection(true);

            LicensePlate licensePlate = quicklook.LicensePlates.FirstOrDefault(l => l["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase));
            // Moving the plate from "CR" to "O" means a later quick-look call no longer counts it,
            // and the weights are copied over unchanged from the form.
            licensePlate["Status"] = "O";
            licensePlate["GrossWgt"] = formParams["GrossWgt"]; // Gross Weight
            licensePlate["NetWgt"] = formParams["NetWgt"]; // Net Weight
            // Switching LplEnabled off on the returned item tells the client the plate step is
            // finished.
            quicklook["LplEnabled"] = false;

            HttpResponseMessage response = new HttpResponseMessage();
            response.Content = new ObjectContent<BusinessItem>(quicklook, new JsonMediaTypeFormatter());
            response.StatusCode = HttpStatusCode.OK;

            return response;
        }

        [HttpPut, Route("api/goodsissue/whsscanner")]
        public HttpResponseMessage whsscanner([FromBody]ScannerPlaceholder val, string scannerValue = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection wmsConnection = Request.GetWMSConnection(true);
            BarcodeDecoder barcodeDecoder = this.Decoder;
            // Only the raw data string from the body is decoded here; the scannerValue query
            // parameter plays no part in this lookup.
            bool decoded = barcodeDecoder.Parse(val.ScannerData.RawDataString);

            BusinessItem bi = val.BusinessItem;
            string whsCode = "";
            // A warehouse identifier from the decoded barcode takes precedence; otherwise the
            // plain scanned value is used as the warehouse code.
            if (decoded && barcodeDecoder.HasValue(SupportedApplicationIdentifier.Warehouse))
                whsCode = barcodeDecoder.GetValue(SupportedApplicationIdentifier.Warehouse);
            else whsCode = val.ScannerData.ScannerValue;

            // Single quotes are doubled before the code goes into the N'' literal, so O'Hara
            // becomes O''Hara; any count above zero means the warehouse exists.
            if (wmsConnection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"OWHS\" WHERE \"WhsCode\" = N'{0}'", whsCode?.Replace("'", "''"))) > 0)
            {
                bi["WhsCode"] = whsCode;
                string whsName = wmsConnection.ExecuteScalar<string>(string.Format("SELECT \"WhsName\" FROM \"OWHS\" WHERE \"WhsCode\" = N'{0}'", whsCode?.Replace("'", "''")));
                // The display text joins code and name, for example code 01 with name Main gives
                // "01: Main".
                bi["WhsDisplay"] = string.Format("{0}: {1}", whsCode, whsName);
                response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            }
            else response = ResponseTools.GetErrorResponse(base.Translator.Translate("Incorrect WhsCode"));
            return response;
        }

        [HttpPut, Route("api/goodsissue/customer")]
        public HttpResponseMessage customerscan([FromBody]BusinessItem value, string scannerValue = "", int noDecoding = 0)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            BarcodeDecoder barcodeDecoder = this.Decoder;
            bool decoded = barcodeDecoder.Parse(scannerValue);
            string cardcode = "";
            // Any nonzero noDecoding makes the raw scanned value the card code, even when the
            // barcode decodes and holds a customer identifier.
            if (decoded && noDecoding == 0 && barcodeDecoder.HasValue(SupportedApplicationIdentifier.Customer))
            {
                cardcode = barcodeDecoder.GetValue(SupportedApplicationIdentifier.Customer);
            }   
            else
            {
                cardcode = scannerValue;
            }
            WMSConnection wmsConnection = Request.GetWMSConnection(true);

            // Quotes are escaped the same way as in the warehouse lookup; the name is read only
            // after the count confirms the card code exists.
            if (wmsConnection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"OCRD\" WHERE \"CardCode\" = N'{0}'", cardcode?.Replace("'", "''"))) > 0)
            {
                value["CardCode"] = cardcode;
                string cardname = wmsConnection.ExecuteScalar<string>(string.Format("SELECT \"CardName\" FROM \"OCRD\" WHERE \"CardCode\" = N'{0}'", cardcode?.Replace("'", "''")));
                value["CardDisplay"] = string.Format("{0}: {1}", cardcode, cardname);
                response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            }
            else
            {
                // Unlike the warehouse scan, this sets 500 with the translated text directly
                // instead of going through ResponseTools.
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Content = new StringContent(base.Translator.Translate("Incorrect CardCode"));
            }
            return response;
        }

        #region BackPressedOnQty

        [HttpPut, Route("api/goodsissue/backPressedOnQty")]
        public HttpResponseMessage BackPressedOnQty(BusinessItem bi, string SelectionWorkflow)
        {
            // The batch/serial number is always cleared; in the "Batch" selection workflow
            // (matched ignoring case) the bin is reset as well, with -1 marking no bin entry.
            bi["DistNumber"] = string.Empty;
            if (SelectionWorkflow.Equals("Batch", StringComparison.InvariantCultureIgnoreCase))
            {
                bi["BinAbsEntry"] = -1;
                bi["BinCode"] = string.Empty;
            }

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
        #endregion BackPressedOnQty

        [HttpPut, Route("api/goodsissue/pickitemscan")]
        [SupportedScanningSegments(new string[] { "Quantity" })]
        public HttpResponseMessage qtyScan([FromBody]ScannerPlaceholder value, string scannerValue = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // The decoder is picked from the default one, the scan placeholder, the connection
            // token and the HANA flag, so different scans may use different barcode formats.
            CylaLia.Barcode.Decoder.BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(this.Decoder, value, Connection.Token, Connection.IsHana);

            string handleGS1 = HandleGS1(value.BusinessItem, value.ScannerData.RawDataString, barcodeDecoder);

            // HandleGS1 signals success with the text "OK" in any case; any other returned text is
            // passed on as the error message.
            if (!handleGS1.Equals("OK", StringComparison.InvariantCultureIgnoreCase))
            {
                HttpResponseMessage res = ResponseTools.GetErrorResponse(handleGS1);
                return res;
            }

            // The item that HandleGS1 received is the one sent back, so whatever that handling set
            // on it reaches the client.
            response.Content = new ObjectContent<BusinessItem>(value.BusinessItem, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
