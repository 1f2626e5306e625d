/*
 * Serves project data to clients. One action pages through the project list produced by the
 * configured custom query. The other checks a scanned code against that same query and stores it
 * on the business item. Both first swap the posted business item for the one the cache service
 * returns, then read its TransactionWMS entry, which the query manager needs.
 */
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class ProjectsController : BaseController
    {

        /// <summary>
        /// Answers both GET and PUT on the same route; page is zero-based and pageSize is the row
        /// count per page.
        /// </summary>
        [HttpPut]
        [HttpGet]
        [Route("api/projects/active", Name = "ActiveProjects")]
        public HttpResponseMessage ActiveProjects(BusinessItem value, int page = 0, int pageSize = 10)
        {

            HttpResponseMessage response = new HttpResponseMessage();

            var con = Connection;
            var businessOnjectsCache = RootWorkItem.Services.Get<IBOCacheService>();
            // The cached copy, not the posted object, supplies the transaction and user fields
            // used below.
            value = businessOnjectsCache.GetCachedBO(value);

            TransactionWMS transaction = (TransactionWMS)value["TransactionWMS"];

            var qry = CustomQueryManager.Manager.GetQuery(con, Request, transaction, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.ProjectSetting, value, null, null, value.UserFields);

            int rowCount;
            int pageCount;

            // The skip offset is page times pageSize, so page 2 with size 10 starts at row 20; the
            // out values feed the pagination header.
            List<SimpleBusinessItem> result = Connection.ExecuteList(qry, out rowCount, out pageCount, page * pageSize, pageSize);


            var paginationHeaderInfo = ResponseTools.GetPaginationHeaderString(Request, "ActiveProjects", page, pageSize, pageCount, rowCount);
            response.Headers.Add("X-Pagination", paginationHeaderInfo);

            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), result.ToArray(), new JsonMediaTypeFormatter());
            return response;
        }
        [Route("api/projects/scanner/SelectProject")]
        [HttpPut]
        public HttpResponseMessage ScannerSelectProject(ScannerPlaceholder scannerData)
        {

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var con = Connection;
            var currentBusinessItem = scannerData.BusinessItem;

            var businessOnjectsCache = RootWorkItem.Services.Get<IBOCacheService>();
            currentBusinessItem = businessOnjectsCache.GetCachedBO(currentBusinessItem);

            TransactionWMS transaction = (TransactionWMS)currentBusinessItem["TransactionWMS"];

            var decoder = Decoder;
            // The decoded RawData, not the raw scanner input, is what gets validated and stored.
            decoder.Parse(scannerData.ScannerData.RawData);
            var projectValue = decoder.RawData;

            // A code the project query rejects ends the call with a translated error response and
            // leaves PrjCode untouched.
            if (!CustomQueryManager.Manager.ValidScannerValue(projectValue, con, Request, transaction, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.ProjectSetting, currentBusinessItem, null, null, null))
                return ResponseTools.GetErrorResponse(Translator.Translate("Incorrect Project Code"));

            currentBusinessItem["PrjCode"] = projectValue;

            response.Content = new ObjectContent<BusinessItem>(currentBusinessItem, new JsonMediaTypeFormatter());
            return response;
        }

    }

}
