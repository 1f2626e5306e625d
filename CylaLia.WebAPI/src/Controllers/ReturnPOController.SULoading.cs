/*
 * Handles the storage-unit (SU) steps of the ReturnPO routes over HTTP PUT. It adds a scanned
 * existing SU to the document, asks whether to auto-load the SUs listed on the base documents, and
 * strips lines when the details screen is left. The scan and auto-load endpoints both read base
 * entries from the request's PRR1 lines through GetBaseDocInfosFromRRequest. When the header flag
 * ShowListBaseDocRequest is true, they only use rows whose BaseType is 20. The client sends the
 * BusinessItem as the body and gets it back. Auto-loading takes two calls: the first returns an
 * options prompt, and the answer comes back in the ignoreQuestion query parameter.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.SU;
using CylaLia.Base.CustomQuery;
using CylaLia.WMS.API.Queries;
using CylaLia.WMS.API.Queries.Return;
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Force.DeepCloner;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Xml.Serialization;


using CylaLia.WebAPI.Model.BusinessItem.Base;

using SimpleEntry = CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer;

namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.WebAPI.Model;
    using NLog;

    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        private static XmlSerializer serializerWorkflow = new XmlSerializer(typeof(Workflow));
        private static XmlSerializer serializerBusinessobject = new XmlSerializer(typeof(BusinessObject));

        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        [HttpPut]
        [Route("api/ReturnPO/scanner/SelectExistingSUFromList")]
        [SupportedScanningSegments(new string[] { "SUCode", "SSCC" })]
        public HttpResponseMessage ScannerSelectExistingSUFromList(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var rMsg = new HttpResponseMessage();
            // The barcoder is chosen from the decoder, the scan data, the connection token and the
            // database flavour. It is then used to pull the SU code out of the raw scanned value.
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, base.Connection.Token, base.Connection.IsHana);
            var Connection = this.Connection;
            var businessItem = scannerData.BusinessItem;
            // A missing header field counts as false, so GetValue is only called when the field
            // exists.
            bool showListBaseDocRequest = businessItem.Header.Any(p => p.Name.Equals("ShowListBaseDocRequest"))
                ? businessItem.Header.GetValue<bool>("ShowListBaseDocRequest")
                : false;

            string suCode = LicensePlateManager.GetSUCodeFromScanner(barcoder, scannerData.ScannerData.ScannerValue, Connection, false);
            // The duplicate check compares each license plate's SUCode ignoring case, so scanning
            // "su01" is rejected when "SU01" is already on the item.
            if (!String.IsNullOrEmpty(suCode) && businessItem.LicensePlates.Count(s => ((CylaLia.WebAPI.Model.BusinessItem.BusinessItem)s)["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                rMsg = ResponseTools.GetErrorResponse("SU already added");
            }
            else if (!String.IsNullOrEmpty(suCode) && LicensePlateManager.SUExists(Connection, suCode, true, true, false) && DocumentsTools.FindLicencePlate(businessItem, suCode) == null)
            {
                // This branch is reached only for a non-empty code that exists as an SU and that
                // FindLicencePlate does not already locate in the item.
                SUFIFOTypeEnum fifoType = CustomConfiguration.ReadEnumValue<SUFIFOTypeEnum>("SUFIFIType");
                SUTools.AddSuScanValidationQueryParamaters(businessItem, fifoType, "");
                // Validation runs against a deep copy. Writing BaseDocEntry and BaseDocumentType
                // onto it leaves businessItem unchanged before it is passed to
                // AddSUFromBaseDocToDocument.
                var validationItem = businessItem.DeepClone();
                if (showListBaseDocRequest)
                {
                    var baseDocInfos = this.GetBaseDocInfosFromRRequest(businessItem.Header.GetValue<int>("BaseDocEntry"));
                    bool isValid = false;
                    // One validation query runs per base row of type 20, and the SU is accepted if
                    // any of them passes. The loop does not stop early, so every row is checked,
                    // and each one overwrites the two fields on the same copy.
                    foreach (var item in baseDocInfos)
                    {
                        if (item.Header.GetValue<int>("BaseType") == 20)
                        {
                            validationItem["BaseDocEntry"] = item.Header.GetValue<int>("BaseEntry");
                            validationItem["BaseDocumentType"] = item.Header.GetValue<int>("BaseType");
                            if (CustomQueryManager.Manager.ValidScannerValue(suCode, Connection, Request, TransactionWMS.ReturnPO, QueryTypeEnum.ReturnPOSUScanValidation, validationItem, null, null, businessItem.UserFields, false))
                            {
                                isValid = true;
                            }
                        }
                    }
                    if (!isValid)
                    {
                        // Rejection here is thrown as an exception rather than returned as an
                        // error response, unlike the duplicate and invalid-barcode cases.
                        throw new Exception(Connection.Translator().Translate("Incorrect SU Code"));
                    }
                }
                else
                {
                    // Without the base-document list, the item is validated as sent, using its own
                    // BaseDocEntry and type.
                    if (!CustomQueryManager.Manager.ValidScannerValue(suCode, Connection, Request, TransactionWMS.ReturnPO, QueryTypeEnum.ReturnPOSUScanValidation, businessItem, null, null, businessItem.UserFields, false))
                        throw new Exception(Connection.Translator().Translate("Incorrect SU Code"));
                }
                rMsg = AddSUFromBaseDocToDocument(businessItem, suCode);
            }
            else
            {
                // Covers an empty decoded code, an SU that does not exist, or one that
                // FindLicencePlate already finds on the document.
                rMsg = ResponseTools.GetErrorResponse("Invalid barcode");
            }
            return rMsg;
        }

        [HttpPut]
        [Route("api/ReturnPO/AutoLoadSuMssage")]
        public HttpResponseMessage AutoLoadSuMssage(CylaLia.WebAPI.Model.BusinessItem.BusinessItem value, int docEntry)
        {

            var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // This is absent on the first call, which triggers the prompt. The second call carries
            // the chosen option's key.
            var data = Request.GetQueryString("ignoreQuestion");
            bool ignoreQuestion = false;
            // The base rows are loaded on both calls, but only the prompt branch reads them.
            var baseDocInfos = this.GetBaseDocInfosFromRRequest(docEntry);
            if (string.IsNullOrEmpty(data))
            {
                var rq = new CylaLia.WMS.API.Queries.Return.ReturnPOQueries(IsHana);
                var docs = new List<String>();

                if (value.Header.GetValue<bool>("ShowListBaseDocRequest"))
                {
                    foreach(var item in baseDocInfos)
                    {
                        if(item.Header.GetValue<int>("BaseType") == 20)
                        {
                            int basePOEntry = item.Header.GetValue<int>("BaseEntry");
                            // SU lists are gathered for each base entry of type 20, and a null
                            // result is skipped.
                            var tmp = rq.GetListOfSUFormBaseDoc(Connection.Token, basePOEntry);
                            if (tmp != null)
                                docs.AddRange(tmp);
                        }

                    }
                }
                else
                {
                    docs.AddRange(rq.GetListOfSUFormBaseDoc(Connection.Token, docEntry));
                }
                // With no SUs to load, the item is echoed back unchanged and no question is asked.
                if (!docs.Any())
                {
                    responseMessage.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return responseMessage;
                }
                // The option keys "true", "false" and "-1" become the ignoreQuestion value on the
                // follow-up call.
                return ResponseTools.GetOptionsResponse(Translator.Translate("The item(s) received in this document have been added to the Storage Units. Do you want to load the SU and its contents?"), "ignoreQuestion",
                                                new KeyValuePair<string, string>("true", Translator.Translate("Yes")),
                                                new KeyValuePair<string, string>("false", Translator.Translate("No")),
                                                new KeyValuePair<string, string>("-1", Translator.Translate("Cancel")));

            }
            else
            {
                // Any value that does not parse, including the Cancel key "-1", becomes false.
                // Cancel and No therefore both set AutoLoadSU to false.
                if (!bool.TryParse(data, out ignoreQuestion)) { ignoreQuestion = false; }
                value["AutoLoadSU"] = ignoreQuestion;
                responseMessage.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return responseMessage;
            }

        }

        private List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> GetBaseDocInfosFromRRequest(int docEntry)
        {
            // DISTINCT together with GROUP BY on the same two columns gives one row per BaseEntry
            // and BaseType pair. COALESCE to -1 drops lines with a null BaseType. docEntry is an
            // int, so the interpolation inserts only a number.
            var query = $@"SELECT DISTINCT t2.""BaseEntry"", t2.""BaseType"" FROM ""PRR1"" t2 WHERE t2.""DocEntry"" = {docEntry} AND COALESCE(t2.""BaseType"", -1) != -1 GROUP BY t2.""BaseEntry"", t2.""BaseType""";
            int errorCode = 0;
            // Each returned SimpleBusinessItem exposes BaseEntry and BaseType through its Header,
            // which is how the callers read them.
            var ret = Connection.ExecuteList(query, ref errorCode);
            return ret;
        }

        [HttpPut]
        [Route("api/ReturnPO/DocDetailsBackPressed")]
        public HttpResponseMessage DocDetailsBackPressed(CylaLia.WebAPI.Model.BusinessItem.BusinessItem value)
        {
            // Both the child lines and the license plates are emptied, so the item goes back to
            // the client with only its header data.
            value.Childs.Clear();
            value.LicensePlates.Clear();
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            responseMessage.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return responseMessage;
        }
    }
}
