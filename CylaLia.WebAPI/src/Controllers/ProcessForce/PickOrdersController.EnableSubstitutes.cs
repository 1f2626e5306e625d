/*
 * Two PUT endpoints set the "ShowListSubstite" entry of the posted business item to true or false
 * and return that same item with status 200. Neither endpoint reads other request data.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : BaseController 
    {
        [HttpPut]
        [Route("api/pickorders/EnableSubstitutes")]
        public HttpResponseMessage EnableSubstitutes(BusinessItem bi)
        {
            bi["ShowListSubstite"] = true;
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // Passing a fixed JsonMediaTypeFormatter makes the response JSON whatever the client's
            // Accept header asks for.
            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/pickorders/DisableSubstitutes")]
        public HttpResponseMessage DisableSubstitutes(BusinessItem bi)
        {
            // Mirrors EnableSubstitutes; only the stored flag value differs.
            bi["ShowListSubstite"] = false;
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }
    }
}
