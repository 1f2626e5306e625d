/*
 * Exposes a PUT endpoint that takes a business item from the request body, sets its Quantity to
 * the given value and returns the same item as JSON with status OK.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class ScalesController : BaseController
    {
        [HttpPut]
        [Route("api/scales/setweight")]
        public HttpResponseMessage customerscan([FromBody] BusinessItem bi, double value = 0)
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            // A request without value still overwrites Quantity, with 0.
            bi["Quantity"] = value;
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
