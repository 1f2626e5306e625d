/*
 * Endpoints for adding lines to a goods issue. The scanner endpoint picks a barcoder for the
 * posted scan, resolves it to an item code and passes the item to the goods-issue manager. The
 * other three endpoints only change flags and quantities on the posted BusinessItem and return it
 * as JSON with status 200.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System.Web.Http.Description;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using NLog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using static CylaLia.WebAPI.Tools.ControllerTools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        [SupportedScanningSegments("ItemCode")]
        [HttpPut]
        [Route("api/goodsissue/Scanner/AddNewItem")]
        public BusinessItem ScannerAddNewItem(ScannerPlaceholder scannerData, string whsCode)
        {
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var scanner = new CylaLia.WebAPI.Model.Scanner.HelperScanner(barcoder, Connection);
            BusinessItem bi = scannerData.BusinessItem;
            string itemCode = scanner.GetItemCode(scannerData.ScannerData.RawDataString, "");
            // A null item code means the scan could not be resolved, so a translated error is
            // thrown before the manager is called.
            if (itemCode == null) throw new Exception(Translator.Translate("Invalid barcode"));
            // The out value is required by the manager's signature but is never read here.
            int result = -1;
            return ControllerTools.GoodsIssue.Manager.AddNewItem(Request, bi, itemCode, whsCode, Connection, out result, Session);
        }

        [HttpPut]
        [Route("api/goodsissue/DoAddBatch")]
        public HttpResponseMessage DoAddBatch(BusinessItem bi)
        {
            HttpResponseMessage msg = new HttpResponseMessage(HttpStatusCode.OK);
            string Whscode = bi.Header["WhsCode"];
            // A bin entry of 0 or -1 counts as no default bin. Bin selection is then shown only
            // when the warehouse code is non-empty and bins are enabled for that warehouse.
            int defaultBin = bi.Header["BinAbsEntry"];
            bi["ShowBatchQueue"] = true;
            // Clears DistNumber so that no earlier number is sent back to the client.
            bi["DistNumber"] = "";
            if ((!string.IsNullOrEmpty(Whscode)) && ((defaultBin == 0) || (defaultBin == -1)) && Connection.BinEnabled(Whscode))
                bi["ShowBinSelection"] = true;
            else
                bi["ShowBinSelection"] = false;
            // For example, OpenQuantity 10 and Quantity 4 give 6, while Quantity 12 gives -2,
            // which is clamped to 0.
            double openQuantity = bi["OpenQuantity"] - bi["Quantity"];
            bi["OpenQuantity"] = openQuantity > 0 ? openQuantity : 0d;

            msg.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return msg;
        }

        [HttpPut]
        [Route("api/goodsissue/DoAddSerial")]
        public HttpResponseMessage DoAddSerial(BusinessItem bi)
        {
            HttpResponseMessage msg = new HttpResponseMessage(HttpStatusCode.OK);
            CylaLia.Connection.WMSConnection cn = Connection;
            bi["EditSerialQty"] = false;
            bi["DistNumber"] = "";
            // ShowBinSelection is only ever set to true here; otherwise it keeps the value the
            // client posted.
            if (bi["FromBinEnabled"])
                bi["ShowBinSelection"] = true;
            msg.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return msg;
        }

        [HttpPut]
        [Route("api/goodsissue/DoAddNone")]
        public HttpResponseMessage DoAddNone(BusinessItem bi)
        {
            HttpResponseMessage msg = new HttpResponseMessage(HttpStatusCode.OK);
            CylaLia.Connection.WMSConnection cn = Connection;
            bi["EditNoneQty"] = false;
            // Bin selection is needed only when from-bins are enabled and the return manager finds
            // no default bin, which it reports as 0.
            if (bi["FromBinEnabled"] && (Return.Manager.GetDefaultBinAbsToReturn(cn, bi["WhsCode"], bi["ItemCode"]) == 0))
                bi["ShowBinSelection"] = true;
            msg.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return msg;
        }

        
    }
}
