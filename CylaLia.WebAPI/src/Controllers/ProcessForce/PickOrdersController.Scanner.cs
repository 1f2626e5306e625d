/*
 * Handles one scan on a pick order. The scan is decoded into an item, batch or serial, bin,
 * storage unit code or an AI21 document number, and the result picks one of three paths. An AI21
 * number starts a new pick order from an open `@CT_PF_OMOR` record. An item code is matched to a
 * line in `Childs[0]`, validated, and either posted or routed to the `issueitem` workflow. A
 * storage unit code returns either a quick-look workflow or the add-license-plate workflow. Errors
 * come back either as error responses or as thrown, translated exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.BatchManager;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.SU;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        /// <summary>
        /// `wmsLineNum` of -1 means no specific order line was chosen. When `scannerExecuted` is
        /// false, the helper never parses `scannerValue`, so the value is only tried as a storage
        /// unit code or used as a raw item code. A null `preferredDecoder` falls back to the
        /// controller's `Decoder`.
        /// </summary>
        private HttpResponseMessage scanner([FromBody] BusinessItem value, BarcodeDecoder preferredDecoder, string scannerValue = "", int wmsLineNum = -1, string printerName = "", bool scannerExecuted = false)

        {
            // This default OK response echoes the incoming business item as JSON. It is returned
            // only after a successful `Post`, or with its status and content replaced on the
            // quick-look and missing-order paths.
            var scannerResponse = new HttpResponseMessage(HttpStatusCode.OK);
            scannerResponse.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            var conn = Request.GetWMSConnection();
            var decoder = preferredDecoder == null ? Decoder : preferredDecoder;
            var helperScanner = new HelperScanner(decoder, conn);
            var transaction = value.GetTransactionWMS();
            string itemCode = string.Empty;
            string batchCode = string.Empty;
            string serialNumber = string.Empty;
            string lplCode = string.Empty;
            string binCode = string.Empty;
            int binAbs = 0;
            string displayNum = string.Empty;
            // Stays -1 until an item code matches a line below; `binAbs` 0 likewise means no bin
            // was scanned.
            int scannedLineNumber = -1;

            if (scannerExecuted)
            {
                itemCode = helperScanner.GetItemCode(scannerValue);
                batchCode = helperScanner.GetBatchNumber(scannerValue);
                serialNumber = helperScanner.GetSerialNumber(scannerValue);

                // When the decoder finds an item but no batch or serial, the raw scan is tested as
                // a batch number first and only then as a serial number, so a value valid as both
                // becomes a batch.
                if (!string.IsNullOrEmpty(itemCode) &&
                    string.IsNullOrEmpty(batchCode) &&
                    string.IsNullOrEmpty(serialNumber))
                {
                    if (string.IsNullOrEmpty(batchCode) && conn.IsBatchNumber(decoder.RawData))
                        batchCode = decoder.RawData;
                    else if (string.IsNullOrEmpty(serialNumber) && conn.IsSerialNumber(decoder.RawData))
                        serialNumber = decoder.RawData;
                }

                // A bin code is turned into its absolute entry, which is passed to
                // `AddSubLineFromScan` and the `issueitem` workflow as the bin.
                binCode = helperScanner.GetBinOrWhsCode(scannerValue);
                if (!string.IsNullOrEmpty(binCode))
                    binAbs = conn.BinAbsEntry(binCode);
            }

            // Fallback when parsing was skipped or found nothing. The raw value is tried as an
            // existing SU code, then through the license plate decoder lookup, and only if both
            // fail is it kept as an item code. `displayNum` is set only here, and `lplCode` can
            // only become non-empty here, so the storage unit branch always receives "3".
            if (!scannerExecuted || (string.IsNullOrEmpty(batchCode) && string.IsNullOrEmpty(serialNumber)
                                                                && string.IsNullOrEmpty(itemCode)
                                                                && binAbs == 0))
            {
                if (conn.SUExistsSUCode(scannerValue))
                    lplCode = scannerValue;
                else
                    lplCode = LicensePlateManager.GetSUCodeFromScanner(decoder, decoder.RawData, conn);
                if (string.IsNullOrEmpty(lplCode))
                    itemCode = scannerValue;
                displayNum = "3";
            }

            // An AI21 value is read as a document number. If it does not parse as an int,
            // `morNumber` stays 0 and the query looks for number 0.
            if (scannerExecuted && decoder.HasValue(SupportedApplicationIdentifier.AI21_InternalActivityNumber))
            {
                var morDocNum = decoder.GetDocNumber();
                int morNumber;
                int.TryParse(morDocNum, out morNumber);

                var mor =
                    $"SELECT \"DocEntry\" FROM \"@CT_PF_OMOR\" WHERE (\"U_Status\" = 'RL' OR \"U_Status\" = 'ST') AND ";
                // The setting decides whether the scanned number is compared with `DocNum` or
                // `DocEntry`; only records with status RL or ST qualify.
                if (CustomConfiguration.ReadBoolValue("PFPickOrderScanDocNumBaseDocument"))
                    mor += $"\"DocNum\" = {morNumber}";
                else
                    mor += $"\"DocEntry\" = {morNumber}";
                var docEntryMor = conn.ExecuteScalar<int>(mor);
                // A `DocEntry` of 0 counts as not found. A found entry must also pass the
                // `ValidScanner_ValidMOR` custom query before a new pick order is added.
                if (docEntryMor != 0 && CustomQueryManager.Manager.ValidScannerValue(
                    docEntryMor.ToString(),
                    conn,
                    Request,
                    transaction,
                    QueryTypeEnum.ValidScanner_ValidMOR,
                    value,
                    null,
                    null,
                    value.UserFields))
                {
                    // The block setting is checked only after the record is found and validated,
                    // so an invalid number still throws the exception below rather than returning
                    // this error.
                    if (CustomConfiguration.ReadBoolValue("PFBlockCreationNewPickOrders"))
                    {
                        return ResponseTools.GetErrorResponse("Creation of new Pick Orders is blocked");
                    }
                    value["MorDocEntry"] = docEntryMor;
                    return AddNewMor(value, docEntryMor);
                }

                // Any AI21 scan that fails lookup or validation stops here, so such scans never
                // reach the item or storage unit branches.
                throw new Exception(Translator.Translate("Not valid MOR number scanned"));
            }

            // Every later branch reads `value.Childs[0]`, so an order without child lines is
            // rejected with a translated 500 response.
            if (value.Childs == null || value.Childs.Count == 0)
            {
                scannerResponse.StatusCode = HttpStatusCode.InternalServerError;
                scannerResponse.Content = new StringContent(Translator.Translate("Please select manufacturing order first"));
                return scannerResponse;
            }

            if (!string.IsNullOrEmpty(itemCode))
            {
                SubBusinessItemContainer line;
                if (wmsLineNum != -1)
                {
                    // With a line number given, both `ItemCode` and `WMSLineNum` must match. The
                    // index query repeats the same filter. Its `FirstOrDefault` gives 0 when
                    // nothing matches, so `ScannedLineNumber` becomes 0 even when `line` is null.
                    line = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["ItemCode"] == itemCode && pr.Properties["WMSLineNum"] == wmsLineNum);
                    scannedLineNumber =
                        value.Childs[0].Properties.Select((item, i) => new { Item = item, Index = i})
                        .Where(pr => pr.Item.Properties["ItemCode"] == itemCode && pr.Item.Properties["WMSLineNum"] == wmsLineNum).Select(x => x.Index).FirstOrDefault()
                        ;
                }
                else
                {
                    // Without a line number, the first line with the item code is used. For
                    // example, if the item sits on lines at index 2 and 5, index 2 is chosen.
                    line = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["ItemCode"] == itemCode);
                    scannedLineNumber =
                        value.Childs[0].Properties.Select((item, i) => new { Item = item, Index = i }).Where(pr => pr.Item.Properties["ItemCode"] == itemCode).Select(x => x.Index).FirstOrDefault();
                }

                value["ScannedLineNumber"] = scannedLineNumber >= 0 ? scannedLineNumber : 0;

                if (line != null)
                {
                    // A batch takes precedence over a serial; when neither was scanned, this is
                    // empty and the batch and serial checks below are skipped.
                    var batchOrSerial = string.IsNullOrEmpty(batchCode) ? serialNumber : batchCode;
                    var quantity = decoder.GetQuantity();
                    var manageType = conn.GetManageType(itemCode);
                    var uomCode = string.Empty;
                    // A zero or negative decoded quantity means the barcode carried none. The
                    // quantity and unit code are then looked up from the item's UoM barcode, using
                    // the item identifier or else the raw data. This happens only when the item
                    // has a UoM group (entry greater than -1).
                    if (quantity <= 0.0)
                    {
                        string itemBarcode = decoder.GetItemCodeIdentifier() ;
                        if (string.IsNullOrEmpty(itemBarcode))
                            itemBarcode = decoder.RawData;
                        var uomGroupEntry = Connection.GetItemUomGroupEntry(itemCode);
                        if (uomGroupEntry > -1)
                        {
                            quantity = Connection.GetItemDefaultQtyFromUomBarcode(itemCode, itemBarcode,
                                uomGroupEntry);
                            var uomCodeFromBarcode =
                                Connection.GetItemUomCodeFromUomBarcode(itemCode, itemBarcode, uomGroupEntry);
                            if (!string.IsNullOrEmpty(uomCodeFromBarcode))
                                uomCode = uomCodeFromBarcode;
                        }
                    }

                    // For batch-managed items the custom query needs extra parameters stored on
                    // `value`: whether pick allocations count, the batch status filter built for
                    // alias `T0`, and the batch queue ordering. A batch that fails the query
                    // throws "Incorrect BatchNumber".
                    if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(batchOrSerial))
                    {
                        var query = conn.IsPFInstalled
                            ? QueryTypeEnum.ValidScanner_ValidBatchPFPick
                            : QueryTypeEnum.ValidScanner_ValidBatch;

                        value["IncludePickAlloc"] =
                            !conn.DisplayBatchAllocatedFromPFPickOrderQuery(transaction);
                        value["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(
                            conn,
                            TransactionWMS.PickOrder,
                            "T0");
                        value["WMSSettingQueueByBatch"] =
                            BatchTools.Manager.GetOrderByQueryBatchQueue(conn, itemCode, "T0");
                        if (!CustomQueryManager.Manager.ValidScannerValue(
                            batchOrSerial,
                            conn,
                            Request,
                            TransactionWMS.PickOrder,
                            query,
                            value,
                            null,
                            line,
                            value.UserFields))
                            throw new Exception(Translator.Translate("Incorrect BatchNumber"));
                    }

                    // Serial-managed items follow the same pattern with the serial allocation SQL
                    // as the extra parameter, and throw "Incorrect Serial Number" on failure.
                    if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(batchOrSerial))
                    {
                        var query = conn.IsPFInstalled
                            ? QueryTypeEnum.ValidScanner_ValidSerial_PF
                            : QueryTypeEnum.ValidScanner_ValidSerial;

                        value["IncludePickAlloc"] =
                            !conn.DisplayBatchAllocatedFromPFPickOrderQuery(transaction);
                        value["SerialAllocQty"] = SerialTools.GetAllocValueSQL(transaction, conn);
                        if (!CustomQueryManager.Manager.ValidScannerValue(
                            batchOrSerial,
                            conn,
                            Request,
                            TransactionWMS.PickOrder,
                            query,
                            value,
                            null,
                            line,
                            value.UserFields))
                            throw new Exception(Translator.Translate("Incorrect Serial Number"));
                    }

                    // A false result from `AddSubLineFromScan` sends the user into the `issueitem`
                    // workflow, pre-filled from the line's item, quantities, warehouse, line
                    // numbers, the scanned batch or serial, and the bin. The scanned sub-line is
                    // not posted on this path.
                    if (!BusinessItemTools.AddSubLineFromScan(
                        transaction,
                        conn,
                        line,
                        batchOrSerial,
                        quantity,
                        binAbs,
                        "",
                        1.0))
                    {
                        var response = Workflow(
                            value,
                            "issueitem",
                            line.GetValue<string>("ItemCode"),
                            line.GetValue<double>("Quantity"),
                            line.GetValue<double>("OpenQuantity"),
                            "",
                            line.GetValue<string>("WhsCode"),
                            line.GetValue<int>("LineNum"),
                            line.GetValue<int>("WMSLineNum"),
                            line.GetValue<string>("DisplayQty"),
                            batchOrSerial,
                            true,
                            binAbs);

                        // A positive scanned quantity replaces the bound `Quantity`. For example,
                        // scanning 5 on a line needing 12 opens the workflow showing 5. Responses
                        // whose content is not a `Workflow` are returned unchanged.
                        var content = response.Content as ObjectContent<Workflow>;
                        if (content != null)
                        {
                            var responsePickOrder = content.Value as Workflow;
                            if (quantity > 0)
                                responsePickOrder.DataBinding.Object["Quantity"] = quantity;
                        }

                        return response;
                    }
                    else
                    {
                        // With over-pick blocking on, the line's `Quantity` is compared with
                        // `OpenQuantity` after the scan was added, using decimals. If `Quantity`
                        // is 12 and `OpenQuantity` is 10, the response is "Cannot pick more than
                        // 10" and nothing is posted.
                        if (CustomConfiguration.ReadBoolValue("PFBlockIssueMoreThanOnOrder"))
                        {
                            var openQty = line.GetValue<double>("OpenQuantity");
                            var reqQty = line.GetValue<double>("Quantity");
                            if ((decimal)reqQty > (decimal)openQty)
                            {
                                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), openQty));
                            }
                        }

                        // A unit found through the UoM barcode overrides the line's `UoM` before
                        // validation and posting.
                        if (!string.IsNullOrEmpty(uomCode))
                            line.Properties["UoM"] = uomCode;

                        // The order here is validation for the picked checkpoint type, then the
                        // catch weight label, then the quantity property update, and finally
                        // `Post` with the printer. After that the default echo response is
                        // returned.
                        CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.PickOrder, CheckPointValidationManager.Manager.GetCheckPointPickedType(manageType), value, null, line, line.UserFields);
                        CatchWeightManager.Manager.PrintingCatchWeightLabel(conn, "CT_PF_PICKORDER_CatchWeight", printerName, line["ItemCode"], quantity, 1.0, batchOrSerial, "");
                        var modifiedQtyHelper = new HelperQty(value, line.Properties, Connection, itemCode);
                        modifiedQtyHelper.SetQuantityProperty();
                        Post(value, printerName: printerName);
                        return scannerResponse;
                    }
                }
                else
                    return ResponseTools.GetErrorResponse("Item not found on the list");
            }
            else if (LicensePlateManager.SUExists(Connection, lplCode))
            {
                // Reached only when no item code remains and `lplCode` names an existing storage
                // unit.
                string workflowFile = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), "PFPickOrder/addlicenseplatePartialContent.xml");
                string bo = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "PFPickOrder/BOAddLicensePlatePartialContent.xml");
                // Looks for the plate among those already on the order, comparing `SUCode`
                // case-insensitively.
                var lcPlate =
                    value.LicensePlates.FirstOrDefault(
                        lpl =>
                            lpl.GetValue<string>("SUCode").Equals(lplCode,
                                StringComparison.InvariantCultureIgnoreCase));
                // The quick-look view is used only when the plate is already on the order and a
                // child line has that code as `ItemCode` and the same `WMSLineNum`. Otherwise the
                // partial-content workflow is built.
                if (lcPlate != null && value.Childs[0].Properties.Exists(pp => pp.GetValue<string>("ItemCode").EqualsICIC(lplCode) && pp.GetValue<int>("WMSLineNum") == wmsLineNum))
                {
                    var quickLook = new Workflow();
                    // The quick-look file replaces the partial-content path chosen above; the
                    // deserialized workflow is bound directly to the plate's item.
                    workflowFile = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), "PFPickOrder/AddLplQuickLook.xml");
                    using (XmlReader reader = XmlReader.Create(workflowFile))
                    {
                        quickLook = (Workflow)serWorkflow.Deserialize(reader);
                        quickLook.DataBinding.Object = lcPlate;
                    }
                    WorkflowTranslator.TranslateWorkflow(quickLook, Translator);
                    scannerResponse.StatusCode = HttpStatusCode.OK;
                    scannerResponse.Content = new ObjectContent<Workflow>(quickLook, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return scannerResponse;
                }
                else
                {
                    // A fresh business item is built from the partial-content business object. It
                    // is seeded with the parent's warehouse, workflow ID and `wmsLineNum` so the
                    // child workflow can link back to the order line.
                    var businessObject =
                       GetBusinessObject(bo);
                    var businessItem = new BusinessItem(businessObject);
                    businessItem["WhsCode"] = value["WhsCode"];
                    businessItem["ItemCode"] = "";
                    businessItem["ShowLocInfo"] = false;
                    businessItem["WorkflowParentID"] = value.WorkflowID;
                    businessItem["ParentWMSLineNum"] = wmsLineNum;

                    // Makes sure the parent header has `ParentWMSLineNum`, defaulting it to -1
                    // when missing.
                    if (value.Header.Count(pr => pr.Name == "ParentWMSLineNum") == 0) value["ParentWMSLineNum"] = -1;
                    var workflow = GetWorkflow(workflowFile,
                        businessItem);

                    var lstSteps = new List<Step>(workflow.Steps);
                    // The first two steps of the loaded workflow are dropped. `RemoveRange` throws
                    // if the workflow has fewer than two steps.
                    lstSteps.RemoveRange(0, 2);
                    workflow.Steps = lstSteps.ToArray();

                    // `ProcessSuDetails` builds the bound object from the storage unit, the parent
                    // item, this workflow's `Uid` and the session. The manual-quantity block
                    // settings are then applied to it before binding.
                    var finalBusinessItem = ControllerTools.StorageUnit.Manager.ProcessSuDetails(conn, Request, value,
                        lplCode, workflow.Uid, value.WorkflowID, displayNum, wmsLineNum,
                        Session);
                    WorkflowStepSettings.Manager.SetOptionBlockManualQty(conn, finalBusinessItem, value, Request);
                    workflow.DataBinding.Object = finalBusinessItem;
                    return ResponseTools.GetWorkflowResponse(workflow);
                }
            }
            else
            {
                // Reached when no item code and no known storage unit were found, which returns
                // the item-not-found error.
                if (string.IsNullOrEmpty(itemCode))
                    return ResponseTools.GetErrorResponse("Item not found on the list");
                else
                {
                    HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    response.Content = new StringContent(Translator.Translate("Invalid barcode"));
                    return response;

                }
            }



        }
    }
}
