using System.Web.Http;
using CylaLia.AppEngine.Core.Serialization;
using CylaLia.AppEngine.Serialization.Attributes;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Core.DI;
using CylaLia.Core.Logging;
using CylaLia.ProcessForce.API.Items.Administration;
using CylaLia.ProcessForce.API.Warehouse;
using CylaLia.ProcessForce.Service.CriteriaFields.Default;
using CylaLia.WMS.API.Services;
using CylaLia.WMS.API.Services.Document;
using CylaLia.WMS.API.Services.WarehouseGoodsReturn;
using CylaLia.WMS.API.Settings;
using CylaLia.WMS.API.StoredProcedures;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Common;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Shared.Constants;
using Message.Localization;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnController : BaseController
    {
        /// <summary>
        /// Bound to both GET and PUT on one route; the route supplies only id, so value, wmsLineNum
        /// and scanValueRawData come from the query string or body per Web API binding rules.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/Return/Workflow/{id}")]
        public System.Net.Http.HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string scanValueRawData = "")
        {
            // Delegates to the overload with a null third argument; wmsLineNum -1 and an empty
            // scanValueRawData are the defaults when the caller sends neither.
            return Workflow(value, id, null, wmsLineNum, scanValueRawData);
        }
    }
}
