/*
 * Builds the form that a client workflow step needs for storage unit (SU) operations: picking an
 * item, the assembly wizard, the SU creator, SU details, SU closure and SSCC entry. One endpoint
 * reads the id route value case-insensitively and takes exactly one branch. Each branch typically
 * loads a business object XML and a workflow XML from the configured folders, fills a BusinessItem
 * from the posted item, its child lines and the query string, then wraps the workflow with
 * ResponseTools.GetWorkflowResponse. WorkflowStepSettings.Manager.SetOptionBlockManualQty runs on
 * the form data in most branches before the workflow is built, so the manual-quantity option
 * reaches the workflow.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.UDF;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

using CylaLia.Base.Managers;
using CylaLia.Base.UDF;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WMS.API.Queries.Items;
using CylaLia.Core.DI.Tools;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// The route id selects the branch, and wmsLineNum selects a line in the posted item's
        /// child lists. The default of -1 means no line was chosen. An id that matches no branch
        /// returns the empty HttpResponseMessage created below, which is status 200 with no
        /// content.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/su/workflow/{id}", Name = "suworkflow")]
        public HttpResponseMessage SUWorkflow(BusinessItem bi, string id = "", int wmsLineNum = -1)
        {
            // Every branch either replaces this message or returns early. Only the sudetails
            // branch for a plain item line fills this instance directly.
            var res = new HttpResponseMessage();
            var con = Connection;

            if (id.Equals("pickitem", StringComparison.InvariantCultureIgnoreCase))
            {
                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSUDisassembly.xml");
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "SU/PickItem.xml");

                var dict = new Dictionary<string, object>();

                // The line whose WMSLineNum equals the requested number must exist in the first
                // child list, because its fields are read without a null check.
                var sbi = bi.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);


                var quantity = sbi.GetValue<double>("Quantity");
                // Only an exact zero is rejected here, with an error response and no workflow.
                if (quantity == 0)
                {
                    res = ResponseTools.GetErrorResponse("Quanity must be greater than zero");
                    return res;
                }

                // The selected line's values are copied into the dictionary, which becomes the
                // initial values of the pick business object. TransactionWMS comes from the posted
                // item rather than from the line.
                dict["ItemCode"] = sbi["ItemCode"];
                dict["ItemName"] = sbi["ItemName"];
                dict["Quantity"] = sbi["Quantity"];
                dict["DistNumber"] = sbi["DistNumber"];
                dict["UoM"] = sbi["UoM"];
                dict["ManType"] = sbi["ManType"];
                dict["SnOrBtnAbs"] = sbi["SnOrBtnAbs"];
                dict["TransactionWMS"] = bi["TransactionWMS"];

                // ItemType is set only when the line carries a U_ItemType property, so lines
                // without it leave the key absent.
                if (sbi.Properties.Exists(prp => prp.Name.EqualsICIC("U_ItemType")))
                    dict["ItemType"] = sbi["U_ItemType"];

                // In this branch the manual-quantity option is written into the dictionary before
                // the business object is built. Other branches apply it to the finished
                // BusinessItem instead.
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, dict, bi, Request);

                var itemType = ItemUtils.GetItemManageType(Connection.Token, sbi["ItemCode"]);

                var businessObject = GetBusinessObject(bo, dict, "pickitem");
                var formItem = new BusinessItem(businessObject);
                // The line number is stored on the form so that the pick workflow can refer back
                // to the same line.
                formItem["WMSLineNum"] = wmsLineNum;
                var workflow = GetWorkflow(wf, formItem);

                res = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("suassemblywizard", StringComparison.InvariantCultureIgnoreCase))
            {
                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "SU/BOSUAssemblyWizard.xml");
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "SU/wizard/SUAssemblyWizard.xml");

                var dict = new Dictionary<string, object>();

                var businessObject = GetBusinessObject(bo, dict);
                var formItem = new BusinessItem(businessObject);
                // ShowUDF is set from the UDF configuration for the assembly-wizard SU header
                // transaction type.
                formItem["ShowUDF"] = UDFConfigReader.ShowUDFButton(con, SUTools.GetUDFConfigTransactionTypeForSUHeader(TransactionWMS.SUAssemblyWizard));

                WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, formItem, bi, Request);

                var workflow = GetWorkflow(wf, formItem);

                res = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("suassemblywizardold", StringComparison.InvariantCultureIgnoreCase))
            {
                // This variant uses the creator business object and the wizard workflow in the SU
                // folder. It sets no UDF flag and no manual-quantity option.
                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "SU/BOSUAssemblyCreator.xml");
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "SU/SUAssemblyWizard.xml");

                var dict = new Dictionary<string, object>();

                var businessObject = GetBusinessObject(bo, dict);
                var formItem = new BusinessItem(businessObject);

                var workflow = GetWorkflow(wf, formItem);

                res = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("suassemblywizardadditem", StringComparison.InvariantCultureIgnoreCase))
            {
                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "SU/BOSUAssemblyWizard.xml");
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "SU/wizard/additem.xml");

                var dict = new Dictionary<string, object>();

                // Warehouse, bin, on-hand filter and current SU count come from the query string
                // and are passed to the business object as raw strings.
                var whsCode = Request.GetQueryString("whsCode");
                var binAbsEntry = Request.GetQueryString("binAbs");
                var showQuantity = Request.GetQueryString("showQuantity");
                bool bcShowQuantity = false;
                bool.TryParse(showQuantity, out bcShowQuantity);
                var onHandOnly = Request.GetQueryString("onHandOnly");
                var currentSuQuantity = Request.GetQueryString("suCount");

                dict["WhsCode"] = whsCode;
                dict["BinAbs"] = binAbsEntry;
                dict["OnHandOnly"] = onHandOnly;
                dict["SUCount"] = currentSuQuantity;
                var businessObject = GetBusinessObject(bo, dict, "additem");
                var formItem = new BusinessItem(businessObject);


                // When a line is chosen, the form is fixed to that line's item and warehouse and
                // the item list is hidden. SetItemManageTypeforWizard then works from the item
                // code just set.
                if (wmsLineNum != -1)
                {
                    var sbi = bi.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
                    formItem["ItemCode"] = sbi.Properties["ItemCode"];
                    formItem["WhsCode"] = sbi.Properties["WhsCode"];
                    formItem["ShowItemList"] = false;

                    SetItemManageTypeforWizard(formItem);
                }

                WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, formItem, bi, Request);

                var workflow = GetWorkflow(wf, formItem);

                res = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("assemblyitemdetails", StringComparison.InvariantCultureIgnoreCase))
            {
                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "SU/BOSUAssemblyWizard.xml");
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "SU/SUAssemblyItemDetails.xml");

                var dict = new Dictionary<string, object>();

                // This branch finds the child list by its Id "SUList" rather than by position. It
                // then takes the line with the requested WMSLineNum, which must exist.
                var sbi = bi.Childs.FirstOrDefault(lst => lst.Id.Equals("SUList", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
                string itemCode = sbi["ItemCode"];
                var itemmanagetype = ItemUtils.GetItemManageType(Connection.Token, itemCode);

                dict["ManType"] = itemmanagetype;
                dict["TransactionWMS"] = bi["TransactionWMS"];
                // The manage type chooses one entry mode with case-insensitive matching: "B" shows
                // batch entry, "S" shows serial entry, and any other value shows plain quantity
                // entry.
                if (itemmanagetype.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    dict["ShowBatchEntry"] = true;
                }
                else if (itemmanagetype.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    dict["ShowSerialEntry"] = true;
                }
                else
                {
                    dict["ShowQuantityEntry"] = true;
                }

                dict["ItemCode"] = itemCode;
                dict["ItemName"] = sbi["ItemName"];
                dict["UoM"] = sbi["UoM"];

                // The SU code comes from the posted header, while the line number lets the details
                // step write back to the right line.
                dict["SUCode"] = bi["SUCode"];
                dict["WMSLineNum"] = wmsLineNum;



                var itemType = ItemUtils.GetItemManageType(Connection.Token, sbi["ItemCode"]);

                var businessObject = GetBusinessObject(bo, dict, "itemdetails");
                // The business item comes from the license plate whose SUCode equals the line's
                // item code, not from the dictionary built above. All three entry flags are reset
                // to false, so the dictionary flags reach only the business object. A missing
                // plate leaves formItem null.
                var formItem = bi.LicensePlates.FirstOrDefault(lp => lp["SUCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                formItem["ShowBatchEntry"] = false;
                formItem["ShowQuantityEntry"] = false;
                formItem["ShowSerialEntry"] = false;
                formItem["TransactionWMS"] = bi["TransactionWMS"];
                formItem["WMSLineNum"] = wmsLineNum;
                // ShowUDF here uses the item-details transaction type, not the wizard header type.
                formItem["ShowUDF"] = UDFConfigReader.ShowUDFButton(con, SUTools.GetUDFConfigTransactionTypeForSUHeader(TransactionWMS.SUAssemblyWizardItemDetails));

                WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, formItem, bi, Request);

                var workflow = GetWorkflow(wf, formItem);

                res = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("sucreator", StringComparison.InvariantCultureIgnoreCase))
            {
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "SU/creator/su.xml");

                // A new, empty license plate from LicensePlateManager is the form data itself. No
                // business object file is loaded for this branch.
                LicensePlate suInfo = LicensePlateManager.GetNewLicensePlate(Connection, true, "", "", "", "");
                suInfo["TransactionWMS"] = (int)TransactionWMS.SUCreation;
                suInfo["ShowWarehouses"] = true;
                // Customer selection on a new SU is shown only when the
                // SUEnableCustomerSelectionOnNewSUInSUOperations configuration flag is true.
                suInfo["ShowBPs"] = CustomConfiguration.ReadBoolValue("SUEnableCustomerSelectionOnNewSUInSUOperations");
                suInfo["ShowBinEntry"] = false;
                suInfo["DocumentType"] = "BaseSU";
                suInfo["ShowUDF"] = UDFConfigReader.ShowUDFButton(con, SUTools.GetUDFConfigTransactionTypeForSUHeader(TransactionWMS.SUCreation));

                var workFlow = GetWorkflow(wf, suInfo);

                res = ResponseTools.GetWorkflowResponse(workFlow);
            }
            else if (id.Equals("sucreatoradditem", StringComparison.InvariantCultureIgnoreCase))
            {
                // The line with the requested WMSLineNum in the first child list supplies the item
                // code and the quantity already added.
                var sbInfo = bi.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
                var itemCode = sbInfo.GetValue<string>("ItemCode");

                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "SU/BOSUCreator.xml");
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "SU/creator/additem.xml");

                var itemType = ItemUtils.GetItemManageType(Connection.Token, itemCode);

                // The bin comes from the header. A value above zero means a bin was chosen.
                int bin = bi.Header.GetValue<int>("BinAbs");
                var dict = new Dictionary<string, object>();
                dict["WhsCode"] = bi["WhsCode"];
                dict["BinAbs"] = bin;
                dict["ItemCode"] = itemCode;
                dict["Type"] = itemType;
                dict["WMSLineNum"] = wmsLineNum;
                // ShowBatchInfo uses an exact, case-sensitive match on "B", unlike the
                // case-insensitive checks in the other branches.
                dict["ShowBatchInfo"] = itemType.Equals("B");
                double stockQty = 0;
                var sourceTransaction = BusinessItemTools.GetTransactionWMS(bi);
                // Stock is read for the bin when one is set, otherwise for the whole header
                // warehouse under the source transaction type.
                if (bin > 0)
                    stockQty = Connection.ItemOnHandQuantityForBin(bin, itemCode);
                else
                    stockQty = Connection.ItemOnHandQuantityForWhs(sourceTransaction, itemCode, bi.Header.GetValue<string>("WhsCode"));

                var addedQuantity = sbInfo.GetValue<double>("Quantity");
                // The quantity already on this SU line is subtracted so that the form shows what
                // is still free. For example, 10 on hand with 4 on the line gives StockQuantity 6
                // and Quantity 4.
                stockQty -= addedQuantity;
                dict["StockQuantity"] = stockQty;
                dict["Quantity"] = addedQuantity;



                var businessObject = GetBusinessObject(bo, dict, "addsuitem");
                var addItemInfo = new BusinessItem(businessObject);

                var workFlow = GetWorkflow(wf, addItemInfo);

                res = ResponseTools.GetWorkflowResponse(workFlow);
            }
            else if (id.Equals("sudetails", StringComparison.InvariantCultureIgnoreCase))
            {
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "su/suinfo/sudetails.xml");
                LicensePlate su = null;
                dynamic suCode = bi["SUCode"];
                // A line number means one line inside the SU is being opened. Without one, the
                // whole SU is loaded read-only below.
                if (wmsLineNum != -1)
                {
                    // Editing a line is blocked when the SUBlockSUEditionOnWHSInfo flag is set.
                    // When the flag is off, it is also blocked if the SU already exists in pick
                    // and pack, and either case returns a translated error.
                    var hidePickAndPack = CustomConfiguration.ReadBoolValue("SUBlockSUEditionOnWHSInfo");
                    if (!hidePickAndPack)
                        hidePickAndPack = new PickAndPackQueries().SUExistsInPickAndPack(con.Token, suCode);

                    if (hidePickAndPack)
                    {
                        return ResponseTools.GetErrorResponse(Translator.Translate("Cannot edit the line"));
                    }

                    var sbi = bi.Childs[0].Properties.FirstOrDefault(pr => pr.GetValue<int>("WMSLineNum") == wmsLineNum);

                    // From here on the line's item code is treated as an SU code. This is how a
                    // nested SU inside the current one is recognised.
                    suCode = sbi["ItemCode"];


                    // A license plate on the posted item with that code means the line is a
                    // sub-SU. It is shown with the sub-SU details workflow and its quantity cannot
                    // be edited.
                    su = bi.LicensePlates.FirstOrDefault(ssuu => ssuu["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
                    if (su != null)
                    {
                        su["EditQty"] = false;
                        wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "su/suinfo/subsudetails.xml");
                    }
                    else
                    {
                        // The line is a plain item. Its values are copied onto the posted item
                        // itself, which is returned as JSON without building a workflow.
                        var binAbsEntry = 0;
                        bi["Quantity"] = sbi["Quantity"];
                        bi["EditQty"] = true;
                        bi["WMSLineNum"] = wmsLineNum;
                        bi["ItemCode"] = sbi["ItemCode"];
                        bi["ItemName"] = sbi["ItemName"];
                        bi["UoM"] = sbi["UoM"];
                        bi["DistNumber"] = sbi["DistNumber"];
                        string whsCode = bi["WhsCode"];
                        // The bin is resolved only for bin-enabled warehouses: first the header's
                        // bin, and when that is zero or less, the warehouse default bin. Other
                        // warehouses keep 0.
                        if (WarehouseExtensions.BinEnabled(con, whsCode))
                        {
                            binAbsEntry = ItemQuantityManager.Manager.GetBinAbsFromHeader(bi);
                            if (binAbsEntry <= 0)
                                binAbsEntry = WarehouseExtensions.DefaultBinAbsForWarehouse(con, whsCode);
                        }

                        var lineManageType = sbi.Properties.Where(k => k.Name == "ManageType").FirstOrDefault().Value;
                        // displayQty is the quantity available for the item, batch or serial
                        // number in the warehouse or bin, read for the SU disassembly transaction.
                        var displayQty = ItemQuantityManager.Manager.GetItemQuantity(Request, whsCode, bi["DistNumber"], bi["ItemCode"], lineManageType, TransactionWMS.SUDisassembly, binAbsEntry);

                        var row = sbi["Quantity"];
                        // The line's own quantity is added back to the available quantity to get
                        // the editable maximum. For example, a line quantity of 3 and a displayQty
                        // of 7 give StockQuantity 10 and DisplayQty 3.
                        bi["StockQuantity"] = row + displayQty;
                        bi["DisplayQty"] = row;
                        // The posted item serves as both the target and the source of the
                        // manual-quantity option here.
                        WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, bi, bi, Request);
                        // This early return sends the item with a JSON formatter and status OK,
                        // and skips the workflow and UDF steps below.
                        res.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
                        res.StatusCode = HttpStatusCode.OK;
                        return res;
                    }
                }
                else
                {
                    // With no line chosen, the SU is loaded by its code through SUManager and
                    // marked not editable and not savable.
                    var sum = new SUManager(Connection);
                    su = sum.GetSU(suCode);
                    su["EditQty"] = false;
                    su["CanSave"] = false;
                }

                // This preparation of SU lines runs both for a sub-SU taken from the posted item
                // and for an SU loaded by code.
                if (su.Childs.Count > 0)
                {
                    // Lines whose ManageType is not "N" first have their DistNumber cleared.
                    su.Childs[0].Properties.Where(k => k["ManageType"] != "N").ToList().ForEach(sbi => sbi.Properties["DistNumber"] = "");

                    // Every line then gets a DistNumber property appended. Managed lines with
                    // sub-lines carry the first sub-line's DistNumber, and all other lines carry
                    // an empty string.
                    su.Childs[0].Properties.ForEach(sbi =>
                    {
                        var prop = sbi.Properties;
                        prop.Add(new BusinessProperty() { Name = "DistNumber", Value = (sbi.SubLines.Count > 0 && sbi.Properties["ManageType"] != "N") ? sbi.SubLines[0].Properties["DistNumber"] : "" });
                    });
                    // Every line also gets Highlighted set to false and the SU header's warehouse,
                    // so the list can mark rows and each row knows its warehouse.
                    su.Childs[0].Properties.ForEach(sbi => sbi.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = false }));
                    su.Childs[0].Properties.ForEach(sbi => sbi.Properties.Add(new BusinessProperty() { Name = "WhsCode", Value = su["WhsCode"] }));
                }

                su["TransactionWMS"] = 19;
                su["ShowPrintButton"] = false;
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, su, bi, Request);
                var workFlow = GetWorkflow(wf, su);
                // Each generated workflow gets a new random 20-character Uid.
                workFlow.Uid = Utils.RandomString(20);


                //ADDING UDF
                var udfManager = new SUMainUdfManager(con, TransactionWMS.SUDisassembly);
                // UDF controls are added only when main UDFs are configured for SU disassembly.
                // The steps run in a fixed order: controls go into the workflow first, then fields
                // are created on the SU, values are loaded, and the values are mapped back onto
                // the main item.
                if (udfManager.GetMainUdfCount() > 0)
                {
                    udfManager.CreateMainUdfControls(workFlow, su);
                    udfManager.CreateUdfFields(su);
                    udfManager.LoadValuesToUdfs(su);
                    udfManager.MapUdfValuesToMain(su);
                }

                res = ResponseTools.GetWorkflowResponse(workFlow);
            }
            else if (id.Equals("suinfoadditem", StringComparison.InvariantCultureIgnoreCase))
            {
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "su/suinfo/addInventoryItemToList.xml");
                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSUInfo.xml");
                // The business object is built with no initial values dictionary.
                var businessObject = GetBusinessObject(bo, null, "additem");
                var formItem = new BusinessItem(businessObject);

                // The warehouse is taken from the posted header. Bin selection is offered only
                // when that warehouse is bin-enabled.
                string whsCode = bi.Header.GetValue<string>("WhsCode");
                formItem["WhsCode"] = whsCode;
                bool binEnabled = WarehouseExtensions.BinEnabled(Connection, whsCode);
                formItem["ShowBinSelection"] = binEnabled;
                // Warehouses without bins get a BinAbsEntry of -1.
                if (!binEnabled)
                    formItem["BinAbsEntry"] = -1;

                WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, formItem, bi, Request);

                var workFlow = GetWorkflow(wf, formItem);
                workFlow.Uid = Utils.RandomString(20);
                res = ResponseTools.GetWorkflowResponse(workFlow);
            }
            else if (id.Equals("sucloselist", StringComparison.InvariantCultureIgnoreCase))
            {
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "su/suclose/sucloselist.xml");
                var bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSUInfo.xml");
                // The close list starts from an empty SU info business object and needs no posted
                // data.
                var businessObject = GetBusinessObject(bo);
                var formItem = new BusinessItem(businessObject);

                var workFlow = GetWorkflow(wf, formItem);
                workFlow.Uid = Utils.RandomString(20);
                res = ResponseTools.GetWorkflowResponse(workFlow);
            }
            else if (id.Equals("suclose", StringComparison.InvariantCultureIgnoreCase))
            {
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "su/suclose/suclose.xml");
                dynamic suCode = bi["SUCode"];
                LicensePlate su = null;
                var sum = new SUManager(Connection);
                // The SU named by the posted SUCode is reloaded in full before it is shown for
                // closure.
                su = sum.GetSU(suCode);

                // Unlike sudetails, every line here gets an empty DistNumber, together with
                // Highlighted false and the header warehouse.
                if (su.Childs.Count > 0)
                {
                    su.Childs[0].Properties.ForEach(sbi => sbi.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = "" }));
                    su.Childs[0].Properties.ForEach(sbi => sbi.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = false }));
                    su.Childs[0].Properties.ForEach(sbi => sbi.Properties.Add(new BusinessProperty() { Name = "WhsCode", Value = su["WhsCode"] }));
                }
                su["TransactionWMS"] = (int)TransactionWMS.SUClosure;

                var workFlow = GetWorkflow(wf, su);
                workFlow.Uid = Utils.RandomString(20);
                res = ResponseTools.GetWorkflowResponse(workFlow);
            }
            else if (id.Equals("SSCCForSU", StringComparison.InvariantCultureIgnoreCase))
            {
                var wf = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "su/SSCCForSU.xml");

                var su = new BusinessItem();
                // The SSCC form reads the second child list, which must hold a row with the
                // requested WMSLineNum carrying SUCode and SSCC. A new, bare BusinessItem carries
                // just these three values.
                var sbi = bi.Childs[1].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
                su["WMSLineNum"] = wmsLineNum;
                su["SUCode"] = sbi["SUCode"];
                su["SSCC"] = sbi["SSCC"];

                var workFlow = GetWorkflow(wf, su);
                res = ResponseTools.GetWorkflowResponse(workFlow);
            }
            // Branches that did not return early send back the response they assigned, or the
            // empty default when no id matched.
            return res;
        }
    }


}
