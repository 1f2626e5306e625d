/*
 * Web API endpoints for stock counting of batch-managed and serial-managed items. Some endpoints
 * only reset fields on the posted BusinessItem so the client form starts a new entry or an edit.
 * The list endpoints load a counting service by document code and return that item's batches or
 * serials for a warehouse and bin, with a pagination header. The set-quantity endpoints take a
 * two-item placeholder (main document item first, counted line second), validate the line, execute
 * an add action through the service and return the main item. Successful responses are serialized
 * as JSON with an explicit formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController : BaseController
    {
        /// <summary>
        /// Prepares the form for a new batch: quantity and batch number are cleared and manual
        /// entry is unlocked. The "BN" type makes SetQtyBatch add the entered quantity as it is,
        /// not as a difference.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/addbatch")]
        public HttpResponseMessage AddBatch(BusinessItem bi)
        {
            var response = new HttpResponseMessage();
            bi["Quantity"] = 0;
            bi["DistNumber"] = string.Empty;
            bi["DisplayCounted"] = string.Empty;
            bi["BlockChangeBatchManual"] = false;//To unblock writing on edit textbox
            bi["Type"] = "BN";// BN = On Add New Batch Button, EDIT = on Edit Button
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }

        /// <summary>
        /// The pagination header is built only from the number of rows returned, and the whole list
        /// is sent in one response.
        /// </summary>
        [HttpPut, HttpGet]
        [Route("api/stockcountingwms/batcheslist", Name = "StockCountingWMSBatches")]
        public HttpResponseMessage StockCountingBatches(BusinessItem bi, int pageSize = 10, int pageNum = 0)
        {
            var response = new HttpResponseMessage();
            var conn = Connection;
            string code = bi["Code"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = (int)bi["BinAbsEntry"];
            // A bin entry of zero or less becomes an empty string, not "0". For example, 0 gives
            // "" and 15 gives "15". SetQtyBatch and SetQtySerial map the same case to null
            // instead.
            string binAbsEntryStr = binAbsEntry <= 0 ? string.Empty : binAbsEntry.ToString();
            InventoryCountingSerivice cService = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, conn);
            // sbis may be null, in which case the count stays at zero and an empty array is
            // returned.
            List<SimpleBusinessItem> sbis = cService.GetItemBatches(itemCode, whsCode, binAbsEntryStr);
            int sbisCount = 0;
            if (sbis != null)
                sbisCount = sbis.Count;
            ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(Request, "StockCountingWMSBatches", 0, sbisCount, 1, sbisCount));
            // A null result is sent as an empty array, so the client always receives a JSON array.
            response.Content = new ObjectContent<SimpleBusinessItem[]>(sbis?.ToArray() ?? new SimpleBusinessItem[0], new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/stockcountingwms/{Code}/setqtybatch", Name = "setqtybatchwms")]
        public HttpResponseMessage SetQtyBatch([FromBody] BusinessItemPlaceholder value, string Code)
        {
            var response = new HttpResponseMessage();
            var conn = Connection;

            // Index 0 must hold the main counting item and index 1 the line being counted. Fewer
            // than two items throws here.
            BusinessItem mainbi = value.BusinessItems[0];
            BusinessItem bi = value.BusinessItems[1];

            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = (int)bi["BinAbsEntry"];
            // Here a missing bin is passed to the add action as null rather than an empty string.
            string binAbsEntryStr = binAbsEntry <= 0 ? null : binAbsEntry.ToString();
            // The location of the counted line is copied onto the main item, because the main item
            // is what the client receives back.
            mainbi["WhsCode"] = whsCode;
            mainbi["BinAbsEntry"] = binAbsEntry;
            mainbi["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(bi["WhsCode"], bi["DisplayBinCode"]);
            decimal quantity = (decimal)bi["Quantity"];
            decimal qtyBeforeEdit = (decimal)bi["QtyBeforeEdit"];
            string Type = bi["Type"];//On Which button pushed ( AddNew/Edit ) 
            string distNumber = bi["DistNumber"];
            if (string.IsNullOrEmpty(distNumber))
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Batch Number"));
            InventoryCountingSerivice cService = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, conn);

            // For an edit, only the change from the previously counted quantity is added. For
            // example, 5 before the edit and 8 now adds 3, while 5 before and 2 now adds -3.
            if (Type.Equals("EDIT",StringComparison.InvariantCultureIgnoreCase))
            {
                quantity -= qtyBeforeEdit;
            }
            // Only an exact zero is stopped here. An unchanged edit, such as 5 before and 5 now,
            // ends with this error, and no action is executed.
            if(quantity == decimal.Zero)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quanity must be greater than zero"));

            // The add action carries the connection token and database flag, and the service
            // executes it with the same token.
            AddBatchManagedItemAction addAction = new AddBatchManagedItemAction(itemCode, whsCode, binAbsEntryStr, distNumber, null, quantity, Code, conn.Token, conn.IsHana);
            cService.Execute(addAction, conn.Token);

            bi["Quantity"] = 0;
            response.Content = new ObjectContent<BusinessItem>(mainbi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        #region Serials
        /// <summary>
        /// For catch-weight items, the entered quantity is moved out of the open quantity and the
        /// catch-weight quantity is set to 1. For example, OpenQuantity 10 and Quantity 4 become 6
        /// and 0. Other items are returned unchanged.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/RefreshItemData")]
        public HttpResponseMessage RefreshItemData([FromBody] BusinessItem to)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;
            string itemCode = to["ItemCode"];
            if (ItemsExtensions.IsCatchWeightItem(conn, itemCode))
            {
                to["OpenQuantity"] -= to["Quantity"];
                to["Quantity"] = 0;
                to["QuantityCatchWeight"] = 1d;
            }
            response.Content = new ObjectContent<BusinessItem>(to, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        /// <summary>
        /// Works like StockCountingBatches but asks the service for serials, with the same bin
        /// mapping, empty-array fallback and header built from the row count.
        /// </summary>
        [HttpPut, HttpGet]
        [Route("api/stockcountingwms/serialslist", Name = "StockCountingWMSSerials")]
        public HttpResponseMessage StockCountingSerialList(BusinessItem bi, int pageSize = 10, int pageNum = 0)
        {
            var response = new HttpResponseMessage();
            var conn = Connection;
            string code = bi["Code"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = (int)bi["BinAbsEntry"];
            string binAbsEntryStr = binAbsEntry <= 0 ? string.Empty : binAbsEntry.ToString();
            InventoryCountingSerivice cService = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, conn);
            List<SimpleBusinessItem> sbis = cService.GetItemSerials(itemCode, whsCode, binAbsEntryStr);
            int sbisCount = 0;
            if (sbis != null)
                sbisCount = sbis.Count;
            ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(Request, "StockCountingWMSSerials", 0, sbisCount, 1, sbisCount));
            response.Content = new ObjectContent<SimpleBusinessItem[]>(sbis?.ToArray() ?? new SimpleBusinessItem[0], new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// The serial comes from the query string. It is stored both as the current value and as
        /// the original, so the value in place before editing stays known, and manual change is
        /// blocked for the edit.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/EditSerial")]
        public HttpResponseMessage EditSerial(BusinessItem bi, string serial)
        {
            var response = new HttpResponseMessage();
            bi["Quantity"] = 1;
            bi["SerialNumber"] = serial;
            bi["OryginalSerialNumber"] = serial;
            bi["BlockChangeSerialManual"] = true;
            bi["Type"] = "EDIT";// BN = On Add New Batch Button, EDIT = on Edit Button
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Each serial stands for one unit, so the quantity is preset to 1 and the serial fields
        /// are cleared for manual entry.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/addserial")]
        public HttpResponseMessage AddSerial(BusinessItem bi)
        {
            var response = new HttpResponseMessage();
            bi["Quantity"] = 1;
            bi["SerialNumber"] = string.Empty;
            bi["OryginalSerialNumber"] = string.Empty;
            bi["BlockChangeSerialManual"] = false;
            bi["Type"] = "BN";// BN = On Add New Batch Button, EDIT = on Edit Button
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// The quantity is fixed at 1 per serial, whatever the client sends.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/{Code}/setqtyserial", Name = "setqtyserialwms")]
        public HttpResponseMessage SetQtySerial([FromBody] BusinessItemPlaceholder value, string Code)
        {
            var response = new HttpResponseMessage();
            var conn = Connection;

            BusinessItem mainbi = value.BusinessItems[0];
            BusinessItem bi = value.BusinessItems[1];

            mainbi["WhsCode"] = bi["WhsCode"];
            mainbi["BinAbsEntry"] = bi["BinAbsEntry"];
            mainbi["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(bi["WhsCode"], bi["DisplayBinCode"]);
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = (int)bi["BinAbsEntry"];
            string binAbsEntryStr = binAbsEntry <= 0 ? null : binAbsEntry.ToString();
            string Type = bi["Type"];//On Which button pushed ( AddNew/Edit ) 
            decimal quantity = 1;
            string serialNumber = bi["SerialNumber"];
            // An empty serial is rejected before any service is loaded.
            if (string.IsNullOrEmpty(serialNumber))
                return ResponseTools.GetErrorResponse(Translator.Translate("Serial cannot be empty"));

            InventoryCountingSerivice cService = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, conn);
            //check unique serial number in stock count
            int serialCount = cService.GetSerialCountForItem(serialNumber, itemCode);
            if (serialCount > 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("This serial number entry already exists"));
            // Only new entries write to the count. An edit that passes validation returns the main
            // item and does nothing more.
            if (!Type.Equals("EDIT",StringComparison.InvariantCultureIgnoreCase))
            {
                AddSerialManagedItemAction addAction = new AddSerialManagedItemAction(itemCode, whsCode, binAbsEntryStr, serialNumber, null, (string)null, quantity, Code, conn.Token, conn.IsHana);
                if (quantity != decimal.Zero)
                    cService.Execute(addAction, conn.Token);

                bi["Quantity"] = 0;
            }
            response.Content = new ObjectContent<BusinessItem>(mainbi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
        /// <summary>
        /// Clears the serial on the second item, the line, so the next scan starts empty, and
        /// returns only that item.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/RefreshItemDataSerial")]
        public HttpResponseMessage RefreshItemDataSerial([FromBody] BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var conn = Connection;
            BusinessItem fbi = bItems.BusinessItems[0];
            BusinessItem tbi = bItems.BusinessItems[1];

            tbi["SerialNumber"] = string.Empty;

            response.Content = new ObjectContent<BusinessItem>(tbi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
        #endregion

    }
}
