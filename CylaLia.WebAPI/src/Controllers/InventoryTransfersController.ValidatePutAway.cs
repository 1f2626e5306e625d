/*
 * Decides which entry step an inventory transfer put-away line still needs, and exposes two PUT
 * routes that first refresh the header item from the business-object cache. ValidatePutAway reads
 * the header at index 0 and the line at index 1. It checks quantity, target warehouse and bin
 * depending on type, then sets display flags and Completed on the line. It returns the line as
 * JSON, or a 500 response carrying a message. Both routes swap element 0 for its cached copy, then
 * pass the placeholder, item code and cache service to a ProcessPutAway overload.
 */
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API;
using CylaLia.WMS.API.BOCache;
using CylaLia.WebAPI.Model.TimeActionFilter;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// Expects at least two business items, or the indexing throws. Any type other than "qty"
        /// or "whs", including the empty default, skips both checks, so showEntry stays true and
        /// the line is marked completed.
        /// </summary>
        private HttpResponseMessage ValidatePutAway([FromBody] BusinessItemPlaceholder items, string itemCode, [FromUri]string type = "")
        {
            var WMSConnection = Request.GetWMSConnection();

            var objHeader = items.BusinessItems[0];
            var objLine = items.BusinessItems[1];

            var showEntry = true;
            string toWhsCode = "";

            // ToWhsCode is optional on the line; when it is absent, toWhsCode stays empty and is
            // handled the same as an unset warehouse.
            var whsCode = objLine.Header.FirstOrDefault(pr => pr.Name.Equals("ToWhsCode", StringComparison.InvariantCultureIgnoreCase));
            if (whsCode != null)
                toWhsCode = whsCode.Value;

            bool HasError = false;
            string Message = "";

            if (type.Equals("qty", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, StockQuantity 5 and Quantity 8 give the message "Quantity cannot be
                // greater than 5", while equal values pass. Processing continues after the error,
                // so the flags below are still set.
                if (objLine.Header["StockQuantity"] < objLine.Header["Quantity"])
                {
                    HasError = true;
                    Message = $@"{Translator.Translate("Quantity cannot be greater than")} {objLine.Header["StockQuantity"]}";
                }

                if (string.IsNullOrEmpty(toWhsCode))
                {
                    showEntry = false;
                    if (whsCode != null)
                        whsCode.Value = "";
                    objLine["ShowWhsEntry"] = true;
                }
                else
                {
                    if (WMSConnection.BinEnabled(toWhsCode))
                    {
                        var baseLine = objLine.GetValue("BaseDocLineNum", -1);
                        var binOnLine = objLine.GetValue("BinCodeSetOnDocumentLine", false);

                        // True when the line has no base document line (the -1 default), or has
                        // one but no bin set on it. A based line that already has its bin keeps
                        // showEntry true.
                        if (baseLine < 0 || (!binOnLine && baseLine >= 0))
                        {
                            showEntry = false;

                            objLine.Header["ToBinEnabled"] = true;
                            objLine["ShowBinEntry"] = true;
                        }
                    }
                }
            }
            if (type.Equals("whs", StringComparison.InvariantCultureIgnoreCase))
            {
                if(string.IsNullOrEmpty(toWhsCode))
                {
                    showEntry = false;
                    if (whsCode != null)
                        whsCode.Value = "";
                }
                else if (WMSConnection.BinEnabled(toWhsCode))
                {
                    showEntry = false;
                    objLine.Header["ToBinEnabled"] = true;
                    // A ToBinAbs above zero means a bin is already chosen, so the bin prompt is
                    // hidden and the line can complete.
                    if (objLine.Header["ToBinAbs"] <= 0)
                        objLine["ShowBinEntry"] = true;
                    else
                    {
                        objLine["ShowBinEntry"] = false;
                        showEntry = true;
                    }
                }
            }

            // Only a line needing no further warehouse or bin entry reaches this branch, which
            // clears the header item code and flags the line complete.
            if(showEntry)
            {
                objHeader.Header["ItemCode"] = "";
                objLine.Header["Completed"] = true;

            }
            else 
                objLine.Header["Completed"] = false;

            // On error, only the message text is returned with status 500; the line flags set
            // above are not sent back.
            if (HasError)
            {
                var httpError = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                httpError.Content = new StringContent(Message);
                return httpError;
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent(objLine.GetType(), objLine, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut, Route("api/InventoryTransfers/scan/processPutAway")]
        public CylaLia.WebAPI.Model.BusinessItem.BusinessItem ProcessPutAway([FromBody] ScannerPlaceholder scannerData, string itemCode, [FromUri]string type = "")
        {
            var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();

            // Element 0, the header, is replaced by its cached copy before processing; the scanner
            // payload wraps the placeholder in PlaceHolder.
            scannerData.PlaceHolder.BusinessItems[0] = boCacheService.GetCachedBO(scannerData.PlaceHolder.BusinessItems[0]);

            return ProcessPutAway(scannerData.PlaceHolder, itemCode, boCacheService, type);
        }

        [HttpPut, Route("api/InventoryTransfers/processPutAway")]
        public CylaLia.WebAPI.Model.BusinessItem.BusinessItem ProcessPutAwayEntryPoint([FromBody] BusinessItemPlaceholder items, string itemCode, [FromUri]string type = "")
        {
            var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();

            // Same cache swap as the scanner route, but the placeholder arrives directly in the
            // body.
            items.BusinessItems[0] = boCacheService.GetCachedBO(items.BusinessItems[0]);

            return ProcessPutAway(items, itemCode, boCacheService, type);
        }
    }
}
