/*
 * Serves paged lists of warehouses and bin locations over HTTP GET or PUT. Each action reads a
 * TransactionWMS value from the request business item, or from the main item of a placeholder that
 * holds several. It asks CustomQueryManager for the query of one QueryTypeEnum and runs it with
 * base.Connection.ExecuteList, passing page * pageSize and pageSize. It returns the rows as a JSON
 * array of SimpleBusinessItem with an X-Pagination header built from the action's route name. Some
 * actions first swap the request item for its IBOCacheService copy, and some write an
 * ItemCodeCondition SQL fragment into the item, which must happen before GetQuery builds the
 * query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Core2.DI.Database;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using Newtonsoft.Json.Linq;
using OpenNETCF.IoC;

namespace CylaLia
{
    [TimeActionFilter]

    public partial class WarehousesController : CylaLia.Base.BaseController
    {

        public WarehousesController()
        {

        }

        /// <summary>
        /// Returns one page of the general warehouse list. Paging is zero-based: page 2 with
        /// pageSize 10 passes 20 and 10 to ExecuteList, and totalRows and totalPages come back
        /// through out parameters for the header.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/Warehouses", Name = "WhsList")]
        public HttpResponseMessage GetWarehouses(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            // The transaction type chooses which configured query GetQuery returns, so the same
            // route can yield different lists for different transactions.
            TransactionWMS tranType = (TransactionWMS)value["TransactionWMS"];

            // The item's UserFields are handed over as custom query parameters, together with the
            // item itself.
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.List, value, CustomQueryCustomParametersContainer: value.UserFields);
            int totalRows, totalPages;
            List<SimpleBusinessItem> results = base.Connection.ExecuteList(query, out totalRows, out totalPages, page * pageSize, pageSize);
            // The route name given here must match the Name in the Route attribute above, because
            // ResponseTools uses it with the request to build the pagination header.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "WhsList", page, pageSize, totalPages, totalRows));
            // Serializing with an explicit JsonMediaTypeFormatter makes the body JSON whatever
            // formatter the request would otherwise negotiate.
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists warehouses for one item code, using the InWarehouseItem query, which takes an
        /// ItemCodeCondition placeholder.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/Warehouses/Item", Name = "WhsListForItem")]
        public HttpResponseMessage GetWarehousesForItem(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            TransactionWMS tranType = (TransactionWMS)value["TransactionWMS"];
            var itemCode = value.GetValue<string>("ItemCode");

            // A license plate, or a code that matches no item, leaves the fragment empty, so the
            // query is not narrowed by item at all. A known item adds an equality test on
            // T3."ItemCode", which only fits configured queries that define the alias T3.
            if (connection.IsLicensePlate(itemCode) || !connection.ItemExists(itemCode))
                value["ItemCodeCondition"] = "";
            else
                value["ItemCodeCondition"] = $@"AND T3.""ItemCode"" = {itemCode.ParseParameter()}";


            // ItemCodeCondition has to be set on value before this call, since the query is built
            // from the item's current properties.
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.InWarehouseItem, value, CustomQueryCustomParametersContainer: value.UserFields);

            List<SimpleBusinessItem> results;
            results = base.Connection.ExecuteList(query, out int totalRows, out int totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "WhsListForItem", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists warehouses for several items, taken from the rows of the first child collection of
        /// the cached request item.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/Warehouses/Items", Name = "WhsListForItems")]
        public HttpResponseMessage GetWarehousesForItems(BusinessItem value, int page = 0,
            int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            // The request item is replaced by the object GetCachedBO returns, so the transaction
            // type and child rows below are read from that object and not from the posted one.
            var cacheService = RootWorkItem.Services.Get<IBOCacheService>();
            value = cacheService.GetCachedBO(value);

            TransactionWMS tranType = (TransactionWMS)value["TransactionWMS"];
            List<string> rows = new List<string>();

            // Set when any scanned row has UoM "STU", which removes the item filter for the whole
            // request.
            bool notRequireItemBatches = false;

            // Rows are scanned in order. Item codes are collected until the first row whose UoM
            // matches "STU" by EqualsICIC, where the loop stops. For rows A (EA), B (STU), C, code
            // A is collected, B sets the flag, and the collected codes are then discarded.
            foreach (SubBusinessItemContainer childRow in value.Childs[0].Properties)
                if (childRow.GetValue<string>("UoM").EqualsICIC("STU"))
                {
                    notRequireItemBatches = true;
                    break;
                }
                else
                {
                    rows.Add(childRow.GetValue<string>("ItemCode").ParseParameter());
                }

            if (notRequireItemBatches)
                value["ItemCodeCondition"] = "";
            else
            {
                // Each code was passed through ParseParameter when it was collected. Two codes A
                // and B join to "A, B" and yield the fragment AND T3."ItemCode" IN (A, B).
                string conditionList = string.Join(", ", rows.ToArray());
                value["ItemCodeCondition"] = $@"AND T3.""ItemCode"" IN ({conditionList})";
            }
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.InWarehouseItem, value, CustomQueryCustomParametersContainer: value.UserFields);
            List<SimpleBusinessItem> results = base.Connection.ExecuteList(query, out int totalRows, out int totalPages, page * pageSize, pageSize);

            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "WhsListForItems", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists warehouses with quantities. It takes a placeholder whose first business item is
        /// the main item and, when there are exactly two, whose second is the underlying item.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/Warehouses/GetWarehousesForItemWithQty", Name = "GetWarehousesForItemWithQty")]
        public HttpResponseMessage GetWarehousesForItemWithQty(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            TransactionWMS tranType;
            BusinessItem mainBI = null;
            BusinessItem underlyingBI = null;
            // A count of exactly two gives an underlying item. Any other count uses only the
            // first, so at least one item is required, and the underlying item and its custom
            // parameters stay null.
            if (objects.BusinessItems.Count() == 2)
            {
                mainBI = objects.BusinessItems[0];
                underlyingBI = objects.BusinessItems[1];
            }
            else
                mainBI = objects.BusinessItems[0];

            // Unlike several other actions, this one takes the transaction type from the posted
            // main item, without a cache lookup.
            tranType = (TransactionWMS)mainBI["TransactionWMS"];


            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.InWarehouseItemWithQty, mainBI, underlyingBI, CustomQueryCustomParametersContainer: underlyingBI?.UserFields);

            List<SimpleBusinessItem> results;
            results = base.Connection.ExecuteList(query, out int totalRows, out int totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "GetWarehousesForItemWithQty", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Same flow as GetWarehouses, but it runs the SUWarehouseList query and names the
        /// SUWhsList route in the header.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/SUWarehouses", Name = "SUWhsList")]
        public HttpResponseMessage GetSUWarehouses(BusinessItem value, int page = 0,
            int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            TransactionWMS tranType = (TransactionWMS)value["TransactionWMS"];

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.SUWarehouseList, value, CustomQueryCustomParametersContainer: value.UserFields);
            List<SimpleBusinessItem> results = base.Connection.ExecuteList(query, out int totalRows, out int totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "SUWhsList", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists warehouses for the GRPOSUWizardWarehouses query. A missing or None transaction
        /// type falls back to a fixed default.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/GRPOSUWizardWarehouses", Name = "GRPOSUWizardWarehouses")]
        public HttpResponseMessage GRPOSUWizardWarehouses(BusinessItem value, int page = 0,
            int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            TransactionWMS tranType = (TransactionWMS)value["TransactionWMS"];
            // With None the query would be looked up under no transaction, so
            // InventoryIncomingExternal is used in its place. Any other value is kept as sent.
            if (tranType == TransactionWMS.None)
                tranType = TransactionWMS.InventoryIncomingExternal;

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.GRPOSUWizardWarehouses, value, CustomQueryCustomParametersContainer: value.UserFields);
            List<SimpleBusinessItem> results = base.Connection.ExecuteList(query, out int totalRows, out int totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "GRPOSUWizardWarehouses", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists bin locations for a target warehouse, starting from the cached copy of the request
        /// item.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/warehouses/GetBinLocationListForToWarehouse", Name = "BinLocationListForToWarehouse")]
        public HttpResponseMessage GetBinLocationListForToWarehouse(BusinessItem value, int page = 0,
            int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            // The connection given to GetQuery comes from the request with skipForceSLDConnect
            // set, while ExecuteList below still runs on base.Connection.
            var connection = this.Request.GetWMSConnection(skipForceSLDConnect: true);

            var cacheService = RootWorkItem.Services.Get<IBOCacheService>();
            value = cacheService.GetCachedBO(value);

            TransactionWMS tranType = (TransactionWMS)value["TransactionWMS"];

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.BinLocationForToWarehouse, value, CustomQueryCustomParametersContainer: value.UserFields);
            List<SimpleBusinessItem> results;
            int totalRows;
            int totalPages = 0;
            results = base.Connection.ExecuteList(query, out totalRows, out totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "BinLocationListForToWarehouse", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Same shape as GetBinLocationListForToWarehouse, but with the
        /// SUBinLocationsForToWarehouse query and without a cache lookup, so the posted item is
        /// used as it is.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/warehouses/SUBinLocationListForToWarehouse", Name = "SUBinLocationListForToWarehouse")]
        public HttpResponseMessage SUBinLocationListForToWarehouse(BusinessItem value, int page = 0,
            int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Request.GetWMSConnection(skipForceSLDConnect: true);

            TransactionWMS tranType = (TransactionWMS)value["TransactionWMS"];

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.SUBinLocationsForToWarehouse, value, CustomQueryCustomParametersContainer: value.UserFields);
            List<SimpleBusinessItem> results;
            int totalRows;
            int totalPages = 0;
            results = base.Connection.ExecuteList(query, out totalRows, out totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "SUBinLocationListForToWarehouse", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists bin locations for the GRPO SU wizard. The transaction is fixed to
        /// InventoryIncomingExternal whatever the request holds.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/warehouses/GRPOSUWizardBinLocationListForWarehouse", Name = "GRPOSUWizardBinLocationListForWarehouse")]
        public HttpResponseMessage GRPOSUWizardBinLocationListForWarehouse(BusinessItemPlaceholder objects, int page = 0,
            int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Request.GetWMSConnection(skipForceSLDConnect: true);

            BusinessItem mainBI = null;
            BusinessItem underlyingBI = null;

            // The first placeholder item is the main item and is replaced by its cached copy right
            // after.
            mainBI = objects.BusinessItems[0];

            var cacheService = RootWorkItem.Services.Get<IBOCacheService>();
            mainBI = cacheService.GetCachedBO(mainBI);

            // The underlying item is the last element in the list. With a single item that is the
            // same posted object as the first, not the cached main item.
            underlyingBI = objects.BusinessItems.LastOrDefault();

            TransactionWMS tranType = TransactionWMS.InventoryIncomingExternal;

            // Custom parameters are read from underlyingBI without a null check, which relies on
            // the placeholder holding at least one item, as the index above already requires.
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.GRPOSUWizardBinLocationForWarehouse, mainBI, underlyingBI, CustomQueryCustomParametersContainer: underlyingBI.UserFields);
            List<SimpleBusinessItem> results;
            int totalRows;
            int totalPages;
            results = base.Connection.ExecuteList(query, out totalRows, out totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "GRPOSUWizardBinLocationListForWarehouse", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists bin locations for a warehouse. It picks the main and underlying items from the
        /// placeholder by how many items it holds.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/warehouses/GetBinLocationListForWarehouse", Name = "BinLocationListForWarehouse")]
        public HttpResponseMessage GetBinLocationListForWarehouse(BusinessItemPlaceholder objects, int page = 0,
            int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            BusinessItem mainBI = null;
            BusinessItem underlyingBI = null;
            // With three or more items, index 2 is the underlying item and index 1 is not used by
            // this action. With exactly two, index 1 is used, and with one there is no underlying
            // item.
            if (objects.BusinessItems.Count() >= 3)
            {
                mainBI = objects.BusinessItems[0];
                underlyingBI = objects.BusinessItems[2];
            }
            else if (objects.BusinessItems.Count() == 2)
            {
                mainBI = objects.BusinessItems[0];
                underlyingBI = objects.BusinessItems[1];
            }
            else
                mainBI = objects.BusinessItems[0];

            var cacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // Only the main item is swapped for its cached copy, after the selection above, so the
            // underlying item stays as it was posted.
            mainBI = cacheService.GetCachedBO(mainBI);

            // The transaction type is read from the cached main item, so the cache decides which
            // configured query applies.
            TransactionWMS tranType = (TransactionWMS)mainBI["TransactionWMS"];

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, tranType, QueryTypeEnum.BinLocationForWarehouse, mainBI, underlyingBI, CustomQueryCustomParametersContainer: underlyingBI?.UserFields);
            List<SimpleBusinessItem> results;
            int totalRows;
            int totalPages;
            results = base.Connection.ExecuteList(query, out totalRows, out totalPages, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "BinLocationListForWarehouse", page, pageSize, totalPages, totalRows));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), results.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
