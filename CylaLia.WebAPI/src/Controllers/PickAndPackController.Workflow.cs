/*
 * Builds the JSON workflow a pick-and-pack client shows when a user opens either the
 * add-license-plate screen or a pick line. For a pick line it reads the chosen order line and
 * sends storage-unit lines (UOM "STU") to a new-SU or existing-SU workflow, returning early. Other
 * pick lines fill a property dictionary with item, quantity, management type and configuration
 * flags, plus a filtered set of bin sublines. The shared tail loads the BOPickList.xml business
 * object from those properties, attaches the sublines as the "BinData" child, then binds and
 * translates the workflow. For pick lines it then runs the workflow builder and applies any raw
 * scan data to the bound object before responding.
 */
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Tools;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools.UDF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Base;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using System.ComponentModel.DataAnnotations;

    [TimeActionFilter]
    public partial class PickAndPackController : BaseController
    {
        private HttpResponseMessage Workflow(BusinessItem value, string id, BarcodeDecoder preferredDecoder, int wmsLineNum = -1, string scannerAdditionalInfo = "", string scanValueRawData = "")
        {
            StepsNewHUWorkflowWithBinEnum stepsNewHuWorkflowWithBinEnum;
            // The response always starts as 200 OK; the early exits below return their own
            // responses instead of this one.
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Request.GetWMSConnection();
            var myWorkflow = new Model.UI.Workflows.Workflow();
            string applicationDirectory = FileTools.GetApplicationDirectory();
            ICustomConfigReaderDB customConfiguration = this.CustomConfiguration;
            string workflowPath = "";
            string businessObjectPath = "";
            // The id is lowered with the invariant culture before it is compared, so the result
            // does not depend on the server's culture.
            id = id.ToLower(CultureInfo.InvariantCulture);
            // Collects every header value for the business object loaded at the end; on the
            // add-license-plate path it holds only the transaction type.
            var properties = new Dictionary<string, object>();
            properties["TransactionWMS"] = TransactionWMS.PickList;
            var subBusinessItem = new SubBusinessItem();
            // Child collection that carries the bin sublines of the selected line into the
            // business object under the id "BinData".
            subBusinessItem.Id = "BinData";
            if (id.Equals("addlicenseplateworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10), "pickandpack\\addlicenseplate.xml");
                businessObjectPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "pickandpack\\BOAddLicensePlate.xml");
            }
            else if (id.Equals("pickitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Takes the order line whose WMSLineNum equals the requested number from the first
                // child collection; every field read below comes from this line.
                var selectedLine = value.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
                string itemCode = selectedLine["ItemCode"];
                string whsCode = selectedLine["WhsCode"];
                bool binEnabled = conn.BinEnabled(whsCode);
                // A "Type" field wins over "ManageType" when the line carries both; the value (BN,
                // SN or None) chooses the branch further down.
                string manageType = selectedLine.Properties.Exists(k => k.Name.EqualsICIC("Type")) ? selectedLine["Type"] : selectedLine["ManageType"];
                double openQuantity = selectedLine["OpenQuantity"];
                double ordered = selectedLine["Ordered"];
                double orderedBaseDoc = selectedLine.Properties.Exists(k => k.Name.EqualsICIC("OrderedBaseDoc")) ? selectedLine["OrderedBaseDoc"] : 0;
                double quantity = selectedLine["Quantity"];
                // The header name match here is case-sensitive, unlike the case-insensitive checks
                // elsewhere; the flag is passed on as WorkflowFromSU.
                var isSuWorkflow = value.Header.Exists(k => k.Name.Equals("Type")) && value["Type"] == "SU";
                var workflowFromSU = isSuWorkflow;
                var tWmsSu = CylaLia.Base.Tools.BusinessItemTools.GetTransactionWMS(value);
                var uom = selectedLine["UOM"];
                // Storage-unit lines skip the item picking screen and open an SU workflow instead.
                if (uom.Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A missing ExistingSU field counts as false, which sends the line to the
                    // new-SU workflow.
                    bool existingSU = selectedLine.Properties.Exists(x => x.Name.EqualsICIC("ExistingSU")) ? selectedLine["ExistingSU"] : false;
                    var suCode = (string)selectedLine["ItemCode"];
                    if (!existingSU)
                    {
                        // Returns the new-HU-with-bin workflow file configured for pick lists; the
                        // step enum it outputs is not read here.
                        workflowPath = WorkflowStepSettings.Manager.GetFileWorkflowStepsNewHUWithBin(conn, TransactionWMS.PickList, out stepsNewHuWorkflowWithBinEnum);
                        // The license plate is matched on SUCode without regard to case, and its
                        // properties are rewritten below to configure the new-SU screen.
                        var licensePlate = value.LicensePlates.FirstOrDefault(prp => prp["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
                        licensePlate["ShowWarehouses"] = false;
                        licensePlate["ShowBinEntry"] = false;
                        licensePlate["ShowListItemBaseDoc"] = false;
                        licensePlate["TransactionWMS"] = TransactionWMS.PickList;
                        licensePlate["EnableAddItem"] = true;
                        // Area handling is enabled only when the header enables it and its
                        // ItemCode equals EnableAreaCode.
                        licensePlate["EnableArea"] = value["EnableArea"] && value["ItemCode"] == value["EnableAreaCode"];
                        licensePlate["UseArea"] = value["UseArea"];
                        licensePlate["ShowDelete"] = true;
                        licensePlate["ShowUDF"] = true;
                        licensePlate["ToWhsCode"] = string.Empty;
                        licensePlate["ToBinCode"] = -1;
                        licensePlate["IsNewSU"] = true;
                        licensePlate["DoBlockChangeWhs"] = true;
                        licensePlate["EnableSaveSUHeader"] = true;
                        // The menu list is shown only when the SU does not use an area.
                        licensePlate["ShowMenuList"] = !licensePlate["UseArea"];

                        myWorkflow = GetWorkflow(workflowPath, licensePlate);
                        // Gives this workflow instance a random 20-character Uid.
                        myWorkflow.Uid = CylaLia.Base.Tools.Utils.RandomString(20);

                        var manager = new SUMainUdfManager(conn, TransactionWMS.PickList);
                        // UDF setup runs only when at least one main UDF is configured, in this
                        // order: controls are added to the workflow, fields are created, stored
                        // values are loaded, then mapped onto the main object.
                        if (manager.GetMainUdfCount() > 0)
                        {
                            manager.CreateMainUdfControls(myWorkflow, licensePlate);
                            manager.CreateUdfFields(licensePlate);
                            manager.LoadValuesToUdfs(licensePlate);
                            manager.MapUdfValuesToMain(licensePlate);
                        }
                        // Looks for the remove-SU button in the fourth step and points its delete
                        // action at this controller's endpoint instead of the inventory-transfer
                        // one.
                        var btn = myWorkflow.Steps[3].Items.Where(k => k.Uid.EqualsICIC("btnRemoveSU")).FirstOrDefault();
                        if (btn != null)
                        {
                            var act = btn.Specyfic.Actions.Where(k => k.Url.EqualsICIC("api/InventoryTransfers/newsudeletesu")).FirstOrDefault();
                            if (act != null) act.Url = "api/PickAndPack/newsudeletesu";
                        }
                        return ResponseTools.GetWorkflowResponse(myWorkflow);
                    }
                    // Existing SUs resolve to their master license plate, and that plate's SUCode
                    // starts the existing-SU workflow.
                    var licensePlateFromExisting = DocumentsTools.GetMasterLicensePlate(value.LicensePlates, suCode);
                    return this.StartExistingSUWorkflow(value, (string)licensePlateFromExisting["SUCode"], null);
                }
                else if ((value.Header.Exists(k => k.Name.EqualsICIC("IsNewSU")) && value.Header["IsNewSU"]) || (value.Header.Exists(k => k.Name.EqualsICIC("ParentWorkflowID")) && value.Header.GetValue<string>("ParentWorkflowID").EqualsICIC("PickAndPack")))
                {
                    // When the header marks a new SU or names PickAndPack as its parent workflow,
                    // no pick screen is built and an empty response is returned.
                    return CylaLia.WebAPI.Tools.ResponseTools.GetNoContentResponse();
                }
                workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10), "pickandpack\\PickItem.xml");
                properties["WhsCode"] = whsCode;
                properties["SaveAllContent"] = false;
                properties["WorkflowFromSU"] = workflowFromSU;
                try
                {
                    properties["ItemCode"] = itemCode;
                    properties["ItemName"] = selectedLine["ItemName"];
                    properties["WhsCode"] = whsCode;
                    properties["BinEnabled"] = false;
                    properties["Quantity"] = quantity;
                    properties["OpenQuantity"] = openQuantity;
                    properties["OrderedBaseDoc"] = orderedBaseDoc;
                    properties["DisplayQty"] = selectedLine["DisplayQty"];
                    properties["DisplayQtyTotal"] = selectedLine.Properties.Exists(p => p.Name.EqualsICIC("DisplayQtyTotal")) ? selectedLine["DisplayQtyTotal"] : properties["DisplayQty"];
                    properties["PreviousQuantity"] = selectedLine.Properties["Quantity"];
                    properties["UoM"] = selectedLine["UoM"];
                    properties["WMSLineNum"] = wmsLineNum;
                    properties["AllowAddNewBatches"] = !customConfiguration.ReadBoolValue("DeliveryPickOnlyPreSelectedBatchesAndSerials");
                    properties["Type"] = manageType;
                    // PickOnlyScan receives the negated scanner-only setting, and the same value
                    // overwrites the AllowAddNewBatches value set just above.
                    properties["PickOnlyScan"] = properties["AllowAddNewBatches"] = !customConfiguration.ReadBoolValue("PickAndPackPickItemOnlyUseScanner");
                    properties["NumPerMsr"] = selectedLine["NumPerMsr"];
                    properties["BaseDocEntry"] = selectedLine["BaseDocEntry"];
                    properties["BaseDocLineNum"] = selectedLine["BaseDocLineNum"];
                    properties["BaseDocumentType"] = selectedLine["BaseDocumentType"];
                    properties["MngMethod"] = selectedLine["MngMethod"];
                    properties["IssuePriBy"] = selectedLine["IssuePriBy"];
                    properties["HideSU"] = value.Header.Exists(k => k.Name.EqualsICIC("HideSU")) ? value["HideSU"] : false;
                    properties["PickAbsEntry"] = selectedLine["PickAbsEntry"];
                    properties["PickLineNum"] = selectedLine["PickLineNum"];
                    // True only when the setting is on, the item is catch-weight, and the line's
                    // UoM differs from the item's inventory UoM.
                    properties["SalesUoMFromBaseDocument"] = this.CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument") && this.Connection.IsCatchWeightItem(itemCode) && !((string)properties["UoM"]).EqualsICIC(conn.GetInventoryUoM(itemCode));
                    // Adds the options that block manual quantity entry to the properties, based
                    // on the connection, the incoming item and the request.
                    WorkflowStepSettings.Manager.SetOptionBlockManualQty(conn, properties, value, this.Request);
                    if (manageType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        properties["ShowBatchQueue"] = false;
                        properties["ShowBatchInfo"] = true;
                        // Batch-managed items also get their catch-weight settings added to the
                        // properties.
                        CatchWeightManager.Manager.PrepareWorkflowObject(conn, properties, itemCode);
                    }
                    else if (manageType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        properties["ShowSerialInfo"] = true;
                    }
                    else
                    {
                        // Available stock is the warehouse on-hand plus the line's open quantity,
                        // e.g. 8 on hand and 2 open give 10.
                        var pooled = conn.ItemOnHandQuantityForWhs(tWmsSu, itemCode, whsCode) + openQuantity;
                        if (!conn.BinEnabled(whsCode))
                        {
                            var minimumStock = this.Connection.GetMinimumStockAttributes(itemCode);
                            // The stock is adjusted by the minimum level only when the warehouse
                            // has no bins and both BlockZeroQ and ByWh are "N".
                            if (minimumStock.Header["BlockZeroQ"].ToString().Equals("N") && minimumStock.Header["ByWh"].ToString().Equals("N"))
                            {
                                var minLevel = (double) minimumStock.Header["MinLevel"];
                                var calc = (double) ((decimal) minimumStock.Header["MinLevel"] - (decimal) pooled);
                                // Keeps the absolute gap between the minimum level and the pooled
                                // stock, e.g. MinLevel 10 and pooled 4 give 6, pooled 15 gives 5.
                                pooled = calc < 0 ? calc*-1 : calc;
                            }
                        }
                        properties["StockQuantity"] = pooled;
                        // For items without batch or serial management, the item code is also
                        // stored as DistNumber.
                        properties["DistNumber"] = itemCode;
                    }

                    var enableAddBatchWithBinLocation = this.CustomConfiguration.ReadBoolValue("PickAndPackEnableAddBatchWhenWarehouseWithBinLocation");
                    var pickOnlyScan = this.CustomConfiguration.ReadBoolValue("PickAndPackPickItemOnlyUseScanner");

                    // This assignment is the last one to AllowAddNewBatches, so it decides the
                    // value the business object receives.
                    properties["AllowAddNewBatches"] = !pickOnlyScan;
                    properties["BinEnabled"] = binEnabled;
                    properties["ShowBinSelection"] = binEnabled;

                    if (manageType.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                    {
                        properties["ShowNoneInfo"] = true;
                        if (enableAddBatchWithBinLocation)
                            properties["ShowBinSelection"] = binEnabled;
                    }
                    // Copies the selected line's sublines into the "BinData" child; the loop below
                    // changes those subline objects directly.
                    subBusinessItem.Properties.AddRange(selectedLine.SubLines);

                    subBusinessItem.Properties.ForEach(itm =>
                    {
                        // Sublines without a Highlighted flag default to true, and those without
                        // WMSLineNum take it from their LineId.
                        if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                            itm.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true});
                        if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                            itm.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = itm.Properties.GetValue<int>("LineId") });
                        // Shows picked over total, e.g. PickQtty 2 and RelQtty 3 give "2/5".
                        itm.Properties["DisplayQty"] = string.Format("{0}/{1}", itm["PickQtty"], itm["PickQtty"] + itm["RelQtty"]);
                    });
                    if (subBusinessItem != null)
                    {
                        double packCount = subBusinessItem.Properties.Count;
                        double doneCount =
                            subBusinessItem.Properties.Where(
                                prp => prp.Properties["InDb"] == true && (prp["RelQtty"] == 0)).Count();
                        double notDoneCount = subBusinessItem.Properties.Where(prp => prp.Properties["InDb"] == false).Count();
                        // Counts sublines in the database with nothing left to release plus those
                        // not yet in the database, e.g. 4 sublines with 1 done and 2 new give
                        // "3/4".
                        properties["DisplayPackQty"] = string.Format("{0}/{1}", doneCount + notDoneCount, packCount);
                        properties["DisplayQty"] = selectedLine["DisplayQty"];
                    }
                    // For serial items, drops sublines that have a QuantityInSu field, a Quantity
                    // of 0 and a non-zero QuantityInSu.
                    if (manageType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                        subBusinessItem.Properties.RemoveAll(k =>
                            k.Properties.Exists(z => z.Name.EqualsICIC("QuantityInSu")) &&
                            k.GetValue<double>("Quantity") == 0 && k.GetValue<double>("QuantityInSu") != 0);


                    // With an enabled area and a non-empty code, only sublines whose SUCode
                    // matches the code are kept; sublines without an SUCode stay.
                    if (value.GetValue("UseArea", false) && value.GetValue("EnableArea", false))
                    {
                        var enableAreaCode = value.GetValue("EnableAreaCode", string.Empty);
                        if (!string.IsNullOrEmpty(enableAreaCode))
                            subBusinessItem.Properties.RemoveAll(k => k.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) && !k.GetValue<string>("SUCode").EqualsICIC(enableAreaCode));
                    }
                    // Drops sublines that have nothing picked and a RelQtty field that is also 0.
                    subBusinessItem.Properties.RemoveAll(k => k.GetValue<double>("Quantity") == 0 && k.Properties.Exists(w => w.Name.EqualsICIC("RelQtty") && k.GetValue<double>("RelQtty") == 0));

                    if (value.Header.Exists(k => k.Name.EqualsICIC("SUCode")))
                    {
                        // A header SUCode becomes the EnableAreaCode passed to the pick screen.
                        properties["EnableAreaCode"] = value["SUCode"];
                    }
                }
                finally
                {
                }
            }
            string path = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOPickList.xml");
            // The property dictionary fills the BOPickList.xml business object, which becomes the
            // workflow's bound data.
            var businessObjectFromfile = GetBusinessObject(path, properties, "pickitem");
            var bizItem = new BusinessItem(businessObjectFromfile);
            if (subBusinessItem != null)
                bizItem.Childs.Add(subBusinessItem);
            myWorkflow = GetWorkflow(workflowPath, bizItem);
            // Translation runs before the builder, so the builder works on translated steps.
            WorkflowTranslator.TranslateWorkflow(myWorkflow, Translator);
            if (id.Equals("pickitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only the pick-item workflow is passed through the builder for pick-list
                // transactions.
                WorkflowBuilder workflowBuilder = new WorkflowBuilder(myWorkflow, TransactionWMS.PickList, conn);
                workflowBuilder.Execute();
            }

            // When the request carries raw scan data, the scan is applied right away, so the
            // screen opens already filled.
            if (id.Equals("pickitem", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(scanValueRawData))
            {
                // A decoder passed in by the caller takes precedence over the controller's default
                // decoder.
                BarcodeDecoder decoder = (preferredDecoder == null ? this.Decoder : preferredDecoder);
                decoder.Parse(scanValueRawData);
                // The scan handlers get both the incoming order item and the new workflow's bound
                // object through one placeholder.
                BusinessItemPlaceholder placeHolder = new BusinessItemPlaceholder();
                placeHolder.BusinessItems.Add(value);
                placeHolder.BusinessItems.Add(myWorkflow.DataBinding.Object);
                // Handled as a batch when a BN item's scan yields a batch, or when the connection
                // recognizes the raw data as a batch number whatever the type.
                if ((myWorkflow.DataBinding.Object.Header["Type"].ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(decoder.GetBatch())) || conn.IsBatchNumber(decoder.RawData))
                {
                    this.UpdateValuesFromBase(myWorkflow.DataBinding.Object);
                    this.ScanBatchInfo(new ScannerPlaceholder()
                    {
                        PlaceHolder = placeHolder,
                        ScannerData = new Model.Placeholders.ScannerData() { RawData = scanValueRawData.ToCharArray() }
                    }, decoder, "", scannerAdditionalInfo, true);
                    // The batch has already been applied, so the batch info panel is hidden.
                    myWorkflow.DataBinding.Object.Header["ShowBatchInfo"] = false;
                }
                else
                {
                    // Serial scans follow the same rule: an SN item with a decoded serial, or raw
                    // data the connection knows as a serial number.
                    if ((myWorkflow.DataBinding.Object.Header["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(decoder.GetSerial())) || conn.IsSerialNumber(decoder.RawData))
                    {
                        this.ScanSerialInfo(new ScannerPlaceholder()
                        {
                            PlaceHolder = placeHolder,
                            ScannerData = new Model.Placeholders.ScannerData() { RawData = scanValueRawData.ToCharArray() }
                        }, decoder);
                        myWorkflow.DataBinding.Object.Header["ShowSerialInfo"] = false;
                    }
                    else
                    {
                        if (myWorkflow.DataBinding.Object.Header["Type"].ToString().Equals("None", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(scanValueRawData))
                        {
                            // For items without batch or serial management, the scan only sets the
                            // quantity the decoder reads from it.
                            myWorkflow.DataBinding.Object.Header["Quantity"] = decoder.GetQuantity();
                        }
                    }

                }
            }
            // The workflow is serialized as JSON into the 200 OK response created at the start.
            responseMessage.Content = new ObjectContent<Model.UI.Workflows.Workflow>(myWorkflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return responseMessage;
        }
    }
}
