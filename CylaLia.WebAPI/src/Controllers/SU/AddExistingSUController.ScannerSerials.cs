/*
 * Handles two scanner endpoints for adding an existing SU. ScannerSerials decodes a scanned serial
 * and appends it to the business item's semicolon-separated CurrentItemDistNumber list when a
 * StorageInfo entry carries that serial. ScannerSuList resolves an SU code or SSCC from the scan,
 * rejects blocked or unknown SUs, and otherwise hands the item to SelectExistingSU. Both choose a
 * decoder per request with the connection token and IsHana flag.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;

namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : BaseController
    {
        [HttpPut]
        [Route("api/existingsu/scannerSerials")]
        [SupportedScanningSegments("SerialNumber")]
        public HttpResponseMessage ScannerSerials([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var value = scannerData.BusinessItem;

            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var isParsed = decoder.Parse(scannerValue);

            var distNumber = string.Empty;
            // The serial is read whatever Parse returned, so only an empty serial stops
            // processing.
            distNumber = decoder.GetSerial();

            // With no serial, no StorageInfo section or no matching entry, the item goes back
            // unchanged with status 200.
            if (!string.IsNullOrEmpty(distNumber))
            {
                var storageInfoSection = value.Childs.Where(x => x.Id.EqualsICIC("StorageInfo")).FirstOrDefault();
                if (storageInfoSection != null)
                {
                    // Each property's CurrentItemDistNumber is compared to the scan ignoring case.
                    var matchingItem = storageInfoSection.Properties.Where(x => (bool)x.Properties["CurrentItemDistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if (matchingItem != null)
                    {
                        // The Boolean result is not checked, so a repeated scan still answers 200
                        // and leaves the item unchanged.
                        AddSerialFromScanner(value, distNumber);

                    }
                }

            }
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }
        /// <summary>
        /// Returns false only when the serial is already listed. Unlike the StorageInfo match, this
        /// check is case-sensitive. Example: "A;B" plus "C" becomes "A;B;C"; "A;B" plus "B" returns
        /// false and stays "A;B".
        /// </summary>
        private bool AddSerialFromScanner(BusinessItem value, string serial)
        {
            var result = true;
            // An empty field takes the serial alone, so the list never begins with a separator.
            if (string.IsNullOrEmpty(value["CurrentItemDistNumber"]))
                value["CurrentItemDistNumber"] = serial;
            else
            {
                var items = ((string)value["CurrentItemDistNumber"]).Split(';');
                if (items.Any(c => c == serial.ToString()))
                    result = false;
                else
                {
                    value["CurrentItemDistNumber"] += ";" + serial;
                }

            }
            return result;
        }
        [HttpPut]
        [Route("api/existingsu/scannersulist")]
        [SupportedScanningSegments("SUCode", "SSCC")]
        public HttpResponseMessage ScannerSuList([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var value = scannerData.BusinessItem;

            var suCodeFromScanner = string.Empty;
            suCodeFromScanner = LicensePlateManager.GetSUCodeFromScanner(decoder, scannerValue, Connection);


            if (!string.IsNullOrEmpty(suCodeFromScanner))
            {
                // A non-empty result is a message that is translated and returned as an error
                // response.
                var blockedStatusResponse = LicensePlateManager.BlockSUActionByStatus(Connection, suCodeFromScanner);

                if (!string.IsNullOrEmpty(blockedStatusResponse))
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate(blockedStatusResponse));
                }
                if (LicensePlateManager.SUExists(Connection, suCodeFromScanner, true, false, false))
                {
                    // SUScan is set on the header before the item is passed to SelectExistingSU,
                    // which builds the response.
                    value.Header["SUScan"] = true;
                    return SelectExistingSU(value, suCodeFromScanner);
                }
                else
                {
                    // An SU code the lookup rejects gets status 500 with a translated message
                    // instead of the item.
                    response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    response.Content = new StringContent(Translator.Translate("Incorrect SU Code or SSCC"));
                    return response;
                }
            }
            else
            {
                // No SU code could be taken from the scan.
                response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                response.Content = new StringContent(Translator.Translate("Invalid barcode"));
                return response;
            }


        }

    }

}
