/*
 * Scanner endpoints for goods receipt turn a scanned barcode into an SU code, a purchase order or
 * reserve invoice entry, or an item code. They then hand the request's document (a BusinessItem)
 * to shared methods such as AddSUFromScan, GetDetailsDocFromPO, GetDetailsDocFromAPReserveInvoice
 * and AddNewItem. Document lookups return an error response when nothing matches instead of
 * throwing. The exception is the item scan, which throws. SynchronizeInDB and
 * SynchroniseSingleUnit copy the document's received content onto a stored SU, so the stored unit
 * can be saved in its place.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.SU;
using CylaLia.Base.CustomQuery;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using System.Collections.Generic;
using CylaLia.Connection;
using System.Linq;
using CylaLia.Tools;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Tools.CustomQuery;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WebAPI.Model.Placeholders;
using System.Web;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Acts only when the plate's "InDB" flag is false. The three ref arguments are reassigned
        /// only when a stored SU with child properties is found. Otherwise callers keep the values
        /// they passed in.
        /// </summary>
        private static void SynchronizeInDB(BusinessItem value, SUManager suManager, LicensePlate lpl, ref BusinessItem bi, ref List<LicensePlate> itemsMatch, ref LicensePlate lplToSave)
        {
            if (!lpl["InDB"])
            {
                var lplCode = lpl["SUCode"];
                LicensePlate su = suManager.GetSU(lplCode);
                // A unit not stored yet (a new one), with no children, or whose first child has no
                // properties, has nothing to copy, so the method returns before touching any ref argument.
                if (su == null || su.Childs.Count == 0 || (su.Childs.Count > 0 && su.Childs[0].Properties.Count == 0)) return;

                // First pass: the document's own plate with this code goes through the helper with
                // a code-match predicate, and itemsMatch is replaced by what the helper returns.
                bi = new BusinessItem();
                bi.LicensePlates.Add(value.LicensePlates.Where(x => x.LicensePlateCode == lplCode).FirstOrDefault());
                itemsMatch = DocumentsTools.IterateActionOverItemsLicencePlates(bi, itemsMatch, x => x.LicensePlateCode == lplCode);

                // Second pass: a fresh item holds the stored SU, and each of its units is run
                // through SynchroniseSingleUnit against the document. This pulls received content
                // into the stored copy.
                bi = new BusinessItem();
                bi.LicensePlates.Add(su);
                itemsMatch = DocumentsTools.IterateActionOverItemsLicencePlates(bi, itemsMatch, x => SynchroniseSingleUnit(x, value));

                // The caller saves the stored SU, now carrying the document's content, rather than
                // the plate that came in with the request.
                lplToSave = su;
            }
        }

        /// A unit of the stored SU takes the content and place of the same unit received on the document; false when the document lacks it.
        private static bool SynchroniseSingleUnit(LicensePlate unit, BusinessItem value)
        {
            var received = DocumentsTools.FindLicencePlate(value, unit.LicensePlateCode);
            // If the document lacks the code, the result is false. If the lookup returns this very
            // instance, there is nothing to copy and the result is true.
            if (received == null || ReferenceEquals(received, unit))
                return received != null;
            unit.Childs = received.Childs;
            // Only header fields the received unit actually has are copied. Any of the five it
            // lacks keep the unit's current value.
            foreach (var name in new[] { "WhsCode", "BinAbs", "BinCode", "CardCode", "Status" }.Where(n => received.Header.Exists(p => p.Name.EqualsICIC(n))))
                unit[name] = received[name];
            return true;
        }

        [HttpPut, Route("api/GoodsReceiptPO/SelectExistingSUFromList")]
        public HttpResponseMessage SelectExistingSUFromList(BusinessItem value, string lplCode)
        {
            var response = new HttpResponseMessage();
            string cardCode = value["CardCode"];

            // All three must hold: a non-empty code, an SU the manager reports as existing, and a
            // code not already on the document. Any failure, including scanning an SU that is
            // already on the document, gives the same "Invalid SU Code" error.
            if (!string.IsNullOrEmpty(lplCode) && LicensePlateManager.SUExists(Connection, lplCode, true, true, false) &&
                DocumentsTools.FindLicencePlate(value, lplCode) == null)
            {
                var addSU = AddSUFromScan(value, lplCode, false, cardCode, "AddExistSU");
                // ContentType 1 means Content is a response to return as it stands. Otherwise
                // Content holds the updated document, which replaces value.
                if (addSU.ContentType == 1)
                {
                    return addSU.Content;
                }
                value = addSU.Content;

                HighlightExistingSU(value, lplCode);
            }
            else
            {
                return ResponseTools.GetErrorResponse("Invalid SU Code");
            }

            // The document is returned as JSON with the default OK status of a new
            // HttpResponseMessage.
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/GoodsReceiptPO/scanner/SelectExistingSUFromList")]
        [SupportedScanningSegments(nameof(SupportedSegments.SUCode),
                                  nameof(SupportedSegments.SSCC))]
        public HttpResponseMessage ScannerSelectExistingSUFromList(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "", bool ignoreQuestion = false, string printerName = "")
        {
            var response = new HttpResponseMessage();
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;
            var value = scannerData.BusinessItem;
            // Only the scanned value is used here. Validation and adding are left to
            // SelectExistingSUFromList, so both routes behave the same once a code is found.
            var lplCode = LicensePlateManager.GetSUCodeFromScanner(decoder, scannerData.ScannerData.ScannerValue, conn);

            if (string.IsNullOrEmpty(lplCode))
                return ResponseTools.GetErrorResponse("Invalid barcode");

            return SelectExistingSUFromList(value, lplCode);
        }

        [HttpPut, Route("api/GoodsReceiptPO/Scanner/ScannerPurchaseOrder")]
        [SupportedScanningSegments(nameof(SupportedSegments.PurchaseOrderNo),
                                   nameof(SupportedSegments.DocNumber))]
        public HttpResponseMessage ScannerPurchaseOrder(ScannerPlaceholder scannerData, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage();
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;
            var value = scannerData.BusinessItem;

            TransactionWMS transaction = (TransactionWMS)value["TransactionWMS"];
            // Negative quantities are enabled only for expected-document transactions when the
            // configuration flag is on. The flag is written into the document before the lookup,
            // so later steps see it.
            bool negativeInventory = transaction == TransactionWMS.ExpectedDocument && CustomConfiguration.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem");

            value["EnableNegativeInventory"] = negativeInventory;
            decoder.Parse(scannerData.ScannerData.RawData);
            string entry = "0";
            // A document-number identifier takes priority, with its leading zeros stripped. For
            // example, "000123" becomes "123". Without one, the decoder's generic document number
            // is used.
            if (decoder.HasValue(SupportedApplicationIdentifier.DocumentNumber))
                entry = decoder.GetValue(SupportedApplicationIdentifier.DocumentNumber).TrimStart(new char[] { '0' });
            else
                entry = decoder.GetDocNumber();

            int entryNumber;
            // If parsing fails, entryNumber is left at 0. Because the value is an int, only digits
            // reach the query text below.
            int.TryParse(entry, out entryNumber);

            var sqlQueryCommand = $@"SELECT ""DocEntry"" FROM ""OPOR"" WHERE ""DocStatus"" <> 'C' AND ";
            // The configuration flag selects whether the scanned number is matched against DocNum
            // or DocEntry. Closed orders are excluded either way.
            var searchKey = CustomConfiguration.ReadBoolValue("GRPOScanDocNumBaseDocument") ? "DocNum" : "DocEntry";
            sqlQueryCommand += $@"""{searchKey}"" = {entryNumber}";

            var docEntry = conn.ExecuteScalar<int>(sqlQueryCommand);

            // A zero result counts as not found. A match must also pass the custom scanner-value
            // query for this transaction before the order is opened.
            if (docEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(
                    docEntry.ToString(),
                    conn,
                    Request,
                    transaction,
                    QueryTypeEnum.GoodsReceiptQueryPO,
                    value,
                    null, null, value.UserFields))
            {
                // DocEntry is stored on the document before the details are loaded from the order.
                value["DocEntry"] = docEntry;
                return GetDetailsDocFromPO(value, docEntry.ToString(), ignoreQuestion);
            }
            else
            {
                response = ResponseTools.GetErrorResponse(Translator.Translate("Purchase Order not found"));
                return response;
            }
        }

        [HttpPut, Route("api/GoodsReceiptPO/Scanner/ScannerAPReserveInvoice")]
        [SupportedScanningSegments(nameof(SupportedSegments.DocNumber))]
        public HttpResponseMessage ScannerAPReserveInvoice(ScannerPlaceholder scannerData, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage();
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;
            var value = scannerData.BusinessItem;

            TransactionWMS transaction = (TransactionWMS)value["TransactionWMS"];
            bool negativeInventory = transaction == TransactionWMS.ExpectedDocument && CustomConfiguration.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem");

            decoder.Parse(scannerData.ScannerData.RawData);
            // Unlike the purchase order scan, only the decoder's generic document number is read
            // here. No identifier lookup or zero stripping is done, although int parsing still
            // accepts leading zeros.
            string entry = decoder.GetDocNumber();
            value["EnableNegativeInventory"] = negativeInventory;

            int entryNumber;
            int.TryParse(entry, out entryNumber);

            // Only reserve invoices that are not closed and whose inventory status is still open
            // can be scanned.
            var sqlQueryCommand = $@"SELECT ""DocEntry"" FROM ""OPCH"" WHERE ""DocStatus"" <> 'C' AND ""InvntSttus"" = 'O' AND ";
            var searchKey = CustomConfiguration.ReadBoolValue("GRPOScanDocNumBaseDocument") ? "DocNum" : "DocEntry";
            sqlQueryCommand += $@"""{searchKey}"" = {entryNumber}";

            var docEntry = conn.ExecuteScalar<int>(sqlQueryCommand);

            if (docEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(
                     docEntry.ToString(),
                     conn,
                     Request,
                     transaction,
                     QueryTypeEnum.GoodsReceiptReserveInvoicePO,
                     value,
                     null, null, value.UserFields))
            {
                value["DocEntry"] = docEntry;
                // The entry reaches GetDetailsDocFromAPReserveInvoice only through
                // value["DocEntry"], which is set on the line above.
                return GetDetailsDocFromAPReserveInvoice(value, ignoreQuestion);
            }
            else
            {
                response = ResponseTools.GetErrorResponse(Translator.Translate("A\\P Reserve Invoice not found"));
                return response;
            }
        }

        [HttpPut, Route("api/GoodsReceiptPO/Scanner/WhsSelectNewItem")]
        public HttpResponseMessage ScannerWhsSelectNewItem(ScannerPlaceholder scannerData, string printerName = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // The placeholder carries two items. The first is the receipt document; the second is
            // the chosen item, holding ItemCode, WhsCode and the raw scan text.
            var value = scannerData.PlaceHolder.BusinessItems[0];
            var itemData = scannerData.PlaceHolder.BusinessItems[1];

            // The warehouse comes from the selection rather than a query parameter, and no decoder
            // is passed on.
            return AddNewItem(value, itemData["ItemCode"], itemData["WhsCode"], itemData["ScanValueRawData"], printerName);
        }

        [HttpPut, Route("api/GoodsReceiptPO/Scanner/AddNewItem")]
        [SupportedScanningSegments(nameof(SupportedSegments.ItemCode),
                                   nameof(SupportedSegments.BatchNumber),
                                   nameof(SupportedSegments.SerialNumber),
                                   nameof(SupportedSegments.Quantity),
                                   nameof(SupportedSegments.BinAbs))]
        public HttpResponseMessage ScannerAddNewItem(ScannerPlaceholder scannerData, string whsCode, string printerName = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var conn = Connection;
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, conn.Token, conn.IsHana);
            var helperScanner = new HelperScanner(decoder, conn);
            var value = scannerData.BusinessItem;

            // An unresolved barcode throws with a translated message, rather than returning an
            // error response as the other scans do.
            var itemCode = helperScanner.GetItemCode(scannerData.ScannerData.RawDataString);
            if (itemCode == null)
                throw new Exception(Translator.Translate("Invalid barcode"));

            // The decoder that has already been selected is passed on together with the raw scan
            // text and the requested warehouse.
            return AddNewItem(value, itemCode, whsCode, scannerData.ScannerData.RawDataString, printerName, decoder);
        }

    }
}
