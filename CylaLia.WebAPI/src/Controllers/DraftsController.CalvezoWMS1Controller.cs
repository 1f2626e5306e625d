/*
 * Serves one GET endpoint at api/calvezo1 whose body is always the fixed text test1, whatever the
 * request carries; the DraftsController part declared here adds no members.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Xml.Serialization;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using System.Data.SqlClient;
using System.Dynamic;
using Newtonsoft.Json;
using CT = CylaLia.BaseLayer;
using CylaLia.WebAPI.Model;
using CylaLia.Base;
using CylaLia.Base.HttpTools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class DraftsController : BaseController
    {
    }
    public class CalvezoWMS1Controller : ApiController
    {
        [Route("api/calvezo1")]
        [HttpGet]
        public HttpResponseMessage Get()
        {
            // A new HttpResponseMessage defaults to status 200 OK.
            var result = new HttpResponseMessage();
            // StringContent built from a bare string is sent as text/plain in UTF-8.
            result.Content = new StringContent("test1");
            return result;
        }
    }
}
