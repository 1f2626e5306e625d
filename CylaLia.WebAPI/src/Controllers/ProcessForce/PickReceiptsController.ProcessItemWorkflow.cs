/*
 * Handles pick receipt item workflow requests. ProcessItemWorkflow rejects catch weight items that
 * come with license plates, then routes the request to one of three workflows based on the
 * UpdatePickListLastWorkflow flag and the line's Type. The batch-managed workflow validates the
 * request and finds the matching document line, mapping and checking UDFs along the way. It then
 * loads the pick receipt, adds the batch, optionally applies an SU action, updates the receipt and
 * prints line labels. A separate helper turns query rows into an "Items" child of a business item
 * and prepares timer data.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.PopUpOptions.Timer;
using CylaLia.Base.Tools;
using CylaLia.ProcessForce.API.Core;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools.UDF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {
        /// <summary>
        /// All existing children of value are replaced by a single "Items" sub item, with one
        /// container per returned row holding that row's header properties.
        /// </summary>
        private HttpResponseMessage GetPickReceiptDetailsForAllOpenAfterRowPressed(BusinessItem value, string query)
        {
            int recordCount = 0;
            var dDocument = Connection.ExecuteList(query, ref recordCount);
            var items = new SubBusinessItem() { Id = "Items" };
            dDocument.ForEach(item =>
            {
                var propertiesContainer = new SubBusinessItemContainer();
                propertiesContainer.Properties.AddRange(item.Header);
                items.Properties.Add(propertiesContainer);

            });
            value.Childs.Clear();
            value.Childs.Add(items);
            value["ToDoLoadData"] = false;

            // Timer data is prepared with the POST checkpoint and the current local time before
            // the response is built.
            PopUpTimerManager.Manager.PreparingDataToUseTimer(Connection, value, null, null, CylaLia.Tools.Documents.TransactionWMS.PickReceipt, CheckPointTimerEnum.POST, DateTime.Now);
            return ResponseTools.GetResponse(value, HttpStatusCode.OK);
        }

        [HttpPut]
        [Route("api/PickReceipts/ProcessItemWorkflow")]
        public HttpResponseMessage ProcessItemWorkflow(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            // BusinessItems[1] carries line-level data and BusinessItems[0] the main data, so the
            // placeholder must hold at least two items or indexing throws.
            var additionalData = items.BusinessItems[1];

            var itemTypeInLine = additionalData.GetValue<string>("Type");
            var updatePickListLastWorkflow = additionalData.GetValue<bool>("UpdatePickListLastWorkflow");
            var isCatchWeightItem = Connection.IsCatchWeightItem(additionalData.GetValue<string>("ItemCode"));
            var isSUWithItemScanned = additionalData.LicensePlates.Any();
            // This check runs before routing, so it applies to every workflow below.
            if (isCatchWeightItem && isSUWithItemScanned)
                return ResponseTools.GetErrorResponse(
                    Translator.Translate("Adding Catch Weight item to SU is forbidden"));
            // The UpdatePickListLastWorkflow flag wins over Type. Only when it is false does a
            // Type of "BN", compared case-insensitively, select the batch workflow. Other types go
            // to the serial and non-managed workflow, the only one that receives ignoreQuestion.
            if (updatePickListLastWorkflow) return ProcessItemWorkflowAddItemToPick(items, printerName);

            else if (itemTypeInLine.Equals("BN", StringComparison.InvariantCultureIgnoreCase)) return ProcessBatchManagedItemWorkflow(items, printerName);
            else return ProcessSerialAndNonManagedItemWorkflow(items, ignoreQuestion, printerName);
        }

        [HttpPut]
        [Route("api/PickReceipts/ProcessBatchManagedItemWorkflow")]
        public HttpResponseMessage ProcessBatchManagedItemWorkflow(BusinessItemPlaceholder items, string printerName = "")
        {
            ValidateItemWorkflow(items);

            var connection = Connection;
            var existingItemLineInSap = GetExistingLineFromDocument(items);

            // Without a matching line on the document, no UDF mapping, receipt loading or batch
            // handling happens.
            if (existingItemLineInSap == null) return ResponseTools.GetErrorResponse(Translator.Translate("Item not found on the list"));

            var mainData = items.BusinessItems[0];
            var additionalData = items.BusinessItems[1];
            var itemCode = additionalData.GetValue<string>("ItemCode");

            UDFControllerTools.MapUdfShowedInMainToUdf(Connection, additionalData, existingItemLineInSap, "@CT_PF_PRE1");

            // This check runs after the UDF mapping above, so it sees the mapped values on
            // existingItemLineInSap.
            CheckRequiredUDFWithPopUpTimerAndSimilarSapTransact(mainData, additionalData, existingItemLineInSap);

            // Catch weight items need a whole-number QuantityCatchWeight. For example, 2.5 is
            // rejected while 3 passes, and the message names the UoMCatchWeight value.
            if (Connection.IsCatchWeightItem(itemCode) && !CommonTools.Manager.IsInteger(additionalData.GetValue<double>("QuantityCatchWeight")))
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"), additionalData["UoMCatchWeight"]));
            
            var quantity = additionalData.GetValue<double>("Quantity");
            var batchNumber = additionalData.GetValue<string>("DistNumber");
            string docEntry = existingItemLineInSap["DocEntry"].ToString();
            // The receipt is created through the ProcessForce company object and loaded by the
            // existing line's DocEntry before the batch is added to it.
            var pickList = (connection.PFCompany as CylaLia.ProcessForce.API.IProcessForceCompany).CreatePFObject(ObjectTypes.PickReceipt) as CylaLia.ProcessForce.API.Documents.PickReceipt.IPickReceipt;
            pickList.GetByKey(docEntry);
            int pickBatchDocEntry;
            // pickBatchDocEntry comes out of the batch handling and is passed to ProcessSUAction
            // when an SU action is present.
            HandleAddingBatchToDocumentAndWorkflow(additionalData, existingItemLineInSap, pickList, batchNumber, out pickBatchDocEntry);

            var hasSUAction = !string.IsNullOrEmpty(additionalData.GetValue<string>("SUAction"));
            if (hasSUAction)
            {
                ProcessSUAction(items, existingItemLineInSap, pickBatchDocEntry);
                SetQuantityDisplayedForLineAfterAddingSU(mainData, additionalData, existingItemLineInSap);
            }
            // An empty batch number is read again from DistNumber after the batch and SU steps,
            // which received additionalData.
            if (string.IsNullOrEmpty(batchNumber))
                batchNumber = additionalData.GetValue<string>("DistNumber");

            UpdatePickReceiptAfterPick(mainData, additionalData, pickList, existingItemLineInSap, quantity, batchNumber, itemCode, printerName);
            // Labels for PickReceiptLine print only after the receipt update, keyed by the integer
            // DocEntry.
            PrinterTools.Manager.PrintLabelsTask(connection, "PickReceiptLine", printerName, int.Parse(docEntry));

            return ResponseTools.GetResponse(mainData, HttpStatusCode.OK);
        }
    }
}
