/*
 * Handles one item step of a goods issue. The request carries the document at index 0 and the
 * scanned item at index 1. The code first checks that stock is available in the chosen bin or
 * warehouse, after taking off what the document already holds. It then either stops and sends a
 * serialization workflow, or finds or adds the matching document line and applies the quantity as
 * a new or edited sub-line. Along the way it can attach the item to an open license plate, runs
 * the UDF and checkpoint validations, and returns the whole updated document as JSON.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Serialization;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Tools;
using CylaLia.Base.UDF;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

#endregion

namespace CylaLia.WebAPI.Controllers
{

    public partial class GoodsIssueController : BaseController
    {

        /// <summary>
        /// Handles PUT api/goodsissue/processworkflow. A non-empty printerName is passed on to
        /// catch-weight label printing near the end.
        /// </summary>
        [HttpPut]
        [Route("api/goodsissue/processworkflow")]
        public HttpResponseMessage ProcessItemWorkflow([FromBody] BusinessItemPlaceholder items, string printerName = "")
        {
            var wmsCompany = this.Request.GetWMSConnection(true);

            // BusinessItems must hold at least two entries: index 0 is the document being built
            // and index 1 is the item step being submitted.
            var documentPlaceholder = items.BusinessItems[0];
            var item = items.BusinessItems[1];
            var transactionType = BusinessItemTools.GetTransactionWMS(documentPlaceholder);
            string manType = item.Header["Type"];
            string itmCode = item.Header["ItemCode"];
            double qty = item.Header["Quantity"];
            double previousQty = item.Header["PreviousQuantity"];
            bool fromBinEnableSetting = item.Header["FromBinEnabled"];
            // Acts as the flag that lets processing continue. Each branch of the BN / non-BN
            // checks below assigns it before it is read at the !fromBinEnabled test.
            var fromBinEnabled = true;
            bool positiveQty = item.Header["Quantity"] > 0;
            int binAbsEntry = item.Header["BinAbsEntry"];
            var isCatchWeightItem = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.IsCatchWeightItem(wmsCompany, itmCode);
            // EditBatchQty is optional in the header, so it is read only when a property with that
            // name exists (case-insensitive). It marks a change to a quantity already on the
            // document rather than a new pick.
            bool editBatchQtyFlag = item.Header.Exists(k => k.Name.EqualsICIC("EditBatchQty"));
            var editBatchQty = editBatchQtyFlag && item.Header["EditBatchQty"];
            SubBusinessItemContainer serialData = null;
            // serialData is the document line already holding this item code, if any. The stock
            // checks use it to subtract quantities the document has already taken, so the same
            // stock cannot be issued twice.
            if (documentPlaceholder.Childs.Count() > 0)
                serialData =
                    documentPlaceholder.Childs[0].Properties.FirstOrDefault(
                        l => l["ItemCode"].Equals(itmCode, StringComparison.InvariantCultureIgnoreCase));

            if (manType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
            {
                // The batch path continues only when a batch number (DistNumber) was given.
                bool processEditBachQty = !string.IsNullOrEmpty(item.Header["DistNumber"]);
                if (fromBinEnableSetting)
                {
                    // With bins enabled, a batch pick needs three things: a positive quantity or
                    // an edit, a batch number, and a real bin. Otherwise the flag is false and the
                    // request ends at the !fromBinEnabled check.
                    fromBinEnabled = (positiveQty || editBatchQty) && processEditBachQty && binAbsEntry > 0;
                    if (fromBinEnabled)
                    {
                        string _batchId = item.Header["DistNumber"].ToString();
                        var onhand = wmsCompany.BatchOnHandQuantityForBin(transactionType, _batchId, itmCode, binAbsEntry, 1d, -1, true, true, -1, "", true);
                        // When editing, nothing already on the document is subtracted, so the new
                        // total is compared with the full on-hand amount. Example: on hand 10,
                        // document already holds 4 of this batch in this bin, request 7: 10 - 4 =
                        // 6 < 7, so the error is returned.
                        if (serialData != null && !editBatchQty)
                        {
                            var lstBins = BusinessItemTools.GetBinsFromLine(serialData, binAbsEntry, -1, _batchId);
                            if (lstBins != null && lstBins.Count > 0)
                                onhand -= lstBins.Sum(k => k.GetValue<double>("Quantity"));
                        }
                        if (onhand < qty)
                            return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
                    }
                }
                else
                {
                    fromBinEnabled = (positiveQty || editBatchQty) && processEditBachQty;
                    if (fromBinEnabled)
                    {
                        string batchId = item.Header["DistNumber"].ToString();
                        string whsCode = item["WhsCode"].ToString();
                        var onHandInWhs = wmsCompany.BatchOnHandQuantityForWhs(transactionType, batchId, itmCode, whsCode, 1d, -1, "");
                        // Without bins, only sub-lines of the same batch number (case-insensitive)
                        // are subtracted from the warehouse on-hand quantity.
                        if (serialData != null && !editBatchQty)
                            onHandInWhs -= serialData.SubLines.Where(l => l.GetValue<string>("DistNumber").Equals(batchId, StringComparison.InvariantCultureIgnoreCase)).ToList().Sum(k => k.GetValue<double>("Quantity"));
                        if (onHandInWhs < qty)
                            return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
                    }
                }
            }
            else
            {
                // Serial items always count as positive, so they pass the quantity test even when
                // the Quantity header is zero or negative.
                if (manType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                    positiveQty = true;
                if (fromBinEnableSetting)
                {
                    fromBinEnabled = (positiveQty || editBatchQty) && binAbsEntry > 0;
                    if (fromBinEnabled)
                    {
                        var onhand = wmsCompany.ItemOnHandQuantityForBin(binAbsEntry, itmCode, 1d, false);
                        // For non-batch items in a bin, the existing bin allocation for this bin
                        // is subtracted whether or not this is an edit.
                        if (serialData != null)
                        {
                            var serBin = BusinessItemTools.GetBinFromLine(serialData, binAbsEntry, -1);
                            if (serBin != null)
                                onhand -= (double)serBin["Quantity"];
                        }
                        if (onhand < qty)
                            return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
                    }
                }
                else
                {
                    fromBinEnabled = positiveQty || editBatchQty;
                    if (fromBinEnabled)
                    {
                        string whsCode = item["WhsCode"].ToString();
                        var onhand = wmsCompany.ItemOnHandQuantityForWhs(transactionType, itmCode, whsCode, false, 1d, false);
                        if (serialData != null)
                        {
                            // Every sub-line of the existing line is subtracted, whatever its
                            // batch or serial.
                            var subQty = serialData.SubLines.Sum(k => k.GetValue<double>("Quantity"));
                            onhand -= subQty;
                        }
                        // Both values are rounded to 4 decimals so floating-point noise does not
                        // fail the check. Example: on hand 2.99999999 and request 3 both round to
                        // 3, so the request passes.
                        if (Math.Round(onhand, 4) < Math.Round(qty, 4))
                            return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
                    }
                }
            }
            // When processing may not go on, a non-positive quantity gives an error. Any other
            // case returns the document unchanged.
            if (!fromBinEnabled)
            {
                if (!positiveQty)
                    return ResponseTools.GetErrorResponse("Quantity must be greater than zero");
                var unchangedResponse = new HttpResponseMessage(HttpStatusCode.OK);
                unchangedResponse.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(documentPlaceholder,
                    new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return unchangedResponse;
            }
            // For catch-weight items, QuantityCatchWeight must be a whole number. The error
            // message names the item's catch-weight unit of measure.
            if (isCatchWeightItem && !CommonTools.Manager.IsInteger(item.Header.GetValue<double>("QuantityCatchWeight")))
            {
                return ResponseTools.GetErrorResponse(
                    string.Format(Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"),
                    item["UoMCatchWeight"]));
            }

            // A batch item with serialization on but no serial data chosen yet does not change the
            // document. Instead, a serialization workflow is sent back to the client.
            if (qty > 0 && manType.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && item.Header.GetValue<bool>("SerializationEnabled") && !item.Header.GetValue<bool>("SerializationDataSelected"))
            {
                try
                {
                    IEnumerable<dynamic> serialNumbers = null;
                    // This test requires the exact property name, unlike the case-insensitive
                    // EditBatchQty test above.
                    var documentIdSerialize = item.Header.Exists(k => k.Name.Equals("WMSLineNumChild"));
                    if (serialData != null)
                    {
                        // Serials already on the document are matched by sub-line LineId when
                        // WMSLineNumChild is present, otherwise by batch number. They are passed
                        // to the workflow as pairs of serial number and batch number.
                        var serialLines = documentIdSerialize
                            ? serialData.SubLines.Where(d => d["LineId"] == item.Header["WMSLineNumChild"])
                            : serialData.SubLines.Where(d => d["DistNumber"] == item.Header["DistNumber"]);
                        if (serialLines != null && serialLines.Count() > 0)
                            serialNumbers = serialLines.SelectMany(k => k.SerialNumbers).Select((sn, dist) => new { SN = sn.Properties.GetValue<string>("SN"), DN = sn.Properties.GetValue<string>("DistNumber") }).ToList();
                    }
                    ServiceLayerConnection serviceLayerConnection = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                    Workflow serializationWorkflow = CylaLia.Base.Serialization.SerializationTool.GetStandardSerializationWorkflow(this, item, serialNumbers);
                    return ResponseTools.GetWorkflowResponse(serializationWorkflow);
                }
                catch
                {
                    // If building the workflow throws for any reason, serialization is switched
                    // off for this item and the normal line update below runs instead.
                    item.Header["SerializationEnabled"] = false;
                }
            }
            SerializationTool.VerifySerializationDataFullSelection(item, serialData, true);
            // With license plates enabled, only warehouse items are accepted. The error comes back
            // as status 500 with a plain-text message.
            if (item.Header.GetValue<bool>("LplEnabled"))
            {
                string itmCodeHeader = item["ItemCode"];
                if (!wmsCompany.IsWarehouseItem(itmCodeHeader))
                {
                    HttpResponseMessage responseError = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    responseError.Content = new StringContent("On license plate must be only warehouse items");
                    return responseError;
                }
            }
            documentPlaceholder.Header["ItemCode"] = "";
            SubBusinessItemContainer documentLine = null;
            // The line the item step was opened for (its WMSLineNum) is taken first, else the
            // first line with the item.
            if (documentPlaceholder.Childs != null && documentPlaceholder.Childs.Count > 0)
                documentLine = documentPlaceholder.Childs[0].Properties.FirstOrDefault(
                    p => p.Properties["ItemCode"].Equals(item.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase) && p.GetValue<int>("WMSLineNum") == item.Header.GetValue<int>("WMSLineNum", -1))
                    ?? documentPlaceholder.Childs[0].Properties.FirstOrDefault(
                    p => p.Properties["ItemCode"].Equals(item.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
            // If no line matches the item code, a new line is added for the item and warehouse.
            // The line is then looked up again by item code alone.
            if (documentLine == null)
            {
                documentPlaceholder = addnewitem(documentPlaceholder, item["ItemCode"], item["WhsCode"]);
                documentLine = documentPlaceholder.Childs[0].Properties.FirstOrDefault(
                    p => p.Properties["ItemCode"].Equals(item.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
            }
            // If there is still no line, all line changes are skipped, and the document is
            // returned with only the header ItemCode cleared.
            if (documentLine != null)
            {
                // The UDF steps run in this order: values are auto-filled on the line, then
                // required user fields are checked, then the UDF data is validated.
                UDFAutoSelectManager.Manager.Execute(Request, wmsCompany, documentPlaceholder, UDFConfigReader.ConfigTransactionType.GoodsIssue, documentLine, null, UDFAutoSelectManager.ConfigShowType.None);
                HelperUDF.Manager.CheckRequiredUDF(wmsCompany, UDFConfigReader.ConfigTransactionType.GoodsIssue, documentLine, null);
                UDFChecking.Manager.ValidatingUDFData(wmsCompany, UDFConfigReader.ConfigTransactionType.GoodsIssue, documentLine.UserFields);
                SubBusinessItemContainer existingSubLine = null;
                // By default the line grows by the submitted quantity. An edit replaces this with
                // the difference from the previous quantity.
                double addQty = item["Quantity"];
                if (editBatchQty)
                {
                    // Example: previous 5, new 3 gives diffQty -2. The sub-line and its bin
                    // allocation shrink by 2, and the line Quantity drops by 2 further down.
                    double diffQty = qty - previousQty;
                    addQty = diffQty;
                    existingSubLine = BusinessItemTools.GetExistingSubLineNoneItem(documentLine, item["BinAbsEntry"]);
                    if (existingSubLine != null)
                    {
                        BusinessItemTools.ModifyExistingSubLineQuantity(existingSubLine, diffQty, false, 1d, 0d);
                        if (fromBinEnableSetting)
                            BusinessItemTools.ModifyLineBinAllocations(documentLine, diffQty, item.Header["BinAbsEntry"], existingSubLine.Properties.GetValue<int>("LineId"));
                        // A sub-line that reaches exactly zero is removed, together with its bin
                        // allocation when bins are enabled.
                        if (existingSubLine["Quantity"] == 0d)
                        {
                            if (fromBinEnableSetting)
                            {
                                SubBusinessItemContainer binLine = BusinessItemTools.GetBinFromLine(documentLine, item.Header["BinAbsEntry"], existingSubLine.Properties.GetValue<int>("LineId"));
                                documentLine.BinAllocations.Remove(binLine);
                            }
                            documentLine.SubLines.Remove(existingSubLine);
                        }
                    }
                }
                else
                {
                    AddNewSubLine(wmsCompany, documentPlaceholder, item, documentLine);
                    // For serial items, DistNumber is a list separated by semicolons, so the
                    // quantity added is the number of serials. Example: "A;B;C" adds 3.
                    if (manType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                        addQty = item.Header["DistNumber"].ToString().Split(';').Length;
                }
                var distNumber = item["DistNumber"];
                // This check runs after the new sub-line has already been added.
                if (item.Header["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(distNumber))
                    return ResponseTools.GetErrorResponse(Translator.Translate("No Serial Number selected"));
                if (item.Header.GetValue<bool>("LplEnabled")) // Warehouse relocation
                {
                    string itmCodeHeader = item["ItemCode"];
                    if (!wmsCompany.IsWarehouseItem(itmCodeHeader))
                    {
                        HttpResponseMessage responseError = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        responseError.Content = new StringContent("On license plate must be only warehouse items");
                        return responseError;
                    }
                    // An open license plate (status CR) on the document is reused. Otherwise a new
                    // one is created for the item's warehouse and bin, marked CR and Save, and
                    // attached to the document.
                    var existingLicensePlate = documentPlaceholder.LicensePlates.FirstOrDefault(bb => bb["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase));
                    if (existingLicensePlate == null)
                    {
                        existingLicensePlate = LicensePlateManager.GetNewLicensePlate(Connection, true, "60", whsCode: item["WhsCode"]);
                        existingLicensePlate["WhsCode"] = item["WhsCode"];
                        existingLicensePlate["BinAbs"] = item["BinAbsEntry"];
                        existingLicensePlate["BinCode"] = wmsCompany.BinCode(item.Header.GetValue<int>("BinAbsEntry"));
                        existingLicensePlate["Status"] = "CR";
                        existingLicensePlate["Save"] = true;

                        documentPlaceholder.LicensePlates.Add(existingLicensePlate);
                    }
                    if (item.Header["Type"].ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A batch pick adds one row to the license plate with the full quantity
                        // and LineId 0.
                        SubBusinessItemContainer row =
                            new SubBusinessItemContainer();
                        row["ItemCode"] = documentLine["ItemCode"];
                        row["Quantity"] = qty;
                        row["DistNumber"] = distNumber;
                        row["ManType"] = item.Header["Type"];
                        row["LineId"] = 0;
                        existingLicensePlate.Childs[0].Properties.Add(row);
                    }
                    else if (item.Header["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A serial pick adds one row per serial with quantity 1. Each row's LineId
                        // comes from the document sub-line carrying the same serial
                        // (case-insensitive).
                        foreach (var serial in distNumber.Split(';'))
                        {
                            SubBusinessItemContainer ser = new SubBusinessItemContainer();
                            ser["ItemCode"] = documentLine["ItemCode"];
                            ser["Quantity"] = 1;
                            ser["DistNumber"] = serial;
                            ser["ManType"] = item.Header["Type"];
                            ser["LineId"] = documentLine.SubLines.FirstOrDefault(sl => sl.GetValue<string>("DistNumber").Equals(serial, StringComparison.InvariantCultureIgnoreCase))
                                .GetValue<int>("LineId");
                            existingLicensePlate.Childs[0].Properties.Add(ser);
                        }
                    }
                }
                // Header properties whose names start with OcrCode are copied onto the line.
                BusinessItemTools.CopyDimensions(documentLine, item.Header.Where(pr => pr.Name.StartsWith("OcrCode")));
                BusinessProperties properties = documentLine.Properties;
                properties["Quantity"] += addQty;
                // DisplayQty shows this step's added quantity over the line's open quantity, for
                // example "3/10", formatted with the configured quantity format.
                documentLine.Properties["DisplayQty"] = string.Format("{0}/{1}", addQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), documentLine.Properties["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                documentLine.Properties["WhsCode"] = item.Header["WhsCode"];

                // The picked type passed to checkpoint validation is chosen from the item's
                // manufacturing type (BN, SN or other).
                CheckPointValidationManager.Manager.ExecuteValidation(wmsCompany, Request, TransactionWMS.GoodsIssue, CheckPointValidationManager.Manager.GetCheckPointPickedType(manType), documentPlaceholder, item, documentLine, documentLine.UserFields);
                // The label is printed under the "60_CatchWeight" setting with the given printer,
                // item code, quantities and batch number.
                CatchWeightManager.Manager.PrintingCatchWeightLabel(wmsCompany, "60_CatchWeight", printerName, itmCode, item["Quantity"], item["QuantityCatchWeight"], item["DistNumber"]);
                // The quantity helper gets the document and the updated line. It runs last, so it
                // sees the quantity added above.
                var qtyHelper = new HelperQty(documentPlaceholder, documentLine.Properties, this.Connection, item["ItemCode"]);
                qtyHelper.SetQuantityProperty();
            }
            // On success, the whole updated document is returned as JSON with status 200.
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(documentPlaceholder,
                new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
