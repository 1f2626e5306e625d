/*
 * These inventory-transfer endpoints check a chosen source warehouse or bin and report how much of
 * an item can still be taken from it. The warehouse check reads warehouse stock and whether bins
 * are managed there. The bin check resolves the bin code, subtracts quantities already booked on
 * the cached header document from on-hand stock and converts the result to the line's unit of
 * measure. Scanner routes unwrap a ScannerPlaceholder and reuse the same logic, while the put-away
 * routes refresh the header from the BO cache before calling ValidatePutAway.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using CylaLia.WMS.API.BOCache;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        #region CheckFromWhs

        /// <summary>
        /// Writes StockQuantity, FromBinEnabled and ShowBinEntry into the incoming item and returns
        /// that same item as JSON.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransfers/checkfromwhs")]
        public HttpResponseMessage CheckFromWhs([FromBody] BusinessItem item)
        {
            bool whsMissing = false;
            string whsCode = item.Header["WhsCode"];
            string itemCode = item.Header["ItemCode"];
            var transaction = BusinessItemTools.GetTransactionWMS(item);

            if (string.IsNullOrEmpty(whsCode))
            {
                whsMissing = true;
            }
            else
            {
                var wmsConnection = Request.GetWMSConnection(true);
                // This is the whole warehouse's stock, with nothing subtracted for lines already
                // on the document.
                item.Header["StockQuantity"] = wmsConnection.ItemOnHandQuantityForWhs(transaction, itemCode, whsCode, false, 1, false);
                // Both flags follow bin management, so the client shows bin entry only for
                // bin-managed warehouses.
                if (wmsConnection.BinEnabled(whsCode))
                {
                    item.Header["FromBinEnabled"] = true;
                    item.Header["ShowBinEntry"] = true;
                }
                else
                {
                    item.Header["FromBinEnabled"] = false;
                    item.Header["ShowBinEntry"] = false;
                }
            }

            if (whsMissing)
            {
                // A null or empty warehouse returns status 500 with a plain translated text body
                // rather than JSON.
                var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(Translator.Translate("Warehouse cannot be empty"));
                return response;
            }
            else
            {
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(JsonConvert.SerializeObject(item));

                return response;
            }
        }

        #endregion


        #region CheckFromBin

        [HttpPut]
        [Route("api/InventoryTransfers/Scanner/CheckFromBin")]
        public HttpResponseMessage ScannerCheckFromBin(ScannerPlaceholder scannerData)
        {
            // The scanner payload wraps the same placeholder that the non-scanner route receives
            // directly.
            return CheckFromBin(scannerData.PlaceHolder);
        }

        [HttpPut]
        [Route("api/InventoryTransfers/checkfrombin")]
        public HttpResponseMessage CheckFromBin([FromBody] BusinessItemPlaceholder value)
        {
            // BusinessItems[0] is the header document and BusinessItems[1] is the line being
            // checked, so the placeholder needs at least two items.
            var headerDocument = value.BusinessItems[0];
            var service = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            // Quantities already on the document are read from the cached header, not from the
            // copy sent in the request.
            headerDocument = service.GetCachedBO(headerDocument);

            var item = value.BusinessItems[1];
            var transaction = BusinessItemTools.GetTransactionWMS(headerDocument);

            // BinAbs is used when the line has it; otherwise BinAbsEntry is read.
            int binAbs = item.Header.Exists(prp => prp.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) ? item["BinAbs"] : item["BinAbsEntry"];

            string itemCode = item.Header["ItemCode"];
            string distNumber = item.Header["DistNumber"];
            string whsCode = item.Header["WhsCode"];

            var wmsConnection = Request.GetWMSConnection(true);
            item.Header["DefaultBinCode"] = item.Header["BinCode"] = wmsConnection.BinCode(binAbs);
            // Without NumPerMsr the factor is 1, so the result stays in base units.
            double numPerMsr = item.Header.Exists(prp => prp.Name.Equals("NumPerMsr", StringComparison.InvariantCultureIgnoreCase)) ? item.Header["NumPerMsr"] : 1;
            double quantity = 0;
            double stockQuantity = 0;


            var fromSU = SUAreaTools.GetCurrentSU_To_Info(headerDocument, true);


            // Taking from the bin that the current storage unit targets is rejected with a
            // translated exception.
            if (!string.IsNullOrEmpty(fromSU.SUCode) && fromSU.BinAbs == binAbs)
                throw new Exception(this.Translator.Translate("From and To Bin Location can not be the same."));

            if (!string.IsNullOrEmpty(distNumber))
            {
                // Adds an empty child so that Childs[0] exists for the query below; this changes
                // the cached header object.
                if (headerDocument.Childs.Count == 0)
                    headerDocument.Childs.Add(new SubBusinessItem());

                // Collects sublines with this batch number from every document line for the same
                // item, matching both values case-insensitively.
                var batchInHeader =
                    headerDocument.Childs[0].Properties
                    .Where(pr => pr.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                    .SelectMany(pr => pr.SubLines.Where(prp => prp.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)));

                // QuantityBaseUnits is preferred so the deduction is in base units, the same units
                // as the bin stock.
                double onHandParent = batchInHeader.Sum(pr => pr.Properties.Exists(prp => prp.Name.EqualsICIC("QuantityBaseUnits")) ? (double)pr.Properties["QuantityBaseUnits"] : (double)pr.Properties["Quantity"]);

                stockQuantity = wmsConnection.BatchOnHandQuantityForBin(transaction, distNumber, itemCode, binAbs, 1, -1, true, true, -1, "", true) - onHandParent;
                // Example: 50 in the bin minus 20 already on the document leaves 30; with
                // NumPerMsr 12 that gives 2.5, rounded half away from zero to QtyPrecision
                // decimals.
                quantity = Math.Round(stockQuantity / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                item.Header["StockQuantity"] = quantity;
            }
            else
            {
                double onHandParent = 0;
                // Only for items of Type "None" on a document that has lines, allocations already
                // made for this item, warehouse and bin are deducted, plus matching storage-unit
                // lines. These ItemCode and WhsCode comparisons are case-sensitive.
                if (item.GetValue<string>("Type").EqualsICIC("None") && headerDocument.Childs.Count > 0)
                {
                    var batchInHeader =
                    headerDocument.Childs[0].Properties
                    .Where(pr => pr.GetValue<string>("ItemCode").Equals(itemCode) && pr.GetValue<string>("WhsCode").Equals(whsCode))
                    .Sum(p => p.BinAllocations.Where(b => b.GetValue<int>("BinAbsEntry") == binAbs).Sum(pr => pr.Properties.Exists(prp => prp.Name.EqualsICIC("QuantityBaseUnits")) ? pr.GetValue<double>("QuantityBaseUnits") : pr.GetValue<double>("Quantity")));
                    onHandParent = batchInHeader + DocumentsTools.BatchQtyBaseUnitsExistInSULines(headerDocument, itemCode, whsCode, string.Empty, binAbs, true, "");
                }

                // A positive PickAbsEntry sets this flag; a missing value defaults to -1 and
                // leaves it false.
                bool skipAvailableQtyInAllocationLine = headerDocument.GetValue<int>("PickAbsEntry", -1) > 0;
                bool skipQuantityOnStockIfItemTypeIsNone = CustomConfigurationManager.GetReader(wmsConnection).ReadBoolValue("CommonSkipNoneItemAllocationQuantity");
                // If either flag is set, true is passed as the last argument of
                // ItemOnHandQuantityForBin.
                stockQuantity = wmsConnection.ItemOnHandQuantityForBin(binAbs, itemCode, 1, skipQuantityOnStockIfItemTypeIsNone || skipAvailableQtyInAllocationLine) - onHandParent;
                quantity = Math.Round(stockQuantity / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                item.Header["StockQuantity"] = quantity;
            }

            // With this setting, the line's working quantity starts at the available amount.
            if (this.CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                item["Quantity"] = item["StockQuantity"];

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // Serialised by the Web API JSON formatter, unlike the JsonConvert string that the
            // warehouse check returns.
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
        #endregion


        /// <summary>
        /// itemCode comes from the query string, and type defaults to empty.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransfers/scan/validatePutAway")]
        public HttpResponseMessage ValidatePutAwayScannerEntryPoint([FromBody] ScannerPlaceholder scannerData, string itemCode, [FromUri] string type = "")
        {
            var service = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            // Swaps the header for its cached version before validation, as the non-scanner route
            // does.
            scannerData.PlaceHolder.BusinessItems[0] = service.GetCachedBO(scannerData.PlaceHolder.BusinessItems[0]);
            return ValidatePutAway(scannerData.PlaceHolder, itemCode, type);
        }


        [HttpPut]
        [Route("api/InventoryTransfers/validatePutAway")]
        public HttpResponseMessage ValidatePutAwayEntryPoint([FromBody] BusinessItemPlaceholder items, string itemCode, [FromUri] string type = "")
        {
            var service = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            items.BusinessItems[0] = service.GetCachedBO(items.BusinessItems[0]);
            return ValidatePutAway(items, itemCode, type);
        }
    }
}
