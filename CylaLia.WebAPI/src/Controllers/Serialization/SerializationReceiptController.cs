/*
 * Web API endpoints for a serialization receipt. They list receipt documents a page at a time
 * through a configurable custom query, check whether bins must be chosen by hand, and save the
 * receipt, asking the user to confirm when linked documents hold bad data. The other PUT endpoints
 * take the client's BusinessItem, change a few fields on it and send it back, so the client
 * carries the form state between calls. The scanner endpoints decode raw barcode data with the
 * shared Decoder. ScannerSelectInternalBatch sets InternalBatch, and that value is what
 * SetBinCodeForBatch (reached through ScannerSelectBin) uses to choose the child row that receives
 * the bin.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Serialization.SerializationReceipt;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.Serialization
{
    [TimeActionFilter]
    public class SerializationReceiptController : BaseController
    {
        /// <summary>
        /// Static logger shared by all controller instances; only the linked-document branch of
        /// SaveReceiptDocument writes to it.
        /// </summary>
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");
        [HttpPut]
        [Route("api/SerializationReceipt/GetSerializationReceiptDoc", Name = "SerializationReceiptDocList")]
        public HttpResponseMessage GetSerializationInputDoc(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;
            // Status is forced to "AC" before the query is built, so the custom query filters on
            // it whatever the client sent.
            value["Status"] = "AC";

            var tr = (TransactionWMS)(value["TransactionWMS"]);

            string serializationReceiptQuery = CustomQueryManager.Manager.GetQuery(connection, Request, tr, QueryTypeEnum.ReceiptSerialization, value, null, null, value.UserFields);
            int totalRows;
            int totalPages;
            // Paging is zero-based: startRow is page * pageSize, so page 2 with pageSize 10 starts
            // at row 20. ExecuteList fills totalRows and totalPages for the header.
            var docs = Connection.ExecuteList(serializationReceiptQuery, out totalRows, out totalPages, startRow: page * pageSize, pageSize: pageSize);
            // The route name passed here must match the Name in this action's Route attribute,
            // because the pagination header is built from that name.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "SerializationReceiptDocList", page, pageSize, totalPages, totalRows));

            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), docs.ToArray(), new JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut()]
        [Route("api/SerializationReceipt/CheckReceiptDocument")]
        public HttpResponseMessage CheckReceiptDocument(BusinessItem value, string printerName)
        {
            bool ManualBinSelectionRequired = false;
            //Sprawdzanie czy Manual Bin Selection Required
            var whsCode = value["WhsCode"].ToString();
            // BinEnabled is called before the empty-warehouse check, so it also runs when WhsCode
            // is empty.
            var binCode = value["BinCode"].ToString();
            //0 - czy magazyn ma włączoną obsługę BIN
            bool warehouseBinEnabled = Connection.BinEnabled((string)whsCode);

            if (!string.IsNullOrEmpty(whsCode))
            {
                // Manual selection is required only when a warehouse is given, that warehouse uses
                // bins, and no bin was picked. For example, WhsCode "01" with bins enabled and an
                // empty BinCode gives true; once BinCode is filled it gives false.
                if (warehouseBinEnabled && string.IsNullOrEmpty(binCode))
                    ManualBinSelectionRequired = true;
            }

            // The flag is written into the posted item, and the whole item is echoed back.
            value["ManualBinSelectionRequired"] = ManualBinSelectionRequired;
            HttpResponseMessage response = new HttpResponseMessage();
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());

            return response;
        }

        [HttpPost()]
        [Route("api/SerializationReceipt/SaveReceiptDocument")]
        public HttpResponseMessage SaveReceiptDocument(BusinessItem value, string printerName, bool manualBinsSelected = false, bool ignoreQuestion = false)
        {
            CylaLia.Base.Serialization.SerializationVerification.SerializationVerificationResult checkResult = SerializationReceipt.Manager.CheckRequireField(Connection, value, manualBinsSelected);
            // When validation reports a message, its prepared response is returned and the save is
            // never attempted.
            if (checkResult.StatusReturnMessage) return checkResult.MessageReturn;

            try
            {
                SerializationReceipt.Manager.SaveReceiptDocument(Connection, this.Session, value, ignoreQuestion, manualBinsSelected);
            }
            catch (Exception ex)
            {
                // AddInformationBinCode may add bin details to the message; the result is compared
                // with the original message further down.
                var messageEx = Common.Manager.AddInformationBinCode(Connection, ex.Message);
                // These four messages are matched exactly, ignoring case. The first time, the
                // client gets a confirmation question and can resend with ignoreQuestion set to
                // true. With ignoreQuestion already true, the same messages fall through to the
                // rethrow below like any other error.
                var message = ex.Message;
                //Error firecode 0000000072 - problem with linked documents.
                if (message.Equals("Wrong WhsCode", StringComparison.InvariantCultureIgnoreCase) ||
                    message.Equals("Wrong CardCode", StringComparison.InvariantCultureIgnoreCase) ||
                    message.Equals("Wrong ItemCode", StringComparison.InvariantCultureIgnoreCase) ||
                    message.Equals("Document is close", StringComparison.InvariantCultureIgnoreCase))
                {
                    _log.Info("The linked document with the serialization document has incorrect data. Error Message: {0}", message);
                    if (ignoreQuestion == false) return ResponseTools.GetConfirmationResponse("The linked document with the serialization document has incorrect data. Do you want to continue?", Translator.Translate("Yes"), Translator.Translate("No"));
                }

                // If the message was enriched, a new exception carrying the enriched text is
                // thrown; otherwise the bare throw rethrows the original exception unchanged.
                if (!ex.Message.Equals(messageEx))
                {
                    throw new Exception(messageEx);
                }

                //Jeżeli inny błąd to zwróć wrócony błąd.
                throw;
            }

            // Success returns 201 Created with a translated text body rather than the saved item.
            HttpResponseMessage response = new HttpResponseMessage() { StatusCode = HttpStatusCode.Created };
            response.Content = new StringContent(String.Format(Translator.Translate("Serialization Receipt Document successfuly receipt")));

            return response;
        }

        [HttpPut()]
        [Route("api/serialization/resetbincode", Name = "resetbincode")]
        public HttpResponseMessage ResetBinCode(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            // Only BinCode is cleared; every other field goes back as the client sent it.
            bi["BinCode"] = String.Empty;

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut()]
        [Route("api/serialization/setdefaultvendor")]
        public HttpResponseMessage SetDefaultVendor(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            int docentry = bi["DocEntry"];
            string baseDocumentType = SerializationReceipt.Manager.GetBaseDocumentTypeForDocument(connection.Token, docentry);
            // An empty base document type defaults to 20. Any other value must parse as an
            // integer, or Convert.ToInt32 throws.
            bi["BaseDocumentType"] = String.IsNullOrEmpty(baseDocumentType) ? 20 : Convert.ToInt32(baseDocumentType);
            // The vendor is enabled for every base type except 59.
            var enableVendor = bi["BaseDocumentType"] != 59;
            bi["EnableVendor"] = enableVendor;
            if (bi["EnableVendor"])
            {
                // With the vendor enabled, CardCode is filled from the document's default vendor.
                var cardCode = SerializationReceipt.Manager.GetDefaultVendorForDocument(connection.Token, docentry);
                bi["CardCode"] = cardCode;
            }
            else
            {
                // With base type 59, CardCode is cleared and Series is set to the user's default
                // series for object type "59", taken from the string form of the base type.
                bi["CardCode"] = String.Empty;
                string baseObjectType = ((int)bi["BaseDocumentType"]).ToString();
                bi["Series"] = DocumentSeriesTool.DefaultSeriesForUer(connection, baseObjectType);
            }

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut()]
        [Route("api/SerializationReceipt/setbincodeforbatch")]
        public HttpResponseMessage SetBinCodeForBatch(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            // The requested bin is read and then cleared from the header field, so after the call
            // the value lives only in the batch's child row.
            string new_binCodeForBatch = (string)bi["BinCodeForBatch"];
            bi["BinCodeForBatch"] = string.Empty;
            string internalBatch = (string)bi["InternalBatch"];
            string whs = (string)bi["WhsCode"];

            // The bin code is resolved to its absolute entry within the item's warehouse, so the
            // same code in another warehouse gives a different entry.
            int new_binAbs = connection.BinAbsEntry(new_binCodeForBatch, whs);

            // Children are keyed by InternalBatch, compared without case, so each batch holds at
            // most one bin assignment.
            SubBusinessItem sbi = bi.Childs.Where(c => c.Id.Equals(internalBatch, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (sbi == null)
            {
                // A new child gets one property container holding the bin code, the batch and the
                // integer BinAbs.
                SubBusinessItem newSubBusinessItem = new SubBusinessItem();
                newSubBusinessItem.Id = internalBatch;
                SubBusinessItemContainer sbic = new SubBusinessItemContainer();
                sbic.Properties.Add(new BusinessProperty() { Name = "BinCodeForBatch", Value = new_binCodeForBatch });
                sbic.Properties.Add(new BusinessProperty() { Name = "InternalBatch", Value = internalBatch });
                sbic.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = new_binAbs, DataType = PropertyDataType.Int });
                newSubBusinessItem.Properties.Add(sbic);

                bi.Childs.Add(newSubBusinessItem);
            }
            else
            {
                // An existing child is updated in its first container; only the bin code and
                // BinAbs change, and InternalBatch stays as stored.
                sbi.Properties[0].Properties["BinCodeForBatch"] = new_binCodeForBatch;
                sbi.Properties[0].Properties["BinAbs"] = new_binAbs;
            }

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut()]
        [Route("api/SerializationReceipt/Scanner/SerializationDoc")]
        public HttpResponseMessage ScannerSerializationDoc(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage() { StatusCode = HttpStatusCode.OK };
            var connection = this.Connection;

            BusinessItem bi = scannerData.BusinessItem;
            BarcodeDecoder decoder = Decoder;

            decoder.Parse(scannerData.ScannerData.RawData);

            int docEntry = 0;
            // When the decoded doc number does not parse, TryParse leaves docEntry at 0, and 0 is
            // then treated as "Document not found".
            int.TryParse(decoder.GetDocNumber(), out docEntry);

            var tr = (TransactionWMS)(bi["TransactionWMS"]);
            // Status "AC" is set as in the list endpoint, so a scanned document must pass the same
            // filter as the listed ones.
            bi["Status"] = "AC";

            // DocEntry is set only after the custom query confirms the scanned number; otherwise
            // the item is not changed and an error response is returned.
            if (docEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(docEntry.ToString(), connection, Request, tr, QueryTypeEnum.ReceiptSerialization, bi, null, null, bi.UserFields))
            {
                bi["DocEntry"] = docEntry;
                response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
                return response;
            }
            return ResponseTools.GetErrorResponse(Translator.Translate("Document not found"));
        }

        [HttpPut()]
        [Route("api/SerializationReceipt/Scanner")]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData)
        {
            // All decoding and updating happens inside the manager; the response is whatever
            // scannerData.BusinessItem holds after that call.
            SerializationReceipt.Manager.Scanner(Connection, Decoder, scannerData);
            HttpResponseMessage response = new HttpResponseMessage() { StatusCode = HttpStatusCode.OK };
            response.Content = new ObjectContent<BusinessItem>(scannerData.BusinessItem, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut()]
        [Route("api/SerializationReceipt/ScannerSelectBin")]
        public HttpResponseMessage ScannerSelectBin(ScannerPlaceholder scannerData)
        {
            //Skanowanie BinCoda z zaznaczaniem BATCHY
            BusinessItem bi = scannerData.BusinessItem;

            // The scanned bin arrives as BinAbs and is turned into its code, and
            // SetBinCodeForBatch then resolves that code back within WhsCode. Its response is
            // returned as is.
            int binAbs = (int)bi["BinAbs"];
            string binCode = Connection.BinCode(binAbs);
            bi["BinCodeForBatch"] = binCode;

            return SetBinCodeForBatch(bi);
        }

        [HttpPut()]
        [Route("api/SerializationReceipt/ScannerSelectInternalBatch")]
        public HttpResponseMessage ScannerSelectInternalBatch(ScannerPlaceholder scannerData)
        {
            BusinessItem bi = scannerData.BusinessItem;
            BarcodeDecoder decoder = Decoder;

            decoder.Parse(scannerData.ScannerData.RawData);
            // An empty decoded batch is rejected at once, before any database lookup.
            string batch = decoder.GetBatch();

            // is Batch exists
            if (String.IsNullOrEmpty(batch)) return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Batch Number"));
            int docEntry = (int)bi["DocEntry"];
            // The scanned batch must be one of the document's internal batches, matched without
            // case.
            List<String> allInternalBatches = SerializationReceipt.Manager.GetInternalBatches(Connection, docEntry);
            string foundBatch = allInternalBatches.Where(x => x.Equals(batch, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (foundBatch == null) return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Batch Number"));
            // The stored value is the batch text exactly as scanned, not the matching list entry,
            // so its letter case comes from the barcode.
            bi["InternalBatch"] = batch;

            HttpResponseMessage response = new HttpResponseMessage() { StatusCode = HttpStatusCode.OK };
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
