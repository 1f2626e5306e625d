/*
 * Serves two scanner PUT endpoints for the existing-SU screen. One maps a scanned value to a line
 * of the posted business item, and the other writes a scanned quantity into that item. Each
 * endpoint builds a barcoder from the posted scanner data and the connection, parses the raw
 * scanned value, and wraps the barcoder in a HelperScanner. ScannerSUDetails first tries to match
 * an item line, then an SU line, and passes any matched line to ExistingSUGetLineDetails in this
 * partial class.
 */
#region Using Directives

using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.CompilerServices;
using System.Web.Http;
using CylaLia.Connection;

#endregion Using Directives
using CylaLia.WebAPI.Attributes;

using CylaLia.WebAPI.Model.Enums;
using CylaLia.WebAPI.Tools;

using CylaLia.WebAPI.Model.Scanner;
namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : CylaLia.Base.BaseController
    {
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        [HttpPut]
        [Route("api/existingsu/scannersudetails")]
        [SupportedScanningSegments(Segments.ItemCode, Segments.SUCode, Segments.SSCC)]
        public HttpResponseMessage ScannerSUDetails([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var scannerResponse = new HttpResponseMessage(HttpStatusCode.OK);

            BusinessItem scannerBussinessItem = scannerData.BusinessItem;

            var barcoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, Connection.Token, Connection.IsHana);
            // The barcoder parses the raw value before it is given to HelperScanner and
            // LicensePlateManager.
            barcoder.Parse(scannerValue);

            var scanner = new HelperScanner(barcoder, this.Connection);

            string itemCode = scanner.GetItemCode(scannerValue);

            // Looks in the first child's lines for an "IT" line whose ItemCode equals the scanned
            // item code, ignoring case. The first match wins. Childs must hold at least one entry.
            SubBusinessItemContainer qualityContainer = (scannerBussinessItem.Childs[0].Properties.Where(pr =>
                pr.Properties["ItemType"].Equals("IT", StringComparison.InvariantCultureIgnoreCase) &&
                pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault());

            if (qualityContainer != null)
            {
                // The matched line's WMSLineNum and MasterSuCode select the line whose details are
                // returned.
                int lineNum = qualityContainer["WMSLineNum"];
                string masterSu = qualityContainer["MasterSuCode"];

                return ExistingSUGetLineDetails(scannerBussinessItem, lineNum, masterSu);
            }
            else
            {
                string suCode = String.Empty;
                // Reached when no item line matches, so the same scan is read as an SU code. An
                // empty result skips to the "Invalid barcode" response.
                suCode = LicensePlateManager.GetSUCodeFromScanner(barcoder, scannerValue, this.Connection, existingSu: false);
                if (!string.IsNullOrEmpty(suCode))
                {
                    // Repeats the line lookup, but for "SU" lines whose ItemCode equals the SU
                    // code.
                    qualityContainer = (scannerBussinessItem.Childs[0].Properties.Where(pr =>
                  pr.Properties["ItemType"].Equals("SU", StringComparison.InvariantCultureIgnoreCase) &&
                  pr.Properties["ItemCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault());

                    if (qualityContainer != null)
                    {
                        int lineNum = qualityContainer["WMSLineNum"];
                        string masterSu = qualityContainer["MasterSuCode"];

                        return ExistingSUGetLineDetails(scannerBussinessItem, lineNum, masterSu);
                    }
                    else
                    {
                        // If the scanned SU is the item's own SU, the request is rejected.
                        if (scannerBussinessItem["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase))
                            return ResponseTools.GetErrorResponse("SU already selected");

                        // If the scanned SU is the item's Parent, the scan is handled as a back
                        // step.
                        if (scannerBussinessItem["Parent"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase))
                            return ExistingSUDetailBackPressed(scannerBussinessItem);
                    }
                }
                // Reached when nothing matched. That covers no SU code, no matching SU line, and
                // an SU that is neither the item's own SU nor its Parent. The response then
                // becomes a 500 carrying the translated message.
                scannerResponse.StatusCode = HttpStatusCode.InternalServerError;
                scannerResponse.Content = new StringContent(Translator.Translate("Invalid barcode"));
            }

            return scannerResponse;
        }

        [Route("api/existingsu/scannerquantity")]
        [HttpPut]
        [SupportedScanningSegments(Segments.Quality)]
        public HttpResponseMessage ScannerQuantity([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var scannerResponse = new HttpResponseMessage(HttpStatusCode.OK);

            BusinessItem scannerBussinessItem = scannerData.BusinessItem;

            var barcoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerValue);

            var scanner = new HelperScanner(barcoder, this.Connection);

            double baseQty = scanner.GetQuantity(scannerValue);

            // A quantity of zero leaves CurrentItemSelectedQty as posted. For example, a scan that
            // yields 5 sets it to 5, and one that yields 0 changes nothing.
            if (baseQty != 0)
                scannerBussinessItem["CurrentItemSelectedQty"] = baseQty;

            // The whole business item, updated or not, is returned as JSON with status 200.
            scannerResponse.Content =
                new ObjectContent<BusinessItem>(scannerBussinessItem, new JsonMediaTypeFormatter());
            return scannerResponse;
        }
    }
}
