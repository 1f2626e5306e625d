/*
 * Exposes PUT endpoints that check a pair of VDA values on business items through SUValidateVDA.
 * Each endpoint reads VDA1 and VDA2, passes them with an item to SUValidateVDA, and returns an
 * error response with the returned text unless that text is "OK". On success, most endpoints copy
 * VDA1 into BPPackageNo and return the item as JSON. SUVDAValidationNew instead marks the first
 * item to show VDA fields. It may also fill its first item code using FindFirstItemInSU, which
 * walks nested license plates.
 */
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [WebAPI.Model.TimeActionFilter.TimeActionFilter]
    public partial class VDAController : Base.BaseController
    {

        /// <summary>
        /// Needs at least two items in BusinessItems. The VDA values are read from, validated
        /// against and written back to the second item only.
        /// </summary>
        [HttpPut]
        [Route("api/VDA/vdavalidationsuclose", Name = "vdavalidationsuclose")]
        public HttpResponseMessage SUVDAValidation(BusinessItemPlaceholder bis)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var su_prev = bis.BusinessItems[0];
            var su = bis.BusinessItems[1];
            string cardCode = su_prev["CardCode"];

            dynamic VDA1 = su["VDA1"];
            dynamic VDA2 = su["VDA2"];

            // Card-code validation is not skipped here, because the optional argument keeps its
            // default.
            string valResult = SUValidateVDA(su, VDA1, VDA2);
            if (valResult.Equals("OK", StringComparison.InvariantCultureIgnoreCase))
            {
                // BPPackageNo takes VDA1 only after validation passes, using a case-insensitive
                // comparison with "OK".
                su["BPPackageNo"] = VDA1;
            }
            else
            {
                return Tools.ResponseTools.GetErrorResponse(valResult);
            }
            response.Content = new ObjectContent<BusinessItem>(su, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Scanner entry point that forwards the placeholder's BusinessItem to an SUVDAValidation
        /// overload.
        /// </summary>
        [HttpPut]
        [Route("api/VDA/ScanVdaValidation", Name = "ScanVdaValidation")]
        public HttpResponseMessage ScanSUVDAValidation(ScannerPlaceholder scannerValue) => SUVDAValidation(scannerValue.BusinessItem);

        [HttpPut]
        [Route("api/VDA/vdavalidation", Name = "vdavalidation")]
        public HttpResponseMessage SUVDAValidation(BusinessItem bi, bool skipCardCodeValidation = false)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            dynamic VDA1 = bi["VDA1"];
            dynamic VDA2 = bi["VDA2"];
            // Either VDA value being null or empty stops the request before SUValidateVDA is
            // called, with an error whose message is empty.
            if (string.IsNullOrEmpty(VDA1) || string.IsNullOrEmpty(VDA2))
            {
                return Tools.ResponseTools.GetErrorResponse("");
            }

            string valResult = SUValidateVDA(bi, VDA1, VDA2, skipCardCodeValidation);
            if (valResult.Equals("OK", StringComparison.InvariantCultureIgnoreCase))
                bi["BPPackageNo"] = VDA1;
            else
            {
                return Tools.ResponseTools.GetErrorResponse(valResult);
            }
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/VDA/vdavalidation2", Name = "vdavalidation2")]
        public HttpResponseMessage SUVDAValidation2(BusinessItemPlaceholder bItems, bool skipCardCodeValidation = false)
        {
            // Mixes the two items: the VDA values come from the second item, validation runs
            // against the first, and the second item is updated and returned.
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var su_prev = bItems.BusinessItems[0];
            var su = bItems.BusinessItems[1];
            dynamic VDA1 = su["VDA1"];
            dynamic VDA2 = su["VDA2"];
            string valResult = SUValidateVDA(su_prev, VDA1, VDA2, skipCardCodeValidation);
            if (valResult.Equals("OK", StringComparison.InvariantCultureIgnoreCase))
                su["BPPackageNo"] = VDA1;
            else
            {
                return Tools.ResponseTools.GetErrorResponse(valResult);
            }
            response.Content = new ObjectContent<BusinessItem>(su, new JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/VDA/SUVDAValidationNew", Name = "SUVDAValidationNew")]
        public HttpResponseMessage SUVDAValidationNew(BusinessItemPlaceholder value)
        {
            // The reverse of vdavalidation2: the VDA values come from the first item, validation
            // runs against the second with card-code checks skipped, and the first item is
            // returned.
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var su_prev = value.BusinessItems[0];
            var su = value.BusinessItems[1];
            dynamic VDA1 = su_prev["VDA1"];
            dynamic VDA2 = su_prev["VDA2"];
            string valResult = SUValidateVDA(su, VDA1, VDA2, true);
            // Unlike the other endpoints, this comparison is exact, so "ok" in another case counts
            // as an error.
            if (valResult != "OK")
            {
                return Tools.ResponseTools.GetErrorResponse(valResult);
            }
            else
            {
                // The first item code is only filled when the header has that field and its value
                // is empty. An existing value is left unchanged.
                if (su_prev.Header.Exists(x => x.Name.Equals("FirsItemCode", StringComparison.InvariantCultureIgnoreCase)))
                {
                    string firstItemCode = su_prev["FirsItemCode"];
                    if (string.IsNullOrEmpty(firstItemCode))
                        su_prev["FirsItemCode"] = FindFirstItemInSU(su_prev);
                }
                su_prev["ShowVDAFields"] = true;
                response.Content = new ObjectContent<BusinessItem>(su_prev, new JsonMediaTypeFormatter());
                return response;
            }


        }
        /// <summary>
        /// Returns the ItemCode of the first property in Childs[0] whose ItemType is not "SU". If
        /// there is none, it searches each license plate recursively and stops at the first
        /// non-empty result, returning "" when nothing is found. Each level it visits must have at
        /// least one entry in Childs.
        /// </summary>
        public static string FindFirstItemInSU(BusinessItem su)
        {
            string _result = "";
            var SU1 = su.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemType"] != "SU");
            if (SU1 == null)
            {
                // Example: if the top level holds only SU entries and its second plate holds an
                // item "A", the first plate returns "", so the loop continues and the result is
                // "A".
                foreach (LicensePlate childPlate in su.LicensePlates)
                {
                    _result = FindFirstItemInSU(childPlate);
                    if (!string.IsNullOrEmpty(_result))
                    {
                        break;
                    }
                }
            }
            else
            {
                return SU1.Properties["ItemCode"];
            }
            return _result;
        }
    }
}
