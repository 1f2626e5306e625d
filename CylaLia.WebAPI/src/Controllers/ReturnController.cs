/*
 * Exposes a single endpoint, reachable by GET or PUT, that forwards the request's business item,
 * route id and optional line and scan values to a wider Workflow overload.
 */
using System.Web.Http;
using CylaLia.Core.DI;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.WMS.API.Services;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// When the caller omits them, wmsLineNum falls back to -1 and scanValueRawData to its
        /// default.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/Return/Workflow/{id}")]
        public System.Net.Http.HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string scanValueRawData = "")
        {
            // Passes null as the third argument and every other value unchanged.
            return Workflow(value, id, null, wmsLineNum, scanValueRawData);
        }
    }
}
