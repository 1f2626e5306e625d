/*
 * Builds the screen workflow or result that one inventory transfer step returns, and chooses the
 * branch by the case-insensitive id. For an item transfer, it works out stock, picked and open
 * quantities, storage-unit rows and bin and batch details, and puts them in a values dictionary.
 * For a put-away, it works out which of location, batch, serial or quantity entry is still needed.
 * Each value becomes the default of the header property with the same name in a business object
 * loaded from XML, and that object is bound to a workflow deserialized from XML. Storage-unit
 * lines and license plates return their own workflows early. A put-away with nothing left to enter
 * is processed at once and returned as a business item. The incoming document is written back to
 * the BO cache before every workflow response.
 */
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.WorkflowStepSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Xml;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.Base.Extensions;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Extensions.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// The id picks the branch, wmsLineNum finds the document line, and quantities come in
        /// pairs of document units and base units. The response body is JSON holding either a
        /// workflow or, for a finished put-away, a business item.
        /// </summary>
        private HttpResponseMessage Workflow(BusinessItem value, string id, string itemCode = "", double quantity = 0, double quantityBaseUnits = 0, string cardCode = "", string whsCode = "",
          string toWhsCode = "", double openQty = 0, double openQtyBaseUnits = 0, string binCode = "", string distNumber = "", double scanQuantity = 0, int wmsLineNum = -1, string steps = "", string serialNumber = "", bool scannerSource = false)
        {
            // Filled only through the out parameter when a storage-unit line loads its
            // step-settings workflow file.
            StepsNewHUWorkflowWithBinEnum newHUSteps = default(StepsNewHUWorkflowWithBinEnum);
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            CylaLia.WebAPI.Model.UI.Workflows.Workflow workflow = new CylaLia.WebAPI.Model.UI.Workflows.Workflow();
            // The BO cache is taken from the IoC root work item, and the updated document is
            // stored there before a response is returned.
            WMS.API.BOCache.IBOCacheService cacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<WMS.API.BOCache.IBOCacheService>();
            string file = FileTools.GetApplicationDirectory();
            string _fileToLoad = "";
            string boFile = "";

            // Set only in the put-away branch when quantity, bin and batch or serial are all
            // known. It skips the workflow and processes the put-away straight away.
            bool done = false;

            // Stays null in the two add branches, so the whole business object file is loaded
            // further down instead of one child of it.
            CylaLia.WebAPI.Model.BO.BusinessObject bo = null;
            // Keys are matched case-insensitively against the business object's header property
            // names. A key with no matching property is silently dropped.
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
            SubBusinessItem subLine = null;
            // Collects the storage-unit rows for the item. They are appended to the sub line built
            // for the item's management type.
            SubBusinessItem storageInfo = new SubBusinessItem() { Id = "StorageInfo" };
            WMSConnection connection = Request.GetWMSConnection();
            if (id.Equals("adddocumentitemworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                _fileToLoad = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder((int)WorkFlowType.CORE, (int)TransactionType.InventoryTransfer, ""), @"InventoryTransfer\addItemToDocumentWorkflow.xml");
                boFile = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOaddItemToDocumentWorkflow.xml");
                // Turns a null warehouse code into an empty string so the stored default is never
                // null.
                if (string.IsNullOrEmpty(whsCode)) whsCode = "";
                values["WhsCode"] = whsCode;
            }
            else if (id.Equals("addlicenseplateworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                _fileToLoad = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder((int)WorkFlowType.CORE, (int)TransactionType.InventoryTransfer, ""), @"InventoryTransfer\addlicenseplate.xml");
                boFile = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), @"InventoryTransfer\BOAddLicensePlate.xml");
                if (string.IsNullOrEmpty(whsCode)) whsCode = "";
                values["WhsCode"] = whsCode;
            }
            
            else if (id.Equals("TransferItem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Finds the document line by its WMS line number in the first child collection.
                SubBusinessItemContainer line = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["WMSLineNum"] == wmsLineNum);

                // Storage-unit documents look the line up by item code instead, which replaces the
                // match by line number.
                if (value.Header.Exists(k => k.Name.EqualsICIC("DocumentType")) && value["DocumentType"] == "SU")
                  line = value.Childs[0].Properties.FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode));
                // A scanned license plate whose master plate has no true Save flag opens the
                // existing storage-unit workflow at once. No line data is used in that case.
                if (connection.IsLicensePlate(itemCode.Trim()))
                {
                    var lp = Tools.DocumentsTools.GetMasterLicensePlate(value.LicensePlates, itemCode.Trim());
                    if (lp != null && !(lp.Header.Exists(k => k.Name.EqualsICIC("Save")) && lp.Header["Save"]))
                    {
                        return this.StartExistingSUWorkflow(value, lp["SUCode"],whsCode);
                    }
                }
                // A UOM of "STU" marks the line as a storage unit. It gets a workflow built around
                // the license plate whose SUCode equals the line's item code.
                var uom = line["UOM"];
                if (uom.Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                {
                    _fileToLoad = WorkflowStepSettings.Manager.GetFileWorkflowStepsNewHUWithBin(connection, TransactionWMS.InventoryTransfer, out newHUSteps);
                    LicensePlate lp = value.LicensePlates.FirstOrDefault(prp => ((string)prp["SUCode"]).Equals((string)line["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                    // These flags on the license plate shape the storage-unit screen: warehouse,
                    // bin entry and base-document list are hidden, while add, delete and UDF are
                    // enabled.
                    lp["ShowWarehouses"] = false;
                    lp["ShowBinEntry"] = false;
                    lp["ShowListItemBaseDoc"] = false;
                    lp["TransactionWMS"] = TransactionWMS.InventoryTransfer;
                    lp["EnableAddItem"] = true;
                    // Area handling is on only when the document enables areas and its ItemCode
                    // equals EnableAreaCode.
                    lp["EnableArea"] = value["EnableArea"] && value["ItemCode"] == value["EnableAreaCode"];
                    lp["UseArea"] = value["UseArea"];
                    lp["ShowDelete"] = true;
                    lp["ShowUDF"] = true;
                    // The menu list appears only when areas are not used.
                    lp["ShowMenuList"] = !lp["UseArea"];
                    workflow = GetWorkflow(_fileToLoad, lp);
                    // Each workflow built here gets a fresh random 20-character Uid.
                    workflow.Uid = CylaLia.Base.Tools.Utils.RandomString(20);
                    WebAPI.Tools.UDF.ISUMainUdfManager manager = new WebAPI.Tools.UDF.SUMainUdfManager(connection, TransactionWMS.InventoryTransfer);
                    // UDF controls are added only when at least one main UDF is configured. The
                    // four calls run in order: create controls, create fields, load stored values,
                    // then map them onto the main object.
                    if (manager.GetMainUdfCount() > 0)
                    {
                        manager.CreateMainUdfControls(workflow, lp);
                        manager.CreateUdfFields(lp);
                        manager.LoadValuesToUdfs(lp);
                        manager.MapUdfValuesToMain(lp);
                    }

                    // The document is cached before the early return, so changes made on it are
                    // kept.
                    cacheService.UpdateBO(value);
                    return CylaLia.WebAPI.Tools.ResponseTools.GetWorkflowResponse(workflow);
                }
                else
                {
                    // For serialized items, a disabled SerializationEnabled setting or a missing
                    // service layer connection throws a translated error and no workflow is built.
                    if (Connection.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(Connection, itemCode))
                    { 
                        if (!CustomConfiguration.ReadBoolValue("SerializationEnabled")) throw new Exception(Translator.Translate("Serialization is disabled"));
                        if (!CylaLia.Base.ServiceLayer.ServiceLayerConnection.IsServiceLayerConnected(Connection, Session)) throw new Exception(Translator.Translate("Cannot connect to CylaLia AppEngine"));
                    }
                    _fileToLoad = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder((int)WorkFlowType.CORE, (int)TransactionType.InventoryTransfer, ""), @"InventoryTransfer\TransferItem.xml");
                    boFile = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOInventoryTransfer.xml");
                    int binAbs = -1;
                    SimpleBusinessItem itemDetails = ItemsExtensions.GetItemDetails(connection, itemCode);
                    bool binEnabled = connection.BinEnabled(whsCode);
                    double stockQuantity = connection.ItemOnHandQuantityForWhs(TransactionWMS.InventoryTransfer, itemCode, whsCode);
                    // For lines with ManageType "N", the item quantity already held in the
                    // document's storage units for this warehouse is also reserved.
                    float quantityFromDocument = line.GetValue("ManageType", string.Empty).EqualsICIC("N") ? GetQuantityItemFromSUs(value, itemCode, whsCode) : 0;
                    // Worked example: on hand 100 base units, quantityBaseUnits 20 and
                    // quantityFromDocument 5 leave 75 base units.
                    stockQuantity -= quantityBaseUnits + quantityFromDocument;
                    double num = line["NumPerMsr"];
                    // Converts to document units and rounds away from zero at the configured
                    // precision. Example: 75 / 12 = 6.25, which becomes 6.3 at one decimal.
                    stockQuantity = Math.Round(stockQuantity / num, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    Tools.ControllerTools.InventoryTransfer.Manager.AddSUStorageInfoForItem(value, wmsLineNum, itemCode, whsCode, storageInfo, connection, binEnabled);
                    // Storage-unit quantities are summed in document units and added to the picked
                    // totals. Example: a sum of 2 with NumPerMsr 12 adds 2 to quantity and 24 to
                    // quantityBaseUnits.
                    double storageUnitQuantity = storageInfo.Properties.Sum(k => k.GetValue<double>("Quantity"));
                    quantity += storageUnitQuantity;
                    quantityBaseUnits += storageUnitQuantity * num;
                    values["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
                    values["WhsCode"] = whsCode;
                    values["ItemCode"] = itemCode;
                    values["ItemName"] = itemDetails.Header.GetValue<string>("ItemName");
                    values["WhsCode"] = whsCode;
                    values["FromBinEnabled"] = false;
                    values["ShowBinEntry"] = false;
                    values["ToBinEnabled"] = false;
                    values["Type"] = "None";
                    // Entered quantity starts at the scanned quantity, and 0 means nothing was
                    // scanned.
                    values["Quantity"] = scanQuantity;
                    values["QuantityBaseUnits"] = scanQuantity;
                    values["PickedQuantity"] = quantity;
                    values["PickedQuantityBaseUnits"] = quantityBaseUnits;
                    // Open quantity never goes below zero. Example: openQty 10 and picked 12 give
                    // 0.
                    values["OpenQuantity"] = openQty - quantity > 0 ? openQty - quantity : 0;
                    values["OpenQuantityBaseUnits"] = openQtyBaseUnits - quantityBaseUnits > 0 ? openQtyBaseUnits - quantityBaseUnits : 0;
                    values["DisplayQty"] = line["DisplayQty"];

                    // The line's UoM wins, and the item master's UoM is used only when the line's
                    // is empty.
                    values["UoM"] = !string.IsNullOrEmpty(line["UoM"]) ? line["UoM"] : itemDetails.Header.GetValue<string>("UoM");
                    values["NumPerMsr"] = num;
                    values["StockQuantity"] = stockQuantity;
                    values["ShowSUSelection"] = false;
                    values["ShowDistNumberSelection"] = true;
                    values["DefaultBinCode"] = binCode;
                    values["WMSLineNum"] = wmsLineNum;
                    values["IsFromSU"] = IsFromSU(value);
                    
                    values["DistNumber"] = "";
                    values["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(connection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.InventoryTransfer);
                    values["ShowBatchStatus"] = WorkflowStepSettings.Manager.GetValueShowBatchStatus(connection, TransactionWMS.InventoryTransfer);
                    values["SerializationEnabled"] = ((itemDetails.Header["SerializationEnabled"]).ToString().Equals("Y", StringComparison.InvariantCultureIgnoreCase));
                    values["ShowCostDimensions"] = CustomConfiguration.ReadBoolValue("StockTransferShowCostDimensions");
                    values["ShowSUOptions"] = (!CustomConfiguration.ReadBoolValue("HideSUOptions") && !CustomConfiguration.ReadBoolValue("StockTransferHideSU"));


                    // Storage info is hidden only when the document header has EnableArea set to
                    // true. A scanner source hides it as well further down.
                    values["ShowStorageInfo"] = !((value.Header.Exists(k => k.Name.EqualsICIC("EnableArea"))&&(bool)value["EnableArea"])==true);
                    values["EditMode"] = false;
                    values["ShowDelete"] = false;
                    // Confirmation is offered only when the line has a Confirmed property equal to
                    // "1" or "2".
                    values["ShowConfirm"] = line.Properties.Exists(k => k.Name.EqualsICIC("Confirmed")) && (line["Confirmed"] == "2" || line["Confirmed"] == "1");
                    if (value.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry"))) values["BaseDocEntry"] = value.Header["BaseDocEntry"];
                    // Writes to the document itself, not to the values dictionary, so the cached
                    // document records the current line number.
                    value["WMSLineNum"] = wmsLineNum;
                    if (value.Header.Exists(k => k.Name.EqualsICIC("TmpItemWmsLineNum"))) values["TmpItemWmsLineNum"] = value["TmpItemWmsLineNum"];
                    if (value.Header.Exists(k => k.Name.EqualsICIC("DocumentType")) && (string)value["DocumentType"] == "SU") values["SUCode"] = value["SUCode"];
                    // The add button is hidden when the header holds both UseArea and SUCode.
                    if (value.Header.Exists(k => k.Name.EqualsICIC("UseArea")) && value.Header.Exists(k => k.Name.EqualsICIC("SUCode"))) values["ShowAddButton"] = false;
                    if (scannerSource) values["ShowStorageInfo"] = false;
                    values["MngMethod"] = ItemsExtensions.GetManageMethod(connection, itemCode);
                    values["IssuePriBy"] = ItemsExtensions.GetIssuePriBy(connection, itemCode);
                    if (value.Header.Exists(k => k.Name.EqualsICIC("BaseDocType"))) values["BaseDocType"] = value.Header["BaseDocType"];
                    values["DocEntry"] = value.Header["DocEntry"];
                    // Step settings may change the manual-quantity options in values, based on the
                    // document and the request.
                    WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, values, value, Request);
                    // Quantity is filled from the open quantity only when the document has a base
                    // document and StockTransferAutoPopulateQtyFromBaseDoc is on.
                    var forceAutoPopulate = false;
                    var baseDocEntry = value.GetValue("BaseDocEntry", 0);
                    if (baseDocEntry > 0 && CustomConfiguration.ReadBoolValue("StockTransferAutoPopulateQtyFromBaseDoc"))
                        forceAutoPopulate = true;

                    // The item's ManageType picks batch ("B"), serial ("S") or plain handling.
                    // Each branch sets Type and builds the storage-info sub line that becomes the
                    // result's child.
                    if (itemDetails.Header.GetValue<string>("ManageType").Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // When no batch number was given yet, the batch-details workflow from step
                        // settings replaces the TransferItem workflow file.
                        if (string.IsNullOrEmpty(distNumber)) _fileToLoad = WorkflowStepSettings.Manager.GetFileWorkflowItemDetailsBatch(connection, TransactionWMS.InventoryTransfer);
                        values["Type"] = "BN";
                        // Catch-weight items keep the scanned quantity even when auto-populate
                        // applies.
                        if (forceAutoPopulate && !ItemsExtensions.IsCatchWeightItem(connection, itemCode)) values["Quantity"] = openQty;
                        var count = (double)line.SubLines.Count();
                        // Shows the line's sub-line count on both sides. Example: 3 sub lines give
                        // "3/3".
                        values["DisplayPackQty"] = string.Format("{0}/{1}", count, count);
                        CylaLia.Base.CatchWeight.CatchWeightManager.Manager.PrepareWorkflowObject(connection, values, itemCode);
                        subLine = Tools.ControllerTools.InventoryTransfer.Manager.AddStorageInfoForBatch(connection, line, binEnabled);
                    }
                    else if (itemDetails.Header.GetValue<string>("ManageType").Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        values["Type"] = "SN";
                        values["ShowDistNumberSelection"] = false;
                        // Storage-unit options are also hidden when StockTransferForceManualQty is
                        // on.
                        values["ShowSUOptions"] = (bool)values["ShowSUOptions"] && !CustomConfiguration.ReadBoolValue("StockTransferForceManualQty");
                        subLine = Tools.ControllerTools.InventoryTransfer.Manager.AddStorageInfoForSerial(connection, line, binEnabled);
                    }
                    else
                    {
                        values["Type"] = "None";
                        values["ShowDistNumberSelection"] = false;
                        values["ShowSUOptions"] = (bool)values["ShowSUOptions"] && !CustomConfiguration.ReadBoolValue("StockTransferForceManualQty");
                        if (forceAutoPopulate) values["Quantity"] = openQty;
                        subLine = Tools.ControllerTools.InventoryTransfer.Manager.AddStorageInfoForNonItem(connection, line, binEnabled);
                    }
                    // The storage-unit rows go after the rows from the helper, and renumbering
                    // then gives the combined list consecutive line numbers.
                    subLine.Properties.AddRange(storageInfo.Properties);
                    Tools.DocumentsTools.RenumerateLines(subLine.Properties);
                    // In a bin-managed warehouse the from-bin fields are enabled. A FromBinCode on
                    // a base-document line fixes the bin and hides bin entry and selection.
                    if (binEnabled)
                    {
                        values["FromBinEnabled"] = true;
                        values["ShowBinEntry"] = true;
                        if (baseDocEntry > 0)
                        {
                            var baseDocBinCode = line.Properties.Exists(prp => prp.Name.Equals("FromBinCode", StringComparison.InvariantCultureIgnoreCase)) ? (string)line["FromBinCode"] : String.Empty;
                            if (!string.IsNullOrEmpty(baseDocBinCode))
                            {
                                binAbs = connection.BinAbsEntry(baseDocBinCode, whsCode);
                                values["ShowBinEntry"] = false;
                                values["ShowBinSelection"] = false;
                                values["BinAbs"] = binAbs;
                                values["BinCode"] = baseDocBinCode;
                            }
                        }

                    }
                    // An explicit bin code argument is applied after the base-document bin, so its
                    // BinAbs and BinCode replace those values.
                    if (!string.IsNullOrEmpty(binCode))
                    {
                        binAbs = connection.BinAbsEntry(binCode, whsCode);
                        values["ShowBinEntry"] = false;
                        values["BinAbs"] = binAbs;
                        values["BinCode"] = binCode;
                    }
                    // With a batch or serial number already given, selection is skipped.
                    // Storage-unit options stay visible only when no positive scan quantity came
                    // in.
                    if (!string.IsNullOrEmpty(distNumber))
                    {
                        values["ShowDistNumberSelection"] = false;
                        values["DistNumber"] = distNumber;
                        values["ShowSUOptions"] = (scanQuantity > 0 ? false : true);

                        IEnumerable<SubBusinessItemContainer> source = null;
                        double existItemQuantity = 0;
                        // Without a resolved bin, the quantity already taken sums every sub line
                        // with this number. With a bin, it sums the bin allocations whose LineId
                        // matches a sub line with this number.
                        if (binAbs < 0)
                        {
                            source = line.SubLines.Where(pr => string.Equals((string)pr.Properties["DistNumber"], distNumber, StringComparison.InvariantCultureIgnoreCase));
                            if (source != null) existItemQuantity = source.Sum(prop => (double)prop.Properties["Quantity"]);
                        }
                        else
                        {
                            IEnumerable<SubBusinessItemContainer> lineBinAllocation = line.BinAllocations.Where(
                                x => x.GetValue<int>("BinAbsEntry") == binAbs);
                            if (lineBinAllocation != null && lineBinAllocation.Any())
                            {
                                foreach (SubBusinessItemContainer subBusinessItemContainerr in lineBinAllocation)
                                {
                                    // Example: allocations in the bin with quantities 3 and 4,
                                    // where only the first LineId has a sub line for this number,
                                    // give an existing quantity of 3.
                                    var lineId = subBusinessItemContainerr.GetValue<int>("LineId");
                                    var item = line.SubLines.Where(
                                        x => x.GetValue<string>("DistNumber").EqualsICIC(distNumber) &&
                                             x.GetValue<int>("LineId") == lineId).FirstOrDefault();
                                    if (item != null)
                                        existItemQuantity += subBusinessItemContainerr.GetValue<double>("Quantity");
                                }
                            }
                        }
                        values["ExistItemQuantity"] = existItemQuantity;
                        // Replaces the item-level stock figure with the stock of this batch,
                        // either in the chosen bin or in the warehouse.
                        if (binEnabled) values["StockQuantity"] = connection.BatchOnHandQuantityForBin(TransactionWMS.InventoryTransfer, distNumber, itemCode, binAbs, num, -1, true, true);
                        else values["StockQuantity"] = connection.BatchOnHandQuantityForWhs(TransactionWMS.InventoryTransfer, distNumber, itemCode, whsCode, num);
                    }
                    // The file holds several child definitions, and only the TransferItem child's
                    // properties are kept as the header.
                    using (XmlReader reader = XmlReader.Create(boFile))
                    {
                        bo = serBusinessobject.Deserialize(reader) as CylaLia.WebAPI.Model.BO.BusinessObject;
                    }
                    bo = new WebAPI.Model.BO.BusinessObject { Header = bo.Childs.FirstOrDefault(c => c.Name.Equals("TransferItem", StringComparison.InvariantCultureIgnoreCase)).Properties };
                }
            }
            else if (id.Equals("PutAwayItem", StringComparison.InvariantCultureIgnoreCase))
            {
                _fileToLoad = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder((int)WorkFlowType.CORE, (int)TransactionType.InventoryTransfer, ""), @"InventoryTransfer\PutAwayItem.xml");
                boFile = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOInventoryTransfer.xml");
                // Put-away checks bin management on the destination warehouse, not the source.
                bool binEnabled = connection.BinEnabled(toWhsCode);
                SubBusinessItemContainer line = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["WMSLineNum"] == wmsLineNum);
                values["ItemCode"] = itemCode;
                values["ToWhsCode"] = toWhsCode;
                values["Type"] = "None";
                // Display text is "open/quantity" in the configured quantity number format.
                values["DisplayQty"] = string.Format("{0}/{1}", openQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                // Example: quantity 10 and openQty 4 give a stock quantity of 6.
                values["StockQuantity"] = quantity - openQty;
                values["StockQuantityBaseUnits"] = quantityBaseUnits - openQtyBaseUnits;
                values["Quantity"] = scanQuantity;
                values["QuantityBaseUnits"] = scanQuantity;
                values["OpenQuantity"] = openQty;
                values["OpenQuantityBaseUnits"] = openQtyBaseUnits;
                values["ShowWhsEntry"] = string.IsNullOrEmpty(toWhsCode);
                values["ShowBinEntry"] = binEnabled;
                values["BinEnabled"] = binEnabled;
                values["ToBinEnabled"] = binEnabled;
                values["DistNumber"] = distNumber;
                values["UoM"] = line["UoM"];
                if (line.Properties.Exists(k => k.Name.EqualsICIC("NumPerMsr"))) values["NumPerMsr"] = line["NumPerMsr"];
                values["WMSLineNum"] = wmsLineNum;
                values["PutAwaySelectedBinAbs"] = value["PutAwaySelectedBinAbs"];
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, values, value, Request);
                // True when the line's ItemType is "SU" or the item code is a license plate. Only
                // a location is asked for then, with no batch, quantity or serial entry.
                if (!(!line.Properties.Exists(t => t.Name.Equals("ItemType")) || !line.GetValue<string>("ItemType").EqualsICIC("SU")) || //for SU
                    connection.IsLicensePlate(itemCode))
                {
                    values["ShowBatchEntry"] = false;
                    values["ShowQuantityEntry"] = false;
                    values["ShowSerialEntry"] = false;
                    values["ShowClearPutAway"] = true;
                    if (openQty > 0 && !id.EqualsICIC("PutAwayItem"))
                    {
                        HttpResponseMessage resp = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                        resp.Content = new StringContent(Translator.Translate("Storage Unit location already set"));
                        return resp;
                    }
                    else
                    {
                        // A destination without bins asks for a warehouse, and one with bins asks
                        // for a bin instead.
                        if (!connection.BinEnabled(toWhsCode))
                            values["ShowWhsEntry"] = true;
                        else
                        {
                            values["ShowWhsEntry"] = false;
                            values["ShowBinEntry"] = true;
                        }
                    }
                }
                else
                {
                    Items item;
                    // The item master is read through the DI company object for its name and batch
                    // or serial flags, and it is disposed once those are read.
                    item = connection.Company.GetBusinessObject(BoObjectTypes.oItems) as Items;
                    item.GetByKey(itemCode);
                    values["ItemName"] = item.ItemName;
                    values["ShowClearPutAway"] = false;
                    // The destination bin already on the document, or -1 when none is stored.
                    int binAbs = value != null ? value.GetValue<int>("ToBinAbs", -1) : -1;
                    // Quantity must be entered by hand when configuration forces it or nothing was
                    // scanned.
                    bool manualQty = CustomConfiguration.ReadBoolValue("StockTransferForceManualQty") || scanQuantity == 0;
                    // Location entry stays needed when the destination has bins and no positive
                    // bin is known yet.
                    bool showWarehouses = binEnabled && binAbs <= 0;
                    bool distNumSet = false;
                    if (item.ManageBatchNumbers == BoYesNoEnum.tYES)
                    {
                        // True here means the batch number still has to be entered.
                        distNumSet = string.IsNullOrEmpty(distNumber);
                        values["Type"] = "BN";
                        values["ShowBatchEntry"] = distNumSet;
                        values["ShowQuantityEntry"] = manualQty;
                    }
                    else if (item.ManageSerialNumbers == BoYesNoEnum.tYES)
                    {
                        // True here means the serial number still has to be entered.
                        distNumSet = string.IsNullOrEmpty(serialNumber);
                        values["Type"] = "SN";
                        values["ShowSerialEntry"] = distNumSet;

                    }
                    else
                    {
                        values["ShowQuantityEntry"] = manualQty;
                    }
                    if (binAbs != 0)
                    {
                        values["ToBinAbs"] = binAbs;
                        values["ToBinCode"] = connection.BinCode(binAbs);
                        values["ShowBinEntry"] = showWarehouses;
                    }


                    var baseDocEntry = value.GetValue("BaseDocEntry", 0);
                    // For base-document lines in a bin warehouse, the line's ToBinCode fixes the
                    // destination bin, replaces the ToBinAbs set above and hides bin entry.
                    if (baseDocEntry > 0 && binEnabled)
                    {
                        values["BaseDocEntry"] = baseDocEntry;
                        values["BaseDocLineNum"] = line.Properties.Exists(prp => prp.Name.Equals("BaseDocLineNum", StringComparison.InvariantCultureIgnoreCase))
                            ? line["BaseDocLineNum"] : (object)-1;
                        var baseDocToBinCode = line.Properties.Exists(prp => prp.Name.Equals("ToBinCode", StringComparison.InvariantCultureIgnoreCase))
                             ? (string)line["ToBinCode"] : string.Empty;
                        if (!string.IsNullOrEmpty(baseDocToBinCode))
                        {
                            binAbs = connection.BinAbsEntry(baseDocToBinCode, toWhsCode);
                            values["ShowBinEntry"] = false;
                            values["ToBinAbs"] = binAbs;
                            values["ToBinCode"] = baseDocToBinCode;
                            values["BinCodeSetOnDocumentLine"] = true;
                        }
                    }

                    item.Dispose();
                    // When the quantity was scanned, the bin is known and any batch or serial was
                    // supplied, there is nothing to ask, so the put-away completes directly.
                    if (!manualQty && !showWarehouses && !distNumSet)
                    {
                        done = true;
                    }
                }
                using (XmlReader reader = XmlReader.Create(boFile))
                {
                    bo = serBusinessobject.Deserialize(reader) as CylaLia.WebAPI.Model.BO.BusinessObject;
                }
                bo = new WebAPI.Model.BO.BusinessObject { Header = bo.Childs.FirstOrDefault(c => c.Name.Equals("PutAwayItem", StringComparison.InvariantCultureIgnoreCase)).Properties };
            }
            // Branches that did not pick a child definition use the whole business object file.
            if (bo == null)
            {
                using (XmlReader reader = XmlReader.Create(boFile))
                {
                    bo = serBusinessobject.Deserialize(reader) as CylaLia.WebAPI.Model.BO.BusinessObject;
                }
            }
            // Each value becomes the DefaultValue of the header property with the same name,
            // ignoring case.
            if (values.Count > 0)
            {
                foreach (var item in values)
                {
                    var prop = bo.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (prop != null) prop.DefaultValue = item.Value;
                }
            }
            var ret = new BusinessItem(bo);
            // The storage-info sub line, when built, is attached as the result's child collection.
            if (subLine != null) ret.Childs.Add(subLine);
            // A completed put-away passes the document and then the result, in that order, to
            // ProcessPutAway. The processed item is cached, then slimmed with ThinnerBO and
            // returned as JSON.
            if (done)
            {
                ret["Completed"] = true;
                var holder = new BusinessItemPlaceholder();
                holder.BusinessItems.Add(value);
                holder.BusinessItems.Add(ret);
                var item = ProcessPutAway(holder, itemCode, cacheService, "");
                cacheService.UpdateBO(item);
                item = cacheService.ThinnerBO(item);

                response.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
                return response;
            }

            using (XmlReader reader = XmlReader.Create(_fileToLoad))
            {
                workflow = (CylaLia.WebAPI.Model.UI.Workflows.Workflow)serWorkflow.Deserialize(reader);
                // When steps were given, from-bin stock is checked on the result, with a flag that
                // is true when the document has a positive PickAbsEntry.
                if (!string.IsNullOrEmpty(steps)) CheckFromBinStock(ret, value.GetValue<int>("PickAbsEntry", -1) > 0);
                workflow.DataBinding.Object = ret;
            }
            // Only the TransferItem branch lets the step-settings builder adjust the loaded
            // workflow.
            if (id.Equals("TransferItem", StringComparison.InvariantCultureIgnoreCase))
            {
                CylaLia.Base.WorkflowStepSettings.Tools.WorkflowBuilder build = new CylaLia.Base.WorkflowStepSettings.Tools.WorkflowBuilder(workflow, TransactionWMS.InventoryTransfer, connection);
                build.Execute();
            }
            // Text is translated before the document is cached and the workflow is returned as
            // JSON.
            CylaLia.Tools.Translations.WorkflowTranslator.TranslateWorkflow(workflow, Translator);
            cacheService.UpdateBO(value);
            response.Content = new ObjectContent<CylaLia.WebAPI.Model.UI.Workflows.Workflow>(workflow, new JsonMediaTypeFormatter());
            return response;
        }


    }
}
