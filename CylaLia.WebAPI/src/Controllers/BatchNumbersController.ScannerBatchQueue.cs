/*
 * Resolves a scanned batch for the batch-queue screen and writes the outcome into the screen
 * business item, which is returned as JSON. The raw scan is decoded first, then the batch is
 * validated through custom queries, and when the warehouse uses bins a bin location is taken from
 * the scan or chosen from the batch queue. Both methods echo the incoming business item with added
 * or changed fields rather than building a new response model. SetBatchHandLocation separately
 * turns a typed bin code into bin entry fields.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using static CylaLia.Base.Tools.BatchTools;
using static CylaLia.Base.Tools.ItemQuantityTools;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using NLog;
using NLog.Fluent;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http;
namespace CylaLia.WebAPI.Controllers
{
    public partial class BatchNumbersController : Base.BaseController
    {
        private static NLog.Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        /// <summary>
        /// Expects the placeholder to hold at least two business items: index 0 carries
        /// TransactionWMS, index 1 is the screen data that gets mutated and returned.
        /// </summary>
        private HttpResponseMessage ScannerBatchQueueWithAndNextLoc(ScannerPlaceholder scannerData, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum queryTypeEnum)
        {
            HttpResponseMessage httpResponse = new HttpResponseMessage(HttpStatusCode.OK);
            var wmsConnection = Request.GetWMSConnection();
            var decoder = Decoder;
            // Parse must run before GetBatch, RawData and GetBinOrWhsCode, which all read the
            // decoded scan.
            decoder.Parse(new string(scannerData.ScannerData.RawData));
            var serverPlaceholder = scannerData.PlaceHolder;
            var loadedData = serverPlaceholder.BusinessItems[0];
            var screenData = serverPlaceholder.BusinessItems[1];
            var transactionWMS = (TransactionWMS)loadedData["TransactionWMS"];
            var batch = decoder.GetBatch();
            string itemCode = screenData["ItemCode"];
            string currentWhs = screenData["WhsCode"];
            int selectedBinAbsEntry = 0;
            bool binEnable = wmsConnection.BinEnabled(currentWhs);
            bool isSelectedBatch = screenData.GetValue("ShowSelectedBatches", false);
            // These values are stored on screenData so the client receives them with the response,
            // whichever early return is taken after this point.
            screenData["StatusBatchForTransaction"] = Base.BatchManager.BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(wmsConnection, transactionWMS);
            screenData["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(wmsConnection, itemCode);
            screenData["BinEnabled"] = binEnable;
            // If the barcode carries no batch element, the whole raw scan is treated as the batch
            // number.
            if (string.IsNullOrEmpty(batch))
                batch = decoder.RawData;

            if (!wmsConnection.IsBatchNumber(batch))
            {
                // With ShowSelectedBatches on, an unknown scan falls back to the batch already
                // selected on screen.
                if (isSelectedBatch && !string.IsNullOrEmpty(screenData.Header.GetValue<string>("DistNumber")))
                    batch = screenData["DistNumber"];

                if (!wmsConnection.IsBatchNumber(batch))
                {
                    // While focus is in the queue filter box, an unmatched value yields an error
                    // with an empty message instead of the "doesn't exist" text.
                    if (screenData.Header.Exists(prp => prp.Name.EqualsICIC("FocusedControl")) && screenData.Header.GetValue<string>("FocusedControl").EqualsICIC("tbxBatchQueueFilter"))
                        return ResponseTools.GetErrorResponse("");
                    else
                        return ResponseTools.GetErrorResponse(Translator.Translate("Batch doesn't exist"));
                }
            }

            // The strict check (last argument true) throws on failure, which ends the request.
            if (!Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(batch.ToString(), wmsConnection, Request, transactionWMS, queryTypeEnum, loadedData, screenData, null, screenData.UserFields, true))
                throw new Exception(Translator.Translate("Incorrect BatchNumber"));

            if (binEnable)
            {
                // A bin code only comes from the scan itself; if none is decoded,
                // selectedBinAbsEntry stays 0.
                var binCode = decoder.GetBinOrWhsCode();
                if (!string.IsNullOrEmpty(binCode))
                    selectedBinAbsEntry = wmsConnection.BinAbsEntry(binCode, currentWhs);
            }
            if (selectedBinAbsEntry == 0)
            {
                // For purchase deliveries without a scanned bin, a failed non-strict check still
                // returns OK, but switches the screen to show only this batch and asks the client
                // to reload the batch view.
                if (transactionWMS == TransactionWMS.PurchaseDelivery)
                {
                    if (!Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(batch.ToString(), wmsConnection, Request, transactionWMS, queryTypeEnum, loadedData, screenData, null, screenData.UserFields, false))
                    {
                        screenData["ShowSelectedBatches"] = true;
                        screenData["DistNumber"] = batch;
                        screenData["ReloadBatchView"] = true;
                        httpResponse.Content = new ObjectContent<BusinessItem>(screenData, new JsonMediaTypeFormatter());
                        return httpResponse;
                    }
                }
            }

            screenData["DistNumber"] = batch;
            var itemDetailsBatchWorkflowEnum = Base.WorkflowStepSettings.WorkflowStepSettings.Manager.GetValue<ItemDetailsBatchWorkflowEnum>(wmsConnection, transactionWMS, "ItemDetailsBatchWorkflow");
            // In Mixed workflow, a missing bin is picked from the batch queue order; a result of 0
            // means the batch has no stock in this warehouse for the item, reported as an error.
            if (binEnable && itemDetailsBatchWorkflowEnum == ItemDetailsBatchWorkflowEnum.Mixed)
            {
                if (selectedBinAbsEntry <= 0)
                    selectedBinAbsEntry = ManageBatch.Manager.GetFirstBinAbsForBatchBasedOnQueueType(transactionWMS, wmsConnection, itemCode, batch, currentWhs, screenData);

                if (selectedBinAbsEntry == 0)
                    return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("There is no such batch '{0}' on warehouse '{1}' for item '{2}'"), batch, currentWhs, itemCode));

                // Only bin fields already present in the header are set, so screens using either
                // name are served.
                if (screenData.Header.Exists(prp => prp.Name.Equals("BinAbs")))
                    screenData["BinAbs"] = selectedBinAbsEntry;

                if (screenData.Header.Exists(prp => prp.Name.Equals("BinAbsEntry")))
                    screenData["BinAbsEntry"] = selectedBinAbsEntry;
            }

            screenData["ReloadBatchView"] = false;
            httpResponse.Content = new ObjectContent<BusinessItem>(screenData, new JsonMediaTypeFormatter());
            return httpResponse;
        }

        /// <summary>
        /// Sets both bin fields from the location code when the warehouse is bin-enabled; otherwise
        /// the item is returned unchanged.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/SetBatchHandLocation")]
        public HttpResponseMessage SetBatchHandLocation(BusinessItem bi, string batch = "", string location = "")
        {
            HttpResponseMessage httpResponse = new HttpResponseMessage(HttpStatusCode.OK);
            var wmsConnection = Request.GetWMSConnection();
            var whCode = (string)bi["WhsCode"];
            if (wmsConnection.BinEnabled(whCode))
                bi["BinAbs"] = bi["BinAbsEntry"] = wmsConnection.BinAbsEntry(location, whCode);

            httpResponse.Content = new System.Net.Http.ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return httpResponse;
        }
    }
}
