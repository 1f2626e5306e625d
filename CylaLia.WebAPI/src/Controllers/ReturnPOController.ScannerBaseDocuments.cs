/*
 * Scanner endpoints for a purchase return pick an open source document or add an item from a
 * scanned barcode. Each one chooses a barcode decoder from the scan data and the connection's
 * token and database flag. The document endpoints look up an open goods receipt ("OPDN") or return
 * request ("OPRR") by the scanned number. They check the hit with a custom query, write it to the
 * parent business item as "DocEntry" and return that document's line list. The item endpoints
 * resolve an item code and warehouse, then hand them to AddNewItem.
 */
using System;
using CylaLia.Base.CustomQuery;
using CylaLia.WebAPI.Model.Scanner;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.Base;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/ReturnPO/Scanner/GRPO")]
        [SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannerGRPO(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var sboConnection = Connection;
            var parentBusinessItem = scannerData.BusinessItem;
            // Parse must run before GetDocNumber, which reads the decoded segments of this raw
            // scan.
            decoder.Parse(scannerData.ScannerData.RawData);
            // The transaction object comes from the business item sent by the client and is only
            // passed on to the custom query check.
            var TransactionWMS = (TransactionWMS)parentBusinessItem["TransactionWMS"];

            var docNumber = decoder.GetDocNumber();
            var query = @"SELECT ""DocEntry"" FROM ""OPDN"" WHERE ""DocStatus"" <> 'C' AND ";

            int docNumberValue;
            // If the scanned text is not an integer, TryParse leaves 0, so "ABC" becomes a query
            // for number 0.
            int.TryParse(docNumber, out docNumberValue);

            // The flag decides whether the scan is the user-facing document number or the internal
            // entry key. For example, a scan of "1042" with the flag on adds "DocNum" = 1042.
            if (CustomConfiguration.ReadBoolValue("ReturnPOScanDocNumGoodsReceiptPO"))
                query += $@"""DocNum"" = {docNumberValue}";
            else
                query += $@"""DocEntry"" = {docNumberValue}";

            int grpoDocEntry = sboConnection.ExecuteScalar<Int32>(query);

            // A result of 0 counts as not found, which also covers scans that failed to parse.
            if (grpoDocEntry != 0)
            {
                // A document that exists but fails the custom search query throws. A missing
                // document instead returns an error response below.
                if (
                   !CustomQueryManager.Manager.ValidScannerValue(grpoDocEntry.ToString(), sboConnection, Request, TransactionWMS,
                       QueryTypeEnum.UDO_SearchGoodsReceiptPO, parentBusinessItem, null, null, parentBusinessItem.UserFields, false))
                    throw new Exception(Translator.Translate("GRPO not found"));

                // The entry is stored on the business item before the line list is built from it.
                parentBusinessItem["DocEntry"] = grpoDocEntry;
                return GetGRPOItemListLine(parentBusinessItem, grpoDocEntry);
            }

            response = ResponseTools.GetErrorResponse(Translator.Translate("GRPO not found"));
            return response;
        }

        [HttpPut]
        [Route("api/ReturnPO/Scanner/Request")]
        [SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannerRequest(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var sboConnection = Connection;
            var parentBusinessItem = scannerData.BusinessItem;
            decoder.Parse(scannerData.ScannerData.RawData);
            var TransactionWMS = (TransactionWMS)parentBusinessItem["TransactionWMS"];

            var docNumber = decoder.GetDocNumber();
            var query = @"SELECT ""DocEntry"" FROM ""OPRR"" WHERE ""DocStatus"" <> 'C' AND ";

            int docNumberValue;
            int.TryParse(docNumber, out docNumberValue);

            // The return request lookup reads the same goods receipt flag, so both scans switch
            // between number and key together.
            if (CustomConfiguration.ReadBoolValue("ReturnPOScanDocNumGoodsReceiptPO"))
                query += $@"""DocNum"" = {docNumberValue}";
            else
                query += $@"""DocEntry"" = {docNumberValue}";

            int requestDocEntry = sboConnection.ExecuteScalar<Int32>(query);

            if (requestDocEntry != 0)
            {
                // Validation uses the return request query type, and a rejection throws just as in
                // the receipt scan.
                if (
                   !CustomQueryManager.Manager.ValidScannerValue(requestDocEntry.ToString(), sboConnection, Request, TransactionWMS,
                       QueryTypeEnum.UDO_SearchGoodsReturnRequest, parentBusinessItem, null, null, parentBusinessItem.UserFields, false))
                    throw new Exception(Translator.Translate("Request not found"));

                parentBusinessItem["DocEntry"] = requestDocEntry;
                return GetRequestItemListLine(parentBusinessItem, requestDocEntry);
            }

            response = ResponseTools.GetErrorResponse(Translator.Translate("Request not found"));
            return response;
        }

        [HttpPut]
        [Route("api/ReturnPO/Scanner/AddNewItem")]
        [SupportedScanningSegments("ItemCode")]
        public HttpResponseMessage ScannerAddNewItem(ScannerPlaceholder scannerData, string whsCode, string printerName = "")
        {
            HttpResponseMessage httpResponseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner helper = new HelperScanner(decoder, Connection);
            var parentBusinessItem = scannerData.BusinessItem;

            string cardCode = parentBusinessItem["CardCode"];
            // The raw scan string and the business item's card code go to the helper. A null
            // result means no item could be resolved, and the request fails with "Invalid
            // barcode".
            string itemCode = helper.GetItemCode(scannerData.ScannerData.RawDataString, cardCode);
            if (itemCode == null) { throw new Exception(Translator.Translate("Invalid barcode")); }
            return AddNewItem(parentBusinessItem, itemCode, whsCode, decoder, scannerData.ScannerData.RawDataString, printerName, "", "", false);
        }

        [HttpPut]
        [Route("api/ReturnPO/Scanner/WhsSelectNewItem")]
        public HttpResponseMessage ScannerWhsSelectNewItem(ScannerPlaceholder scannerData, string printerName = "")
        {
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            // Expects at least two business items, the parent document first and the new line
            // second. The line supplies the item code, the warehouse and the raw scan stored with
            // it, so nothing is decoded from this request's raw data here.
            var parent = scannerData.PlaceHolder.BusinessItems[0];
            var child = scannerData.PlaceHolder.BusinessItems[1];

            return AddNewItem(parent, child["ItemCode"], child["WhsCode"], decoder, child["ScanValueRawData"], printerName);
        }
    }
}
