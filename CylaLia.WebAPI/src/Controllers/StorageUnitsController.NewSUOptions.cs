/*
 * Serves the HTTP PUT endpoints used while creating storage units (SUs) inside client workflows.
 * The main endpoint works as a dialog over several calls. Called with no choice, it returns a
 * translated options menu. The client then calls it again with the key it picked. Option "3"
 * builds a license-plate workflow from XML files, and any other option is handed to CTQ.Manager,
 * with UDF controls added for two transfer types. The other endpoints reject catch-weight items
 * and fill a list item from a cached base document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using C = CylaLia.WebAPI.Model.BusinessItem;
using UDF = CylaLia.WebAPI.Tools.UDF;
using ExtensionsTool = CylaLia.WebAPI.Tools.Extensions;
using System.Web.Http;
using System.Web;
using System.IO;
using WMSDocuments = CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using System.Xml.Serialization;

using CylaLia.WebAPI.Model.Placeholders;
using Newtonsoft.Json;

using CTQ = CylaLia.WebAPI.Tools.ControllerTools.StorageUnit;
using CylaLia.Base;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using CylaLia.Base.Extensions;

using BO = CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BO;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// The route text differs from the method name, so clients must call the route path.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/su/CreateNewSUINSUWitchCreatorSU")]
        public HttpResponseMessage CreateNewSUINSUWitchSUWizard(BusinessItem bi, WMSDocuments.TransactionWMS transactionType, string selectedOption = "", string creatorType = "", string startUpMode = "", bool wizardEnbled = true)
        {
            HttpResponseMessage resp = new HttpResponseMessage();
            var connection = this.Connection;


            // With neither a choice nor a start-up mode, this is the first call and only the menu
            // is returned. The keys are what later arrives as selectedOption, and "-1" is Cancel.
            if (String.IsNullOrEmpty(selectedOption) && String.IsNullOrEmpty(startUpMode))
            {
                List<KeyValuePair<string, string>> options = new List<KeyValuePair<string, string>>(
                    new[]{
                    new KeyValuePair<string, string>("0", this.Translator.Translate("New SU")),
                    new KeyValuePair<string, string>("3", this.Translator.Translate("Existing SU")),
                    new KeyValuePair<string, string>("1", this.Translator.Translate("SU Wizard")),
                    new KeyValuePair<string, string>("-1", this.Translator.Translate("Cancel"))});
                // With the wizard disabled, key "1" is removed, which leaves New SU, Existing SU
                // and Cancel.
                if (!wizardEnbled)
                    options.RemoveAll(k => k.Key == "1");
                // The area option is inserted at index 0 so it is listed first. The label is
                // formatted before translation, so the text passed to the translator already
                // contains the area code.
                if (bi.Header["EnableArea"])
                    options.Insert(0, new KeyValuePair<string, string>("2", this.Translator.Translate(String.Format("New SU in {0}", bi.Header["EnableAreaCode"]))));
                return ResponseTools.GetOptionsResponse(this.Translator.Translate("SU Options"), "selectedOption", options.ToArray());

            }
            else
            {
                // In fast mode with an area enabled, a shorter menu is offered: the area option,
                // New SU and Cancel.
                if (String.IsNullOrEmpty(selectedOption) && startUpMode == "fast" && bi.Header["EnableArea"])
                {
                    List<KeyValuePair<string, string>> options = new List<KeyValuePair<string, string>>(
                    new[]{
                    new KeyValuePair<string, string>("0", this.Translator.Translate("New SU")),
                    new KeyValuePair<string, string>("-1", this.Translator.Translate("Cancel"))});
                    if (bi.Header["EnableArea"])
                        options.Insert(0, new KeyValuePair<string, string>("2", this.Translator.Translate(String.Format("New SU in {0}", bi.Header["EnableAreaCode"]))));
                    return ResponseTools.GetOptionsResponse(this.Translator.Translate("SU Options"), "selectedOption", options.ToArray());
                }
                // In fast mode without an area the menu is skipped and New SU ("0") is chosen
                // directly.
                if (String.IsNullOrEmpty(selectedOption) && startUpMode == "fast")
                    selectedOption = "0";
                if (selectedOption.Equals("3", StringComparison.InvariantCultureIgnoreCase))
                {
                    string LP = String.Empty;

                    // PurchaseStockTransfer uses the GoodsReceiptPO workflow file and every other
                    // transaction type uses the Delivery one. The business object file comes from
                    // Delivery in both cases.
                    if (transactionType == WMSDocuments.TransactionWMS.PurchaseStockTransfer)
                        LP = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(10, 10), "GoodsReceiptPO\\addlicenseplate.xml");
                    else
                        LP = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(10, 10), "Delivery\\addlicenseplate.xml");
                    string boAddPath = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "Delivery\\BOAddLicensePlate.xml");
                    
                    var bo = GetBusinessObject(boAddPath);
                    // The inner item starts with the caller's warehouse, a blank item code, a
                    // quantity of 1 and an empty base-document list.
                    var innerbi = new BusinessItem(bo);
                    innerbi["WhsCode"] = bi["WhsCode"];
                    innerbi["ItemCode"] = "";
                    innerbi["ShowLocInfo"] = false;
                    innerbi["QuantityBaseUnits"] = 1;
                    innerbi["TransactionWMS"] = transactionType;
                    innerbi["BaseDocEntries"] = string.Empty;
                    if (transactionType == WMSDocuments.TransactionWMS.InventoryTransfer)
                    {
                        if (bi.Childs.Any())
                        {
                            // Only rows of the first child that have a BaseDocEntry property not
                            // equal to -1 count, and duplicates are dropped. For example, entries
                            // 12, 12, -1 and 15 give "12,15".
                            var basedocs = bi.Childs[0].Properties.Where(k => k.Properties.Exists(w => w.Name.EqualsICIC("BaseDocEntry")) && k["BaseDocEntry"] != -1).Select(pr => pr["BaseDocEntry"]).Distinct().ToList();
                            string basedocsSTR = string.Join(",", basedocs.ToArray());
                            innerbi["BaseDocEntries"] = basedocsSTR;
                        }
                    }
                    var workflow = GetWorkflow(LP, innerbi);

                    return ResponseTools.GetWorkflowResponse(workflow);
                }
                // Every option except "3" reaches this call, and GetWorkflow is passed so the
                // manager can load the workflow definition.
                var wf = CTQ.Manager.PrepareWorkFlowCreateNewSUINSUWitchSUWizard(connection, bi, GetWorkflow, selectedOption, creatorType);
                // UDF controls are skipped for the wizard option "1" and are added only for
                // PurchaseStockTransfer or InventoryTransfer.
                if (
                    (!selectedOption.EqualsICIC("1")) &&
                    (transactionType == WMSDocuments.TransactionWMS.PurchaseStockTransfer || transactionType == WMSDocuments.TransactionWMS.InventoryTransfer)
                 )
                {
                    Tools.UDF.ISUMainUdfManager _udfManager = new CylaLia.WebAPI.Tools.UDF.SUMainUdfManager(this.Connection, transactionType);
                    // The four calls run only when at least one main UDF exists. They run in this
                    // order: create the controls, create the fields, load the values, then map
                    // them back, all on the workflow's bound object.
                    if (_udfManager.GetMainUdfCount() > 0)
                    {
                        _udfManager.CreateMainUdfControls(wf, wf.DataBinding.Object);
                        _udfManager.CreateUdfFields(wf.DataBinding.Object);
                        _udfManager.LoadValuesToUdfs(wf.DataBinding.Object);
                        _udfManager.MapUdfValuesToMain(wf.DataBinding.Object);
                    }
                }
                resp.Content = new ObjectContent<Workflow>(wf, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                // The header marks the body as a workflow. The menu and license-plate paths build
                // their responses through ResponseTools instead.
                resp.Headers.Add("WMSContentType", "Workflow");
                return resp;
            }
        }

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/su/validate/CatchWeightItemSu", Name = "catchweightitemsu")]
        public HttpResponseMessage isChatchWeightItem(BusinessItem bi)
        {
            // A non-catch-weight item is echoed back unchanged with status 200. A catch-weight
            // item gets an error response, and because the item code is concatenated before
            // translation, it ends up inside the text passed to the translator.
            HttpResponseMessage respo = new HttpResponseMessage(HttpStatusCode.OK);
            string ItemCode = bi.Header.GetValue<string>("ItemCode");
            if (ExtensionsTool.ItemsExtensions.IsCatchWeightItem(Connection, ItemCode))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden - (" + ItemCode + ")"));
            }
            else
            {
                respo.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return respo;
            }
        }

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/su/SUWizard/ScannerPrepareListItemFromBaseDoc")]
        public HttpResponseMessage ScannerPrepareListItemFromBaseDoc(ScannerPlaceholder scannerData)
        {
            // Scanner input arrives wrapped in a placeholder and is unwrapped before the shared
            // handler runs.
            return PrepareListItemFromBaseDoc(scannerData.PlaceHolder);
        }

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/su/SUWizard/PrepareListItemFromBaseDoc")]
        public HttpResponseMessage PrepareListItemFromBaseDoc(BusinessItemPlaceholder bi)
        {

            HttpResponseMessage resp = new HttpResponseMessage();
            var connection = this.Connection;
            // The placeholder must hold at least two items. Index 0 is the base receipt and index
            // 1 is the target, so fewer than two items throws.
            BusinessItem baseReceipt = bi.BusinessItems[0];
            var services = RootWorkItem.Services;
            var cacheService = services.Get<IBOCacheService>();
            // The incoming receipt is replaced by the copy held in the business-object cache
            // service, which is resolved from the root work item.
            baseReceipt = cacheService.GetCachedBO(baseReceipt);

            BusinessItem result = bi.BusinessItems[1];
            // The manager fills the target item from the cached receipt, and that same target is
            // serialized as the response.
            CTQ.Manager.PrepareListItemFromBaseDocGoodsReceiptPO(connection, baseReceipt, result);


            resp.Content = new ObjectContent<BusinessItem>(result, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }
    }
}
