/*
 * Handles a scanner PUT for a pick list line by decoding the scanned barcode and, when the line's
 * warehouse uses bins, matching the scanned bin against the line's "BinData" rows to find a WMS
 * line number. A match is passed to EditPickListsNone in a new placeholder holding the same two
 * business items. No match gives an error response. Items are read by position, so the base item
 * must be at index 0 and the pick list item at index 1.
 */
using CylaLia.Base;
using CylaLia.WMS.API.Attributes.Barcoder;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WMS.API.Services;
using CylaLia.WebAPI.Model.TimeActionFilter;




using CylaLia.Barcode.Decoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {

        [HttpPut]
        [Route("api/pickandpack/ScannerEditPickListsNone")]
        [SupportedScanningSegments(new string[] { "BinOrWhs" })]
        public HttpResponseMessage ScannerEditPickListsNone(ScannerPlaceholder scannerData)
        {
            var connection = base.Connection;

            var barcoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, connection.Token, connection.IsHana);
            // Parse must run before HasValue, GetValue or RawData are read below.
            barcoder.Parse(scannerData.ScannerData.RawDataString);

            var baseBusinessItem = scannerData.PlaceHolder.BusinessItems[0];
            var pickListItem = scannerData.PlaceHolder.BusinessItems[1];

            string whsCode = pickListItem["WhsCode"];

            bool isBinActivate = connection.BinEnabled(whsCode);

            // A value of -1 means not found. It stays -1 when the warehouse has no bins or no row
            // matches, which leads to the error branch.
            int wmsLineNum = -1;
            
            if (isBinActivate)
            {
                string binCode = "";
                // A lot number identifier in the scan is taken as the bin code; otherwise the
                // whole raw scan is used.
                if (barcoder.HasValue(SupportedApplicationIdentifier.LotNumber))
                {
                    binCode = barcoder.GetValue(SupportedApplicationIdentifier.LotNumber);
                }
                else
                {
                    binCode = barcoder.RawData;
                }

                // Location is compared ignoring case, and the first matching row wins.
                var json = pickListItem.Childs.FirstOrDefault(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(c => c.GetValue<string>("Location").EqualsICIC(binCode));
                
                if (json != null)
                    wmsLineNum = (int)json["WMSLineNum"];
            }


            if (wmsLineNum != -1)
            {
                var orgPlaceholder = new BusinessItemPlaceholder();
                orgPlaceholder.BusinessItems.Add(baseBusinessItem);
                orgPlaceholder.BusinessItems.Add(pickListItem);
                return EditPickListsNone(orgPlaceholder, wmsLineNum, 0, -1);
            }
            else
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Bin Code or barcode"));
        }

    }
}
