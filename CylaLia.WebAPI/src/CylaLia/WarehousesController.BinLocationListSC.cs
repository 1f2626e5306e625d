/*
 * Serves two paged bin-location lists for a warehouse. Each action picks a parent and a main
 * business item from the posted list and reads the parent's TransactionWMS value. It then asks
 * CustomQueryManager for a plain-SQL query built for that transaction and those items, runs it
 * through Connection.ExecuteList for one page, and returns the rows as JSON with an X-Pagination
 * header. The two actions share this path step for step. The WithNone variant defaults to 100 rows
 * per page instead of 10 and puts an extra placeholder row at the front of the result.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.Documents;

namespace CylaLia
{
    [TimeActionFilter]
    public partial class WarehousesController : BaseController
    {
        /// <summary>
        /// Funkcja pobiera dostępne pojemnością magazynu
        /// </summary> 
        [System.Web.Http.HttpGet, System.Web.Http.HttpPut, System.Web.Http.Route("api/warehouses/GetBinLocationListForWarehouseSC", Name = "BinLocationListForWarehouseSC")]
        public HttpResponseMessage GetBinLocationListForWarehouseSC(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var response = new HttpResponseMessage();

            var connection = Connection;

            var parent = default(WebAPI.Model.BusinessItem.BusinessItem);
            var mainBusinessItem = default(WebAPI.Model.BusinessItem.BusinessItem);

            // Items are picked by position. With three or more items the parent is the first and
            // the main item the third, so the second is not used here. With two items the second
            // is the main item. With one, only a parent is set and mainBusinessItem stays null.
            if (objects.BusinessItems.Count() >= 3)
            {
                parent = objects.BusinessItems[0];
                mainBusinessItem = objects.BusinessItems[2];
            }
            else if (objects.BusinessItems.Count() == 2)
            {
                parent = objects.BusinessItems[0];
                mainBusinessItem = objects.BusinessItems[1];
            }
            else
                parent = objects.BusinessItems[0];

            // The value is converted through dynamic, so the cast to TransactionWMS is resolved at
            // run time from whatever the parent holds under that key.
            var transaction = (TransactionWMS)(dynamic)parent["TransactionWMS"];

            // For a warehouse transfer draft the main item is always the last in the list,
            // overriding the choice above: with four items it becomes the fourth, and with one
            // item it is the parent itself.
            if (transaction == TransactionWMS.WarehouseTransferDraft && objects.BusinessItems.Count() > 0)
                mainBusinessItem = objects.BusinessItems[objects.BusinessItems.Count() - 1];

            // When there is no main item, null is passed in place of its user fields.
            var query = CustomQueryManager.Manager.GetQuery(connection, Request, transaction, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.PlainSql, parent, mainBusinessItem, null, mainBusinessItem != null ? mainBusinessItem.UserFields : null, false);

            var totalPages = 0;
            var totalRows = 0;
            // Rows are skipped by page times pageSize, so page is zero-based: page 2 with pageSize
            // 10 skips 20 rows and takes at most 10. The call fills in totalRows and totalPages.
            var content = Connection.ExecuteList(query, ref totalRows, ref totalPages, page * pageSize, pageSize);
            // The route name passed here is the Name given in this action's Route attribute.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "BinLocationListForWarehouseSC", page, pageSize, totalPages, totalRows));
            // A fresh JsonMediaTypeFormatter is used, so the body is JSON whatever the request's
            // Accept header asks for.
            response.Content = new ObjectContent(typeof(WebAPI.Model.BusinessItem.SimpleBusinessItem[]), content.ToArray(), new JsonMediaTypeFormatter());

            return response;
        }
        /// <summary>
        /// Funkcja pobiera dostępne pojemnością magazynu
        /// </summary> 
        [System.Web.Http.HttpGet, System.Web.Http.HttpPut, System.Web.Http.Route("api/warehouses/GetBinLocationListForWarehouseSCWithNone", Name = "BinLocationListForWarehouseSCWithNone")]
        public HttpResponseMessage GetBinLocationListForWarehouseSCWithNone(BusinessItemPlaceholder objects, int page = 0, int pageSize = 100)
        {
            var response = new HttpResponseMessage();

            var connection = Connection;

            var parent = default(WebAPI.Model.BusinessItem.BusinessItem);
            var mainBusinessItem = default(WebAPI.Model.BusinessItem.BusinessItem);

            if (objects.BusinessItems.Count() >= 3)
            {
                parent = objects.BusinessItems[0];
                mainBusinessItem = objects.BusinessItems[2];
            }
            else if (objects.BusinessItems.Count() == 2)
            {
                parent = objects.BusinessItems[0];
                mainBusinessItem = objects.BusinessItems[1];
            }
            else
                parent = objects.BusinessItems[0];

            var transaction = (TransactionWMS)(dynamic)parent["TransactionWMS"];

            if (transaction == TransactionWMS.WarehouseTransferDraft && objects.BusinessItems.Count() > 0)
                mainBusinessItem = objects.BusinessItems[objects.BusinessItems.Count() - 1];

            var query = CustomQueryManager.Manager.GetQuery(connection, Request, transaction, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.PlainSql, parent, mainBusinessItem, null, mainBusinessItem != null ? mainBusinessItem.UserFields : null, false);
            var totalPages = 0;
            var totalRows = 0;
            var content = Connection.ExecuteList(query, ref totalRows, ref totalPages, page * pageSize, pageSize);

            // The placeholder row carries bin entry 0, an empty bin code, zero quantities and
            // WMSLineNum -1.
            var noneBin = new WebAPI.Model.BusinessItem.SimpleBusinessItem();
            noneBin.Header["AbsEntry"] = 0;
            noneBin.Header["BinCode"] = string.Empty;
            noneBin.Header["OnHandQty"] = 0;
            noneBin.Header["DftBinItem"] = 0;
            noneBin.Header["DftBinWhs"] = 0;
            noneBin.Header["Field1"] = string.Empty;
            noneBin.Header["Field2"] = string.Empty;
            noneBin.Header["WMSLineNum"] = -1;
            // The row is inserted at index 0 on every page, not only the first, so a page holds up
            // to pageSize plus one rows, for example 101 with the default page size.
            content.Insert(0, noneBin);
            // The row count passed to the header is one higher than the count the query returned,
            // to account for the added entry. This still uses the plain variant's route name for
            // the page links.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "BinLocationListForWarehouseSC", page, pageSize, totalPages, ++totalRows));
            response.Content = new ObjectContent(typeof(WebAPI.Model.BusinessItem.SimpleBusinessItem[]), content.ToArray(), new JsonMediaTypeFormatter());

            return response;
        }
    }
}
