/*
 * Answers anonymous requests with the fixed text OK, under TimeActionFilter.
 */
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [AllowAnonymous()]
    [TimeActionFilter()]
    public class TestController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Web API routes HTTP GET here by its name prefix.
        /// </summary>
        public string Get()
        {
            return "OK";
        }
    }
}
