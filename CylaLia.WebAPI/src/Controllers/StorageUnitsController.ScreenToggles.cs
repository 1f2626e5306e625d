/*
 * Web API endpoints for a storage-unit screen: one asks the caller to confirm when some units are
 * unfilled, one returns a translated success message, and three set display flags on the posted
 * item and echo it back as JSON. Each method works only on its own arguments, with no shared state
 * between calls.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// Confirmation takes two calls: a call with an empty selectedOption may return a question,
        /// and a later call carries one of the offered keys, which are the values checked below.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/su/validatesucreator")]
        public HttpResponseMessage ValidateSUCreator(BusinessItem bi,string selectedOption="")
        {
            HttpResponseMessage response = new HttpResponseMessage();
            // Reads the second child's Properties, so bi.Childs must hold
            // at least two entries; otherwise the index throws. A unit counts as
            // unfilled when its "Completed" value equals 0.
            var subitem = (from prp in bi.Childs[1].Properties where prp.Properties["Completed"] == 0 select prp).FirstOrDefault();
            // The question is asked only while selectedOption is empty. A "Yes" answer ("1") sends
            // the item back unchanged; a "No" answer ("-1") stops the operation.
            if (string.IsNullOrEmpty(selectedOption) && subitem!=null)
            {
               response=  ResponseTools.GetOptionsResponse("Not all Storage Units are fulfilled, do you wish to proceed?",
                    "selectedOption",new KeyValuePair<string,string>("1","Yes"),new KeyValuePair<string, string>("-1","No"));
                return response;
            }
            // Any other value, including "1" or an unknown key, falls through to echoing the item
            // unchanged. For example, an empty option with no unit at Completed 0 also reaches the
            // OK response.
            if (selectedOption == "-1")
                return ResponseTools.GetErrorResponse(Translator.Translate("Operation cancelled"));
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
        [HttpGet, HttpPut]
        [Route("api/su/susavesuccessfulmessage")]
        public HttpResponseMessage SuSaveSuccessfullMessage(BusinessItem bi, string selectedOption = "")
        {
            // Returns 201 with plain text; bi and selectedOption are not read.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.Created);
            response.Content = new StringContent(Translator.Translate("SUs created"));
            return response;
        }

        [HttpPut]
        [Route("api/su/EnableSUSelection")]
        public HttpResponseMessage EnableSUSelection(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // The flag is written into the posted item itself, so the JSON sent back carries it to
            // the caller.
            bi["ShowSUSelection"] = true;
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/su/ShowSUHeader")]
        public HttpResponseMessage ShowSUHeader(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // ShowSUHeader and HideSUHeader write the same key with opposite values, so whichever
            // is called last decides its value.
            bi["ShowSUHeader"] = true;
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/su/HideSUHeader")]
        public HttpResponseMessage HideSUHeader(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            bi["ShowSUHeader"] = false;
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
