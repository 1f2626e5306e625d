/*
 * Returns one page of inventory-transfer pick lists as JSON. The posted business item and its
 * TransactionWMS entry build a custom query, which runs for the requested page. Before the rows
 * are sent, the Status and BaseObject columns named by the first row are swapped for translated
 * text in every row. Paging totals go into an X-Pagination header. XML serializers and loggers are
 * also declared here as static class-level fields.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;

using CylaLia.Tools.CustomQuery.Configuration;
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Claims;
using System.Web;
using System.Web.Http;
using System.Xml.Serialization;

using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Session;
using CylaLia.Connection;

using CylaLia.WebAPI.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Tools.Translations;

using System.Dynamic;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
	[SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpGet, HttpPut]
        [Route("api/inventorytransfers/GetPickLists", Name = "inventorytransfersGetPickLists")]
        public HttpResponseMessage GetPickLists(Model.BusinessItem.BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage requestResult = new HttpResponseMessage();
            var connection = this.Connection;
            // A direct cast: an entry of another type throws here, while a null entry is passed on
            // to the query as null.
            TransactionWMS transactionWMS = (TransactionWMS)value["TransactionWMS"];
            var q = CylaLia.Base.CustomQuery.CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, QueryTypeEnum.TransactionGetPickLists, value, null, null, ((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)value).UserFields, false);
            int totalCount = 0; int totalPageCount = 0;
            // The page index is zero-based and turns into a row offset, so page 2 with pageSize 10
            // skips 20 rows; totalCount and totalPageCount are filled in by reference.
            var colection = this.Connection.ExecuteList(q, ref totalCount, ref totalPageCount, page * pageSize, pageSize);
            IEnumerable<string> translateStatusList = ControllerTools.ListFieldsNameToTranslate(colection, "Status");
            IEnumerable<string> translateBaseObjectList = ControllerTools.ListFieldsNameToTranslate(colection, "BaseObject");
            if (colection.Any())
            {
                CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem firstelment = colection.FirstOrDefault();
                // The value stored under "Status" in the first row is used as the name of the
                // column to translate, so every row is handled by what that first row says.
                string statusColumnToTranslate = firstelment.Header["Status"];
                string baseObjectColumnToTranslate = firstelment.Header["BaseObject"];
                bool translateStatus = false;
                bool translateBaseObject = false;
                // Translation is turned on only if that name is non-empty and a header entry with
                // that name exists, compared with EqualsICIC.
                if (!string.IsNullOrEmpty(statusColumnToTranslate) && firstelment.Header.FirstOrDefault(x => x.Name.EqualsICIC(statusColumnToTranslate)) != null)
                    translateStatus = true;
                if (!string.IsNullOrEmpty(baseObjectColumnToTranslate) && firstelment.Header.FirstOrDefault(x => x.Name.EqualsICIC(baseObjectColumnToTranslate)) != null)
                    translateBaseObject = true;
                if (translateStatus || translateBaseObject)
                {
                    // Each row gets the translated value written back into the same column.
                    colection.ForEach(itm =>
                   {
                       if (translateStatus)
                       {
                           itm.Header[statusColumnToTranslate] = ControllerTools.TranslateStatusPickList(itm.Header[statusColumnToTranslate], Translator);
                           var item = itm.Header.FirstOrDefault(x => x.Name.EqualsICIC(statusColumnToTranslate));
                           // The column's data type is set to Text after its value has been
                           // replaced by the translated string.
                           item.DataType = PropertyDataType.Text;
                       }
                       if (translateBaseObject)
                       {
                           itm.Header[baseObjectColumnToTranslate] = ControllerTools.TranslateBaseDocumentPickList(itm.Header[baseObjectColumnToTranslate], Translator);
                           var item = itm.Header.FirstOrDefault(x => x.Name.EqualsICIC(baseObjectColumnToTranslate));
                           item.DataType = PropertyDataType.Text;
                       }
                   });
                }
            }
            // The route name is passed to the pagination helper so that the header refers back to
            // this action.
            requestResult.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "inventorytransfersGetPickLists", page, pageSize, totalPageCount, totalCount));
            // The explicit JsonMediaTypeFormatter makes the body JSON whatever the request's
            // Accept header asks for.
            requestResult.Content = new ObjectContent(typeof(CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem[]), colection.ToArray(), new JsonMediaTypeFormatter());
            return requestResult;
        }

        /// <summary>
        /// Built once and kept static, so the XmlSerializer construction cost is not paid on each
        /// request.
        /// </summary>
        private static readonly XmlSerializer serWorkflow = new XmlSerializer(typeof(CylaLia.WebAPI.Model.UI.Workflows.Workflow));
        private static readonly XmlSerializer serBusinessobject = new XmlSerializer(typeof(CylaLia.WebAPI.Model.BO.BusinessObject));

        /// <summary>
        /// Two NLog loggers, each under its own name, so their output can be routed apart in
        /// configuration.
        /// </summary>
        private static readonly Logger _log = LogManager.GetLogger("CylaLia WMS Server");
        private static readonly Logger _detailedLog = LogManager.GetLogger("WMSDetailed");
    }
}
