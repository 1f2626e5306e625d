/*
 * Serves two paged lists of manufacturing orders over Web API: open orders, and orders with an
 * open pick list. Both actions follow one path: read the TransactionWMS entry from the posted
 * item, get query text for their query type from the custom query manager, run it on the
 * controller's connection, and return the rows as JSON with an X-Pagination header built from the
 * totals.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Configuration;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using NLog;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public class ManufacturingOrdersController : BaseController
    {
        #region #Log field
        static Logger _log = LogManager.GetLogger("CylaLia WMS Server");
        #endregion

        /// <summary>
        /// Bound to both GET and PUT; the BusinessItem argument carries the filter values and user
        /// fields passed to the query builder.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/ManufacturingOrders/GetOpenMorList", Name = "OpenMorList")]
        public HttpResponseMessage GetOpenMorList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var ret = new HttpResponseMessage();

            var connection = Connection;
            // The cast requires the item's TransactionWMS entry to hold a TransactionWMS value.
            TransactionWMS typ = (TransactionWMS)value["TransactionWMS"];
            var queryString = Base.CustomQuery.CustomQueryManager.Manager.GetQuery(
                  connection
                , Request
                , typ
                , CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.GET_ManufactoringOrdersOpen
                , value
                , null
                , null
                , value.UserFields
                , false
            );

            int totalPages = 0, totalCount = 0;
            // Page is zero-based, so the offset is page times pageSize: page 2 with pageSize 10
            // skips 20 rows. The total count and total pages come back through the out parameters.
            var bis = connection.ExecuteList(queryString, out totalPages, out totalCount, page * pageSize, pageSize);
            // The route name given here matches the Name in this action's Route attribute.
            ret.Headers.Add(@"X-Pagination", ResponseTools.GetPaginationHeaderString(Request, @"OpenMorList", page, pageSize, totalCount, totalPages));
            // The JSON formatter is set explicitly rather than chosen from the request's Accept
            // header.
            ret.Content = new ObjectContent(typeof(Model.BusinessItem.SimpleBusinessItem[]), bis.ToArray(), new JsonMediaTypeFormatter());
            return ret;
        }

        [HttpGet]
        [HttpPut]
        [Route("api/ManufacturingOrders/GetOpenMorPickOrderList", Name = "OpenMorPickOrderList")]
        public HttpResponseMessage GetOpenMorPickOrderList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var ret = new HttpResponseMessage();

            var connection = Connection;
            TransactionWMS typ = (TransactionWMS)value["TransactionWMS"];
            // Same flow as GetOpenMorList; only the query type and the route name differ.
            var queryString = Base.CustomQuery.CustomQueryManager.Manager.GetQuery(
                  connection
                , Request
                , typ
                , CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.GET_ManufactoringOrders_WithOpenPickList
                , value
                , null
                , null
                , value.UserFields
                , false
            );

            int totalPages = 0, totalCount = 0;
            var bis = connection.ExecuteList(queryString, out totalPages, out totalCount, page * pageSize, pageSize);
            ret.Headers.Add(@"X-Pagination", ResponseTools.GetPaginationHeaderString(Request, @"OpenMorPickOrderList", page, pageSize, totalCount, totalPages));
            ret.Content = new ObjectContent(typeof(Model.BusinessItem.SimpleBusinessItem[]), bis.ToArray(), new JsonMediaTypeFormatter());
            return ret;
        }
    }
}
