using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Linq;
using System.Net.Http;
using CylaLia.WMS.API;
using Newtonsoft.Json.Linq;
using System.Web.Http;
using CylaLia.Base;
using System.Web.Http.Results;
using CylaLia.Barcode.Decoder;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class PickAndPackController : BaseController
    {
        /// <summary>
        /// Action to get next document, which is ready to Start or Continue Picking.
        /// </summary>
        /// <param name="value">empty</param>
        /// <param name="id">not used</param>
        /// <param name="wmsLineNum">WmsDocLine scan via AdvancedScanner or Barcode</param>
        /// <param name="scannerAdditionalInfo">Additional info from Advanced scanner</param>
        /// <param name="scanValueRawData">Raw data from Scanner</param>
        [HttpGet]
        [HttpPut]
        [Route("api/PickAndPack/Workflow/{id}")]
        new public HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string scannerAdditionalInfo = "", string scanValueRawData = "")
        {
            // Forwards to the overload taking an extra argument, passed as null here; id and the
            // scanner values go through unchanged. The defaults of -1 and empty strings stand for
            // "no line scanned" and "no scanner data", so a plain GET with only the route id
            // reaches the same workflow as a scan-driven PUT.
            return Workflow(value, id, null, wmsLineNum, scannerAdditionalInfo, scanValueRawData);
        }
    }
}
