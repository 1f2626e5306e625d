/*
 * Two PUT endpoints record a scanned value into the first empty slot of a two-slot pair on the
 * posted business item. One fills VDA1/VDA2 and the other fills MnfCatalogNo1/MnfCatalogNo2. Both
 * return the updated item as JSON, or an error response when both slots already hold values.
 */
using System.Web.Http;
using CylaLia.Base;
using Newtonsoft.Json;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using OpenNETCF.IoC;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;

namespace CylaLia.WebAPI.Controllers
{
    public partial class VDAController : BaseController
    {
        [HttpPut, Route("api/VDA/vdascan", Name = "vdascan")]
        public HttpResponseMessage SUVDAValidation(ScannerPlaceholder scannerData, string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var businessItem = scannerData.BusinessItem;
            // The values are read as dynamic, so string.IsNullOrEmpty is bound at runtime. Each
            // stored value must therefore be a string or null.
            dynamic VDA1 = businessItem["VDA1"];
            dynamic VDA2 = businessItem["VDA2"];

            if ((!string.IsNullOrEmpty(VDA1) && !string.IsNullOrEmpty(VDA2)))
            {                
                return ResponseTools.GetErrorResponse($"VDA numbers are already filled");
            }
            else
            {
                // Slot one takes priority. For example, VDA1 "A" and VDA2 empty puts scannerValue
                // into VDA2, while both empty fills only VDA1.
                if (string.IsNullOrEmpty(VDA1))
                    businessItem["VDA1"] = scannerValue;
                else if (string.IsNullOrEmpty(VDA2))
                    businessItem["VDA2"] = scannerValue;
                
                // A new HttpResponseMessage defaults to status 200 OK, so a successful scan
                // returns 200 with the item serialized as JSON.
                response.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                return response;
            }
        }
        /// <summary>
        /// Same fill-first-empty-slot logic as SUVDAValidation, applied to the manufacturer catalog
        /// number slots.
        /// </summary>
        [HttpPut, Route("api/VDA/Scan/VDAFirstItem", Name = "ScanVDAFirstItem")]
        public HttpResponseMessage ScanVDAFirstItem(ScannerPlaceholder scannerData, string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var businessItem = scannerData.BusinessItem;
            dynamic VDAFirstItem = businessItem["MnfCatalogNo1"];
            dynamic VDASecondItem = businessItem["MnfCatalogNo2"];

            if ((!string.IsNullOrEmpty(VDAFirstItem) && !string.IsNullOrEmpty(VDASecondItem)))
            {
                return ResponseTools.GetErrorResponse($"VDA numbers are already filled");
            }
            else
            {
                if (string.IsNullOrEmpty(VDAFirstItem))
                    businessItem["MnfCatalogNo1"] = scannerValue;
                else if (string.IsNullOrEmpty(VDASecondItem))
                    businessItem["MnfCatalogNo2"] = scannerValue;

                response.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                return response;
            }
        }
    }
}
