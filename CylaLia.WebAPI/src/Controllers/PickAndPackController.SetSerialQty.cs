/*
 * Pick-and-pack endpoints that set quantities on a business item from serial numbers, and a
 * scanner route that refreshes item data. The serial numbers come either as a semicolon-separated
 * list the client already chose or as one scanned barcode. SetSerialQty counts the list.
 * PickSerialScan decodes the scan, checks it against custom query rules, then sets one unit. Both
 * return the modified item as the response body.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/pickandpack/SetSerialQty")]
        public HttpResponseMessage SetSerialQty(BusinessItem bi)
        {
            var resp = new HttpResponseMessage(HttpStatusCode.OK);
            // A missing DistNumber is rejected unless the header's MngMethod is "R".
            if (string.IsNullOrEmpty(bi["DistNumber"]) && bi.Header.GetValue<string>("MngMethod") != "R")
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("No Serial Number selected"));
            }
            // Quantity is the number of semicolon-separated entries, so "A1;A2;A3" gives 3.
            // PreviousQuantity is reset to 0.
            var distNumbers = bi.GetValue<string>("DistNumber").Split(new char[] { ';' }).ToList();
            bi["Quantity"] = distNumbers.Count;
            bi["StockQuantity"] = distNumbers.Count;
            bi["PreviousQuantity"] = 0;
            resp.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/pickandpack/PickSerialScan")]
        [SupportedScanningSegments(new string[] { "SerialNumber" })]
        public HttpResponseMessage PickSerialScan(ScannerPlaceholder scannerData)
        {
            WMSConnection conn = Connection;
            BarcodeDecoder bc = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner helper = new HelperScanner(bc, conn);
            // The decoder parses the raw scan before the helper extracts the serial number from
            // that same raw string.
            bc.Parse(scannerData.ScannerData.RawDataString);
            BusinessItem bi = scannerData.BusinessItem;
            string serialNumber = helper.GetSerialNumber(scannerData.ScannerData.RawDataString);
            // The query type is PickList when PF is installed and GoodsIssue otherwise, and it is
            // passed to the validation below.
            QueryTypeEnum queryType = conn.IsPFInstalled ? QueryTypeEnum.PickList : QueryTypeEnum.GoodsIssue;
            if (string.IsNullOrEmpty(serialNumber))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid barcode"));
            }
            // SerialAllocQty is set before validation, so the item checked by ValidScannerValue
            // already carries it.
            bi["SerialAllocQty"] = SerialTools.GetAllocValueSQL(TransactionWMS.pwtPickByBatchAll, conn);
            if (!CustomQueryManager.Manager.ValidScannerValue(serialNumber, conn, Request, TransactionWMS.pwtPickByBatchAll, queryType, bi, null, null, bi.UserFields, false))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid barcode"));
            }
            bi["DistNumber"] =  serialNumber;
            // One scan stands for one serial, so both quantities are 1, stored as doubles rather
            // than the integer counts SetSerialQty uses.
            bi["Quantity"] = 1d;
            bi["StockQuantity"] = 1d;
            return ResponseTools.GetResponse(bi);
        }
        [HttpPut]
        [Route("api/pickandpack/scanner/refreshItemData")]
        public HttpResponseMessage ScannerRefreshItemData(ScannerPlaceholder scannerData)
        {
            // Only the placeholder part of the scanner payload is handed to refreshItemData.
            return refreshItemData(scannerData.PlaceHolder, true);
        }
    }
}
