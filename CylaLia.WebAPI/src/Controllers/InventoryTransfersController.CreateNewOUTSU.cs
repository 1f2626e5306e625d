/*
 * Creates a new SU for an inventory transfer through a two-step exchange with the client. A call
 * with no selectedOption returns a choice of New SU, Existing SU or Cancel. With "0" a new license
 * plate is created, filled with display flags and defaults, bound to the SUArea workflow
 * definition, given UDF controls, and returned as JSON. With "1" the call is passed to
 * StartExistingSUWorkflow, and any other value returns an empty response.
 */
using CylaLia.Base.UDF;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Tools;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.UDF;
using CylaLia.WMS.API.BOCache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/Inventorytransfers/newoutsu")]
        public HttpResponseMessage CreateNewOUTSU(BusinessItem bi, string selectedOption = "", string defaultItemCode = "", string creatorType = "")
        {
            HttpResponseMessage response = new HttpResponseMessage();
            
            var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // The incoming business item is replaced by the one returned from the BO cache, so
            // every later read of bi uses that object.
            bi = boCacheService.GetCachedBO(bi);

            // An empty selectedOption marks the first call. The options response names
            // "selectedOption" as the parameter, so the client calls again with the chosen key.
            if (string.IsNullOrEmpty(selectedOption))
            {
                var options = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("0", base.Translator.Translate("New SU")),
                        new KeyValuePair<string, string>("1", base.Translator.Translate("Existing SU")),
                        new KeyValuePair<string, string>("-1", base.Translator.Translate("Cancel"))
                    };
                response = ResponseTools.GetOptionsResponse(Translator.Translate("SU Options"), "selectedOption", options.ToArray());
                return response;

            }
            else
            {
                // This workflow definition path is only used further down by GetWorkflow, in the
                // new-SU branch.
                string newSUPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(10, 10), @"InventoryTransfer/SUArea.xml"); 
                ICustomConfigReaderDB config = CustomConfiguration;
                bool _SUVerifySULabels = config.ReadBoolValue("CommonSUVerifySULabels");
                bool _CustomerVerifyPartNumbers = config.ReadBoolValue("CommonCustomerVerifyPartNumbers");
                string _SUVerifySuLabelsCardCodes = config.ReadValue("CommonSUVerifySuLabelsCardCodes");
                var _SUVerifySuLabelsCardCodesList = _SUVerifySuLabelsCardCodes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var cardCode = bi.Header.GetValue<String>("CardCode");
                // NewSUAttributeSelect is a semicolon-separated list of field labels to show on
                // the new SU; empty segments are dropped.
                var attrList = config.ReadValue("NewSUAttributeSelect").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                bool ShowWhsCode = true;
                bool ShowNetWeight = true;
                bool ShowGrossWeight = true;
                bool ShowBinCode = true;
                // Each label maps to an action that clears its matching Show flag. The Show flags
                // are captured by these lambdas, so invoking an action changes the local variable.
                var fieldsToIgnore = new Dictionary<string, Action>
                {
                    {"Whs Code", () => ShowWhsCode = false},
                    {"Net Weight", () => ShowNetWeight = false},
                    {"Gross Weight", () => ShowGrossWeight = false},
                    {"Bin Code", () => ShowBinCode = false}, 
                };
                var attrListHashSet = new HashSet<string>(attrList);

                // When the list is empty, all four fields stay visible. Otherwise any of the four
                // labels missing from the list is hidden; for example, "Whs Code;Bin Code" hides
                // Net Weight and Gross Weight.
                if (attrListHashSet.Any())
                {
                    foreach (var field in fieldsToIgnore.Keys)
                    {
                        if (!attrListHashSet.Contains(field))
                        {
                            fieldsToIgnore[field].Invoke();
                        }
                    }
                }
                // OWT is replaced by OWTSucceedingSU. The adjusted value is stored on the plate
                // and used to pick the UDF configuration and the UDF manager.
                TransactionWMS transactionWMS = (TransactionWMS)bi.Header.GetValue<int>("TransactionWMS");
                if (transactionWMS == TransactionWMS.OWT) transactionWMS = TransactionWMS.OWTSucceedingSU;
                
                LicensePlate newLicensePlate = null;


                if (selectedOption.Equals("0", StringComparison.InvariantCultureIgnoreCase))
                {
                    String whsCode = bi["WhsCode"];
                    String transaction = "";
                    // The transaction code stays empty unless the header has a Transaction
                    // property. When it is set, it is "15" if the header's TransactionWMS is OWT
                    // and "CT_WMS_OSTU" otherwise, and it is read from bi rather than the adjusted
                    // local value.
                    if (bi.Header.Exists(prp => prp.Name.Equals("Transaction", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        transaction = (TransactionWMS) bi["TransactionWMS"] == TransactionWMS.OWT
                            ? "15"
                            : "CT_WMS_OSTU";
                    }

                    String primaryDocumentEntry = "";
                    // DocEntry is passed as the primary document entry as a string, or as an empty
                    // string when the header lacks it.
                    if (bi.Header.Exists(prp => prp.Name.Equals("DocEntry", StringComparison.InvariantCultureIgnoreCase))) primaryDocumentEntry = Convert.ToString(bi["DocEntry"]);

                    newLicensePlate = LicensePlateManager.GetNewLicensePlate(Request.GetWMSConnection(true), true, transaction, primaryDocumentEntry, cardCode, whsCode);

                    // Links the new SU to the workflow of the transfer that created it.
                    newLicensePlate["ParentWorkflowID"] = bi["WorkflowID"];
                    newLicensePlate["WhsCode"] = whsCode; 
                    bool ShowBinEntry = false;
                    // Each new SU gets its own random file name.
                    newLicensePlate["FileName"] = System.IO.Path.GetRandomFileName();
                    newLicensePlate["ShowWarehouses"] = false;
                    newLicensePlate["ShowBinEntry"] = ShowBinEntry;
                    newLicensePlate["ShowListItemBaseDoc"] = false;
                    newLicensePlate["DocumentType"] = "SU";
                    newLicensePlate["CardCode"] = bi["CardCode"];
                    newLicensePlate["TransactionWMS"] = transactionWMS;

                    newLicensePlate["ShowUDF"] = UDFConfigReader.ShowUDFButton(base.Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader(transactionWMS));
                    newLicensePlate["QuantityBaseUnits"] = 0;
                    bool _enableArea = true;

                    newLicensePlate["EnableArea"] = _enableArea;

                    newLicensePlate["ToBinAbs"] = 0;
                    newLicensePlate["ToWhsCode"] = string.Empty;
                    newLicensePlate["ToBinCode"] = string.Empty;
                    newLicensePlate["ShowWhsCode"] = ShowWhsCode;
                    newLicensePlate["ShowNetWeight"] = ShowNetWeight;
                    newLicensePlate["ShowGrossWeight"] = ShowGrossWeight;
                    newLicensePlate["ShowBinCode"] = ShowBinCode;
                    // A hidden weight field is forced to zero, so no value can be entered for it.
                    if(!ShowGrossWeight)
                        newLicensePlate["GrossWgt"] = 0f;
                    if(!ShowNetWeight)
                        newLicensePlate["NetWgt"] =0f;
                    // ToWhsCode is filled in only for a transfer with a non-empty BaseDocType and
                    // a BaseDocEntry above zero, and only if the lines in the first child
                    // collection that have a non-empty ToWhsCode share exactly one distinct value.
                    // For example, "A", "A" and "" give "A", while "A" and "B" leave it empty.
                    if (bi.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")) && !string.IsNullOrEmpty(bi["BaseDocType"]) && bi.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry")) && bi["BaseDocEntry"] > 0)
                        if (bi.Childs[0].Properties.Where(z => z.Properties.Exists(e => e.Name.EqualsICIC("ToWhsCode")) && !string.IsNullOrEmpty(z.GetValue<string>("ToWhsCode"))).Select(k => k.GetValue<string>("ToWhsCode")).Select(z => z).Distinct().ToList().Count == 1)
                            newLicensePlate["ToWhsCode"] = bi.Childs[0].Properties.Where(z => z.Properties.Exists(e => e.Name.EqualsICIC("ToWhsCode")) && !string.IsNullOrEmpty(z.GetValue<string>("ToWhsCode"))).Select(k => k.GetValue<string>("ToWhsCode")).Select(z => z).Distinct().ToList().FirstOrDefault();
                }
                else if (selectedOption.Equals("1", StringComparison.InvariantCultureIgnoreCase)) return StartExistingSUWorkflow(bi, null, bi["WhsCode"]);
                // Any option other than "0" or "1", such as "-1" for Cancel, returns an empty
                // response.
                else return response;
                


                newLicensePlate["DocumentLastBatch"] = "";
                // Only the new-SU branch reaches this point, so newLicensePlate is set here. The
                // plate becomes the workflow's data-binding object.
                Workflow workflowr = GetWorkflow(newSUPath, newLicensePlate);

                var udfManager = new SUMainUdfManager(base.Connection, transactionWMS);

                // The UDF steps run only when main UDFs are configured, in this order: create the
                // controls, add the fields to the bound object, load their values, then map them
                // onto the main object.
                if (udfManager.GetMainUdfCount() > 0)
                {
                    udfManager.CreateMainUdfControls(workflowr, workflowr.DataBinding.Object);
                    udfManager.CreateUdfFields(workflowr.DataBinding.Object);
                    udfManager.LoadValuesToUdfs(workflowr.DataBinding.Object);
                    udfManager.MapUdfValuesToMain(workflowr.DataBinding.Object);
                }

                // Each returned workflow gets a random 20-character Uid.
                workflowr.Uid = Base.Tools.Utils.RandomString(20);

                response.Content = new ObjectContent<Workflow>(workflowr, new System.Net.Http.Formatting.JsonMediaTypeFormatter() { });
                // This header tells the client that the body is a Workflow and not an options
                // prompt.
                response.Headers.Add("WMSContentType", "Workflow");
                return response;              
            }
        }
    }
}
