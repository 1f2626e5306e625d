/*
 * Handles one barcode scan for a goods issue document and returns either the updated document as
 * JSON, a choice prompt or a follow-up workflow. The scan is decoded into an item, batch, serial,
 * bin and quantity, and a raw value that matches no identifier is tried as a serial and then as a
 * batch. It can also be taken as a storage unit, either from the decoder or from serialization
 * records. After that the code splits: item scans add a sub-line or open the issueitem workflow,
 * and storage-unit scans add the unit's contents or open a partial-content workflow. The query
 * string, the session and the two configuration flags all shape which branch runs.
 */
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.SU;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Connection;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Tools;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using DTOTransactionWMS = CylaLia.Tools.Documents.TransactionWMS;
using CylaLia.Base.ServiceLayer;
using CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData;
using System.Web;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        /// <summary>
        /// Every return is either a finished response or a prompt, and `value` is the document the
        /// scan is applied to. When `preferredDecoder` is null, the controller's own Decoder is
        /// used. `manualSelection` and `scannerAdditionalInfo` are only passed on to AddSUFromScan.
        /// </summary>
        private IHttpActionResult scanner([FromBody] BusinessItem value, BarcodeDecoder preferredDecoder, string scannerValue = "", string printerName = "", bool manualSelection = false, string scannerAdditionalInfo = "")
        {
            HttpResponseMessage resultResponse = new HttpResponseMessage(HttpStatusCode.OK);
            BarcodeDecoder preferredBarcodeDecoder = preferredDecoder == null ? Decoder : preferredDecoder;
            WMSConnection localConnection = Request.GetWMSConnection(true);
            HelperScanner scanHelper = new HelperScanner(preferredBarcodeDecoder, localConnection);
            DTOTransactionWMS currentTransactionWMS = BusinessItemTools.GetTransactionWMS(value);
            // Decode
            bool decodedRawData = preferredBarcodeDecoder.Parse(scannerValue);

            string itemCode = scanHelper.GetItemCode(scannerValue);
            string batchNumber = scanHelper.GetBatchNumber(scannerValue);

            // When the whole raw scan equals the item code and the extracted batch is not a known
            // batch, the scan was a plain item code. Any batch text the helper pulled from it is
            // dropped so it is not issued as a batch.
            if (!string.IsNullOrEmpty(itemCode) && !localConnection.IsBatchNumber(batchNumber) && itemCode.EqualsICIC(preferredBarcodeDecoder.RawData))
            {
                batchNumber = string.Empty;
            }
            string serialNumber = scanHelper.GetSerialNumber(scannerValue);
            string whsBinCode = scanHelper.GetBinOrWhsCode(scannerValue);

            string defaultItemRevision = string.Empty;

            if (localConnection.IsPFInstalled)
            {
                CylaLia.ProcessForce.API.Tools.CodeDescriptionContainer itemRev = CylaLia.ProcessForce.API.Tools.ItemUtils.ItemDetails.GetDefaultRevision(localConnection.Token, itemCode);
                defaultItemRevision = itemRev.Code;
            }

            // This fallback runs only when no batch or serial was extracted and the raw scan is
            // not the item code. The raw value is tested as a serial first, so a string valid as
            // both ends up as a serial, never as a batch.
            if (string.IsNullOrEmpty(batchNumber)
                && string.IsNullOrEmpty(serialNumber)
                && !itemCode.EqualsICIC(preferredBarcodeDecoder.RawData))
            {
                if (localConnection.IsSerialNumber(preferredBarcodeDecoder.RawData))
                {
                    serialNumber = preferredBarcodeDecoder.RawData;
                }
                else if (localConnection.IsBatchNumber(preferredBarcodeDecoder.RawData))
                {
                    batchNumber = preferredBarcodeDecoder.RawData;
                }
            }

            string uomCode = string.Empty;
            // The batch takes priority over the serial for the sub-line's number. This value is
            // fixed here, so later changes to batchNumber or serialNumber in the serialization
            // branch do not reach it.
            string mfrSerialNumber = string.IsNullOrEmpty(batchNumber) ? serialNumber : batchNumber;

            string manageType = localConnection.GetManageType(itemCode);

            double quantity = scanHelper.GetQuantity(scannerValue);

            string warehouseCode = value.Header.GetValue<string>("WhsCode");

            // forceManualQuantity sends item scans to the workflow instead of adding a sub-line
            // directly. Both serialization branches below reset it to false.
            bool forceManualQuantity = CustomConfiguration.ReadBoolValue("GoodsIssueForceManualQuantity");
            bool hideSU = CustomConfiguration.ReadBoolValue("GoodsIssueHideSU");

            int binAbsEntry = 0;
            string SU_SSCC = "";

            Dictionary<string, string> serialNumbers = new Dictionary<string, string>();
            string luCode = string.Empty;
            // When hideSU is set, no storage-unit code is read from the scan, and a 20-character
            // scan is the only way scmSu can be filled here.
            string scmSu = !hideSU ? LicensePlateManager.GetSUCodeFromScanner(preferredBarcodeDecoder, scannerValue, localConnection) : string.Empty;
            string parentSuCode = string.Empty;

            if (string.IsNullOrEmpty(scmSu)
                && scannerValue.Length == 20)
            {
                scmSu = scannerValue;
            }
            // AddSUFromScan returns either a response, which is passed back to the client
            // unchanged through a dynamic, or an updated document. In the second case processing
            // continues with that document in place of `value`.
            if (LicensePlateManager.SUExists(localConnection, scmSu, true, false, true))
            {
                var addSUFromScanReturnType = AddSUFromScan(value, scmSu, manualSelection,luCode, scannerAdditionalInfo);

                if (addSUFromScanReturnType.ContentType == GoodsIssueController.AddSUReturnType.HttpResponseMessage)
                {
                    dynamic addSUFromScanReturn = addSUFromScanReturnType.Content;
                    return addSUFromScanReturn;
                }
                else
                {
                    value = addSUFromScanReturnType.Content;
                }
            }

            // A decoded serial fixes the quantity at 1 and is stored under key "21". Otherwise the
            // raw scan may still turn out to be a serial, and whatever serial results is stored
            // under the empty key, so the dictionary always holds exactly one entry.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                serialNumbers["21"] = serialNumber;
                quantity = 1;
            }
            else
            {
                if (!string.IsNullOrEmpty(preferredBarcodeDecoder.RawData) && Connection.IsSerialNumber(preferredBarcodeDecoder.RawData))
                {
                    serialNumber = preferredBarcodeDecoder.RawData;
                }

                serialNumbers[""] = serialNumber;
            }

            // A zero quantity means the barcode carried none. The quantity and unit of measure are
            // then taken from the item's UoM barcode setup, which only happens when the item's UoM
            // group lookup returns a non-negative entry.
            if (quantity == 0)
            {
                string itemUomBarcode = preferredBarcodeDecoder.GetItemCodeIdentifier();

                if (string.IsNullOrEmpty(itemUomBarcode))
                {
                    itemUomBarcode = preferredBarcodeDecoder.RawData;
                }

                int uomGroupEntry = Connection.GetItemUomGroupEntry(itemCode);

                if (uomGroupEntry > -1)
                {
                    quantity = Connection.GetItemDefaultQtyFromUomBarcode(itemCode, itemUomBarcode, uomGroupEntry);
                    string uomCodeFromBarcode = Connection.GetItemUomCodeFromUomBarcode(itemCode, itemUomBarcode, uomGroupEntry);
                    if (!string.IsNullOrEmpty(uomCodeFromBarcode))
                    {
                        uomCode = uomCodeFromBarcode;
                    }
                }
            }

            //Check if serial warehouse or normal warehouse
            if (!string.IsNullOrEmpty(serialNumber) && CustomConfiguration.ReadBoolValue("SerializationEnabled") && (string.IsNullOrEmpty(itemCode) || (Connection.IsSerializationInstalled && Connection.IsSerializedItem(itemCode))))
            {
                // The option key in the prompt further down is "serialType". Any value other than
                // Serial or BatchSerial, including the Cancel option, returns 204 No Content.
                string serialType = Request.GetQueryString("serialType");

                bool isSerialWhs = false;
                bool isBatchSerialWhs = false;
                List<SerializationMasterData> serializationData = new List<SerializationMasterData>();
                if (!string.IsNullOrEmpty(serialType))
                {
                    if (serialType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isSerialWhs = true;
                    }
                    else if (serialType.Equals("BatchSerial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var slayerConn = ServiceLayerConnection.GetSericeLayerConnection(this.Connection, Session);
                        // For BatchSerial, serialization records are looked up only by the serial
                        // dictionary. If none are found, neither flag is set and the scan falls
                        // through to the ordinary item path.
                        serializationData = SerializationExtensions.Manager.SerializationDataForItem(slayerConn, "", "", serialNumbers);
                        if (serializationData.Count > 0)
                            isBatchSerialWhs = true;
                    }
                    else
                    {
                        return StatusCode(HttpStatusCode.NoContent);
                    }
                }
                else
                {
                    // With no choice made yet, both interpretations are tested so that an
                    // ambiguous scan can be detected below.
                    isSerialWhs = Connection.IsSerialNumber(serialNumber);
                    var slayerConn = ServiceLayerConnection.GetSericeLayerConnection(this.Connection, Session);
                    serializationData = SerializationExtensions.Manager.SerializationDataForItem(slayerConn, "", "", serialNumbers);
                    isBatchSerialWhs = serializationData.Count > 0;
                }

                // The user is asked to choose only when no choice was sent and the value is both a
                // known serial and present in serialization data. If only one of the two matches,
                // that branch is taken without asking.
                if ((string.IsNullOrEmpty(serialType) && serializationData.Count > 0) && isSerialWhs)
                {
                    HttpResponseMessage res = ResponseTools.GetOptionsResponse("Select serial", "serialType", new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair<string,string>("Serial", "Serial Number"),
                        new KeyValuePair<string,string>("BatchSerial", "Batch Serialization"),
                        new KeyValuePair<string,string>("Cancel", "Cancel")
                    }.ToArray());

                    return ResponseMessage(res);
                }
                else if (isSerialWhs)
                {
                    // This finds the item and warehouse that currently hold the serial with a
                    // positive quantity, with quotes doubled so the serial stays inside the SQL
                    // literal. The serial is then moved into batchNumber and cleared, so the item
                    // path issues it by that number.
                    SimpleBusinessItem scanResult = Connection.ExecuteMultiFieldQuery(string.Format("SELECT T0.\"ItemCode\", T0.\"SysNumber\", T1.\"WhsCode\" FROM \"OSRN\"  T0\nINNER JOIN \"OSRQ\" T1 ON T0.\"ItemCode\" = T1.\"ItemCode\" AND T0.\"SysNumber\" = T1.\"SysNumber\"\nwhere T0.\"DistNumber\" = '{0}' and T1.\"Quantity\" > 0", serialNumber.Replace("'", "''")));
                    itemCode = scanResult.Header.GetValue<string>("ItemCode");
                    warehouseCode = scanResult.Header.GetValue<string>("WhsCode");
                    batchNumber = serialNumber;
                    forceManualQuantity = false;
                    serialNumber = "";
                }
                else if (isBatchSerialWhs)
                {
                    // Only the first serialization record is used. Setting SU_SSCC skips the item
                    // path below and routes the scan to the storage-unit branch. The bin is
                    // resolved from the record here, so the bin lookup below is skipped.
                    SU_SSCC = serializationData[0].U_SSCC;
                    itemCode = serializationData[0].U_ItemCode;
                    warehouseCode = serializationData[0].U_WhsCode;
                    serialNumber = serializationData[0].Code;
                    binAbsEntry = Connection.BinAbsEntry(serializationData[0].U_BinCode, warehouseCode);
                    batchNumber = serializationData[0].U_DistNumber;
                    forceManualQuantity = false;
                    quantity = 1;
                }
            }

            if (string.IsNullOrEmpty(SU_SSCC) && !string.IsNullOrEmpty(itemCode))
            {
                bool isNewItem;
                // GetOrAddLine finds or creates the document line for the item. The line's own
                // warehouse then replaces warehouseCode for the bin lookups.
                SubBusinessItemContainer line = GetOrAddLine(value, itemCode, warehouseCode, out isNewItem);

                if (!string.IsNullOrEmpty(uomCode))
                {
                    line["UoM"] = uomCode;
                }
                warehouseCode = line.GetValue<string>("WhsCode");

                // A bin is looked up only for bin-enabled warehouses whose bin is still 0, trying
                // in order the serial, then a single-bin batch, then a scanned bin code. For
                // example, a batch scan in a bin warehouse uses the batch lookup and never the
                // scanned bin code.
                if (WarehouseExtensions.BinEnabled(localConnection, warehouseCode) && binAbsEntry == 0)
                {
                    if (Connection.IsSerialNumber(serialNumber))
                    {
                        binAbsEntry = Connection.GetBinAbsSerialNumber(itemCode, serialNumber, warehouseCode);

                    }
                    else if (Connection.IsBatchNumber(batchNumber))
                    {
                        binAbsEntry = localConnection.GetIsOneBinAbsBatchNumber(itemCode, batchNumber, warehouseCode);
                    }
                    else if (!string.IsNullOrEmpty(whsBinCode) && localConnection.IsBinCode(whsBinCode))
                    {
                        binAbsEntry = localConnection.BinAbsEntry(whsBinCode, "");
                    }
                }

                // For serial-managed items, the document gets flags that the custom serial query
                // uses. A scanned serial that fails that query stops the scan with a translated
                // exception, before any sub-line is added.
                if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    QueryTypeEnum qt = localConnection.IsPFInstalled ? QueryTypeEnum.GoodsIssueSerialNumberPFQry : QueryTypeEnum.GoodsIssueSerialNumberQry;
                    value["IncludePickAlloc"] = !localConnection.DisplayBatchAllocatedFromPFPickOrderQuery(currentTransactionWMS);
                    value["SerialAllocQty"] = CylaLia.Base.Tools.SerialTools.GetAllocValueSQL(currentTransactionWMS, localConnection);

                    if ((!string.IsNullOrEmpty(serialNumber) && !(CustomQueryManager.Manager.ValidScannerValue(serialNumber, localConnection, Request, DTOTransactionWMS.GoodsIssue, qt, value, null, (SubBusinessItemContainer)line, null, false))))
                    {
                        throw new Exception(Translator.Translate("Incorrect Serial Number"));
                    }
                }

                // If forced manual quantity is off and the sub-line is added from the scan, the
                // check-point validation runs, a catch-weight label is printed, the quantity
                // properties are recomputed and the document is returned at once.
                if (!forceManualQuantity && BusinessItemTools.AddSubLineFromScan(currentTransactionWMS, Connection, line, mfrSerialNumber, quantity, binAbsEntry, serialNumber, 1, null, null, false, null, null))
                {
                    CheckPointValidationManager.Manager.ExecuteValidation(localConnection, Request, DTOTransactionWMS.GoodsIssue, CheckPointValidationManager.Manager.GetCheckPointPickedType(line["ManageType"]),
                        value, lineProperties: line, udf: line.UserFields
                        );

                    CatchWeightManager.Manager.PrintingCatchWeightLabel(localConnection, "60_CatchWeight", printerName, line["ItemCode"], quantity, 1, mfrSerialNumber, "");

                    HelperQty qty = new HelperQty(value, line.Properties, Connection, itemCode);
                    qty.SetQuantityProperty();

                    resultResponse.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
                    return ResponseMessage(resultResponse);
                }

                else
                {

                    // In the other case, which covers forced manual quantity or a failed direct
                    // add, the item-picked validation runs. The issueitem workflow is then opened
                    // with the line's current and open quantities and the scanned batch, serial,
                    // quantity and bin.
                    CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (DTOTransactionWMS)value["TransactionWMS"], CheckPointTypeEnum.GoodsIssueItemPicked, value, null, line, value.UserFields);

                    HttpResponseMessage res = Workflow(value, "issueitem", line.GetValue<int>("WMSLineNum")
                    , line.GetValue<string>("ItemCode"), line.GetValue<double>("Quantity"), value.Header.GetValue<string>("CardCode")
                    , line.GetValue<string>("WhsCode"), line.GetValue<double>("OpenQuantity")
                    , batchNumber, serialNumber, quantity, value.Header.GetValue<bool>("LplEnabled"), binAbsEntry);

                    return ResponseMessage(res);
                }
            }
            else
            {
                // The storage-unit identifier is read from the controller's Decoder here, not from
                // preferredBarcodeDecoder. A serialization SSCC, when present, overrides it.
                if (!hideSU)
                {
                    scmSu = Decoder.GetSUIdentifier();
                }
                else
                {
                    scmSu = string.Empty;
                }

                if (!string.IsNullOrEmpty(SU_SSCC))
                {
                    scmSu = SU_SSCC;
                }
                else
                {
                    scmSu = this.Connection.GetSUCode(scmSu);
                }

                // A storage unit is processed only when it is not already on the document and
                // exists. Otherwise the document is returned unchanged.
                if ((!value.LicensePlates.Any(k => k.GetValue<string>("SUCode").EqualsICIC(scmSu))) && (LicensePlateManager.SUExists(this.Connection, scmSu, true, false, false)))
                {
                    // For a batch-serialized scan, the unit's details are loaded and the line
                    // matching the item and batch is marked with one selected unit and the serial.
                    // The result is stored in the session under a random 10-character key, and
                    // AddPartialSUToDocument then reads it under that key.
                    if (!string.IsNullOrEmpty(SU_SSCC))
                    {
                        SUManager suManager = new SUManager(Connection);
                        string uid = Utils.RandomString(10);
                        BusinessItem addSUResult = SUDetails(value, scmSu, uid, value.WorkflowID);


                        SubBusinessItemContainer line = ((List<SubBusinessItem>)addSUResult.Childs)[0].Properties.FirstOrDefault(ln => ln["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && ln["DistNumber"].Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase));
                        line["SelectedQty"] = 1;

                        SubBusinessItemContainer typeaheadable = new SubBusinessItemContainer();
                        typeaheadable.Properties.Add(new BusinessProperty() { Name = "SN", Value = serialNumber });
                        line.SerialNumbers.Add(typeaheadable);

                        Session.Set<BusinessItem>(uid, addSUResult);

                        return AddPartialSUToDocument(value, uid, suAction: string.Empty);
                    }
                    else
                    {
                        // For any other storage unit, a partial-content workflow is built from the
                        // add-license-plate workflow and business object files, and its object is
                        // bound to the document's warehouse and workflow ID.
                        string scanlicensePlatePath = Path.Combine(FileTools.GetWorkflowFolder(10, 10), "goodsissue/addlicenseplatePartialContent.xml");
                        string boaddlicensePlatePath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "goodsissue/BOAddLicensePlatePartialContent.xml");

                        BusinessObject partialContentObject = GetBusinessObject(boaddlicensePlatePath, null);

                        BusinessItem bi = new BusinessItem(partialContentObject);
                        bi["WhsCode"] = value["WhsCode"];
                        bi["ItemCode"] = "";
                        bi["ShowLocInfo"] = false;
                        bi["WorkflowParentID"] = value.WorkflowID;
                        // -1 marks that the content being added does not belong to an existing
                        // document line.
                        value["ParentWMSLineNum"] = -1;

                        WorkflowStepSettings.Manager.SetOptionBlockManualQty(localConnection, bi, value, Request);

                        Workflow wf = GetWorkflow(scanlicensePlatePath, bi);

                        List<Step> steps = new List<Step>(wf.Steps);
                        // The first two steps are removed so the workflow starts at its third
                        // step. A workflow file with fewer than two steps makes RemoveRange throw.
                        steps.RemoveRange(0, 2);

                        wf.Steps = steps.ToArray();

                        // The unit's details are bound under the workflow's own Uid, so later
                        // calls from this workflow can find them by that key.
                        wf.DataBinding.Object = SUDetails(value, scmSu, wf.Uid, value.WorkflowID);

                        return ResponseMessage(ResponseTools.GetWorkflowResponse(wf));


                    }
                }
                else
                {
                    // This is reached when the storage unit is already on the document or is not
                    // found, and the document is sent back as it was.
                    resultResponse.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
                    return ResponseMessage(resultResponse);
                }

            }
        }
    }
}
