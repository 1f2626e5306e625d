/*
 * Exposes the goods receipt PO workflow on one Web API route for both GET and PUT, with MVC
 * session state disabled for this controller; the action only hands its arguments to another
 * Workflow overload, inserting null as the third argument.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using System.Web.Mvc;
using System.Web;
using CylaLia.Base;
using CylaLia.BaseLayer;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Connection;
using CylaLia.Configuration;
using System.Security.AccessControl;

namespace CylaLia.WebAPI.Controllers
{
    [Model.TimeActionFilter.TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// The id is bound from the route segment; when the optional values are omitted, the
        /// overload receives wmsLineNum -1, an empty scanValueRawData and ignoreQuestion false.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/GoodsReceiptPO/Workflow/{id}")]
        public HttpResponseMessage Workflow(CylaLia.WebAPI.Model.BusinessItem.BusinessItem value, string id, int wmsLineNum = -1, string scanValueRawData = "", bool ignoreQuestion = false) =>
            Workflow(value, id, null, wmsLineNum, scanValueRawData, ignoreQuestion);
    }
}
