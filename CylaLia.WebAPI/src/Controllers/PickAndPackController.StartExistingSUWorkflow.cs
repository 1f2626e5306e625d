/*
 * Builds the workflow response for attaching an existing SU during pick and pack, and checks
 * whether another batch line may be added. StartExistingSUWorkflow loads a business object
 * definition and workflow XML. It fills a new business item with the SU, warehouse, item,
 * batch/serial, warehouse and base document filters. It then registers or reuses an SU transaction
 * whose GUID is stored on the caller's item, so repeated calls share one transaction. DoAddBatch
 * resets the batch entry fields on the posted line and rejects it once picked plus released
 * quantity reaches the ordered quantity.
 */
using CylaLia.WebAPI.Controllers.SU;
using CylaLia.Base.Tools.Workflows;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services.SU;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        #region StartSU

        /// <summary>
        /// With an empty suCode no SU is attached, and only ShowLocInfo varies, depending on
        /// whether bins are enabled for whsCode. With singleItem, the caller's ItemCode replaces
        /// the ContainsItems list. A non-empty parentWorkflowID lets the editor adjust the loaded
        /// workflow.
        /// </summary>
        private HttpResponseMessage StartExistingSUWorkflow(BusinessItem value, string suCode, string whsCode, string parentWorkflowID = "", bool singleItem = false)
        {
            var existsingSUWorkflowXMLPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(10, 10, ""), @"SU\AddExistingSU\AddExistingSU.xml");
            var bopath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"SU\AddExistingSU\BOAddExistingSU.xml");

            BusinessObject bo = GetBusinessObject(bopath);
            BusinessItem biAddExistingSu = new BusinessItem(bo);
            biAddExistingSu.Childs.Add(new SubBusinessItem());

            if (!string.IsNullOrEmpty(suCode))
            {
                // Case-insensitive match among license plates already on the caller's item; a
                // match is used as it is, without reloading or trimming.
                var su = value.LicensePlates.FirstOrDefault(prp => prp["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
                if (su == null)
                {
                    // Only an SU not already on the item is loaded and trimmed to the item codes
                    // of the pick list's SU-type lines; lines with ItemCodes A, B, A give the
                    // filter "A,B".
                    var suManager = new Base.SU.SUManager(Connection);
                    su = suManager.GetSU(suCode);
                    string distinctFilter = string.Join(",", value.Childs[0].Properties.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) 
                    && k.GetValue<string>("ItemType").EqualsICIC("SU")).Select(w => w["ItemCode"]).Distinct());
                    SUPickAndPackTools.RemoveUnnecessaryItemsFromSU(su, distinctFilter);
                    su["SuListForSingleItem"] = value.GetValue<bool>("SuListForSingleItem", false);

                }
                biAddExistingSu.LicensePlates.Add(su);


                biAddExistingSu["ShowLocInfo"] = false;


                // The new item takes its bin from the SU and opens in edit mode with the SU list
                // hidden.
                biAddExistingSu["BinCode"] = su["BinCode"];
                biAddExistingSu["BinAbs"] = su["BinAbs"];
                biAddExistingSu["ShowSUList"] = false;
                biAddExistingSu["EditMode"] = true;
                biAddExistingSu["DisableDelete"] = false;
                // Units and line numbers are changed on the SU before PrepareSUContentForDisplay
                // reads its content.
                DocumentsTools.ChangeUoMsToInventory(value, su, true);
                DocumentsTools.ChangeWmsLineNumToSU(su);

                AddExistingSUController.PrepareSUContentForDisplay(biAddExistingSu, su);
            }
            else
            {
                if (Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(Connection, whsCode))
                {
                    biAddExistingSu["ShowLocInfo"] = true;
                }
                else
                    biAddExistingSu["ShowLocInfo"] = false;

            }

            biAddExistingSu["WhsCode"] = whsCode;
            biAddExistingSu["TransactionWMS"] = CylaLia.Tools.Documents.TransactionWMS.PickAndPack;
            biAddExistingSu["QuantityBaseUnits"] = 0;
            string containsItems = string.Empty;
            // Same filter as the trimming filter above; left empty when singleItem is set, because
            // ItemCode is used instead.
            if (!singleItem)
                containsItems = string.Join(",", value.Childs[0].Properties.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ItemType"))
            && k.GetValue<string>("ItemType").EqualsICIC("SU")).Select(w => w["ItemCode"]).Distinct());

            string ItemCode = value["ItemCode"];
            var batchAndSerials = SUPickAndPackTools.GetDistinctBatchAndSerialsFromPickList(value);
            // An empty string when the pick list has no batches or serials, otherwise a
            // comma-joined list.
            string batchAndSerialsInString = !batchAndSerials.Any() ? string.Empty : string.Join(",", batchAndSerials);
            biAddExistingSu["BatchAndSerials"] = batchAndSerialsInString;

            // Warehouses of SU-type lines only; lines without an ItemType property are skipped.
            string whsFilter = string.Join(",", value.Childs[0].Properties.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ItemType"))
            && k.GetValue<string>("ItemType").EqualsICIC("SU")).Select(w => w["WhsCode"]).Distinct());

            biAddExistingSu["WhsFilter"] = whsFilter;
            // BaseDocEntry values other than -1, deduplicated; lines with 12, -1, 12 and 15 give
            // "12,15".
            var baseDocEntries = value.Childs[0].Properties.Where(k => k.Properties.Exists(w => w.Name.EqualsICIC("BaseDocEntry"))
                    && k["BaseDocEntry"] != -1)
                    .Select(pr => pr["BaseDocEntry"]).Distinct().ToList();

            var target = string.Join(",", baseDocEntries.ToArray());
            biAddExistingSu["BaseDocEntries"] = target;

            var SUTransactionService = RootWorkItem.Services.Get<ISUTransactionService>();
            var SUTransactionGUID = value.GetValue<string>("SUTransactionGUID", null);
            // The first call registers a new transaction and stores its GUID on value so later
            // calls find it; later calls rebind the transaction's parent item to the current
            // value.
            if (string.IsNullOrEmpty(SUTransactionGUID))
            {
                AddOrDeleteExistingSUTransaction trans = new AddOrDeleteExistingSUTransaction(CylaLia.Tools.Documents.TransactionWMS.PickAndPack, value);
                SUTransactionGUID = SUTransactionService.RegisterTransaction(trans);
                value["SUTransactionGUID"] = SUTransactionGUID;
            }
            else
            {
                var trans = SUTransactionService.GetTransaction(SUTransactionGUID);
                trans.ParentTransactionBI = value;
            }
            bool singleItemChecked = false;
            biAddExistingSu["SUTransactionGUID"] = SUTransactionGUID;
            if (!singleItem)
            {
                biAddExistingSu["ContainsItems"] = containsItems;
            }
            else
            {
                biAddExistingSu["ContainsItems"] = string.Empty;
                biAddExistingSu["ItemCode"] = ItemCode;
                biAddExistingSu["SuListForSingleItem"] = true;
                singleItemChecked = true;
            }
            // The editor runs only when a parent workflow ID was given, and gets the final
            // singleItem choice.
            var workflow = GetWorkflow(existsingSUWorkflowXMLPath, biAddExistingSu);
            if (!String.IsNullOrEmpty(parentWorkflowID))
            {
                var editor = new Base.WorkflowStepSettings.Tools.Transaction.AddExistingSU.AddExistingSUWorkflowEditor(workflow, parentWorkflowID,
                CylaLia.Tools.Documents.TransactionWMS.PickAndPack, singleItemChecked);
                editor.Edit();
            }
            var step = WorkflowTools.GetWFStepDefinition(workflow);
            // The caption is set only when the workflow's step definition is a WebForm; other step
            // types keep their own.
            var addExistingSUWorkflow = step as CylaLia.WebAPI.Model.UI.Workflows.Steps.WebForm;
            if (addExistingSUWorkflow != null)
            {
                addExistingSUWorkflow.Caption = Translator.Translate("Reference SU");
            }
            return ResponseTools.GetWorkflowResponse(workflow);
        }
        #endregion StartSU

        /// <summary>
        /// Expects at least two business items: index 0 is the pick list header, index 1 the line
        /// being edited.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/PickAndPack/DoAddBatch")]
        public HttpResponseMessage DoAddBatch(BusinessItemPlaceholder bis)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            BusinessItem header = bis.BusinessItems[0];
            BusinessItem value = bis.BusinessItems[1];
            value["ShowBatchQueue"] = true;
            value["DistNumber"] = "";
            value["DoFastScan"] = false;
            value["EditBatchQty"] = false;
            value["LineId"] = -1;
            // Bin selection is shown only for bin-enabled lines; otherwise the existing value
            // stays.
            if (value["BinEnabled"])
                value["ShowBinSelection"] = true;

            int pickAbsEntry = value.Header.GetValue<int>("PickAbsEntry");
            int pickLineNum = value.Header.GetValue<int>("PickLineNum");
            bool catchWeightItem = value.Header.GetValue<bool>("CatchWeightItem");
            dynamic nbPlan = value["NumPerMsr"];

            double ordered = PickAndPackUnassignedManager.GetOrderedForLine(header, pickAbsEntry, pickLineNum);
            double planned = PickAndPackUnassignedManager.GetRelQuantityForLine(header, pickAbsEntry, pickLineNum);
            double picked = PickAndPackUnassignedManager.GetPickedQuantityForLine(header, pickAbsEntry, pickLineNum);

            // For catch-weight items the picked quantity is divided by NumPerMsr and rounded away
            // from zero to QtyPrecision; picked 10 with NumPerMsr 4 at precision 2 gives 2.5.
            if (catchWeightItem)
            {
                picked = Math.Round((dynamic)(picked / nbPlan), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

            }
            // Reaching the ordered quantity exactly is also rejected; ordered 10, released 6 and
            // picked 4 returns the error.
            if (picked + planned >= ordered)
                return ResponseTools.GetErrorResponse(Translator.Translate("Cannot pick more than is in pick list"));

            // Both quantities start at zero so the new batch line is entered from scratch before
            // the item is returned as JSON with status 200.
            value["Quantity"] = 0;
            value["PreviousQuantity"] = 0;
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

    }
}
