/*
 * Handles the dispatch-control scanner endpoints for SU package numbers. A scan endpoint decodes
 * the scanned data and writes it into the next empty package-number field of the business item, or
 * else into its extra field, then returns the item. A validation endpoint rejects items whose
 * package numbers or required extra field are still empty and otherwise hands them to the shared
 * validation. A post endpoint forwards the item to posting. The scan and validation endpoints read
 * the same scan-count setting, so they agree on which fields count.
 */
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml.Serialization;
using PropertyInfo = CylaLia.WebAPI.Model.BO.PropertyInfo;

namespace CylaLia.WebAPI.Controllers
{
    public partial class DispatchControlController : BaseController
    {
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        [HttpPut]
        [Route("api/dispatchcontrol/Scanner/PackageNumberInSU")]
        public HttpResponseMessage ScannerPackageNumberInSU(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            Model.BusinessItem.BusinessItem busPack = scannerData.BusinessItem;
            // Parse must run first, because RawData and RecognizedIdentificationKeys are read from
            // the decoder afterwards.
            Decoder.Parse(scannerData.ScannerData.RawData);
            string val = Decoder.RawData;

            #region sprawdzenie indeksu filed od końca gdzie czytany jest kod kreskowy
            int numberOfScan = 0;
            // If the setting is missing or not an integer, TryParse leaves numberOfScan at 0 and
            // that value is passed on unchanged.
            int.TryParse(CustomConfiguration.ReadValue("DispatchControlPackageCodeNumberOfScan"), out numberOfScan);

            var vdaPropsNames = VDATool.GetVdaProperties("PackageNumber", numberOfScan);

            string extraFieldScanPrefix = CustomConfiguration.ReadValue("DispatchControlPackageNumberExtraVieldScanPrefix");

            #endregion

            // Only a property that is still empty and whose name is among the scan-position
            // names is filled. When no such property exists, the scan goes to the extra
            // field.
            BusinessProperty prop = busPack.Header.FirstOrDefault(pr => vdaPropsNames.Contains(pr.Name) && string.IsNullOrEmpty(busPack.Header[pr.Name]));

            if (prop != null)
                prop.Value = val;
            else if (!string.IsNullOrEmpty(busPack["ExtraFieldName"]) && string.IsNullOrEmpty(busPack["ExtraFieldValue"]))
            {
                // The extra field is filled in two cases: with the value of the key matching the
                // configured prefix when the decoder recognized it, or with the whole raw data
                // when no prefix is configured. Otherwise the item comes back unchanged.
                if (Decoder.RecognizedIdentificationKeys.ContainsKey(extraFieldScanPrefix))
                {
                    var id = Decoder.RecognizedIdentificationKeys.FirstOrDefault(prp => prp.Key.Equals(extraFieldScanPrefix, StringComparison.InvariantCultureIgnoreCase)).Value;

                    busPack["ExtraFieldValue"] = id;
                }
                else if (string.IsNullOrEmpty(extraFieldScanPrefix))
                {
                    busPack["ExtraFieldValue"] = Decoder.RawData;
                }
            }

            // The reply is 200 with the item as JSON, whether or not any field was filled.
            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(busPack, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/dispatchcontrol/Scanner/ValidationPackageNumberSU")]
        public HttpResponseMessage ScannerValidationPackageNumberSU(ScannerPlaceholder scannerData)
        {

            int numberOfScan = 0;
            int.TryParse(CustomConfiguration.ReadValue("DispatchControlPackageCodeNumberOfScan"), out numberOfScan);


            var valid = VDATool.CatalogNumbersFilled(scannerData.BusinessItem, "PackageNumber", numberOfScan);

            if (!valid)
                return ResponseTools.GetErrorResponse("");

            // An extra field that has a name but no value blocks validation, which mirrors how the
            // scan endpoint fills that field.
            if (!string.IsNullOrEmpty(scannerData.BusinessItem["ExtraFieldName"]) && string.IsNullOrEmpty(scannerData.BusinessItem["ExtraFieldValue"]))
                return ResponseTools.GetErrorResponse("");

            return ValidationPackageNumberSU(scannerData.BusinessItem);
        }

        [HttpPut]
        [Route("api/dispatchcontrol/Scanner/PostSU")]
        public HttpResponseMessage ScannerPostSU([FromBody] ScannerPlaceholder scanner)
        {
            // Posting adds nothing of its own beyond taking the item out of the scanner payload.
            return PostSU(scanner.BusinessItem);
        }
    }
}
