/*
 * Handles one barcode scan on the pick-and-pack document details screen. It decodes the raw
 * scanner data, then tries to resolve a scanned serial either as a stock serial number or as a
 * serialization record that carries item, warehouse, bin and SSCC. If the resulting code is an
 * existing storage unit for sell documents, it adds that unit to the document or returns a trimmed
 * license-plate workflow. Otherwise it resolves an item code, finds or creates a document line,
 * and either adds a sub-line directly or returns the "deliveritem" workflow for confirmation. The
 * document item and any generated storage-unit item are shared through Session under their uids.
 */
#region

#region usings

using CylaLia.Base.Extensions.Batches;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.Extensions.SU;
using CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base;
using CylaLia.Base.BatchManager;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.Enums;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
#endregion
#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
    #region Actions
        /// <summary>
        /// biUid is the Session key of the document item, and a workflow step can reach its parent
        /// through it. scannerAdditionalInfo, when it parses as an int, is taken as the target
        /// WMSLineNum. The query string "serialType" carries the user's answer to the serial prompt
        /// built below.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/supickandpack/scanner/docdetails")]
        [SupportedScanningSegments(new string[] { "ItemCode", "BatchNumber", "SerialNumber", "SUCode" })]
        public HttpResponseMessage scanDocDetails(ScannerPlaceholder scannerData, [FromUri]string biUid, string scannerAdditionalInfo = "")
        {
			BarcodeDecoder decodedBarcode = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner helperScanner = new HelperScanner(decodedBarcode, Connection);
            BusinessItem businessItem = scannerData.BusinessItem;
            var scannerDataString = scannerData.ScannerData.RawDataString;
            var scannerDataBarCodier = scannerData.ScannerData.RawData;
            // Parse must run before GetSUIdentifier, GetSerial and GetItemCodeIdentifier, because
            // those read from the parsed state of the decoder.
            decodedBarcode.Parse(scannerDataBarCodier);
            var code = decodedBarcode.GetSUIdentifier();
            code = Connection.GetSUCode(code);

            var barCodierSN = decodedBarcode.GetSerial();
            string scannedItemCode = "";
            // Starts from the document header warehouse; both serial branches below replace it
            // with the warehouse of the scanned unit.
            string orginWarehouse = businessItem["WhsCode"];
            bool isItemFromSap = false;
            bool commonConfirmQtyWhenScanData = this.CustomConfiguration.ReadBoolValue("CommonConfirmQtyWhenScanData");
            // AbsEntry stays 0 unless a serialization record supplies a bin, and quantity defaults
            // to 1 until the scan itself supplies one.
            var AbsEntry = (int)0;
            var SUCodeFromSystemNumber = String.Empty;
            var batchNumber = "";
            double quantity = 1;

            // Serial handling runs only when the decoder found a serial segment; without one, the
            // flow goes straight to the storage-unit check.
            if (!string.IsNullOrEmpty(barCodierSN))
            {
                var serialType = this.Request.GetQueryString("serialType");
                bool isSrialExists = false;
                bool isSerializedSystemNumberExists = false;
                List<SerializationMasterData> serializationMasterDatas = new List<SerializationMasterData>();
                // With no answer from the user yet, both interpretations are probed: a plain
                // serial number, and serialization master data when SerializationEnabled is on and
                // the value is a serialized item's distribution number.
                if (string.IsNullOrEmpty(serialType))
                {
                    isSrialExists = Connection.IsSerialNumber(barCodierSN);
                    if (!string.IsNullOrEmpty(barCodierSN) && this.CustomConfiguration.ReadBoolValue("SerializationEnabled") && Tools.Extensions.ItemsExtensions.IsSerializedItemByDistNumber(Connection, barCodierSN))
                    {
                        ServiceLayerConnection serviceLayer = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                        Dictionary<string, string> attributesValues = new Dictionary<string, string>();
                        attributesValues["21"] = barCodierSN;
                        serializationMasterDatas = SerializationExtensions.Manager.SerializationDataForItem(serviceLayer, "", "", attributesValues);
                    }
                    isSerializedSystemNumberExists = serializationMasterDatas.Count > 0;
                }
                else
                {
                    // An explicit answer narrows the lookup. "Serial" trusts the scan as a serial
                    // number without a query, "BatchSerial" only queries serialization data, and
                    // any other value, including "Cancel", ends the request with 204 NoContent.
                    if (serialType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
                        isSrialExists = true;
                    else if (serialType.Equals("BatchSerial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ServiceLayerConnection serviceLayer = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                        Dictionary<string, string> attributesValues = new Dictionary<string, string>();
                        attributesValues["21"] = barCodierSN;
                        serializationMasterDatas = SerializationExtensions.Manager.SerializationDataForItem(serviceLayer, "", "", attributesValues);
                        if (serializationMasterDatas.Count > 0) isSerializedSystemNumberExists = true;
                    }
                    else return new HttpResponseMessage(HttpStatusCode.NoContent);
                }
                // If both interpretations match, the user must choose: the options response lets
                // the client resend the same scan with serialType set. For example, a first scan
                // matching both returns the prompt, and a resend with serialType=BatchSerial takes
                // the serialization path.
                if (string.IsNullOrEmpty(serialType) && serializationMasterDatas.Count > 0 && isSrialExists)
                {
                    var response = CylaLia.WebAPI.Tools.ResponseTools.GetOptionsResponse("Select serial",
                        "serialType",
                        new KeyValuePair<string, string>("Serial", "Serial Number"),
                        new KeyValuePair<string, string>("BatchSerial", "Batch Serialization"),
                        new KeyValuePair<string, string>("Cancel", "Cancel"));
                    return response;
                }
                if (isSrialExists)
                {
                    // Looks up the item and warehouse holding this distribution number with
                    // positive quantity in OSRN joined to OSRQ. Apostrophes are doubled so the
                    // value stays inside the SQL string literal.
                    var simpleBusinessItem = Connection.ExecuteMultiFieldQuery($@"SELECT T0.""ItemCode"", T0.""SysNumber"", T1.""WhsCode"" FROM ""OSRN""  T0
INNER JOIN ""OSRQ"" T1 ON T0.""ItemCode"" = T1.""ItemCode"" AND T0.""SysNumber"" = T1.""SysNumber""
where T0.""DistNumber"" = '{barCodierSN.Replace("'", "''")}' and T1.""Quantity"" > 0");
                    scannedItemCode = simpleBusinessItem.Header.GetValue<string>("ItemCode");
                    orginWarehouse = simpleBusinessItem.Header.GetValue<string>("WhsCode");
                    // The serial moves into batchNumber, so it later becomes the bin/DistNumber
                    // value passed to the line. barCodierSN is cleared so it is not passed again
                    // as a separate serial.
                    batchNumber = barCodierSN;
                    commonConfirmQtyWhenScanData = false;
                    barCodierSN = "";
                }
                else if (isSerializedSystemNumberExists)
                {
                    // Only the first serialization record is used. Its SSCC replaces the scanned
                    // SU code below, and its bin code and warehouse are turned into a bin
                    // AbsEntry.
                    SUCodeFromSystemNumber = serializationMasterDatas[0].U_SSCC;
                    scannedItemCode = serializationMasterDatas[0].U_ItemCode;
                    orginWarehouse = serializationMasterDatas[0].U_WhsCode;
                    AbsEntry = Connection.BinAbsEntry(serializationMasterDatas[0].U_BinCode, orginWarehouse);
                    batchNumber = serializationMasterDatas[0].U_DistNumber;
                    commonConfirmQtyWhenScanData = false;
                    quantity = 1;
                }
            }
            // An SSCC from serialization data takes priority over the SU identifier read from the
            // barcode.
            if (!string.IsNullOrEmpty(SUCodeFromSystemNumber))
            {
                code = SUCodeFromSystemNumber;
            }
            else { 
                code = Connection.GetSUCode(code);
            }
            #region çheck su
            // Storage-unit path: the code names a unit that exists for sell documents, so the scan
            // is handled as a whole or partial license plate instead of a single item.
            if (LicensePlateManager.SUExists(Connection, code, sellDocument: true))
            {
                //SUPickAndPack Controller, if already exists add only license plate and quantity
                #region If already Exists
                if (!string.IsNullOrEmpty(SUCodeFromSystemNumber))
                {
                    SUManager suManager = new SUManager(Connection);
                    string newBiUid = Base.Tools.Utils.RandomString(10);
                    BusinessItem bi = ControllerTools.StorageUnit.Manager.ProcessSuDetails(
                             Connection,
                             Request,
                             businessItem,
                             code,
                             newBiUid, "", "", -1, Session);

                    SubBusinessItemContainer lineContainer = bi.Childs[0].Properties.FirstOrDefault(x => (int)x["sAbsID"] == 0);
                    lineContainer["SelectedQty"] = 1;
                    SubBusinessItemContainer serialNumberContainer=new SubBusinessItemContainer();
                    serialNumberContainer.Properties.Add(new BusinessProperty() { Name = "SN", Value = barCodierSN });
                    
                    lineContainer.SerialNumbers.Add(serialNumberContainer);
                    Session.Set(newBiUid, bi);
                    return AddPartialSUToDocument(new BusinessItemPlaceholder() { BusinessItems = { businessItem, bi } }, false);
                }
                else
                {
                    // Without an SSCC match, the partial-content license-plate workflow is
                    // returned so the user can pick the contents of the unit.
                    string biXMLPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(), @"supickandpack/addlicenseplatePartialContent.xml");
                    string biPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"supickandpack/BOAddLicensePlatePartialContent.xml");
                    BusinessObject bo = GetBusinessObject(biPath);
                    BusinessItem bi = new BusinessItem(bo);
                    bi["WhsCode"] = businessItem["WhsCode"];
                    bi["ItemCode"] = "";
                    bi["ShowLocInfo"] = false;
                    bi["WorkflowParentID"] = biUid;

	                // Applies the workflow-step setting that can block manual quantity entry on
	                // the new item, based on the document item and request.
	                WorkflowStepSettings.Manager.SetOptionBlockManualQty(Connection, bi, businessItem, Request);
	               
					Workflow workflow = base.GetWorkflow(biXMLPath,bi);
                    bi["WorkflowParentID"] = biUid;
                    // From here on, biUid is the workflow's own uid, so the unit details below are
                    // processed under that uid rather than the document's.
                    biUid = workflow.Uid;
                    List<Step> steps = new List<Step>(workflow.Steps);

                    // Drops the first two workflow steps so the workflow opens past them with the
                    // unit already bound. RemoveRange throws if the workflow has fewer than two
                    // steps.
                    steps.RemoveRange(0, 2);

                    workflow.Steps = steps.ToArray();
                    // The unit's details are loaded as the data object, with the sell-documents SU
                    // type passed as its numeric string.
                    workflow.DataBinding.Object = ControllerTools.StorageUnit.Manager.ProcessSuDetails(
                             Connection,
                             Request,
                             businessItem,
                             code,
                             biUid, "", ((int)SUManager.Type.SellDocuments).ToString(), -1, Session);

                    return ResponseTools.GetWorkflowResponse(workflow);
                }
                #endregion
            }
            else
            {

            // -1 means no specific document line has been chosen yet.
            var wmsLineNum = -1;
          
            // Item code resolution order: the serial lookups above, then the scanner helper on the
            // raw string, then the decoder's item-code identifier mapped through ItemsExtensions.
            if (string.IsNullOrEmpty(scannedItemCode))
                scannedItemCode = helperScanner.GetItemCode(scannerDataString);
            if (string.IsNullOrEmpty(scannedItemCode))
            {
                //if not found in bacode = try by itemcode identifier
                string ItemCodeIdentifier = decodedBarcode.GetItemCodeIdentifier();
                scannedItemCode = Tools.Extensions.ItemsExtensions.GetItemCode(Connection, ItemCodeIdentifier, "");
            }
            // The incoming document item is written to Session under biUid and read back. The
            // transaction type falls back to Warehousing only if the read returns null.
            Session.Set(biUid, businessItem);
            var biSession = Session.Get<BusinessItem>(biUid);
            TransactionWMS transactionWMS = biSession != null ? biSession.GetTransactionWMS() : TransactionWMS.Warehousing;

            // A batch from the barcode is used only when the serial lookups did not already supply
            // a distribution number.
            if (string.IsNullOrEmpty(batchNumber))
                batchNumber = helperScanner.GetBatchNumber(scannerDataString);
            string serial = helperScanner.GetSerialNumber(scannerDataString);
            // Guarantees a first child collection so the Childs[0] lookups below have somewhere to
            // search and add lines.
            if (businessItem.Childs == null || !(businessItem.Childs.Count > 0))
            {
                if (businessItem.Childs.Count == 0) businessItem.Childs.Add(new SubBusinessItem());
            }
            // When no numeric line was passed, FindLineInDocument searches for a matching line and
            // sets wmsLineNum. A non-null result is already a response for the client and is
            // returned as is.
            if (string.IsNullOrEmpty(scannerAdditionalInfo) || !int.TryParse(scannerAdditionalInfo, out wmsLineNum))
            {
                dynamic existingAddLine = helperScanner.FindLineInDocument(businessItem, scannedItemCode, out wmsLineNum, businessItem["WhsCode"], batchNumber, serial);
                if (existingAddLine != null) return existingAddLine;
            }
            // Line selection rule: by default the line whose sAbsID is 0; when a line number is
            // known, the line with that WMSLineNum instead, which may be null.
            SubBusinessItemContainer line = businessItem.Childs[0].Properties.FirstOrDefault(x => (int)x["sAbsID"] == 0);
            if (wmsLineNum > -1)
                line = businessItem.Childs[0].Properties.FirstOrDefault(x => (int)x["WMSLineNum"] == wmsLineNum);
            string ManageType = Tools.Extensions.ItemsExtensions.GetManageType(Connection, scannedItemCode);
            // No matching line means the scanned item is added as a new line; the same selection
            // rule is then applied again to the updated item.
            if (line == null)
            {
                businessItem = AddNewItem(businessItem, scannedItemCode, businessItem["WhsCode"], businessItem["CardCode"]);
            }
            line = businessItem.Childs[0].Properties.FirstOrDefault(x => (int)x["sAbsID"] == 0);
            if (wmsLineNum > -1)
                line = businessItem.Childs[0].Properties.FirstOrDefault(x => (int)x["WMSLineNum"] == wmsLineNum);
            if (!string.IsNullOrEmpty(scannedItemCode))
            {
                bool configuredConfirmQtyWhenScanData = this.CustomConfiguration.ReadBoolValue("CommonConfirmQtyWhenScanData");
                if (line != null)
                {
                    var bin = "";

                    // Serial-managed items: the query type depends on whether PF is installed, and
                    // the allocation flags are set on the item before a non-empty scanned serial
                    // is checked. An unknown serial aborts with a translated exception.
                    if (ManageType.EqualsICIC("S"))
                    {
                        //validate serial
                        QueryTypeEnum queryType = Connection.IsPFInstalled ? QueryTypeEnum.PickDescription : QueryTypeEnum.SerialNumber;
                        businessItem["IncludePickAlloc"] = !Connection.DisplayBatchAllocatedFromPFPickOrderQuery(transactionWMS);
                        businessItem["SerialAllocQty"] = SerialTools.GetAllocValueSQL(transactionWMS, Connection);
                        if (!string.IsNullOrEmpty(serial))
                        {
                            if (!Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(serial, Connection, Request, TransactionWMS.Warehousing, queryType, businessItem, null, line))
                                throw new Exception(Translator.Translate("Incorrect Serial Number"));
                        }
                    }
                    // bin carries the batch if there is one, otherwise the serial. It is used both
                    // for the sub-line and to prefill DistNumber in the workflow.
                    bin = string.IsNullOrEmpty(batchNumber) ? serial : batchNumber;
                    quantity = helperScanner.GetQuantity(scannerDataString);
                    int baseDocEntry = line.GetValue<int>("BaseDocEntry");
                    int baseDocLineNum = line.GetValue<int>("BaseDocLineNum");
                    // Over-delivery guard, applied only to lines copied from a base document and
                    // when DeliveryBlockIssueMoreThanOnOrder is on. Example: Ordered 10 and
                    // Quantity 8 leave 2, so scanning 3 returns the error. The comparison uses
                    // decimal.
                    if (baseDocEntry > 0 && baseDocLineNum > -1 && CustomConfiguration.ReadBoolValue("DeliveryBlockIssueMoreThanOnOrder"))
                    {
                        //Prevent do delivery for more than value on order
                        double qtyToDeliveryWithoutId = line.GetValue<double>("Ordered") - line.GetValue<double>("Quantity");
                        if ((decimal)quantity > (decimal)qtyToDeliveryWithoutId) return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(String.Format(Translator.Translate("Cannot pick more than {0}"), line.GetValue<double>("Ordered")));
                    }
                    // Because of the short-circuit, AddSubLineFromScan is not called when
                    // confirmation is configured. If it is called and returns false, the
                    // confirmation workflow is shown as well.
                    if (configuredConfirmQtyWhenScanData || !Base.Tools.BusinessItemTools.AddSubLineFromScan(
                        transactionWMS,
                        Connection,
                        line,
                        bin,
                        quantity,
                        AbsEntry,
                        barCodierSN))
                    {
                        // Runs the after-pick validation, then opens "deliveritem" for the chosen
                        // line so the user can confirm the quantity.
                        CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.Warehousing, CheckPointTypeEnum.AfterPickSUDetails, businessItem, null, line, businessItem.UserFields);
                        var response = Workflow(businessItem, "deliveritem", line.GetValue<int>("WMSLineNum"));

                        var workflowContent = response.Content as ObjectContent<Workflow>;
                        if (workflowContent != null)
                        {
                            Workflow oValue = workflowContent.Value as Workflow;
                            // With a known batch or serial, the first two steps are skipped and
                            // DistNumber is prefilled. Otherwise the batch or serial input is
                            // shown according to manage type "B" or "S".
                            if (!string.IsNullOrEmpty(bin))
                            {
                                List<Step> steps = oValue.Steps.ToList();
                                steps.RemoveRange(0, 2);

                                oValue.Steps = steps.ToArray();

                                oValue.DataBinding.Object["DistNumber"] = bin;
                            }
                            else
                            {
                                oValue.DataBinding.Object["ShowBatchInfo"] = ManageType.EqualsICIC("B");
                                oValue.DataBinding.Object["ShowSerialInfo"] = ManageType.EqualsICIC("S");
                            }
                            oValue.DataBinding.Object["Quantity"] = quantity;
                        }
                        return response;
                    }
                    else
                    {
                        // The sub-line was added: validation runs with the picked checkpoint for
                        // the manage type, and a queued batch message, if any, is returned
                        // instead. The line quantity is then recomputed and the updated item is
                        // returned as JSON.
                        CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request,
                        TransactionWMS.Warehousing,
                            CheckPointValidationManager.Manager.GetCheckPointPickedType(ManageType), businessItem, null, line, line.UserFields);
                        BatchManagerMessage msg = BatchManager.Manager.CheckBatchQueue(Connection, businessItem, null, TransactionWMS.SalesOrder, scannedItemCode, batchNumber, true, line["WhsCode"], "");
                        if (msg.StatusReturnMessage) return msg.MessageReturn;
                        HelperQty helperQty = new HelperQty(businessItem, line.Properties, Connection, scannedItemCode);
                        helperQty.SetQuantityProperty();
                        HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                        responseMessage.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                        return responseMessage;
                    }

                }
                else throw new Exception(Translator.Translate("Invalid barcode"));
                #endregion
            }
            else if (biSession != null)
            {
                // With no item code, the session item is checked for a line whose WMSLineNum is
                // -1. When one exists, wmsLine is that value (-1), and otherwise it is null.
                var wmsLine = biSession.Childs[0].Properties.FirstOrDefault(x => (int)x["WMSLineNum"] == -1)?.Properties.GetValue<int>("WMSLineNum");
                if (wmsLine != null )
                {
                    var suSubBusinessItem = biSession.Childs[0].Properties.FirstOrDefault(x => x.Properties.GetValue<int>("WMSLineNum") == wmsLine);
                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)biSession["TransactionWMS"], CheckPointTypeEnum.AfterPickSUDetails, biSession, null, line, biSession.UserFields);
                    // Reopens the "deliveritem" workflow from the session item identified by
                    // biUid, without passing a document item.
                    return Workflow(null, "deliveritem", wmsLine.Value, biUid);
                }
                
            }
            // Nothing in the scan could be matched to a unit, item or pending line.
            return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
        }
        #endregion

    }



}
