/*
 * Two PUT endpoints fill a transfer's selection item with a batch and the stock still free for it.
 * The scan endpoint decodes the scanner data, checks that the batch exists and that it passes the
 * custom scanner-value check, then passes the batch number to the second endpoint. When the data
 * does not parse, it calls that endpoint with no batch, so the selection item's own DistNumber is
 * used. Both endpoints read the document from BusinessItems[0], replaced by its cached copy, and
 * the selection from BusinessItems[1]. The second endpoint works out the free batch quantity and
 * returns the updated selection item as JSON.
 */
using CylaLia.Base.BatchManager;
using CylaLia.Base.CustomQuery;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.Barcoder;
using OpenNETCF.IoC;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut, Route("api/inventorytransfers/ScanFromBatchSelectSetQty"), SupportedScanningSegments("BatchNumber")]
        public HttpResponseMessage ScanFromBatchSelectSetQty(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage returnValue = new HttpResponseMessage(HttpStatusCode.OK);
            #region Na podstawie ScannerData okreslam tryb dzialania kontrolera

            WMSConnection companyConnection = Request.GetWMSConnection();
            BarcodeDecoder _decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            // The parse result chooses the mode: true takes the scanned-batch path, false goes
            // straight to FromBatchSelectSetQty with no batch number.
            bool IsScanner = _decoder.Parse(new string(scannerData.ScannerData.RawData));

            BusinessItem item = scannerData.PlaceHolder.BusinessItems[0];
            var BOCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // Later calls get the cached business object, not the one posted in the placeholder.
            item = BOCacheService.GetCachedBO(item);


            #endregion Na podstawie ScannerData okreslam tryb dzialania kontrolera

            #region Prepare Queries

            BusinessItem selectionItem = scannerData.PlaceHolder.BusinessItems[1];
            string batchNumber = "";
            String itemCode = selectionItem["ItemCode"];

            // This query type is used only by the ValidScannerValue check below.
            var BatchItemQueryType = (companyConnection.IsPFInstalled ? QueryTypeEnum.StatusBatchForItemPickListITS : QueryTypeEnum.StatusBatchForItem);

            // Both query fragments are built for the table alias T0 and stored on the selection
            // item, which is then passed to ValidScannerValue.
            selectionItem["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(companyConnection, TransactionWMS.IncomingOutgoingPayment, "T0");
            selectionItem["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(companyConnection, itemCode, "T0");

            // The header may carry the bin as BinAbsEntry or as BinAbs. BinAbsEntry wins when
            // present, and the value is written back under BinAbsEntry so the query finds a single
            // name.
            int binAbsEntry = (((BusinessItemBase)selectionItem).Header.Exists(prp => prp.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)) ? selectionItem.Header["BinAbsEntry"] : selectionItem.Header["BinAbs"]);

            //Set BinAbsEntry for Query with period
            selectionItem["BinAbsEntry"] = binAbsEntry;

            #endregion Prepare Queries

            if (IsScanner)
            {
                // A batch application identifier is preferred. Otherwise the whole raw scan is
                // taken as the batch number.
                if (_decoder.HasValue(SupportedApplicationIdentifier.BatchNumber))
                    batchNumber = _decoder.GetBatch();
                else
                    batchNumber = _decoder.RawData;

                if (!companyConnection.IsBatchNumber(batchNumber))
                {

                    // When focus is on the batch filter box, an error with an empty message is
                    // returned instead of "Batch doesn't exist".
                    if (((IBusinessItemBase)selectionItem).Header.Exists(prp => prp.Name.EqualsICIC("FocusedControl")) &&
                        ((IBusinessItemBase)selectionItem).Header.GetValue<string>("FocusedControl").EqualsICIC("tbxBatchSelFilter"))
                        return ResponseTools.GetErrorResponse("");

                    return ResponseTools.GetErrorResponse("Batch doesn't exist");
                }

                else if (CustomQueryManager.Manager.ValidScannerValue(batchNumber, companyConnection, Request, TransactionWMS.IncomingOutgoingPayment, BatchItemQueryType, item, selectionItem, null, ((BusinessItemBase)selectionItem).UserFields, false))
                    return FromBatchSelectSetQty(scannerData.PlaceHolder, batchNumber);
                else
                    throw new Exception(Translator.Translate("Incorrect BatchNumber"));
            }
            else
                return FromBatchSelectSetQty(scannerData.PlaceHolder);

        }

        [HttpPut, Route("api/inventorytransfers/FromBatchSelectSetQty")]
        public HttpResponseMessage FromBatchSelectSetQty([FromBody]BusinessItemPlaceholder itemPlaceholder, String batchNumber = "")
        {
            HttpResponseMessage returnValue = new HttpResponseMessage(HttpStatusCode.OK);
            var companyConnection = Request.GetWMSConnection();

            BusinessItem item = itemPlaceholder.BusinessItems[0];
            var BOCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            item = BOCacheService.GetCachedBO(item);

            BusinessItem selectionItem = itemPlaceholder.BusinessItems[1];

            TransactionWMS TransactionWMS = item.GetTransactionWMS();

            // An empty batch number, as sent by the non-scan path, falls back to the DistNumber in
            // the selection header.
            batchNumber = string.IsNullOrEmpty(batchNumber) ? selectionItem.Header["DistNumber"] : batchNumber;

            String itemCode = selectionItem["ItemCode"];
            String whsCode = selectionItem["WhsCode"];

            double batchQty = 0;
            int binAbsEntry = 0;
            int baseDocEntry = -1;
            string baseDocType = string.Empty;
            // This is true unless the document header has PickAbsEntry. It is also true when the
            // header is null, because null != true.
            var checkBatchOpen = item.Header?.Exists(k => k.Name.EqualsICIC("PickAbsEntry")) != true;

            // baseDocEntry stays -1 unless the header holds a positive BaseDocEntry.
            if (item.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry")) && item.Header["BaseDocEntry"] > 0)
            {
                baseDocEntry = item.Header["BaseDocEntry"];
            }

            if (item.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")))
            {
                baseDocType = item.Header["BaseDocType"];
            }

            // Bin-enabled warehouses query stock per bin. Otherwise stock is read for the whole
            // warehouse and binAbsEntry stays 0, which is still passed to BatchQtyExistInLines
            // below.
            if (companyConnection.BinEnabled(whsCode))
            {
                binAbsEntry = selectionItem.Header.Exists(prp => prp.Name.EqualsICIC("BinAbsEntry")) ? selectionItem.Header.GetValue<int>("BinAbsEntry") : selectionItem.Header.GetValue<int>("BinAbs");
                batchQty = companyConnection.BatchOnHandQuantityForBin(TransactionWMS, batchNumber, itemCode, binAbsEntry, 1, baseDocEntry, true, checkBatchOpen, baseDocEntry, baseDocType, true);
            }
            else
                batchQty = companyConnection.BatchOnHandQuantityForWhs(TransactionWMS, batchNumber, itemCode, whsCode, 1, baseDocEntry, baseDocType);


            // Quantity of this batch already in the document's lines is subtracted, so the same
            // stock is not offered twice.
            if (item.Childs.Count > 0)
                batchQty -= BatchTools.Manager.BatchQtyExistInLines(item, itemCode, whsCode, batchNumber, binAbsEntry, false);

            // With UseArea set, batch quantity already held on each license plate is subtracted as
            // well.
            if (item.Header.Exists(k => k.Name.EqualsICIC("UseArea")) && item.Header["UseArea"])
            {
                foreach (var licensePlate in item.LicensePlates)
                {
                    batchQty -= BatchTools.Manager.BatchQtyExistInLines(licensePlate, itemCode, whsCode, batchNumber, binAbsEntry, false);
                }
            }

            // A remainder of zero or less gives an error response, and the selection item is not
            // changed.
            if (batchQty > 0)
            {
                selectionItem["DistNumber"] = batchNumber;
                var factor = selectionItem["NumPerMsr"];

                // Stock is divided by NumPerMsr and rounded half away from zero. For example, 10 /
                // 3 at a precision of 2 gives 3.33, and 25 / 10 gives 2.5.
                double stockQuantity = Math.Round((batchQty / factor), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                selectionItem["StockQuantity"] = stockQuantity;

                // When this setting is on, Quantity gets the undivided batch quantity, not the
                // StockQuantity computed above.
                if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                    selectionItem["Quantity"] = batchQty;

            }
            else
            {
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Not enough stock quantity for batch: {0}"), batchNumber));
            }


            // Only the selection item is returned. The document item changed by the cache lookup
            // is not sent back.
            returnValue.Content = new ObjectContent<BusinessItem>(selectionItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return returnValue;
        }

    }
}
