/*
 * Serves a paged list of draft documents over GET or PUT. It reads the transaction type from the
 * posted item, builds the configured draft-list query, refreshes the semaphore for that object
 * type, runs the query with paging, and returns the rows as JSON with an X-Pagination header.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using System.Net.Http.Formatting;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.CustomQuery;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.DocumentsTools.Common;

using SemaphorTools = CylaLia.Base.Tools.SemaphorTools;
using CylaLia.Base.HttpTools;

namespace CylaLia.WebAPI.Controllers
{
    [Model.TimeActionFilter.TimeActionFilter]
    [SemaphorFilterActions]
    public partial class DraftsController : CylaLia.Base.BaseController
    {

        [HttpGet]
        [HttpPut]
        [Route("api/Drafts/GetDraftList", Name = "DraftLit")]
        public HttpResponseMessage GetDraftList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var response = new HttpResponseMessage();

            var connection = Request.GetWMSConnection(true);
            // The item must carry a TransactionWMS entry of this type, or the cast throws.
            var sapObject = (CylaLia.Tools.Documents.TransactionWMS)value["TransactionWMS"];
            // Set before the query is built, so the query builder receives the document type in
            // value.
            value["BaseDocumentType"] = Manager.GetSAPObjectType(sapObject);

            string query=CustomQueryManager.Manager.GetQuery(connection, Request, sapObject, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.DraftList, value,userFields: value.UserFields);
            SemaphorTools.Manager.RefreshSemaphor(connection, Manager.GetSAPObjectType(sapObject));
            int RecordsTotal = 0, RecordsFiltered = 0;
            // Rows skipped are page * pageSize; page 2 with pageSize 10 skips 20 and returns up to
            // 10.
            var result = base.Connection.ExecuteList(query, out RecordsTotal, out RecordsFiltered, page * pageSize, pageSize);
            // "DraftLit" matches the route Name above; the header builder is given it with the
            // page values and both counts.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "DraftLit", page, pageSize, RecordsFiltered, RecordsTotal));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), result.ToArray(), new JsonMediaTypeFormatter());

            return response;
        }
    }
}
