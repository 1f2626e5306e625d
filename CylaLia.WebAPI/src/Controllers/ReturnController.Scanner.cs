/*
 * Handles a barcode scan made while building a return document and replies with either an action
 * on a document line, a prompt for the user, or an error. Scanner asks a barcoder for item code,
 * batch, serial and quantity, and may then replace those values with serial stock data or
 * serialization records. It then looks for a matching line in the first child collection of the
 * business item, which it validates and passes to ActionDoWithLine. If no line matches, it adds
 * the item through a workflow or AddNewItem. Prompts expect the client to send the same scan again
 * with a "serialType" query value or a line number in scannerAdditionalInfo. ScannnerBatchInfo
 * only selects a barcoder and passes the scan to its overload.
 */
#region using

using CylaLia.Base.Enums.Serialization;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.ServiceLayer;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CheckPointValidation;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;

#endregion using

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        #region Ver 1

        [HttpPut]
        [Route("api/Return/Scanner")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "Quantity", "WhsCode", "BinAbs")]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "", string printerName = "")
        {
            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.OK);

            var connection = Connection;
            // The barcoder is chosen for each scan from the decoder, the scan data, the connection
            // token and the Hana flag, and helperScanner reads every segment from it.
            var barcoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner helperScanner = new HelperScanner(barcoder, Connection);
            var bi = scannerData.BusinessItem;
            TransactionWMS transactionWms = (TransactionWMS)bi["TransactionWMS"];
            string cardCode = bi["CardCode"];
            var code = scannerData.ScannerData.RawDataString;
            var itemCode = helperScanner.GetItemCode(code, cardCode);
            var batchNumber = helperScanner.GetBatchNumber(code);
            var sn = helperScanner.GetSerialNumber(code);
            var quantity = helperScanner.GetQuantity(scannerData.ScannerData.RawDataString);
            // This is a first value only; it is worked out again after the serialization block,
            // which may change both batchNumber and sn.
            var preferedSerial = string.IsNullOrEmpty(batchNumber) ? sn : batchNumber;
            var itemManageType = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetManageType(connection, itemCode);

            string whsCode = bi.Header.GetValue<string>("WhsCode");
            // Starts from this setting; the serialization branches below may force it to true or
            // reset it to false.
            bool forceManualQty = CustomConfiguration.ReadBoolValue("GoodsIssueForceManualQuantity");
            int binAbsEntry = 0;
            string sscc = "";

            Dictionary<string, string> serials = new Dictionary<string, string>();

            // A decoded serial segment is stored under key "21", and it also sets the quantity to
            // 1.
            if (!string.IsNullOrEmpty(sn))
            {
                serials["21"] = sn;
                quantity = 1;
            }
            else
            {
                // With no serial segment, the whole raw scan counts as the serial only if
                // IsSerialNumber accepts it; the entry under the empty key may then hold an empty
                // or null value.
                if (!string.IsNullOrEmpty(barcoder.RawData))
                    if (WarehouseExtensions.IsSerialNumber(Connection, barcoder.RawData)) sn = barcoder.RawData;
                serials[""] = sn;
            }
            #region SERIALIZATION
            if (!string.IsNullOrEmpty(sn))
            {
                // Example: an empty itemCode gives true on both lines. Itemcode "A" with
                // serialization not installed gives false and skips the block. With it installed,
                // the result depends on IsSerializedItem.
                var usingSerialization = !string.IsNullOrEmpty(itemCode) ? Connection.IsSerializationInstalled : true;
                if (usingSerialization)
                    usingSerialization = string.IsNullOrEmpty(itemCode) ? true : Connection.IsSerializationInstalled ? ItemsExtensions.IsSerializedItem(Connection, itemCode) : true;
                if (CustomConfiguration.ReadBoolValue("SerializationEnabled") && usingSerialization)
                {
                    // Empty on the first scan. It is filled on the repeated request after the
                    // "Select serial" prompt below.
                    var serialType = CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.GetQueryString(Request, "serialType");
                    var usingSerial = false;
                    var usingBatchSerial = false;
                    var snSerializationData = new List<CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData.SerializationMasterData>();
                    if (!string.IsNullOrEmpty(serialType))
                    {
                        // The "Serial" choice takes the stock-serial path later and does no
                        // serialization lookup here.
                        if (serialType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
                        {
                            usingSerial = true;
                        }
                        else if (serialType.Equals("BatchSerial", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var serLayer = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                            // Returns search only deliveries; every other transaction searches all
                            // base documents.
                            CylaLia.Base.Enums.Serialization.SearchOption sOption = transactionWms == TransactionWMS.Return ? CylaLia.Base.Enums.Serialization.SearchOption.DeliveryOnly : SearchOption.AllBaseDocuments;
                            snSerializationData = CylaLia.Base.Serialization.Extensions.SerializationExtensions.Manager.SerializationDataForItem(serLayer, "", "", serials, sOption);
                            if (snSerializationData.Count > 0)
                                usingBatchSerial = true;
                        }
                        else
                        {
                            // Any other answer, including "Cancel", ends the request with 204
                            // NoContent.
                            return new HttpResponseMessage(System.Net.HttpStatusCode.NoContent);
                        }
                    }
                    else
                    {
                        // On the first scan both readings are checked, so the same code can count
                        // as a stock serial and also have serialization records.
                        usingSerial = WarehouseExtensions.IsSerialNumber(Connection, sn);
                        var serLayer = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                        CylaLia.Base.Enums.Serialization.SearchOption sOption = transactionWms == TransactionWMS.Return ? CylaLia.Base.Enums.Serialization.SearchOption.DeliveryOnly : SearchOption.AllBaseDocuments;
                        snSerializationData = CylaLia.Base.Serialization.Extensions.SerializationExtensions.Manager.SerializationDataForItem(serLayer, "", "", serials, sOption);
                        usingBatchSerial = snSerializationData.Count > 0;
                        // With this setting on, the item of the first record is looked up among
                        // the lines of the base document. If such lines exist, the batch (the
                        // scanned one, or the record's DistNumber) must appear in their sublines,
                        // or an exception is thrown. If the item has no lines, nothing is checked.
                        if(usingBatchSerial && CustomConfiguration.ReadBoolValue("SerializationReturnFromDeliveryAllowSeriesOnlyFromBaseDocument"))
                        {
                            if (bi.Childs != null && (bi.Childs as List<SubBusinessItem>).Count > 0)
                            {
                                var anyElement = (bi.Childs as List<SubBusinessItem>)[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(snSerializationData[0].U_ItemCode, StringComparison.InvariantCultureIgnoreCase));
                                if(anyElement.Count() > 0)
                                {
                                    var baseBatch = string.IsNullOrEmpty(batchNumber) ? snSerializationData[0].U_DistNumber : batchNumber;
                                    if (!string.IsNullOrEmpty(baseBatch) && anyElement.Where(pr => ((List<SubBusinessItemContainer>)pr.SubLines).Exists(prp => prp.Properties.GetValue<string>("DistNumber").Equals(baseBatch, StringComparison.InvariantCultureIgnoreCase))).Count() == 0)
                                    {
                                        throw new Exception(Translator.Translate("Serial don't exist on base document"));
                                    }
                                }
                            }
                        }
                        // A serialized item whose code has no serialization record must have its
                        // quantity entered by hand.
                        if (!usingBatchSerial)
                            if (!string.IsNullOrEmpty(itemCode) && connection.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(connection, itemCode))
                                forceManualQty = true;
                    }

                    // When both readings match and no choice has been made yet, the user is asked
                    // to pick one.
                    if (string.IsNullOrEmpty(serialType) && snSerializationData.Count > 0 && usingSerial)
                    {
                        var response = ResponseTools.GetOptionsResponse("Select serial", "serialType", new KeyValuePair<string, string>("Serial", "Serial Number"), new KeyValuePair<string, string>("BatchSerial", "Batch Serialization"), new KeyValuePair<string, string>("Cancel", "Cancel"));
                        return response;
                    }
                    else if (usingSerial)
                    {
                        // The serial is put inside the SQL text with single quotes doubled. Only
                        // stock rows with a positive quantity count.
                        var snBusinessData = Connection.ExecuteMultiFieldQuery(
                        $@"SELECT T0.""ItemCode"", T0.""SysNumber"", T1.""WhsCode"" FROM ""OSRN""  T0
INNER JOIN ""OSRQ"" T1 ON T0.""ItemCode"" = T1.""ItemCode"" AND T0.""SysNumber"" = T1.""SysNumber""
where T0.""DistNumber"" = '{sn.Replace("'", "''")}' and T1.""Quantity"" > 0");

                        // If several rows match, only the header row's values are used. A
                        // delivered serial has no stock, so no row matches and the scanned item
                        // code stays.
                        itemCode = snBusinessData.Header.GetValue("ItemCode", itemCode);
                        // The scanned serial becomes the batch number and sn is cleared, so
                        // preferedSerial later holds the serial, and AddNewItem gets an empty sn.
                        whsCode = snBusinessData.Header.GetValue<string>("WhsCode");
                        batchNumber = sn;
                        forceManualQty = false;
                        sn = "";
                    }
                    else if (usingBatchSerial)
                    {
                        // Only the first serialization record is used. It sets item, warehouse,
                        // batch and a bin entry found from its bin code in that warehouse, and
                        // fixes the quantity at 1.
                        sscc = snSerializationData[0].U_SSCC;
                        itemCode = snSerializationData[0].U_ItemCode;
                        whsCode = snSerializationData[0].U_WhsCode;
                        sn = snSerializationData[0].Code;
                        binAbsEntry = connection.BinAbsEntry(snSerializationData[0].U_BinCode, whsCode);
                        batchNumber = snSerializationData[0].U_DistNumber;
                        forceManualQty = false;
                        quantity = 1;
                    }
                }
            }

            #endregion SERIALIZATION

            // Example: batchNumber "" and sn "X" give "X"; batchNumber "B1" gives "B1" whatever sn
            // holds.
            preferedSerial = string.IsNullOrEmpty(batchNumber) ? sn : batchNumber;

            if (!string.IsNullOrEmpty(itemCode))
            {
                if (bi.Childs != null && (bi.Childs as List<SubBusinessItem>).Count > 0)
                {
                    // -1 means no line has been chosen; any value above it selects a line by
                    // WMSLineNum.
                    int? wmsLineNum = -1;
                    if (string.IsNullOrEmpty(scannerAdditionalInfo))
                    {
                        var itemsLines = (bi.Childs as List<SubBusinessItem>)[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                        // With one matching line, or none, nothing is chosen here and the first
                        // line for the item is used below.
                        if (itemsLines.Count() > 1)
                        {
                            if (!string.IsNullOrEmpty(batchNumber))
                            {
                                // Several lines for the item are narrowed down to those whose
                                // sublines hold the scanned batch. Exactly one gives its line
                                // number, several bring a prompt, and none falls back to the first
                                // line for the item.
                                var elements = itemsLines.Where(pr => ((List<SubBusinessItemContainer>)pr.SubLines).Exists(prp => prp.Properties.GetValue<string>("DistNumber").Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase)));
                                if (elements.Count() == 1)
                                {
                                    wmsLineNum = elements.First().Properties["WMSLineNum"];
                                }
                                else if (elements.Count() > 1)
                                    return ResponseTools.GetOptionsSelectLineItemToEditResponse(elements, Translator);
                            }
                            else
                            {
                                // Without a batch there is no way to tell the lines apart, so the
                                // user is asked to pick one.
                                return ResponseTools.GetOptionsSelectLineItemToEditResponse(itemsLines, Translator);
                            }
                        }
                    }
                    else
                        wmsLineNum = int.Parse(scannerAdditionalInfo);

                    // The first line for the item is the default. If a chosen line number matches
                    // no line, this becomes null and the scan goes on to add a new item.
                    SubBusinessItemContainer foundedItemLine = (bi.Childs as List<SubBusinessItem>)[0].Properties.FirstOrDefault(pr => pr.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    if (wmsLineNum > -1)
                        foundedItemLine = (bi.Childs as List<SubBusinessItem>)[0].Properties.FirstOrDefault(p => (p.Properties["WMSLineNum"] == wmsLineNum));

                    if (foundedItemLine != null)
                    {
                        // Checkpoint validation runs on the found line before it is changed and
                        // may stop the scan.
                        CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bi["TransactionWMS"], CheckPointTypeEnum.BarcoderScanning, bi, null, foundedItemLine, bi.UserFields);
                        return ActionDoWithLine(connection, bi, foundedItemLine, barcoder, scannerData.ScannerData.RawDataString, printerName, false, "");
                    }
                }
                // The item is not on the document. Depending on UseDrafts, one of two settings can
                // forbid adding it.
                bool use_drafts = bi.Header.GetValue<bool>("UseDrafts");
                if ((use_drafts == false && CustomConfiguration.ReadBoolValue("ReturnItemOnlyFromBaseDocument")) ||
                    (use_drafts == true && CustomConfiguration.ReadBoolValue("ReturnItemOnlyFromBaseDocumentOnDrafts")))
                    throw new Exception(Translator.Translate("Item not found on the list"));
                // This replaces any warehouse found earlier by serial or serialization lookup with
                // the business item's own warehouse.
                whsCode = bi["WhsCode"];
                // With no warehouse set, or with adding from other warehouses enabled, the item
                // goes through the generic workflow. Otherwise it is added directly with that
                // warehouse and the serial values worked out above.
                if (string.IsNullOrEmpty(whsCode) || CustomConfiguration.ReadBoolValue("ReturnEnableAddingItemDifferentWarehouse"))
                {
                    bi["ItemCode"] = itemCode;
                    return Workflow(bi, "AddDocumentItemWorkflow", barcoder, scanValueRawData: scannerData.ScannerData.RawDataString);
                }
                else
                {
                    return AddNewItem(bi, itemCode, whsCode, scannerData.ScannerData.RawDataString, printerName, preferedSerial, sn, forceManualQty);
                }
            }
            else
                return ResponseTools.GetErrorResponse("Invalid barcode");
        }

        [HttpPut]
        [Route("api/Return/Scanner/BatchInfo")]
        [SupportedScanningSegments("BatchNumber")]
        public HttpResponseMessage ScannnerBatchInfo(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "")
        {
            // The barcoder is picked the same way as in Scanner; the overload does all the batch
            // handling.
            var barcoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            return ScannnerBatchInfo(scannerData, barcoder, scannerAdditionalInfo);
        }

        #endregion Ver 1
    }
}
