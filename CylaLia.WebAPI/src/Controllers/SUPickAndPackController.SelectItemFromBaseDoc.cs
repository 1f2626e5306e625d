/*
 * Picks which base-document lines a pick-and-pack session works on, either from a scanned barcode
 * or from line numbers already set on the business item, and builds a storage unit details view.
 * The scan endpoint turns the barcode into an item code, joins the matching line numbers into the
 * "WMSLineNum" header value and hands the item to SelectItemFromBaseDoc. That method can refuse
 * catch weight items, cuts the first child collection down to the chosen lines, and stores the
 * result in the session under biUid. ShowSUDetails finds the unit in the posted item or through
 * the connection, then returns a translated workflow as JSON.
 */
using CylaLia.WebAPI.Model.Placeholders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.Connection;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : CylaLia.Base.BaseController
    {


        [HttpPut]
        [Route("api/SUPickAndPack/ScanSelectItemFromBaseDoc")]
        public HttpResponseMessage ScanSelectItemFromBaseDoc(ScannerPlaceholder scannerData, string biUid)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            WMSConnection wmsCompany = this.Connection;

            BarcodeDecoder bdProcessor = this.Decoder;

            BusinessItem bi = scannerData.BusinessItem;

            bdProcessor.Parse(new string(scannerData.ScannerData.RawData));

            string itemCode = bdProcessor.GetItemCodeIdentifier();

            // An identifier decoded from a structured barcode takes priority, and the raw scanned
            // value is the fallback; both are resolved through GetItemCode.
            if (!string.IsNullOrEmpty(itemCode))
                itemCode = wmsCompany.GetItemCode(itemCode);
            else
                itemCode = wmsCompany.GetItemCode(scannerData.ScannerData.ScannerValue);

            if (string.IsNullOrEmpty(itemCode))
                return ResponseTools.GetErrorResponse("Invalid barcode");

            // Only the first child collection is searched, and item codes are compared without
            // regard to case; the query is deferred and runs again at each Count and at Join.
            var matchingWMSLineNums = bi.Childs[0].Properties
                .Where(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                .Select(prp => prp.Properties["WMSLineNum"]);

            if (matchingWMSLineNums.Count() == 0)
                return ResponseTools.GetErrorResponse("Invalid barcode");

            bi["WMSLineNum"] = string.Join(";", matchingWMSLineNums);
            return SelectItemFromBaseDoc(bi, biUid);
        }


        [HttpPut]
        [Route("api/SUPickAndPack/SelectItemFromBaseDoc")]
        public HttpResponseMessage SelectItemFromBaseDoc(BusinessItem bi, string biUid)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            CylaLia.Tools.Documents.TransactionWMS selectedTransactionWMS = CylaLia.Base.Tools.BusinessItemTools.GetTransactionWMS(bi);

            bool isCatchWeightSU = false;

            HashSet<CylaLia.Tools.Documents.TransactionWMS> catchWeightTransactionsWMS = CylaLia.WMS.API.Tools.SUCatchWeightItemValidationTools.WMSTransactionCatchWeightSU();

            // The catch weight ban applies when the transaction is in the catch weight set, or
            // when the workflow is SUWizardGRPO whatever the transaction.
            bool isTransactionCatchWeight = catchWeightTransactionsWMS.Contains(selectedTransactionWMS) ||

                  bi.WorkflowID.Equals("SUWizardGRPO", StringComparison.InvariantCultureIgnoreCase);


            // With no WMSLineNum header the array is empty, so the catch weight loop below does
            // nothing.
            string[] wmsLineNums = (!bi.Header.Any(p => p.Name.Equals("WMSLineNum", StringComparison.CurrentCultureIgnoreCase)) ?
                                    new string[] { } :
                                    bi.Header["WMSLineNum"].ToString().Split(';')
                                );

            foreach (var item in wmsLineNums)
            {
                if (isTransactionCatchWeight)
                {
                    // Every child on the selected line is checked, and the first catch weight item
                    // returns an error before anything is trimmed or saved to the session.
                    foreach (var subBusinessItem in bi.Childs[0].Properties.Where(p => p["WMSLineNum"].ToString() == item))
                    {
                        isCatchWeightSU = this.Connection.IsCatchWeightItem(subBusinessItem.GetValue<string>("ItemCode"));
                        if (isCatchWeightSU)
                        {
                            response = ResponseTools.GetErrorResponse(this.Translator.Translate($"Adding Catch Weight item to SU is forbidden - ({subBusinessItem.GetValue<string>("ItemCode")})"));
                            return response;
                        }
                    }
                }

            }

            string wmsLineNumString = bi["WMSLineNum"];
            // Trimming and RemoveEmptyEntries drop stray separators, so ";3;;7;" gives the two
            // entries "3" and "7".
            wmsLineNums = wmsLineNumString.Trim(new char[] { ';' }).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // When the setting requires picking from the base document, an empty selection is an
            // error and the session is left unchanged.
            if (CustomConfiguration.ReadBoolValue("SUPickAndPackPickItemOnlyFromBaseDocument") && wmsLineNums.Count() == 0)
                response = ResponseTools.GetErrorResponse("You must pick Item only from Base Document");
            else
            {
                // Children whose line number is not listed are removed. With no lines listed, the
                // first child collection is emptied instead.
                if (wmsLineNums.Count() > 0)
                    bi.Childs[0].Properties.RemoveAll(prp => (!wmsLineNums.Contains((string)prp.Properties["WMSLineNum"].ToString())));

                else if (bi.Childs.Count > 0)
                    bi.Childs[0].Properties.Clear();

                // The trimmed item replaces whatever the session held under biUid, and the
                // response returns that same object with the default OK status.
                this.Session.Set(biUid, bi);
                response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            }
            return response;
        }


        private HttpResponseMessage ShowSUDetails([FromBody]BusinessItem value, string suCode)
        {
            BusinessItem su = null;

            if (value != null)
            {
                // Returns NoContent when the posted item has no license plate with this code,
                // compared without regard to case.
                if (value.LicensePlates.Count(l => l["SUCode"].ToString().Equals(suCode, StringComparison.InvariantCultureIgnoreCase)) == 0)
                    return new HttpResponseMessage(HttpStatusCode.NoContent);
                su = value.LicensePlates.FirstOrDefault(lp => lp["SUCode"].ToString().Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
            }
            else if (CylaLia.WebAPI.LicensePlates.LicensePlateManager.SUExists(this.Connection, suCode))
            {
                CylaLia.Base.SU.SUManager suManager = new CylaLia.Base.SU.SUManager(this.Connection);
                su = suManager.GetSU(suCode);
            }
            else
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);



            CylaLia.WebAPI.Model.UI.Workflows.Workflow result = new CylaLia.WebAPI.Model.UI.Workflows.Workflow();
            Dictionary<string, object> workflowData = new Dictionary<string, object>();
            var startupDirectory = CylaLia.Tools.FileTools.GetApplicationDirectory();

            // The view comes from the sudetails.xml definition in the workflow folder, and
            // GetWorkflow fills it with the unit found above.
            var workflowPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(10, 10), @"supickandpack/sudetails.xml");

            result = GetWorkflow(workflowPath, su);
            CylaLia.Tools.Translations.WorkflowTranslator.TranslateWorkflow(result, this.Translator);
            
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<CylaLia.WebAPI.Model.UI.Workflows.Workflow>(result, new JsonMediaTypeFormatter());
            return response;
        }


    }

}
