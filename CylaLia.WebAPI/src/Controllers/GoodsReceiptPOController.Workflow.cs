/*
 * Builds the JSON workflow description for a goods-receipt-against-purchase-order screen, choosing
 * a workflow XML and a business-object XML by the id argument and preloading default field values
 * from the incoming document. The two change-warehouse ids and the storage-unit line case build
 * and return their workflow directly. The remaining cases fill a shared defaultValues dictionary.
 * A common tail then deserializes the business object, writes those values as property defaults,
 * deserializes the workflow, binds a new item with a BinData child, and translates it. For
 * inventory document lines the tail also runs the workflow builder and can replay a raw scan
 * through storage-info handling.
 */
#region Usings

#region Usings

using CylaLia.Base;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.Managers;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.UDF;
using CylaLia.Base.PopUpOptions;
using System.Web.Mvc;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools.UDF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security;
using System.Xml;
using Action = System.Action;
using String = System.String;
#endregion
#endregion

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns an OK response whose content is the workflow serialized as JSON, unless an early
        /// exit applies: the pop-up check's message, 204 NoContent when the selected line has no
        /// WhsCode property, or the storage-unit response. wmsLineNum selects the document line
        /// only for "GoodsReceiptPOItem". scanValueRawData becomes a default for the add-item
        /// workflow and is replayed as a scan for inventory lines. ignoreQuestion is passed to the
        /// pop-up check.
        /// </summary>
        private HttpResponseMessage Workflow(BusinessItem value, string id, BarcodeDecoder preferredDecoder, int wmsLineNum = -1, string scanValueRawData = "", bool ignoreQuestion = false)
        {
            StepsNewHUWorkflowWithBinEnum newHuStepData = default(StepsNewHUWorkflowWithBinEnum);
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // WMS connection for this request, shared by every bin, item, UDF and configuration
            // lookup below.
            var con = Request.GetWMSConnection();
            Workflow workflow = new Workflow();
            BusinessObject businessObject;
            string xmlPath = "";
            string xmlBoPath = "";
            bool isInventory = false;
            Dictionary<string, object> defaultValues = new Dictionary<string, object>();
            // Starts as an empty child named "BinData", so the add-item and non-inventory
            // workflows still get a BinData child; the inventory-line branch replaces it with the
            // line's own rows.
            SubBusinessItem BinData = new SubBusinessItem { Id = ("BinData")};
            // Receives the line's mapped user fields for inventory lines; the tail appends its
            // properties to the bound item's header.
            List<BusinessProperty> BinDataItemCodeVariableSettings = new List<BusinessProperty>();
            
            //The below code was added because it is causing uses to receive workflow of Goods Receipt if there is a problem with the adding new item to document.
            if (id.IndexOf("AddDocumentItem", StringComparison.InvariantCultureIgnoreCase) >= 0 && value["BaseDocumentType"] > 0)
            {
                // Runs for any id containing "AddDocumentItem" in any case, which covers both
                // add-item branches below, but only when the document is based on another document
                // (BaseDocumentType above zero). A failed status stops the request with the
                // manager's own message before any workflow is built.
                var result = PopUpAction.Manager.AddingNewItemWhenUsingBaseDocument(con, TransactionWMS.None, ignoreQuestion);
                if (!result.StatusOK)
                    return result.MessageReturn;
            }

            // Exact, case-sensitive match, unlike the other ids; a differently cased id still
            // passes the pop-up check above but does not enter this branch.
            if (id.Equals("AddDocumentItemWorkflow"))
            {
                xmlPath = Path.Combine(FileTools.GetWorkflowFolder(WorkflowStep.Next, WorkflowStep.New), @"GoodsReceiptPO\AddItemToDocWorkflow.xml");
                xmlBoPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"Return\BOAddItemToDocWorkflow.xml");
                string whsDefaultCode = value["WhsCode"];
                // Warehouse precedence starts with the document's WhsCode. It is replaced by the
                // root license plate's warehouse when areas are enabled and in use and a root is
                // found. The Exists check guards the EnableArea read, since the header may not
                // carry that property.
                if (((List<BusinessProperty>)value.Header).Exists(k => k.Name.EqualsICIC("EnableArea")) && value.Header["EnableArea"] && value.Header["UseArea"])
                {
                    string enableAreaCode = value.GetValue<String>("EnableAreaCode", (string)null);
                    LicensePlate rootSU = DocumentsTools.FindLicencePlateRoot(value, enableAreaCode);
                    if (rootSU != null)
                        whsDefaultCode = rootSU["WhsCode"];
                }
                // Only if neither the document nor the area root supplies a warehouse does the
                // default storage place fill in; the result may still be empty.
                if (String.IsNullOrEmpty(whsDefaultCode))
                    whsDefaultCode = DocumentsTools.GetDefaultStoragePlaceWhs(value);

                defaultValues["TransactionWMS"] = value["TransactionWMS"];
                defaultValues["Series"] = value["Series"];
                defaultValues["ItemCode"] = value["ItemCode"];
                defaultValues["ItemCodeEmpty"] =
                    String.IsNullOrEmpty((value["ItemCode"]).ToString()); // for notifyIfEmpty field.
                defaultValues["ScanValueRawData"] = scanValueRawData;
                // An empty default, or the option allowing items from another warehouse, leaves
                // WhsCode blank for the user to choose, and ShowBtnNext is then true only when a
                // default existed. For example, default "01" with the option on gives WhsCode ""
                // and ShowBtnNext true. Otherwise the default is preset and ShowBtnNext is not set
                // at all.
                if ((String.IsNullOrEmpty(whsDefaultCode)) || CustomConfiguration.ReadBoolValue("GRPOEnableAddingItemDifferentWarehouse"))
                {
                    defaultValues["WhsCode"] = "";
                    defaultValues["ShowBtnNext"] =
                        !string.IsNullOrEmpty(whsDefaultCode); // needed that we have to go somewhere, if whscode is not default
                }
                else
                    defaultValues["WhsCode"] = whsDefaultCode;
            }
            else if (id.Equals("AddDocumentItemWorkflowSU", StringComparison.InvariantCultureIgnoreCase))
            {
                // Storage-unit variant of adding an item: only the document's warehouse and
                // transaction type are preset, with no item code or scan data.
                defaultValues["WhsCode"] = value["WhsCode"];
                defaultValues["TransactionWMS"] = value["TransactionWMS"];
                xmlPath = Path.Combine(FileTools.GetWorkflowFolder(WorkflowStep.Next, WorkflowStep.New), @"GoodsReceiptPO/AddItemToDocumentWorkflowSU.xml");
                xmlBoPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"Return\BoAddItemToDocWorkflow.xml");
            }

            else if (id.Equals("changewhs", StringComparison.InvariantCultureIgnoreCase))
            {
                // Both change-warehouse ids use the stock-counting business object and return
                // immediately, so no defaults, BinData or builder from the shared tail apply to
                // them.
                xmlBoPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"BOStockCountingWMS.xml");
                xmlPath = Path.Combine(FileTools.GetWorkflowFolder(WorkflowStep.Current, WorkflowStep.Current), @"GoodsReceiptPO\ChangeWhs.xml");


                // defaultValues is still empty here, because only the two add-item branches fill
                // it and they exclude this one.
                BusinessObject whsBusinessObject = GetBusinessObject(xmlBoPath, defaultValues, "additem");
                BusinessItem businessItem = new BusinessItem(whsBusinessObject);

                // A CTSPWhsCode user field overrides the document warehouse; when the field is
                // absent or its value is null, the document's WhsCode is used.
                var whsCodeField = value.UserFields.Where(k => k.Name.EqualsICIC("CTSPWhsCode")).FirstOrDefault();
                var cTspWhsCode = whsCodeField?.Value ?? value["WhsCode"];

                // Same pattern for the bin: the CTSPBinAbsEntry user field, otherwise an empty
                // string rather than a number.
                var binAbsEntryField = value.UserFields.Where(k => k.Name.EqualsICIC("CTSPBinAbsEntry")).FirstOrDefault();
                var binabs = binAbsEntryField?.Value ?? String.Empty;
                businessItem["TransactionWMS"] = value["TransactionWMS"];
                businessItem["WhsCode"] = cTspWhsCode;
                businessItem["BinAbsEntry"] = binabs;

                Workflow whsWorkflow = GetWorkflow(xmlPath, businessItem);
                // Translation runs on the finished workflow right before serialization, the same
                // order the shared tail uses.
                WorkflowTranslator.TranslateWorkflow(whsWorkflow, Translator);
                response.Content = new ObjectContent<Workflow>(whsWorkflow, new JsonMediaTypeFormatter());
                return response;
            }
            else if (id.Equals("changelinewhs", StringComparison.InvariantCultureIgnoreCase))
            {
                xmlBoPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"BOStockCountingWMS.xml");
                xmlPath = Path.Combine(FileTools.GetWorkflowFolder(WorkflowStep.Current, WorkflowStep.Current), @"GoodsReceiptPO\ChangeLineWhs.xml");


                BusinessObject whsBusinessObject = GetBusinessObject(xmlBoPath, defaultValues, "additem");
                BusinessItem businessItem = new BusinessItem(whsBusinessObject);

                // Besides the warehouse, this copies the keys that identify the line: base
                // document entry, base line number and WMS line number.
                businessItem["TransactionWMS"] = value["TransactionWMS"];
                businessItem["WhsCode"] = value["WhsCode"];
                businessItem["BaseDocEntry"] = value["BaseDocEntry"];
                businessItem["BaseDocLineNum"] = value["BaseDocLineNum"];
                businessItem["WMSLineNum"] = value["WMSLineNum"];

                Workflow whsWorkflow = GetWorkflow(xmlPath, businessItem);
                WorkflowTranslator.TranslateWorkflow(whsWorkflow, Translator);
                response.Content = new ObjectContent<Workflow>(whsWorkflow, new JsonMediaTypeFormatter());
                return response;
            }
            else if (id.Equals("GoodsReceiptPOItem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Lines are the rows of the document's first child collection, matched on
                // WMSLineNum against the wmsLineNum argument.
                SubBusinessItemContainer line =
                    value.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);





                string uom = line["UoM"];
                // A line UoM of "STU" is handled as a storage unit, and its ItemCode is used as
                // the license-plate code. It gets the new-handling-unit workflow bound to that
                // plate and returns here, skipping the defaults and the shared tail.
                if (uom.Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The workflow file comes from step settings rather than a fixed path;
                    // newHuStepData receives the chosen step data as an out value.
                    xmlPath = WorkflowStepSettings.Manager.GetFileWorkflowStepsNewHUWithBin(con, TransactionWMS.None, out newHuStepData);

                    LicensePlate item = DocumentsTools.FindLicencePlate(value, line.GetValue<string>("ItemCode").Trim());

                    item["ShowWarehouses"] = false;
                    item["ShowBinEntry"] = false;
                    // Delete is offered only when a license plate on the document carries this
                    // line's code as its SUCode.
                    item["ShowDelete"] = value.LicensePlates.Any(k => k["SUCode"] == line.GetValue<string>("ItemCode").Trim());
                    item["ShowListItemBaseDoc"] = false; //to make sure we don't go here anymore
                    item["TransactionWMS"] = TransactionWMS.None;
                    // Area editing is enabled only for the plate whose code equals the document's
                    // EnableAreaCode; for example, EnableAreaCode "SU1" enables it on line "SU1"
                    // but not on "SU2".
                    item["EnableArea"] = value["EnableArea"] && (line.GetValue<string>("ItemCode").Trim() == value.GetValue<string>("EnableAreaCode", string.Empty));
                    item["UseArea"] = value["UseArea"];
                    item["EnableSaveSUHeader"] = true; // needs to be enabled, because of combining dialogs
                    // The To* fields start as copies of the plate's current warehouse, bin entry
                    // and bin code.
                    item["ToWhsCode"] = item["WhsCode"];
                    item["ToBinAbs"] = item["BinAbs"];
                    item["ToBinCode"] = item["BinCode"];
                    // A non-empty Parent sets InDB. DoBlockChangeWhs is set when the plate's
                    // header carries an ExistingSU property, whatever that property's value is.
                    item["InDB"] = !String.IsNullOrEmpty(item.GetValue<string>("Parent", (string)null));
                    item["DoBlockChangeWhs"] = ((List<BusinessProperty>)item.Header).Exists(k => k.Name.EqualsICIC("ExistingSU"));
                    item["ShowUDF"] = UDFConfigReader.ShowUDFButton(con, UDFConfigReader.ConfigTransactionType.SU_ProductionOrder);
                    // The menu list is shown only when areas are not in use.
                    item["ShowMenuList"] = !item["UseArea"];
                    workflow = this.GetWorkflow(xmlPath, item);

                    // Each storage-unit workflow gets a fresh 20-character random Uid.
                    workflow.Uid = CylaLia.Base.Tools.Utils.RandomString(20);
                    var manager = new SUMainUdfManager(con, TransactionWMS.None);
                    // UDF controls are built only if main UDFs are configured. The four calls run
                    // in order: create controls on the workflow, create fields on the plate, load
                    // their values, then map them back to the main fields.
                    if (manager.GetMainUdfCount() > 0)
                    {
                        manager.CreateMainUdfControls(workflow, item);
                        manager.CreateUdfFields(item);
                        manager.LoadValuesToUdfs(item);
                        manager.MapUdfValuesToMain(item);
                    }
                    return ResponseTools.GetWorkflowResponse(workflow);
                }

                // Lines without a WhsCode property get an empty 204 response and no workflow.
                if (!((List<BusinessProperty>)line.Properties).Exists(k => k.Name.EqualsICIC("WhsCode")))
                {
                    return new HttpResponseMessage(HttpStatusCode.NoContent);
                }
                string cardCode = value["CardCode"];
                string itemCode = line["ItemCode"];
                string itemName = line["ItemName"];
                string whsCode = line["WhsCode"];
                string invUoM =
                    line.GetValue<string>("InvntryUom", string.Empty); // not included in properties, that is why we need to extract them from BaseDocument.
                string purUoM =
                    line.GetValue<string>("BuyUnitMsr", string.Empty); // when user is using purchasing units, we want to populate upper line
                double numPerUoM = line.GetValue<double>("NumPerMsr", 1d); // num per uom.

                string manageType = line["ManageType"];
                string displayQty = line["DisplayQty"];
                double lineQuantity = line["Quantity"];
                double openQuantity = line["OpenQuantity"];
                // Bin handling is decided by the line's own warehouse, before the area or default
                // storage place may replace whsCode below.
                bool binEnabled = con.BinEnabled(whsCode);

                // The header's DefaultBinCode is tried first, then its BinCode, each only if it
                // belongs to the line warehouse. Next comes the code of a positive BinAbs, which
                // is not checked against the warehouse, and otherwise empty. Header names here are
                // matched case-sensitively.
                string binCode = value.Header.Exists(prp => prp.Name.Equals("DefaultBinCode")) && con.BinCodeBelongWhs(value.Header.GetValue<String>("DefaultBinCode"), whsCode) ? value["DefaultBinCode"] :
                    value.Header.Exists(prp => prp.Name.Equals("BinCode")) && con.BinCodeBelongWhs(value.Header.GetValue<String>("BinCode"), whsCode) ? value["BinCode"] :
                    value.Header.Exists(prp => prp.Name.Equals("BinAbs")) && value.Header.GetValue<int>("BinAbs") > 0
                        ? con.BinCode(value.Header.GetValue<int>("BinAbs"))
                        : "";

                // An open-area root storage unit overrides both warehouse and bin. Otherwise a
                // non-empty default storage place supplies the warehouse and the code of its
                // default bin entry.
                LicensePlate legacySU = DocumentsTools.GetRootSUOpenArea(value);
                if (legacySU != null)
                {
                    whsCode = legacySU["WhsCode"];
                    binCode = legacySU["BinCode"];
                }
                else
                {
                    string defaultWhsCode = DocumentsTools.GetDefaultStoragePlaceWhs(value);
                    if (!String.IsNullOrEmpty(defaultWhsCode))
                    {
                        whsCode = defaultWhsCode;
                        int binAbs = DocumentsTools.GetDefaultStorageBinAbsEntry(value);
                        binCode = con.BinCode(binAbs);
                    }
                }

                // A warehouse from the steps above that differs from the line's own warehouse,
                // ignoring case, is discarded together with its bin. For example, line "01" with
                // an area root in "02" gives whsCode "01" and binCode "", while a root in "01"
                // keeps its bin.
                if(!whsCode.EqualsICIC(line.GetValue<string>("WhsCode")))
                {
                    whsCode = line.GetValue<string>("WhsCode");
                    binCode = string.Empty;
                }

                // Open-area state is read again only for bin-selection visibility and the
                // EnableAreaCode default below.
                bool showStorageInfo = DocumentsTools.IsOpenArea(value);

                // Inventory items get the receipt-line workflow with batch and serial handling,
                // while other items get the non-inventory workflow. The tail reads isInventory
                // again to decide on the builder and the scan replay.
                isInventory = con.IsInventoryItem(itemCode);
                // Transaction type is reset to zero for both item kinds.
                defaultValues["TransactionWMS"] = 0;
                if (isInventory)
                {
                    xmlPath = Path.Combine(FileTools.GetWorkflowFolder(WorkflowStep.Next, WorkflowStep.New), @"GoodsReceiptPO\GoodsReceiptPOItem.xml");
                    xmlBoPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"GoodsReceiptPO\BOGoodsReceiptPOItem.xml");
                    // From the item master, PurchaseUoM, UoM, InvntryUom and BuyUnitMsr are
                    // compared with the line UoM below to derive display and catch-weight units.
                    SimpleBusinessItem details = con.GetItemDetails(itemCode);
                    string invUoMDetails = details.Header["PurchaseUoM"];
                    string baseDocUoM = details.Header["UoM"];
                    string inventoryDetails = details.Header["InvntryUom"];
                    string buyUnitMsr = details.Header["BuyUnitMsr"];
                    defaultValues["ItemCode"] = itemCode;
                    defaultValues["ItemName"] = itemName;
                    defaultValues["WhsCode"] = whsCode;
                    defaultValues["BinEnabled"] = binEnabled;
                    defaultValues["BinCode"] = binCode;
                    // DefaultBinCode shows the chosen bin, except for documents of type "SU",
                    // where it shows " In SU:" followed by the document's SUCode.
                    defaultValues["DefaultBinCode"] =
                        !value.Header.Exists(k => k.Name.EqualsICIC("DocumentType")) ||
                        value["DocumentType"] != "SU"
                            ? binCode
                            : String.Format(" In SU:{0}", value["SUCode"]);
                    // Manual bin selection needs a bin-enabled warehouse, no open area, and a
                    // parent workflow id of "GoodsReceiptPO", ignoring case.
                    defaultValues["ShowBinSelection"] = !showStorageInfo && binEnabled && value.WorkflowID.Equals("GoodsReceiptPO", StringComparison.InvariantCultureIgnoreCase);
                    // Inventory lines start at zero; the manage-type block below may replace this
                    // with 1 or the open quantity.
                    defaultValues["Quantity"] = 0;
                    defaultValues["OpenQuantity"] = openQuantity;
                    defaultValues["DisplayQty"] = displayQty;
                    defaultValues["UoM"] = uom;
                    // The display unit falls back from the line UoM to the item's inventory unit,
                    // then to its purchasing unit. For example, an empty line UoM and empty
                    // inventory unit with purchasing unit "BOX" gives "BOX".
                    defaultValues["DisplayUoM"] = !string.IsNullOrEmpty(uom) ? uom : (!string.IsNullOrEmpty(inventoryDetails) ? inventoryDetails : buyUnitMsr);
                    defaultValues["InvntryUom"] = invUoM;
                    defaultValues["BuyUnitMsr"] = purUoM;
                    // True when the line UoM equals the item master's UoM field, compared ignoring
                    // case.
                    defaultValues["InvUoM"] = uom.EqualsICIC(baseDocUoM);
                    defaultValues["WMSLineNum"] = wmsLineNum;
                    defaultValues["ParentWorkflowID"] = value.WorkflowID;
                    // Storage info is shown unless the header has EnableArea set; the tail later
                    // forces it off for requests not made through the GoodsReceiptPO workflow
                    // route.
                    defaultValues["ShowStorageInfo"] = !(value.Header.Exists(k => k.Name.EqualsICIC("EnableArea")) && value.Header["EnableArea"]);
                    defaultValues["BaseDocLineNum"] = line.GetValue<int>("BaseDocLineNum", -1);
                    // Print buttons appear only for batch ("B") or serial ("S") items, and only
                    // when the common printing option is on.
                    defaultValues["ShowPrintButtonBatch"] = (manageType.EqualsICIC("B") ||
                                                            manageType.EqualsICIC("S")) && CustomConfiguration.ReadBoolValue("CommonShowPrintngButtons");
                    defaultValues["BaseDocEntry"] = value.GetValue<String>("BaseDocEntry", String.Empty);
                    defaultValues["NumPerMsr"] = numPerUoM;
                    defaultValues["GRPOForceManualQty"] = CustomConfiguration.ReadBoolValue("GRPOForceManualQty");

                    if (showStorageInfo)
                        defaultValues["EnableAreaCode"] = value.GetValue<String>("EnableAreaCode", (string)null);

                    defaultValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(con, UDFConfigReader.ConfigTransactionType.DocumentLine);
                    if (line.Properties.Exists(k => k.Name.EqualsICIC("Revision")))
                    {
                        defaultValues["RevisionCode"] = line["Revision"];
                        defaultValues["Revision"] = line["Revision"];
                    }
                    if (line.Properties.Exists(k => k.Name.EqualsICIC("RevisionName"))) defaultValues["RevisionName"] = line["RevisionName"];
                    defaultValues["ShowCostDimensions"] = CustomConfiguration.ReadBoolValue("GRPOShowCostDimensions");

                    // The line's own flag takes priority, and only when the line lacks it is the
                    // item setting read from the connection. The value must be a bool, since the
                    // serial branch casts it.
                    defaultValues["ManageMethodOnReleaseOnly"] = line.Properties.Exists(k => k.Name.EqualsICIC("ManageMethodOnReleaseOnly")) ? line.GetValue<bool>("ManageMethodOnReleaseOnly", false) : con.GetManageSerialMethodOnReleaseOnly(itemCode);

                    if (line.Properties.Exists(pr => pr.Name.Equals("Classification"))) defaultValues["Classification"] = line["Classification"];

                    // Both managers receive the dictionary after the fixed defaults above and
                    // before the manage-type block below.
                    ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(con, defaultValues,
                        "GRPOSelectWorkflowItemDetailsReturn");
                    WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, defaultValues, value, Request);
                    // The draft entry is carried only when the document header's UseDrafts is
                    // true.
                    if (value.Header.GetValue<bool>("UseDrafts"))
                    {
                        defaultValues["DraftDocEntry"] = value.Header["DraftDocEntry"];
                        defaultValues["UseDrafts"] = true;
                    }

                    // The open quantity is preset only when there is a base document (entry
                    // neither empty nor "0") and GRPOAutoPopulateQtyFromBaseDoc is on. Serial
                    // lines ignore this and start at 1.
                    bool autoPopulateQtyFromBaseDoc = false;
                    string baseDocEntry = value.GetValue<string>("BaseDocEntry", "");
                    if (!String.IsNullOrEmpty(baseDocEntry) && (!baseDocEntry.EqualsICIC("0")) &&
                        CustomConfiguration.ReadBoolValue("GRPOAutoPopulateQtyFromBaseDoc")) autoPopulateQtyFromBaseDoc = true;

                    bool isCatchWeight = false;
                    // Batch items get Type "BN", batch UDF, last-batch and auto-creation buttons.
                    if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        defaultValues["Type"] = "BN";
                        defaultValues["ShowUDFBatch"] =
                            UDFConfigReader.ShowUDFButton(con, UDFConfigReader.ConfigTransactionType.Batch);
                        defaultValues["ShowGenLastBatch"] = true;
                        defaultValues["ShowBtnAutoCreation"] = true;
                        // Catch weight applies only to catch-weight items in a parent workflow
                        // "GOODSRECEIPTPO", in any case.
                        isCatchWeight = con.IsCatchWeightItem(itemCode) &&
                                        value.WorkflowID.EqualsICIC("GOODSRECEIPTPO");

                        if (isCatchWeight)
                        {
                            // The catch-weight unit is the other of the two master units. If the
                            // line UoM equals the purchase unit, the master UoM is used, otherwise
                            // the purchase unit. For example, PurchaseUoM "KG" and UoM "PCS" give
                            // "PCS" for line "KG" and "KG" for line "PCS".
                            defaultValues["UoMCatchWeight"] = uom.EqualsICIC(invUoMDetails) ? baseDocUoM : invUoMDetails;
                            // Receiving in a unit other than the inventory unit presets Quantity
                            // to 1. Receiving in the inventory unit presets QuantityCatchWeight to
                            // 1 and leaves Quantity at 0. Catch-weight lines never take the open
                            // quantity.
                            if (!uom.EqualsICIC(con.GetInventoryUoM(itemCode)))
                                defaultValues["Quantity"] = 1;
                            else defaultValues["QuantityCatchWeight"] = 1;
                        }
                        else
                        {
                            if (autoPopulateQtyFromBaseDoc)
                                defaultValues["Quantity"] = openQuantity;
                        }
                    }
                    else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        defaultValues["Type"] = "SN";
                        defaultValues["ShowUDFSerial"] =
                            UDFConfigReader.ShowUDFButton(con, UDFConfigReader.ConfigTransactionType.SerialNumber);
                        defaultValues["Quantity"] = 1;
                        // Automatic serial creation is hidden when serials are managed on release
                        // only.
                        defaultValues["ShowBtnAutoCreation"] = !(bool)defaultValues["ManageMethodOnReleaseOnly"];
                    }
                    else if (manageType.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Items without batch or serial management use the item code as their
                        // distribution number; any other manage type sets no Type.
                        defaultValues["Type"] = "None";
                        defaultValues["DistNumber"] = itemCode;
                        if (autoPopulateQtyFromBaseDoc)
                            defaultValues["Quantity"] = openQuantity;
                    }

                    // BinData is replaced by the line's child rows. AddSUStorageInfoForItem then
                    // receives it with the document, line number, item, warehouse and bin flag to
                    // add storage-unit information for this item.
                    BinData = GetChildsLine(con, line);
                    InventoryTransfer.Manager.AddSUStorageInfoForItem(value, wmsLineNum, itemCode, whsCode, BinData, con, binEnabled);
                    // The catch-weight total sums QuantityCatchWeight over all BinData rows,
                    // counting rows without it as 0, and runs after the storage-unit call.
                    if (isCatchWeight)
                        defaultValues["QuantityCatchWeightSum"] = BinData.Properties.Sum(
                            k => k.GetValue<double>("QuantityCatchWeight", 0));

                    // UDF auto-selection runs only for lines that have no sub-lines yet.
                    if (line.SubLines.Count == 0)
                        CylaLia.Base.UDF.UDFAutoSelectManager.Manager.Execute(Request, con,
                            value, UDFConfigReader.ConfigTransactionType.DocumentLine, line);
                    // Line user fields are mapped into BinDataItemCodeVariableSettings, which the
                    // tail appends to the bound item's header.
                    UDFControllerTools.MapUserFieldToMain(con, UDFConfigReader.ConfigTransactionType.DocumentLine, BinDataItemCodeVariableSettings,
                        line);
                }
                else //non-inventory item
                {
                    // Non-inventory lines preset Quantity to the line's own quantity instead of
                    // zero, and also carry the card code.
                    defaultValues["ItemCode"] = itemCode;
                    defaultValues["ItemName"] = itemName;
                    defaultValues["CardCode"] = cardCode;
                    defaultValues["WhsCode"] = whsCode;
                    defaultValues["Quantity"] = lineQuantity;
                    defaultValues["OpenQuantity"] = openQuantity;
                    defaultValues["DisplayQty"] = displayQty;
                    defaultValues["UoM"] = uom;
                    defaultValues["WMSLineNum"] = wmsLineNum;
                    defaultValues["ParentWorkflowID"] = value.WorkflowID;
                    defaultValues["ShowUDF"] = UDFConfigReader.ShowUDFButton(con, UDFConfigReader.ConfigTransactionType.DocumentLine);
                    defaultValues["Revision"] = line["Revision"];
                    defaultValues["RevisionName"] = line["RevisionName"];
                    WorkflowStepSettings.Manager.SetOptionBlockManualQty(con, defaultValues, value, Request);
                    xmlPath = Path.Combine(FileTools.GetWorkflowFolder(WorkflowStep.Next, WorkflowStep.New), @"GoodsReceiptPO\NonInventoryItemWorkflow.xml");
                    xmlBoPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"GoodsReceiptPO\BONonInventoryItemWorkflow.xml");
                }
            }


            // The business-object XML is read first, because its header properties are the targets
            // for the default values.
            using (XmlReader reader = XmlReader.Create(xmlBoPath))
            {
                businessObject = serializerBusinessobject.Deserialize(reader) as BusinessObject;
            }

            if (defaultValues.Count > 0)
            {
                foreach (KeyValuePair<String, Object> item in defaultValues)
                {
                    // Keys are matched to header properties ignoring case. Keys without a matching
                    // property are dropped, so a key takes effect only if the business-object XML
                    // declares it.
                    PropertyInfo pi = businessObject.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (pi != null)
                        pi.DefaultValue = item.Value;
                }
            }

            // The workflow XML is read second, and the bound item is created from the business
            // object only after its defaults are set.
            using (XmlReader reader = XmlReader.Create(xmlPath))
            {
                workflow = (Workflow)serializerWorkflow.Deserialize(reader);
                BusinessItem bsInput = new BusinessItem(businessObject);
                // BinData is null here only if GetChildsLine returned null, since it starts as an
                // empty child.
                if (BinData != null) bsInput.Childs.Add(BinData);
                workflow.DataBinding.Object = bsInput;
            }

            // Further processing is done only for inventory document lines; the other workflows go
            // straight to translation as bound.
            if (isInventory && id.Equals("GoodsReceiptPOItem", StringComparison.InvariantCultureIgnoreCase))
            {
                workflow.DataBinding.Object.Header.AddRange(BinDataItemCodeVariableSettings);
                // BaseDocumentType is copied as the string form of its integer value, for example
                // 3 becomes "3", and only when the document header has it.
                if (((List<BusinessProperty>)value.Header).Exists(p => p.Name.Equals("BaseDocumentType")))
                {
                    workflow.DataBinding.Object["BaseDocumentType"] =
                        ((int)value["BaseDocumentType"]).ToString();
                }
                
                // The builder runs after the header is complete, so it sees the appended user
                // fields and BaseDocumentType.
                var workflowBuilder = new WorkflowBuilder(workflow, TransactionWMS.None, con, WorkflowStep.Current);
                workflowBuilder.Execute();

                // Requests whose absolute URI lacks the GoodsReceiptPO workflow route after its
                // first character get ShowStorageInfo forced off. Only these requests replay the
                // raw scan.
                if (!(Request.RequestUri.AbsoluteUri.IndexOf("api/GoodsReceiptPO/Workflow",
                        StringComparison.InvariantCultureIgnoreCase) > 0))
                {
                    workflow.DataBinding.Object.Header["ShowStorageInfo"] = false;
                    if (!String.IsNullOrEmpty(scanValueRawData))
                    {
                        // The placeholder holds the document first and the new line item second.
                        // The scan is processed in "AddNew" mode with the raw data as characters
                        // and the caller's preferred decoder.
                        BusinessItemPlaceholder udf = new BusinessItemPlaceholder();
                        udf.BusinessItems.Add(value);
                        udf.BusinessItems.Add(workflow.DataBinding.Object);
                        ScannnerStorageInfo(new ScannerPlaceholder() { PlaceHolder = udf, ScannerData = new ScannerData() { RawData = scanValueRawData.ToCharArray() } }, preferredDecoder, "AddNew");
                    }
                }
            }
            // Translation happens last, after every default, child, builder and scan change.
            WorkflowTranslator.TranslateWorkflow(workflow, Translator);
            response.Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
