/*
 * Serves the stock-counting endpoints for storage units (SUs). Each action reads its fields from
 * the BusinessItem body and resolves an InventoryCountingSerivice for the counting document code
 * through InventoryCountingServiceManager. It then either queries that service for SU content,
 * single-item info, serials or batches, or executes an AddNonManagedItemAction on it. Read results
 * go back as JSON arrays of SimpleBusinessItem, with a pagination header built by ResponseTools.
 * Only the SU content action pages its list; the other read actions send the whole list with a
 * fixed or count-based header.
 */
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Http;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController : CylaLia.Base.BaseController
    {

        /// <summary>
        /// Returns one page of an SU's content. The document code comes from the route, the SU code
        /// and transaction from the body, and the filters from the request's query values.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/stockcountingwms/sudetails/{Code}", Name = "stockcountwmssudetails")]
        public HttpResponseMessage StockCountingSUDetails(BusinessItem bi, string Code, int pageSize = 10, int page = 0)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            WMSConnection connection = Connection;
            TransactionWMS trans = (TransactionWMS)bi["TransactionWMS"];
            // Batches are unrestricted unless the connection reports that batch allocation from
            // the pick-order query applies to this transaction. The negated result is passed to
            // GetSUContent as allBatches.
            bool allBatches = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(trans);
            bool hideInWhsQtyInfo = CustomConfiguration.ReadBoolValue("StockCountingHideInWhsQtyInfo");
            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
            string suCode = bi["SUCode"];
            Dictionary<string, string> filters = RequestTools.GetFilterValues(Request);
            List<SimpleBusinessItem> list = service.GetSUContent(suCode, Translator, hideInWhsQtyInfo, allBatches, filters);
            // A null list returns the bare response, with no content and no pagination header. An
            // empty list instead yields zero pages and an empty array.
            if (list == null)
                return msg;

            int totalPages = 0;
            int totalItems = 0;
            totalItems = list.Count();
            // Page count rounds up: 23 items at a page size of 10 gives 3 pages. Only the requested
            // page of the list is serialised below.
            totalPages = (int)Math.Ceiling((double)totalItems / pageSize);

            // Page numbers are zero-based here, matching the Skip(page * pageSize) below.
            Dictionary<string, object> prevParams = ResponseTools.GetPrevParams(page, pageSize);
            Dictionary<string, object> nextParams = ResponseTools.GetNextParams(page, pageSize, totalPages);
            ResponseTools.AddPaginationHeader(msg, ResponseTools.GetPaginationHeaderString(Request, "stockcountwmssudetails", prevParams, nextParams, totalPages, totalItems));

            // For 23 items at size 10, page 2 skips 20 and returns the last 3. A page past the end
            // returns an empty array.
            msg.Content = new ObjectContent<SimpleBusinessItem[]>(list.Skip(page * pageSize).Take(pageSize).ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }

        /// <summary>
        /// Returns the service's info for one item inside an SU. pageSize and pageNum are not read,
        /// and the header always carries the fixed values 0, 1, 1, 1.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/stockcountingwms/NonManagedListSU", Name = "StockCountingWMSNonManagedSU")]
        public HttpResponseMessage StockCountingNonManagedListForSU(BusinessItem bi, int pageSize = 10, int pageNum = 0)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            string documentCode = bi["Code"];
            string suCode = bi["SUCode"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = bi["BinAbsEntry"];
            // A bin entry of zero or less becomes an empty string, meaning no bin; a positive
            // entry is passed as its decimal text, so 12 becomes "12".
            string f = binAbsEntry <= 0 ? String.Empty : binAbsEntry.ToString();
            WMSConnection connection = Connection;
            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(documentCode, connection);
            List<SimpleBusinessItem> list = service.GetSingleItemInfoSU(suCode, itemCode, whsCode, f, Translator);
            ResponseTools.AddPaginationHeader(msg, ResponseTools.GetPaginationHeaderString(Request, "StockCountingWMSNonManagedSU", 0, 1, 1, 1));
            msg.Content = new ObjectContent<SimpleBusinessItem[]>(list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }

        /// <summary>
        /// Adds a counted quantity of an item to an SU as a non-managed item within the counting
        /// document given by the route.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/{Code}/setqtynonsu", Name = "setqtynonsuwms")]
        public HttpResponseMessage SetQtyNonItemSU(BusinessItem bi, string Code)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            WMSConnection connection = Connection;
            string suCode = bi["SUCode"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = bi["BinAbsEntry"];
            // Here a missing bin maps to null, while the read actions pass an empty string.
            string f = binAbsEntry <= 0 ? null : binAbsEntry.ToString();
            decimal qty = (decimal)bi["Quantity"];
            decimal qtyBeforeEdit = (decimal)bi["QtyBeforeEdit"];
            string type = bi["Type"];
            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
            TransactionWMS trans = bi.GetTransactionWMS();
            bool isCatchWeightItem = connection.IsCatchWeightItem(itemCode);
            bool isSalesTarnsaction = trans == TransactionWMS.OutgoingShipmentDocuments;
            // Catch weight items are refused only for the outgoing shipment documents transaction.
            // This check runs before any quantity handling.
            if (isCatchWeightItem && isSalesTarnsaction)
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));
            // Type is compared case-insensitively. For EDIT, only the difference from the earlier
            // quantity is added: Quantity 7 with QtyBeforeEdit 5 gives 2. Any other type uses
            // Quantity as sent.
            if (type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
            {
                qty -= qtyBeforeEdit;
            }
            // Only an exact zero is rejected, for example an edit from 5 to 5. A negative result,
            // such as an edit from 5 to 3 giving -2, goes on to the action.
            if (qty == decimal.Zero)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quanity must be greater than zero"));
            AddNonManagedItemAction action = new AddNonManagedItemAction(itemCode, whsCode
                                                        , f
                                                        , suCode, qty, Code, connection.Token, connection.IsHana);

            // The action runs with the connection token. The response then echoes the request
            // BusinessItem, not the adjusted quantity.
            service.Execute(action, connection.Token);

            msg.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }

        /// <summary>
        /// Lists the serial numbers of an item in an SU. pageSize and pageNum are not read, and the
        /// whole list is returned as one page.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/stockcountingwms/serialslistSU", Name = "StockCountingWMSSerialsSU")]
        public HttpResponseMessage StockCountingSerialListForSU(BusinessItem bi, int pageSize = 10, int pageNum = 0)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            string documentCode = bi["Code"];
            string suCode = bi["SUCode"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = bi["BinAbsEntry"];
            string binCode = binAbsEntry <= 0 ? String.Empty : binAbsEntry.ToString();
            WMSConnection connection = Connection;
            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(documentCode, connection);
            List<SimpleBusinessItem> list = service.GetItemSerialsSU(suCode, itemCode, whsCode, binCode);
            int totalItems = 0;
            // The count falls back to zero on a null list, and the body below is then an empty
            // array.
            if (list != null)
                totalItems = list.Count();
            // The header reports page 0, a page size equal to the item count, one page, and the
            // item count.
            ResponseTools.AddPaginationHeader(msg, ResponseTools.GetPaginationHeaderString(Request, "StockCountingWMSSerialsSU", 0, totalItems, 1, totalItems));
            msg.Content = new ObjectContent<SimpleBusinessItem[]>((list ?? new List<SimpleBusinessItem>()).ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }

        /// <summary>
        /// Lists the batches of an item in an SU. It works like the serials action: the same bin
        /// mapping, the same null handling and one unpaged result.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/stockcountingwms/batcheslistSU", Name = "StockCountingWMSBatchesSU")]
        public HttpResponseMessage StockCountingBatchesForSU(BusinessItem bi, int pageSize = 10, int pageNum = 0)
        {
            HttpResponseMessage msg = new HttpResponseMessage();
            string documnetCode = bi["Code"];
            string suCode = bi["SUCode"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntry = bi["BinAbsEntry"];
            string binCode = binAbsEntry <= 0 ? String.Empty : binAbsEntry.ToString();
            WMSConnection connection = Connection;
            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(documnetCode, connection);
            List<SimpleBusinessItem> list = service.GetItemBatchesSU(suCode, itemCode, whsCode, binCode);
            int totalItems = 0;
            if (list != null)
                totalItems = list.Count();
            // The same single-page header as the serials action, with page size and total both
            // equal to the batch count.
            ResponseTools.AddPaginationHeader(msg, ResponseTools.GetPaginationHeaderString(Request, "StockCountingWMSBatchesSU", 0, totalItems, 1, totalItems));
            msg.Content = new ObjectContent<SimpleBusinessItem[]>((list ?? new List<SimpleBusinessItem>()).ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return msg;
        }
    }
}
