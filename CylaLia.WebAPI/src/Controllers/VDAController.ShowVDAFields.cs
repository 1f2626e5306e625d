/*
 * PUT endpoints for a scanning workflow, each taking a BusinessItem (directly or through a
 * ScannerPlaceholder), setting or clearing flags on it, and returning it as JSON. Some endpoints
 * instead return an error response or hand off to SUVDAValidationNew or
 * SUVDAValidationFirstItemCode. Two endpoints set a flag only when a boolean setting is on and the
 * item's CardCode appears in a semicolon-separated list read from CustomConfiguration. The scan
 * routes unwrap the placeholder and reuse the same logic as the plain routes.
 */
using CylaLia.WebAPI.Model.Placeholders;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Linq;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class VDAController : Base.BaseController
    {
        [HttpPut]
        [Route("api/VDA/scan/ScanSUValidatePackageNumber", Name = "ScanSUValidatePackageNumber")]
        public HttpResponseMessage ScanSUValidatePackageNumber(ScannerPlaceholder scannerData, string scannerValue)
        {
            // Assumes the placeholder holds at least two business items, with the header at index
            // 0; fewer would throw.
            var header = scannerData.PlaceHolder.BusinessItems[0];
            var line = scannerData.PlaceHolder.BusinessItems[1];
            var vda1 = header["VDA1"];
            var vda2 = header["VDA2"];

            // Both VDA1 and VDA2 on the header must be non-empty before validation runs; otherwise
            // an error response with an empty message is returned.
            if (!string.IsNullOrEmpty(vda1) && !string.IsNullOrEmpty(vda2))
            {
                return SUVDAValidationNew(scannerData.PlaceHolder);
            }
            else
                return ResponseTools.GetErrorResponse("");
        }


        [HttpPut]
        [Route("api/VDA/Scan/SUValidateFirstItem", Name = "ScanSUValidateFirstItem")]
        public HttpResponseMessage ScanSUValidateFirstItem(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            // Reads the scanned item directly from scannerData.BusinessItem, not from the
            // placeholder's item list.
            var line = scannerData.BusinessItem;
            var mnfCatalogNo1 = line["MnfCatalogNo1"];
            var mnfCatalogNo2 = line["MnfCatalogNo2"];

            // Both catalog numbers are required before the first-item check runs.
            if (!string.IsNullOrEmpty(mnfCatalogNo1) && !string.IsNullOrEmpty(mnfCatalogNo2))
            {
                return SUVDAValidationFirstItemCode(line);
            }
            else
                return ResponseTools.GetErrorResponse("");
        }

        [HttpPut]
        [Route("api/VDA/SUEnableVDAPackageNumber")]
        public HttpResponseMessage SUEnableVDAPackageNumber([FromBody]BusinessItem value)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var card_code = (string)value["CardCode"];
            // The flag needs both the boolean setting and a card-code match.
            var configvda = CustomConfiguration.ReadBoolValue("CommonSUVerifySULabels");
            var card_codes = CustomConfiguration.ReadValue("CommonSUVerifySuLabelsCardCodes");
            // Empty entries are dropped, so "C1;;c2" gives ["C1", "c2"], and a CardCode of "C2"
            // still matches because the comparison ignores case.
            var validateCardcodesList = card_codes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // On no match ShowVDASULabel is left as it came in, not reset to false.
            if (configvda && validateCardcodesList.Contains(card_code, StringComparer.InvariantCultureIgnoreCase))
                value["ShowVDASULabel"] = true;

            result.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());

            return result;
        }

        [HttpPut]
        [Route("api/vda/susforvalidationStepNext", Name = "susforvalidationStepNext")]
        public HttpResponseMessage SusforvalidationStepNext(BusinessItem bi)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            // Selects the license plates whose header BPPackageNo is null or empty.
            var lpWithPackageNumber = bi.LicensePlates.Where(lpl => { return string.IsNullOrEmpty(lpl.Header.GetValue<string>("BPPackageNo")); });
            var numberNotSet = lpWithPackageNumber.Count();

            // Any such plate fails the whole request, so the step only passes once every plate has
            // a package number.
            if (numberNotSet > 0)
                return ResponseTools.GetErrorResponse("Check all SUs for Package Number");

            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());

            return result;
        }

        [HttpPut]
        [Route("api/VDA/showvdafields", Name = "showvdafields")]
        public HttpResponseMessage ShowVDAFields(BusinessItem bi)
        {
            // The parameterless constructor defaults to status 200, same as the explicit OK used
            // above.
            var result = new HttpResponseMessage();
            bi["ShowVDAFields"] = true;
            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/VDA/showvda", Name = "showvda")]
        public HttpResponseMessage ShowVDA(BusinessItem bi, string suCode = "")
        {
            var result = new HttpResponseMessage();
            bi["ShowVDA"] = true;
            // VDA1 and VDA2 are reset on every call, so a following package-number scan starts
            // from empty values.
            bi["VDA1"] = "";
            bi["VDA2"] = "";

            // SUForVDA is only overwritten when suCode is given; otherwise any earlier value is
            // kept.
            if (!String.IsNullOrEmpty(suCode))
            {
                bi["SUForVDA"] = suCode;
            }

            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/VDA/clearvdafield", Name = "clearvdafield")]
        public HttpResponseMessage ShowVDAFields(BusinessItem bi, string key = "")
        {
            var result = new HttpResponseMessage();
            // CheckQuantity is reset to the number 0, and every other key to an empty string.
            if (key.Equals("CheckQuantity", StringComparison.InvariantCultureIgnoreCase))
                bi[key] = 0;
            else
                bi[key] = "";

            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/VDA/checkifvalidatecatalogno", Name = "checkifvalidatecatalogno")]
        public HttpResponseMessage showCatalognoValidation(BusinessItem bi, string key = "")
        {
            var result = new HttpResponseMessage();
            var card_code = (string)bi["CardCode"];
            var configvda = CustomConfiguration.ReadBoolValue("CommonCustomerVerifyPartNumbers");
            var card_codes = CustomConfiguration.ReadValue("CommonVerifyPartNumbersCardCodes");
            var validateCardcodesList = card_codes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // Unlike SUEnableVDAPackageNumber, this sets ShowCatalogNo to false explicitly when
            // the check fails.
            if (configvda && validateCardcodesList.Contains(card_code, StringComparer.InvariantCultureIgnoreCase))
                bi["ShowCatalogNo"] = true;
            else
                bi["ShowCatalogNo"] = false;

            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/VDA/scan/checkifvalidatecatalogno", Name = "checkifvalidatecatalognoscan")]
        public HttpResponseMessage showCatalognoValidationScan(ScannerPlaceholder scannerData, string key = "")
        {
            // Uses the same configuration check as the plain route, applied to the scanner's
            // business item.
            return showCatalognoValidation(scannerData.BusinessItem, key);
        }

    }
}
