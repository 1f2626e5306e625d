/*
 * Handles barcode scans against a return document held in a business item whose first child
 * collection lists the document lines. The main Scanner endpoint decodes item code, batch, serial
 * and quantity from the raw scan. It may then resolve serial or batch-serialization data, which
 * can replace the item code, warehouse and batch. Finally it either edits a matching line, adds a
 * new item directly or through a workflow, or adds a storage unit when no item code was found.
 * Several branches return an options response instead, so the client can repeat the same request
 * with a query value (serialType) or a chosen line number (scannerAdditionalInfo). Two small
 * endpoints forward to CheckFromBin and to the ScannnerBatchInfo overload that takes a decoder.
 */
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.Enums.Serialization;
using CylaLia.Barcode.Decoder;
using CylaLia.ProcessForce.API.Tools.ItemUtils;
using CylaLia.Base.ServiceLayer;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.SU;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.Enums;
using CylaLia.Base.CheckPointValidation;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using Force.DeepCloner;
using SAPbobsCOM;
using sapcom = SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;

using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        [HttpPut()]
        [Route("api/ReturnPO/Scanner")]
        [SupportedScanningSegments(new[] { "ItemCode", "BatchNumber", "SerialNumber", "Quantity", "BinOrWhs", "SUCode", "SSCC" })]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "", string printerName = "")
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            var oCompService = Request.GetWMSConnection(true);
            // The selected decoder supplies the batch and raw data below, and it is passed on to
            // every helper that edits or adds lines.
            BarcodeDecoder barcode = BarcoderSelector.SelectBarcoder(Decoder, scannerData, this.Connection.Token, this.Connection.IsHana);
            HelperScanner helperScanner = new HelperScanner(barcode, Connection);
            BusinessItem item = scannerData.BusinessItem;
            string cardCode = item["CardCode"];
            // The card code from the business item is passed with the raw scan. An empty item code
            // sends the whole request to the storage-unit branch at the end, unless serialization
            // data fills it in first.
            string itemCode = helperScanner.GetItemCode(scannerData.ScannerData.RawDataString, cardCode);
            string batchNumber = barcode.GetBatch();
            var serialNumber = helperScanner.GetSerialNumber(scannerData.ScannerData.RawDataString);
            // When the header has no ShowListBaseDocRequest property this is false. It only
            // matters in the storage-unit branch, where it chooses between validating against each
            // base document and validating against the item itself.
            bool showListBaseDocRequest = item.Header.Any(p => p.Name.Equals("ShowListBaseDocRequest")) ? item.Header.GetValue<bool>("ShowListBaseDocRequest") : false;
            double quantity = helperScanner.GetQuantity(scannerData.ScannerData.RawDataString);
            // Computed before the serialization branch, so it keeps the first decoded batch or
            // serial even if that branch changes batchNumber or serialNumber later.
            string batchOrSerial = !string.IsNullOrEmpty(batchNumber) ? batchNumber : serialNumber;

            string manageType = oCompService.GetManageType(itemCode);

            string whsCode = item.Header.GetValue<string>("WhsCode");
            string revision = string.Empty;
            if (oCompService.IsPFInstalled)
            {
                var rev = ItemDetails.GetDefaultRevision(oCompService.Token, itemCode);
                revision = rev.Code;
            }

            // Starting value only. It is set to true for serialized items that have no
            // batch-serial record, and to false once a serial or batch-serial record has been
            // resolved.
            bool forceManualQuantity = CustomConfiguration.ReadBoolValue("GoodsIssueForceManualQuantity");

            int binAbsEntry = 0;
            string sSCC = "";
            Dictionary<string, string> SNAdditionalData = new Dictionary<string, string>();
            // A decoded serial is keyed "21" and forces a quantity of 1. Otherwise the raw data
            // itself may count as a serial, and the value is stored under an empty key. The
            // dictionary is the search input for the serialization lookups below.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                SNAdditionalData.Add("21", serialNumber);
                quantity = 1;
            }
            else
            {
                if (!string.IsNullOrEmpty(barcode.RawData) && Connection.IsSerialNumber(barcode.RawData))
                    serialNumber = barcode.RawData;
                SNAdditionalData.Add("", serialNumber);
            }

            // Entered only with a serial, serialization enabled in configuration, and either no
            // item code yet or an item that is serialized.
            if (!string.IsNullOrEmpty(serialNumber) &&
                CustomConfiguration.ReadBoolValue("SerializationEnabled") &&
                (string.IsNullOrEmpty(itemCode) || (Connection.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(Connection, itemCode)))
            )
            {
                // Empty on the first scan. It is filled when the client answers the options
                // response built below. "Serial" and "BatchSerial" are handled, and any other
                // value, including "Cancel", yields NoContent.
                var serialType = Request.GetQueryString("serialType");
                bool isSerialNumber = false;
                bool isBatchSerialNumber = false;

                List<CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData.SerializationMasterData> snSerializationData = new List<AppEngine.SerializationPlugin.Models.Models.SerializationMasterData.SerializationMasterData>();

                if (!string.IsNullOrEmpty(serialType))
                {
                    if (serialType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isSerialNumber = true;
                    }
                    else if (serialType.Equals("BatchSerial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var _oServices = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                        snSerializationData = SerializationExtensions.Manager.SerializationDataForItem(_oServices, "", "", SNAdditionalData, SearchOption.AtLeastOne, 0, 1);

                        if (snSerializationData.Count > 0)
                            isBatchSerialNumber = true;
                    }
                    else
                        return new HttpResponseMessage(HttpStatusCode.NoContent);
                }
                else
                {
                    // With no choice made yet, both readings are tested: a plain serial number,
                    // and a batch-serialization record found by the same lookup as the BatchSerial
                    // branch.
                    isSerialNumber = Connection.IsSerialNumber(serialNumber);

                    var _oServices = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                    snSerializationData = SerializationExtensions.Manager.SerializationDataForItem(_oServices, "", "", SNAdditionalData, SearchOption.AtLeastOne, 0, 1);

                    isBatchSerialNumber = snSerializationData.Count > 0;

                    if (isBatchSerialNumber)
                    {
                        // When enabled, this only applies if the document has lines with the
                        // record's item code and a batch was decoded. One of those lines must then
                        // have a sub-line whose DistNumber equals the batch, or the scan is
                        // rejected. If no line has the item code, no check is made.
                        if (CustomConfiguration.ReadBoolValue("SerializationReturnFromGRPOAllowSeriesOnlyFromBaseDocument"))
                        {
                            if (item.Childs != null && item.Childs.Count > 0)
                            {
                                var posItemCodes = item.Childs[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(snSerializationData[0].U_ItemCode, StringComparison.InvariantCultureIgnoreCase));
                                if (posItemCodes.Count() >= 1)
                                {
                                    if (!string.IsNullOrEmpty(batchNumber))
                                    {
                                        if (posItemCodes.Where(pr => pr.SubLines.Exists(prp => prp.Properties.GetValue<string>("DistNumber").Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase))).Count() == 0)
                                        {
                                            throw new Exception(Translator.Translate("Serial don't exist on base document"));
                                        }
                                    }
                                }
                            }
                        }

                        // The first record's status must be allowed for the document's transaction
                        // type before it is used.
                        SerializationTool.VerifySerializationDataIsAvailableByLStatus((TransactionWMS)item["TransactionWMS"], snSerializationData[0].U_LStatus);
                    }


                    // A serialized item with no batch-serial record needs the quantity entered by
                    // hand.
                    if (!isBatchSerialNumber && !string.IsNullOrEmpty(itemCode) && oCompService.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(oCompService, itemCode))
                        forceManualQuantity = true;
                }

                // Both readings matched, so the user must pick one. The client resends the scan
                // with serialType set, and the next pass goes through the explicit branch above.
                if (string.IsNullOrEmpty(serialType) && snSerializationData.Count > 0 && isSerialNumber)
                {
                    HttpResponseMessage response = ResponseTools.GetOptionsResponse("Select serial", "serialType",
                        new KeyValuePair<string, string>("Serial", "Serial Number"),
                        new KeyValuePair<string, string>("BatchSerial", "Batch Serialization"),
                        new KeyValuePair<string, string>("Cancel", "Cancel")
                        );
                    return response;
                }

                if (isSerialNumber)
                {
                    // Looks up the item code and warehouse that currently hold a positive quantity
                    // of this serial. Single quotes are doubled so the serial stays inside the SQL
                    // string literal.
                    var query = $@"SELECT T0.""ItemCode"", T0.""SysNumber"", T1.""WhsCode"" FROM ""OSRN""  T0
                                    INNER JOIN ""OSRQ"" T1 ON T0.""ItemCode"" = T1.""ItemCode"" AND T0.""SysNumber"" = T1.""SysNumber""
                                    where T0.""DistNumber"" = '{serialNumber.Replace("'", "''")}' and T1.""Quantity"" > 0";

                    var multiFieldQueryResult = Connection.ExecuteMultiFieldQuery(query);
                    itemCode = multiFieldQueryResult.Header.GetValue<string>("ItemCode");
                    whsCode = multiFieldQueryResult.Header.GetValue<string>("WhsCode");

                    // The serial is moved into batchNumber, so the DistNumber line matching below
                    // uses it, and serialNumber is cleared before it is passed to the line
                    // helpers.
                    batchNumber = serialNumber;
                    forceManualQuantity = false;

                    serialNumber = "";
                }
                else if (isBatchSerialNumber)
                {
                    // Only the first record is used. Its item, warehouse, serial code and batch
                    // replace the decoded values, and quantity becomes 1.
                    sSCC = snSerializationData[0].U_SSCC;
                    itemCode = snSerializationData[0].U_ItemCode;
                    whsCode = snSerializationData[0].U_WhsCode;
                    serialNumber = snSerializationData[0].Code;
                    binAbsEntry = Connection.BinAbsEntry(snSerializationData[0].U_BinCode, whsCode);
                    batchNumber = snSerializationData[0].U_DistNumber;

                    forceManualQuantity = false;
                    quantity = 1;
                }
            }

            if (!string.IsNullOrEmpty(itemCode))
            {
                if ((item.Childs != null && item.Childs.Count > 0))
                {
                    // A value of -1 means no specific line has been chosen, and the first line
                    // with the item code is used.
                    int wmsLineNum = -1;
                    if (string.IsNullOrEmpty(scannerAdditionalInfo))
                    {
                        // Example: three lines carry the item code. If exactly one has a sub-line
                        // with the batch as DistNumber, its WMSLineNum is chosen. If two match, a
                        // line-choice list is returned. If none match, -1 stays and the first line
                        // with the item is used. Without a batch, the list of all three lines is
                        // returned.
                        var posItemCodes = item.Childs[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                        if (posItemCodes.Count() > 1)
                        {
                            if (!string.IsNullOrEmpty(batchNumber))
                            {
                                var items = posItemCodes.Where(pr => pr.SubLines.Exists(prp => prp.Properties.GetValue<string>("DistNumber").Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase)));

                                if (items.Count() == 1)
                                {
                                    wmsLineNum = items.First().Properties["WMSLineNum"];
                                }
                                else if (items.Count() > 1)
                                {
                                    return ResponseTools.GetOptionsSelectLineItemToEditResponse(items, Translator);
                                }

                            }
                            else
                            {
                                return ResponseTools.GetOptionsSelectLineItemToEditResponse(posItemCodes, Translator);
                            }

                        }
                    }
                    else
                    {
                        // On the repeated request, the client sends the chosen WMSLineNum here. A
                        // non-numeric value makes int.Parse throw.
                        wmsLineNum = int.Parse(scannerAdditionalInfo);
                    }

                    var posItemCode = item.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    if (wmsLineNum > -1)
                        posItemCode = item.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);

                    if (posItemCode != null)
                    {
                        // Check-point validation runs before the line is edited. The edit goes
                        // ahead only if this call returns normally.
                        CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, Request, (TransactionWMS)item["TransactionWMS"], CheckPointTypeEnum.GoodsReturnEditLineChooseWarehouse, item, null, posItemCode, item.UserFields);

                        return ActionDoWithLine(this.Connection, item, posItemCode, barcode, scannerData.ScannerData.RawDataString, printerName, forceManualQuantity, serialNumber);
                    }

                }

                // Reached when no document line matched. Separate settings decide, for drafts and
                // non-drafts, whether items missing from the base document are refused.
                bool useDrafts = item.Header.GetValue<bool>("UseDrafts");
                if ((!useDrafts && CustomConfiguration.ReadBoolValue("ReturnPOItemOnlyFromBaseDocument")) || (useDrafts && CustomConfiguration.ReadBoolValue("ReturnPOItemOnlyFromBaseDocumentOnDrafts")))
                    throw new Exception(Translator.Translate("Item not found on the list"));

                // Replaces any warehouse found earlier, including one from serial data, with the
                // value stored on the business item.
                whsCode = item["WhsCode"];
                // With no warehouse, or when other warehouses are allowed, the item code is
                // written into the business item and the AddDocumentItemWorkflow workflow handles
                // it. Otherwise the item is added directly for the known warehouse.
                if (string.IsNullOrEmpty(whsCode) || CustomConfiguration.ReadBoolValue("ReturnPOEnableAddingItemDifferentWarehouse"))
                {
                    item["ItemCode"] = itemCode;
                    return Workflow(item, "AddDocumentItemWorkflow", barcode, -1, scannerData.ScannerData.RawDataString);
                }
                else
                {
                    return AddNewItem(item, itemCode, whsCode, barcode, scannerData.ScannerData.RawDataString, printerName, batchOrSerial, serialNumber, forceManualQuantity);
                }
            }
            else
            {
                string suCode = LicensePlateManager.GetSUCodeFromScanner(barcode, scannerData.ScannerData.ScannerValue, Connection);
                // A storage unit already on the document is reported as an error. A new one must
                // exist and must not be found among the document's license plates. Anything else
                // is an invalid barcode.
                if (!string.IsNullOrEmpty(suCode) && item.LicensePlates.Count(s => s["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase)) > 0)
                    return ResponseTools.GetErrorResponse("SU already added");
                else if (!string.IsNullOrEmpty(suCode) && LicensePlateManager.SUExists(Connection, suCode) && DocumentsTools.FindLicencePlate(item, suCode) == null)
                {
                    SUFIFOTypeEnum SUFIFO = CustomConfiguration.ReadEnumValue<SUFIFOTypeEnum>("SUFIFIType");
                    // Adds the FIFO-dependent parameters to the business item that the validation
                    // query below reads.
                    SUTools.AddSuScanValidationQueryParamaters(item, SUFIFO);
                    // The clone receives each base document's entry and type, so the business item
                    // itself keeps its own base values.
                    var basBusinessItem = item.DeepClone();

                    if (showListBaseDocRequest)
                    {
                        // Only base documents of type purchase delivery note are tried. The
                        // storage unit is accepted if at least one of them passes the query.
                        // Example: two base documents, where only the delivery note passes, gives
                        // valid = true.
                        var infosFromRRequest = GetBaseDocInfosFromRRequest(item.Header.GetValue<int>("BaseDocEntry"));
                        bool valid = false;
                        foreach (var infoFromRRequest in infosFromRRequest)
                        {
                            if (infoFromRRequest.Header.GetValue<int>("BaseType") == (int)BoObjectTypes.oPurchaseDeliveryNotes)
                            {
                                basBusinessItem["BaseDocEntry"] = infoFromRRequest.Header.GetValue<int>("BaseEntry");
                                basBusinessItem["BaseDocumentType"] = infoFromRRequest.Header.GetValue<int>("BaseType");

                                if (CustomQueryManager.Manager.ValidScannerValue(suCode, Connection, Request, TransactionWMS.ReturnFromProductionWMS, QueryTypeEnum.ReturnSUAddSO, basBusinessItem, null, null, item.UserFields, true))
                                {
                                    valid = true;
                                }
                            }
                        }

                        if (!valid)
                        {
                            throw new Exception(Connection.Translator().Translate("Incorrect SU Code"));
                        }
                    }
                    else
                    {
                        // Without the base-document list, the query validates the storage unit
                        // against the business item as it is.
                        if (!CustomQueryManager.Manager.ValidScannerValue(suCode, Connection, Request, TransactionWMS.ReturnFromProductionWMS, QueryTypeEnum.ReturnSUAddSO, item, null, null, item.UserFields))
                            throw new Exception(Connection.Translator().Translate("Incorrect SU Code"));
                    }

                    return AddSUFromBaseDocToDocument(item, suCode);
                }
                else
                    return ResponseTools.GetErrorResponse("Invalid barcode");
            }
        }

        [HttpPut()]
        [Route("api/ReturnPO/Scanner/CheckFromBin")]
        public HttpResponseMessage ScannerCheckFromBin(ScannerPlaceholder scannerData)
        {
            // Only the placeholder part of the scan is used.
            return CheckFromBin(scannerData.PlaceHolder);
        }

        [HttpPut()]
        [Route("api/ReturnPO/Scanner/BatchInfo")]
        [SupportedScanningSegments(new[] { "BatchNumber", "Quantity" })]
        public HttpResponseMessage ScannnerBatchInfo(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "")
        {
            // The cast makes the call resolve to the overload with a decoder parameter, and null
            // is passed for it.
            return ScannnerBatchInfo(scannerData, (BarcodeDecoder)null, scannerAdditionalInfo);
        }
    }
}
