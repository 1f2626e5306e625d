/*
 * Handles a PUT request that changes the picked quantity of one batch or serial sub-line on a
 * return document line. The request carries two business items: the document being edited and a
 * picker item whose header names the line, the sub-line, the type and the new values. Checks run
 * in order: base-document limits, stock, a confirmation when the quantity is zero, the
 * serialization workflow, and whole catch-weight units. Any failed check returns early, before the
 * document is changed. Otherwise the sub-line and its bin allocation are updated or removed, the
 * line total moves by the difference, UDF and checkpoint rules run, and the whole document is
 * returned as JSON.
 */
using CylaLia.Base.CatchWeight;
using System;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools.Extensions;
using Newtonsoft.Json;
using static CylaLia.Base.UDF.UDFAutoSelectManager;
using static CylaLia.WebAPI.Model.Helper.HelperUDF;
using static CylaLia.WebAPI.Tools.ResponseTools;

using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        [HttpPut, Route("api/ReturnPO/EditLineQty")]
        public HttpResponseMessage EditLineQty(BusinessItemPlaceholder value, bool ignoreQuestion = false, string printerName = "")
        {
            var connection = Request.GetWMSConnection();
            // The placeholder must hold at least two items: index 0 is the document and index 1 is
            // the picker.
            BusinessItem item = value.BusinessItems[0];
            BusinessItem batchPicker = value.BusinessItems[1];
            string itemCode = batchPicker.Header["ItemCode"];
            int subLineNum = batchPicker.Header["SubLineNum"];
            string type = batchPicker.Header["Type"];
            bool fromBaseDoc = batchPicker.Header["FromBaseDoc"];

            int wmsLineNum = batchPicker.Header["WMSLineNum"];
            var line = item.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);
            // The batch and bin allocation are found through the picker's own WMSLineNum value,
            // then matched to the sub-line by LineId; binAllocation stays null when no allocation
            // has that LineId.
            var batch = item.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == batchPicker["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            var binAllocation = item.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == batchPicker["WMSLineNum"]).BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            double newQty = batchPicker["Quantity"];
            // This is the change from the current sub-line quantity, not the new total: moving a
            // batch from 3 to 5 gives 2.
            double newQuantity = newQty - batch["Quantity"];
            double oldQuantity = batch["OpenQuantity"];
            // This is what the line can still take. With OpenQuantity 10 and Quantity 7 it is 3.
            double availableQty = line["OpenQuantity"] - line["Quantity"];
            // For base-document lines, the new total may not exceed the batch's open quantity, and
            // the increase may not exceed what the line can still take. Decimal casts avoid
            // floating-point rounding in the comparison.
            if ((fromBaseDoc && ((decimal)newQty > (decimal)oldQuantity || (decimal)newQuantity > (decimal)availableQty)))
            {
                // The message reports the tighter of the two limits. With available 3 and batch
                // open 4 it shows 3.
                return GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), (availableQty < oldQuantity ? availableQty : oldQuantity)));
            }
            double stockQty = batchPicker["StockQuantity"];
            // The stock check applies to every line, whether or not it comes from a base document.
            if (newQty > stockQty)
            {
                return GetErrorResponse(Translator.Translate("Not enough stock quantity"));
            }

            #region AdditionalQuestions
            // A zero quantity first asks for confirmation. The client resends with ignoreQuestion
            // set to true to go on to the removal branch.
            if (newQty == 0 && !ignoreQuestion)
            {
                string message = Translator.Translate($"Are you sure to delete batch '{batchPicker["DistNumber"]}' from the list ?");
                string no = Translator.Translate("No");
                string yes = Translator.Translate("yes");
                return GetConfirmationResponse(message, yes, no);
            }
            // Batches that have serialization enabled but no serialization data selected yet get a
            // workflow response instead of being updated.
            if ((!ignoreQuestion && type.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && batchPicker.Header.GetValue<bool>("SerializationEnabled") && !batchPicker.Header.GetValue<bool>("SerializationDataSelected")))
            {
                try
                {
                    if (newQty == 0)
                    {
                        return GetErrorResponse("Quantity must be greater than zero");
                    }
                    ServiceLayerConnection servieConnection = ServiceLayerConnection.GetSericeLayerConnection(base.Connection, Session);
                    Workflow workflow = SerializationTool.GetStandardSerializationWorkflow(this, batchPicker);
                    return GetWorkflowResponse(workflow);
                }
                catch
                {
                    // If building the workflow throws, serialization is switched off on the picker
                    // header and the request continues as a plain quantity update.
                    batchPicker.Header["SerializationEnabled"] = false;
                }
            }

            // Catch-weight items require a whole number in QuantityCatchWeight.
            if (connection.IsCatchWeightItem(itemCode) && !CommonTools.Manager.IsInteger(batchPicker.Header.GetValue<double>("QuantityCatchWeight")))
            {
                return GetErrorResponse(
                    string.Format(
                        base.Translator.Translate(
                            "Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"
                        ),
                        batchPicker["UoMCatchWeight"]
                    )
                );
            }
            #endregion


            SubBusinessItemContainer newBinAllocation;

            if (newQty > 0)
            {
                // A serial number sub-line can hold at most one unit.
                if (type.Equals("SN") && newQty > 1)
                {
                    return GetErrorResponse(Translator.Translate("Quantity cannot be bigger from 1"));
                }
                // UDF auto-selection and the required-UDF check run against the line before any
                // sub-line value is written.
                UDFAutoSelectManager.Manager.Execute(Request, connection, item, UDFConfigReader.ConfigTransactionType.BatchSerial, line);
                HelperUDF.Manager.CheckRequiredUDF(connection, UDFConfigReader.ConfigTransactionType.BatchSerial, line);
                batch["Quantity"] = newQty;
                batch["QuantityCatchWeight"] = (double)batchPicker["QuantityCatchWeight"];
                if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase)) SerializationTool.CopySerializationData(batch, batchPicker);
                // If no allocation matches, a new one is created only when bin selection is shown.
                // It reuses the sub-line's LineId so that later edits find it.
                if (binAllocation != null) binAllocation["Quantity"] = newQty;
                else
                {
                    if (batchPicker["ShowBinSelection"])
                    {
                        int binAbsEntry = batchPicker["BinAbsEntry"];
                        newBinAllocation = new SubBusinessItemContainer();
                        newBinAllocation["BinAbsEntry"] = binAbsEntry;
                        newBinAllocation["BinCode"] = connection.BinCode(binAbsEntry);
                        newBinAllocation["Quantity"] = newQty;
                        newBinAllocation["LineId"] = subLineNum;
                        line.BinAllocations.Add(newBinAllocation);
                        batch["Location"] = newBinAllocation["BinCode"];
                    }
                }
                // Sub-lines already stored show "picked/open", such as "2/5"; new sub-lines show
                // only the picked quantity.
                if (batch.GetValue<bool>("InDb", false))
                {
                    batch["DisplayQty"] = String.Format("{0}/{1}", batch["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), (batch["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)));
                }
                else
                {
                    batch["DisplayQty"] = batch["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                }
            }
            else
            {
                // Here newQuantity equals minus the batch quantity, so the total update below
                // removes the whole batch from the line.
                line.BinAllocations.Remove(binAllocation);
                line.SubLines.Remove(batch);
            }

            // For example, a line at 7 with a batch moved from 3 to 5 becomes 9.
            line["Quantity"] += newQuantity;
            // Header properties whose names start with OcrCode are copied onto the line as
            // dimensions.
            BusinessItemTools.CopyDimensions(line, batchPicker.Header.Where(pr => pr.Name.StartsWith("OcrCode")));
            // Checkpoint validation runs after the update, with the picked type derived from the
            // sub-line type.
            CheckPointValidationManager.Manager.ExecuteValidation(connection, Request, TransactionWMS.ReturnPO, CheckPointValidationManager.Manager.GetCheckPointPickedType(type), item, batchPicker, line, line.UserFields);
            var list = new List<LicensePlate>();
            // HelperQty recomputes the line's quantity properties, given an empty license-plate
            // list.
            HelperQty helper = new HelperQty(item, line.Properties, base.Connection, line.Properties["ItemCode"], wmsLineNum, list);
            helper.SetQuantityProperty();
            // The catch-weight count defaults to 1 when the batch has no QuantityCatchWeight
            // value.
            CatchWeightManager.Manager.PrintingCatchWeightLabel(connection, "21_CatchWeight", printerName, itemCode, batch["Quantity"], (batch.GetValue<int>("QuantityCatchWeight", 1)), batch["DistNumber"], (object)item["CardCode"]);

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // The whole edited document is returned, so the client can replace its copy.
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

    }
}
