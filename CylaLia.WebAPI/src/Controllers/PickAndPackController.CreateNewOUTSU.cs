/*
 * Handles a PUT that starts storage-unit (SU) handling for a business item in two round trips. The
 * first call comes without selectedOption and gets back an options prompt whose answer the client
 * sends back in the selectedOption parameter. "0" creates a new license plate and fills it from
 * header values and custom configuration flags. It then returns it as the SUArea workflow in JSON.
 * "1" hands off to StartExistingSUWorkflow, and any other value, including the "-1" Cancel choice,
 * returns an empty response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.IO;
using WebApiikRequest = System.Net.Http.HttpRequestMessage;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.Tools;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.UDF;
using CylaLia.Tools.Documents;
using CylaLia.Base.Tools;
using CylaLia.Base.SU;

namespace CylaLia.WebAPI.Controllers

{
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
       

        [Route("api/PickAndPack/newoutsu")]
        [HttpPut]
        public HttpResponseMessage CreateNewOUTSU(CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi, string selectedOption = "", string defaultItemCode = "", string creatorType =  "")
        {
            // Shared result object; on the prompt and cancel paths it is returned with no content
            // and the default OK status.
            var response = new HttpResponseMessage();
            if (string.IsNullOrEmpty(selectedOption))
            {
                // The option keys are the values the client sends back as selectedOption on the
                // second call.
                var options = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("0", Translator.Translate("New SU")),
                    new KeyValuePair<string, string>("1",  Translator.Translate("Existing SU")),
                    new KeyValuePair<string, string>("-1",  Translator.Translate("Cancel")),
                };
                response = ResponseTools.GetOptionsResponse( Translator.Translate("SU Options"), "selectedOption", options.ToArray());
            }
            else
            {
                string SUWorkflowPath = Path.Combine(FileTools.GetWorkflowFolder(10, 10), "PickAndpack/SUArea.xml");
                var CCR = CustomConfiguration;
                var suVerifyLabels = CCR.ReadBoolValue("CommonSUVerifySULabels");
                var customerVerifyPartNumbers = CCR.ReadBoolValue("CommonCustomerVerifyPartNumbers");
                var SUCardCodesStr = CCR.ReadValue("CommonSUVerifySuLabelsCardCodes");

                var SUVerifyLabelsCardCodes = SUCardCodesStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var cardCode = bi.Header.GetValue<string>("CardCode");


                // NewSUAttributeSelect lists the fields to keep visible, separated by semicolons
                // and with empty entries dropped.
                var attributes = CCR.ReadValue("NewSUAttributeSelect").Split(new string[] { ";" },  StringSplitOptions.RemoveEmptyEntries);

                var ShowWhsCode = true;
                var ShowNetWeight = true;
                var ShowGrossWeight = true;
                var ShowBinCode = true;

                // Each action clears the visibility flag captured in its lambda, so running it
                // hides that field on the plate.
                var hideTheseExpressions = new Dictionary<string, Action>()
                {
                    { "Whs Code", () => ShowWhsCode = false },
                    { "Net Weight", () => ShowNetWeight = false },
                    { "Gross Weight", () => ShowGrossWeight = false },
                    { "Bin Code", () => ShowBinCode = false }
                };

                var attributesSet = new HashSet<string>(attributes);
                // An empty attribute list keeps every field visible. Otherwise any field not
                // listed is hidden. For example, "Whs Code;Bin Code" hides Net Weight and Gross
                // Weight.
                if (attributesSet.Any())
                {
                    foreach (var expression in hideTheseExpressions.Keys)
                    {
                        if (!attributesSet.Contains(expression))
                        {
                            hideTheseExpressions[expression]();
                        }
                    }
                }

                // The header stores the transaction type as an int, and it is cast to the
                // TransactionWMS enum here.
                var trType = (TransactionWMS)bi.Header.GetValue<int>("TransactionWMS");
                LicensePlate lP = null;
                if (selectedOption.Equals("0", StringComparison.InvariantCultureIgnoreCase))
                {
                    string whsCode = bi["WhsCode"];
                    string docType ="";
                    if (bi.Header.Exists((CylaLia.WebAPI.Model.BusinessItem.BusinessProperty prp) => prp.Name.Equals("Transaction", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // docType is set only when the header has a "Transaction" property.
                        // Deliveries map to "15" and all other transactions to
                        // "CT_WMS_OSTU". Without that property an empty document type is passed.
                        docType = ((TransactionWMS)bi["TransactionWMS"] == TransactionWMS.Delivery) ? "15" : "CT_WMS_OSTU";
                    }
                        // Stays empty when the header has no DocEntry property, so the new plate
                        // is requested without a current document.
                        string currentDocEntry = "";
                        if (bi.Header.Exists((CylaLia.WebAPI.Model.BusinessItem.BusinessProperty prp) => prp.Name.Equals("DocEntry", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            currentDocEntry = Convert.ToString(bi["DocEntry"]);
                        }
                        lP = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(Request.GetWMSConnection(true),true,docType,  currentDocEntry,cardCode, whsCode);
                        lP["ParentWorkflowID"] = bi["WorkflowID"];
                        lP["WhsCode"] = whsCode;
                        var binEntryAllow = false;
                        lP["FileName"] = Path.GetRandomFileName();
                        lP["ShowWarehouses"] = false;
                        lP["ShowBinEntry"] = binEntryAllow;
                        lP["ShowListItemBaseDoc"] = false;
                        lP["DocumentType"] = "SU";
                        lP["CardCode"] = bi["CardCode"];

                        lP["TransactionWMS"] = trType;
                        // Whether the UDF button shows depends on the UDF config for the SU-header
                        // transaction type derived from trType.
                        lP["ShowUDF"] = UDFConfigReader.ShowUDFButton(Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader(trType));
                        lP["QuantityBaseUnits"] = 0;
                        lP["EnableArea"] = true;
                        
                        lP["ToBinAbs"] = 0;
                        lP["ToWhsCode"] = string.Empty;
                        lP["ToBinCode"] = string.Empty;
                        lP["ShowWhsCode"] =  ShowWhsCode;
                        lP["ShowNetWeight"] = ShowNetWeight;
                        lP["ShowGrossWeight"] = ShowGrossWeight;
                        lP["ShowBinCode"] = ShowBinCode;
                        // Hidden weights are reset to zero so that no value set on the new plate
                        // stays on a field the user can't see.
                        if (!ShowGrossWeight)
                            lP["GrossWgt"] = 0.0f;
                        if (!ShowNetWeight)
                            lP["NetWgt"] = 0.0f;

                        // Both BaseDocType and BaseDocEntry must exist, the type must be non-empty
                        // and the entry positive before a target warehouse is suggested.
                        if (bi.Header.Exists((CylaLia.WebAPI.Model.BusinessItem.BusinessProperty k) => k.Name.EqualsICIC("BaseDocType")) && (bi.Header.Exists((CylaLia.WebAPI.Model.BusinessItem.BusinessProperty k) => k.Name.EqualsICIC("BaseDocEntry"))) && string.IsNullOrEmpty((string)bi["BaseDocType"]) == false && ((int)bi["BaseDocEntry"]) > 0)
                        {
                            // Reads the first child collection, so at least one child must exist.
                            // It groups the non-empty ToWhsCode values of its rows. For example,
                            // rows A, A and B give two groups.
                            var toWhsCodes = bi.Childs[0].Properties.Where(z => z.Properties.Exists(e => e.Name.EqualsICIC("ToWhsCode"))).Where(z => string.IsNullOrEmpty(z.GetValue<string>("ToWhsCode")) == false).Select(k => k.GetValue<string>("ToWhsCode")).GroupBy(z => z).ToList();
                            // Only a single shared target warehouse is prefilled. Mixed or absent
                            // values leave ToWhsCode empty.
                            if (toWhsCodes.Count == 1)
                                lP["ToWhsCode"] = toWhsCodes.FirstOrDefault().Key;
                        }
                }
                else if (selectedOption.Equals("1", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Existing-SU handling is delegated entirely, and its response is returned as
                    // is.
                    var exResponse = (HttpResponseMessage)this.StartExistingSUWorkflow(bi, null, bi["WhsCode"]);
                    return exResponse;
                }
                else
                {
                    return response;
                }

                // This line is reached only on the new-SU path, because the other branches have
                // already returned.
                lP["DocumentLastBatch"] = "";

                // Builds the workflow from the SUArea definition, with the prepared plate as its
                // data.
                var workflow = GetWorkflow(SUWorkflowPath, lP);

                // Each returned workflow gets a fresh 20-character random Uid.
                workflow.Uid = Utils.RandomString(20);
                response.Content = new ObjectContent<Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                // The custom header tells the client that the body is a workflow and not an
                // options prompt.
                response.Headers.Add("WMSContentType", "Workflow");


            }
            // Returns the options prompt on the first call or the workflow for a new SU.
            return response;
        }

       
    }
}
