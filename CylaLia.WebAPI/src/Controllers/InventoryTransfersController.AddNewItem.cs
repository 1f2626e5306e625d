/*
 * Serves PUT endpoints for inventory transfers: one adds a new item line and three accept scanned
 * input. Each endpoint gets the business-object cache service from the IoC container and swaps the
 * posted business item for its cached version before doing any work. Adding an item runs an enable
 * check and then hands off to the inventory transfer manager, and the result is written back to
 * the cache. The three scanner routes differ only in how they pick the decoder, the scanned text
 * and the line number, and all of them call one shared scanner overload.
 */
using CylaLia.Core;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Tools;
using CylaLia.ProcessForce.API;

using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Barcode.Decoder;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {

        // PUT api/inventorytransfer/AddNewItem
        [HttpPut, Route("api/inventorytransfer/AddNewItem")]
        public BusinessItem AddNewItemEntryPoint([FromBody] BusinessItem value, [FromUri] string itemCode, [FromUri] string whsCode, [FromUri] string uom)
        {
            var cache = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            value = cache.GetCachedBO(value);
            var response = AddNewItem(value, itemCode, whsCode, uom);
            // UpdateBO receives the full response, and ThinnerBO runs only afterwards; reversing
            // these two lines would store the ThinnerBO result in the cache instead.
            cache.UpdateBO(response);
            response = cache.ThinnerBO(response);
            return response;
        }
        private BusinessItem AddNewItem([FromBody] BusinessItem value, [FromUri] string itemCode, [FromUri] string whsCode, [FromUri] string uom)
        {
            var wmsConnection = Request.GetWMSConnection(true);
            // The business item is checked before the manager is asked to add anything.
            DocumentsTools.Common.Manager.CheckEnableAddingNewItem(value);
            return ControllerTools.InventoryTransfer.Manager.AddNewItem(Request, value, itemCode, whsCode, wmsConnection, Session, uom);
        }

        [HttpPut, Route("api/inventorytransfer/scanner2")]
        [SupportedScanningSegments("ItemCode", "BatchNumber", "SerialNumber", "WhsCode", "BinOrWhs", "Quantity", "SUCode", "SSCC")]
        public HttpResponseMessage scannerNew(ScannerPlaceholder scannerData, string scannerValue = "", string whsCode = "", string itmCode = "", bool ignoreQuestion = false, string steps = "", string scannerAdditionalInfo = "", string printerName = "", int wmsLineNum = -1)
        {
            IBOCacheService documentsCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();

            BarcodeDecoder barcoder;
            // A value of -1 means the caller gave no line number, so it is read from the cached
            // item's "WMSLineNum" field.
            if (wmsLineNum == -1)
            {
                // The raw cached form is read here, before the next line replaces
                // scannerData.BusinessItem with the GetCachedBO result.
                BusinessItem businessItem = documentsCacheService.GetCachedBORaw(scannerData.BusinessItem);
                wmsLineNum = businessItem["WMSLineNum"];
            }
            scannerData.BusinessItem = documentsCacheService.GetCachedBO(scannerData.BusinessItem);
            barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            // The scanned text comes from the raw character data in the scanner payload, not from
            // the scannerValue parameter.
            var scannerValueOriginal = new string(scannerData.ScannerData.RawData);
            // True is passed as scannerSource, and the line number is either the one given or the
            // one read from the cache.
            return scanner(scannerData.BusinessItem, barcoder, documentsCacheService, scannerValueOriginal, whsCode, itmCode, ignoreQuestion, steps, scannerAdditionalInfo, printerName, true, wmsLineNum);

        }
        [HttpPut, Route("api/inventorytransfer/ScannerCustom")]
        public HttpResponseMessage ScannerCustom(ScannerPlaceholder scannerData, string scannerValue = "", string whsCode = "", string itmCode = "", bool ignoreQuestion = false, string steps = "", string scannerAdditionalInfo = "", string printerName = "")
        {
            IBOCacheService documentsCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            scannerData.BusinessItem = documentsCacheService.GetCachedBO(scannerData.BusinessItem);
            BarcodeDecoder barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var scannerValueOriginal = new string(scannerData.ScannerData.RawData);
            // A non-empty scannerValue replaces the raw scan; an empty string or null keeps the
            // decoded payload text.
            if (!string.IsNullOrEmpty(scannerValue))
            {
                scannerValueOriginal = scannerValue;
            }

            // No line number lookup happens on this route, so -1 is always passed on.
            return scanner(scannerData.BusinessItem, barcoder, documentsCacheService, scannerValueOriginal, whsCode, itmCode, ignoreQuestion, steps, scannerAdditionalInfo, printerName, true, -1);
        }
        // PUT api/inventorytransfer/scanner
        [HttpPut, Route("api/inventorytransfer/scanner")]
        public HttpResponseMessage scanner([FromBody] BusinessItem value, string scannerValue = "", string whsCode = "", string itmCode = "", bool ignoreQuestion = false, string steps = "", string scannerAdditionalInfo = "", string printerName = "", bool scannerSource = false, int wmsLineNum = -1)
        {
            IBOCacheService documentsCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            value = documentsCacheService.GetCachedBO(value);

            // The cast makes the call bind to the overload that takes a BarcodeDecoder, not to
            // this method, whose second parameter is a string. No decoder is selected here, and
            // scannerSource is passed through as given, false by default.
            return scanner(value, (BarcodeDecoder)null, documentsCacheService, scannerValue, whsCode, itmCode, ignoreQuestion, steps, scannerAdditionalInfo, printerName, scannerSource, wmsLineNum);

        }
    }
}
