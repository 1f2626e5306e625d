/*
 * Web API actions for a posted delivery BusinessItem. They decide whether a package-label (VDA)
 * validation step should be shown, list the storage units whose BPPackageNo is still empty, and
 * write a VDA value into one license plate's BPPackageNo. Each action changes the posted item in
 * memory and returns it, or a list built from it, as JSON with status OK. The show flags depend on
 * the item's CardCode appearing in the semicolon-separated "CommonSUVerifySuLabelsCardCodes"
 * setting. The scanner route hands its business item to savesuvda.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using static CylaLia.WebAPI.Tools.ResponseTools;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class VDAController : BaseController
    {
        [HttpPut]
        [Route("api/VDA/checkneedvdavalidation", Name = "checkneedvdavalidation")]
        public HttpResponseMessage CheckIfShowVDAVaidationBeforeSaveDelivery(BusinessItem bi)
        {
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // Only the first license plate whose Status equals "CR", ignoring case, decides the
            // outcome. The value is read through dynamic, so its runtime type's ToString is used.
            var lpl = bi.LicensePlates.FirstOrDefault(lpl => ((dynamic)lpl["Status"]).ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase));
            if (lpl != null)
            {
                var cardCode = (string)bi["CardCode"];
                var cardCodesSetting = CustomConfiguration.ReadValue("CommonSUVerifySuLabelsCardCodes");
                // Example: a setting of "C1;;C2" yields C1 and C2 because empty entries are
                // dropped. A CardCode of "c2" then matches, since the comparison ignores case.
                var cardCodes = cardCodesSetting.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (cardCodes.Contains(cardCode, System.StringComparer.InvariantCultureIgnoreCase))
                    bi["ShowVDA"] = true;
                else
                    bi["ShowVDA"] = false;
            }
            else
                bi["ShowVDA"] = false;
            httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return httpResponseMessage;
        }
        [HttpPut]
        [Route("api/VDA/checkneedvdavalidation2", Name = "checkneedvdavalidation2")]
        public HttpResponseMessage CheckIfShowVDAVaidationBeforeSaveDelivery2(BusinessItem bi)
        {
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // Unlike the first check, this one is triggered by any plate whose header BPPackageNo
            // is null or empty, whatever its Status.
            var lpl = bi.LicensePlates.FirstOrDefault(lpl => string.IsNullOrEmpty(lpl.Header.GetValue<string>("BPPackageNo")));
            if (lpl != null)
            {
                var cardCode = (string)bi["CardCode"];
                // ShowVDASUs is true only when the CommonSUVerifySULabels switch is on and the
                // CardCode is listed. It is a separate flag from ShowVDA.
                var show = CustomConfiguration.ReadBoolValue("CommonSUVerifySULabels");
                var cardCodesSetting = CustomConfiguration.ReadValue("CommonSUVerifySuLabelsCardCodes");
                var cardCodes = cardCodesSetting.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (show && cardCodes.Contains(cardCode, System.StringComparer.InvariantCultureIgnoreCase))
                    bi["ShowVDASUs"] = true;
                else
                    bi["ShowVDASUs"] = false;
            }
            else
                bi["ShowVDASUs"] = false;
            httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return httpResponseMessage;
        }
        [HttpPut]
        [Route("api/vda/susforvalidation", Name = "susforvalidation")]
        public HttpResponseMessage storageinfo1(BusinessItem bi)
        {
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // This uses the same filter as checkneedvdavalidation2, so the returned list holds
            // exactly the plates that can make ShowVDASUs true. Each entry carries only the
            // SUCode.
            var lpls = bi.LicensePlates.Where(lpl => string.IsNullOrEmpty(lpl.Header.GetValue<string>("BPPackageNo")));
            List<SimpleBusinessItem> ret = new List<SimpleBusinessItem>();
            foreach (var lpl in lpls)
            {
                var suItem = new SimpleBusinessItem();
                suItem.Header.Add(new BusinessProperty() { Name = "SUCode", Value = lpl["SUCode"] });
                ret.Add(suItem);
            }

            // The result count is passed twice, with 0 and 1, and the array below holds every
            // match. For example, 3 matching SUs are all returned in this one response.
            AddPaginationHeader(httpResponseMessage, GetPaginationHeaderString(Request, "susforvalidation", 0, ret.Count, 1, ret.Count));
            httpResponseMessage.Content = new ObjectContent<SimpleBusinessItem[]>(ret.ToArray(), new JsonMediaTypeFormatter());
            return httpResponseMessage;
        }
        [HttpPut]
        [Route("api/VDA/setattr2", Name = "setattr2")]
        public HttpResponseMessage setattr2(BusinessItem bi, string vda)
        {
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // Only the first "CR" plate receives the vda value. If there is none, the item is
            // returned unchanged.
            var lpl = bi.LicensePlates.FirstOrDefault(lpl => ((dynamic)lpl["Status"]).ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase));
            if (lpl != null)
            {
                lpl["BPPackageNo"] = vda;
            }
            httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return httpResponseMessage;
        }
        [HttpPut]
        [Route("api/VDA/Scan/SaveSUVda", Name = "ScanSaveSUVda")]
        public HttpResponseMessage ScanSaveSUVda(CylaLia.WebAPI.Model.Placeholders.ScannerPlaceholder scannerData, string scannerValue = "", string suCode = "", string vda = "")
        {

            // This passes the scanner's business item with the suCode and vda from the query, so
            // the result is the same as calling savesuvda directly.
            return savesuvda(scannerData.BusinessItem, suCode, vda);
        }

        [HttpPut]
        [Route("api/VDA/savesuvda", Name = "savesuvda")]
        public HttpResponseMessage savesuvda(BusinessItem bi, string suCode="",string vda="")
        {
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // A SUForVDA header property overrides any suCode given in the query.
            if (bi.Header.Count(pr => pr.Name.Equals("SUForVDA", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                suCode = bi["SUForVDA"];
            }
            // The plate is found by SUCode, ignoring case. Example: suCode "su01" matches a plate
            // whose SUCode is "SU01".
            var lpl = bi.LicensePlates.FirstOrDefault(s => ((dynamic)s["SUCode"]).Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
            if (lpl != null)
            {
                // With no vda argument, the header value VDA1 is used. ShowVDA is cleared only
                // when a plate was updated; if no plate matched, the item comes back as posted.
                if(string.IsNullOrEmpty(vda))
                    vda = bi["VDA1"];
                lpl["BPPackageNo"] = vda;
                bi["ShowVDA"] = false;
            }
            httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return httpResponseMessage;
        }
    }
}
