/*
 * Creates sales return documents and resolves scanned barcodes into the data a return is built
 * from. Post runs the UDF, checkpoint and signature checks, then either reloads an existing draft
 * and updates its lines, or builds a new return whose lines come from grouped base documents plus
 * lines without a base. It then fills the header and saves under a lock inside a transaction, with
 * catch weight processing in the same transaction. Committing, or rolling back on a non-zero code,
 * decides between the success and error responses. The scanner endpoints turn a barcode into an
 * open delivery or return request entry, or into an item added through AddNewItem.
 */
namespace CylaLia.WebAPI.Controllers
{
    #region Using

    using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
    using CylaLia.Base.Serialization.Extensions;
    using CylaLia.Base.CatchWeight;
    using CylaLia.Base.Branches;
    using System;
    using CylaLia.Base.Managers;
    using CylaLia.Tools.CheckPointValidation.Configuration;
    using CylaLia.Base.UDF;
    using CylaLia.Base.CustomQuery;
    using CylaLia.Base.CheckPointValidation;
    using CylaLia.WebAPI.Model.Scanner;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Web.Http;

    using CylaLia.Base;
    using CylaLia.Base.CustomConfig;
    using CylaLia.Base.Extensions.Http;
    using CylaLia.Barcode.Decoder;
    using CylaLia.BaseLayer.DI;
    using CylaLia.Connection;
    using CylaLia.Tools.CustomQuery.Configuration;
    using CylaLia.WebAPI.Model;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using CylaLia.WebAPI.Model.Helper;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WMS.API.Attributes.Barcoder;
    using CylaLia.WMS.API.Services.Barcoder;

    using NLog;

    using TransactionWMS = CylaLia.Tools.Documents.TransactionWMS;

    #endregion

    public partial class ReturnController : CylaLia.Base.BaseController
    {
        #region Public Methods

        /// <summary>
        /// Answers 201 with the new DocNum in a translated message, or 500 with the save error text
        /// when a save step returns a non-zero code; other exceptions propagate to the caller.
        /// </summary>
        public HttpResponseMessage Post(BusinessItem value, string printerName = "")
        {
            #region Fields

            var conn = this.Request.GetWMSConnection();
            var response = new HttpResponseMessage(HttpStatusCode.Created);
            // Stays empty unless a save path sets it, and is used by the DocNum query at the end.
            var returnDocEntry = "";

            #endregion

            #region Initialize

            // These checks run before any business object or transaction exists, so if one throws
            // there is nothing to roll back.
            UDFAutoSelectManager.Manager.Execute(this.Request, conn, value, UDFConfigReader.ConfigTransactionType.Return);
            HelperUDF.Manager.CheckRequiredUDF(conn, UDFConfigReader.ConfigTransactionType.Return, null, value.UserFields);
            UDFChecking.Manager.ValidatingUDFData(conn, UDFConfigReader.ConfigTransactionType.Return, value.UserFields);
            CheckPointValidationManager.Manager.ExecuteValidation(conn, this.Request, TransactionWMS.Return, CheckPointTypeEnum.BeforeSave, value, null, null, value.UserFields);

            SignatureDocumentManager.Manager.CheckRequiredSignature(conn, value);

            #endregion

            #region Draft

            bool useDrafts = value.Header["UseDrafts"];
            string draftNumber = value.Header["DraftDocEntry"];
            string remarks = value.Header["Remarks"];

            // Chooses the branch used for each base document group in the non-draft path.
            var documentType = (BoObjectTypes)value["BaseDocumentType"];
            Documents newDocument;
            Document_Lines documentLine;

            var documentsTools = new DocumentsTools();
            // The draft path needs both UseDrafts and a non-empty DraftDocEntry; the save step
            // tests the same condition, so the two must stay in agreement.
            if (useDrafts && !string.IsNullOrEmpty(draftNumber))
            {
                newDocument = conn.Company.GetBusinessObject(BoObjectTypes.oDrafts);

                // Load existing drafts
                if (newDocument.GetByKey(Int32.Parse(draftNumber)))
                {
                    documentLine = newDocument.Lines;
                    DocumentsTools.Draft.Manager.UpdateDocumentLines(TransactionWMS.Return, value, this.Connection, documentLine, true);
                }
                else
                    throw new Exception(this.Translator.Translate("Selected draft does not exist anymore."));
            }
            else
            {
                newDocument = conn.Company.GetBusinessObject(BoObjectTypes.oReturns);
                documentLine = newDocument.Lines;
                // Groups the lines of the first child collection by BaseDocEntry so each base
                // document is handled once, e.g. entries 5, 5, 7, 0 give groups 5, 7 and 0.
                var childs = from docLine in value.Childs[0].Properties
                             group docLine by docLine.GetValue<int>("BaseDocEntry") into g
                             select g;
                foreach (var item in childs)
                {
                    // Groups keyed -1 or 0 are skipped here; the call after the loop runs for the
                    // whole input either way.
                    if (item.Key == -1 || item.Key == 0)
                        continue; // No base document
                    else if (documentType == BoObjectTypes.oDeliveryNotes)
                    {
                        documentsTools.AddDocumentLinesForBaseDocumentWithQueries(TransactionWMS.Return, value, conn, newDocument, documentLine, item.Key, BoObjectTypes.oDeliveryNotes);
                        var DlnNumber = conn.ExecuteScalar<int>($"SELECT \"DocNum\" FROM \"ODLN\" WHERE \"DocEntry\" = {item.Key}");
                        // Each base document's text goes in front of the remarks built so far, so
                        // deliveries 10 then 12 give "Based on Deliveries 12. Based on Deliveries
                        // 10. " followed by the original remarks.
                        remarks = $"{string.Format(this.Translator.Translate("Based on Deliveries {0}. "),DlnNumber)}{remarks}";
                    }
                    else if ((int)documentType == 234000031)
                    {
                        // This branch adds lines as TransactionWMS.ReturnRequest and reads the
                        // base document from ORRR.
                        documentsTools.AddDocumentLinesForBaseDocumentWithQueries(TransactionWMS.ReturnRequest, value, conn, newDocument, documentLine, item.Key, (BoObjectTypes)234000031);
                        var retNumber = conn.ExecuteScalar<int>($"SELECT \"DocNum\" FROM \"ORRR\" WHERE \"DocEntry\" = {item.Key}");
                        // Looks up the comments by the DocNum just read and puts them before the
                        // "Based On Return Request" text.
                        var ordrsCommnet = conn.ExecuteScalar<string>($"SELECT \"Comments\" FROM \"ORRR\" WHERE \"DocNum\" = {retNumber}");
                        remarks = $"{ordrsCommnet} {string.Format(this.Translator.Translate("Based On Return Request {0}. "), retNumber)}{remarks}";
                    }
                }
                documentsTools.AddDocumentLinesWithoutBaseDocumentNew(TransactionWMS.Return, value, conn, documentLine, DocumentOperationType.Sales, false);
            }
            // Header fields are set after the lines on both paths, with the due date always set to
            // today and the remarks as assembled by the loop.
            newDocument.CardCode = value.Header["CardCode"];
            newDocument.DocDueDate = DateTime.Today;
            DocumentsTools.SetDocumentRemarks(remarks, newDocument);

            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), newDocument);

            DocumentsTools.SetDocumentUdfs(value.UserFields, newDocument);
            DocumentsTools.AddDocumentAttachment(Connection, newDocument, value);
            DocumentsTools.AddDocumentSignature(Connection, newDocument, value);
            #endregion
            // A branch is assigned only when branches are enabled for this connection.
            if (Branches.BranchEnabled(conn))
                Branches.AssignBranchToDocument(conn, newDocument);

            #region CatchWeight
            // Catch weight items are prepared before saving; the executer that writes them runs
            // only after the document is saved.
            CatchWeightManager.Manager.SetCatchItems(conn, value);

            #endregion

            // Saving, reading the new key and committing all happen inside this lock, so no other
            // holder of the same lock object can run between Add and GetNewObjectKey.
            var lockObject = BaseController.LockObject(this.Request);
            lock (lockObject)
            {
                int returnCode;
                try
                {
                    conn.StartTransaction();                    
                    if (useDrafts && !string.IsNullOrEmpty(draftNumber))
                    {
                        // On the draft path the draft is converted to a real document only if
                        // updating it returned 0, and the new key is read only after that
                        // conversion.
                        returnCode = DocumentsTools.Draft.Manager.UpdateDraft(newDocument);
                        if (returnCode == 0)
                        {
                            returnCode = newDocument.SaveDraftToDocument();
                            returnDocEntry = conn.Company.GetNewObjectKey();
                        }
                    }
                    else
                    {
                        // A return code of 0 is treated as success throughout the rest of this
                        // block.
                        returnCode = newDocument.Add();
                        returnDocEntry = conn.Company.GetNewObjectKey();
                    }

                    #region CatchWeight
                    if ( returnCode == 0)
                    {
                        // Catch weight data is written inside the same transaction, keyed by the
                        // returns object type as a string, and its result is taken from the
                        // company's last error code.
                        CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, value, ((short)BoObjectTypes.oReturns).ToString()).Execute();
                        returnCode = conn.Company.GetLastErrorCode();
                    }
                    #endregion

                    // Any non-zero code from the save or the catch weight step rolls back first,
                    // so the logged and returned error text is read after the rollback.
                    if (returnCode != 0)
                    {
                        if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);

                        _log.Error("Error when saving Return. SAP Code: {0}, SAP Message: {1}", conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        // The error description is passed through AddInformationBinCode before
                        // being sent as the 500 response body.
                        response.Content = new StringContent(CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.AddInformationBinCode(conn, conn.Company.GetLastErrorDescription()));
                        return response;
                    }

                    // Serialization is started only after the commit and only when it is both
                    // installed and enabled in the configuration; the task is not awaited, so its
                    // failures never reach this response.
                    conn.EndTransaction(BoWfTransOpt.wf_Commit);
                    if (base.Connection.IsSerializationInstalled)
                    {
                        if (CustomConfigurationManager.GetReader(Connection).ReadBoolValue("SerializationEnabled"))
                        {
                            Task.Run(() => CylaLia.WebAPI.Tools.RunAsync.Run(value, conn, false));
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Rolls back only if a transaction is still open, then rethrows with the same
                    // message and the original exception as inner exception.
                    if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw new Exception(exc.Message, exc);
                }
                finally
                {
                    // Runs on every exit, including the early 500 return, so the business object
                    // is always released.
                    newDocument.Dispose();
                }
            }
            // The email notification starts after the lock is released and is not awaited.
            Task.Run(() => Tools.ModelTools.SendEmailNotification(value));

            // The response here is still the 201 created at the start, because only the error path
            // replaces it.
            var query = $"SELECT \"DocNum\" FROM \"ORDN\" WHERE \"DocEntry\" = {returnDocEntry}";
            response.Content = new StringContent(String.Format(this.Translator.Translate("Return {0} successfully created"), conn.ExecuteScalar<int>(query)));

            return response;
        }

        /// <summary>
        /// Maps a scanned document number to an open delivery and returns its lines for a return.
        /// </summary>
        [HttpPut, Route("api/Return/Scanner/Delivery"), SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannerDelivery(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage();
            BarcodeDecoder barcoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, base.Connection.Token, base.Connection.IsHana);
            var conn = base.Connection;
            var item = scannerData.BusinessItem;
            barcoder.Parse(scannerData.ScannerData.RawData);

            TransactionWMS transaction = (TransactionWMS)item["TransactionWMS"];
            // A value that does not parse as an integer leaves docNumber at 0 and skips the query,
            // which ends in the "Delivery not found" response.
            string stringValue = barcoder.GetDocNumber();
            int docNumber;
            bool validNumber = int.TryParse(stringValue, out docNumber);
            string s = $"SELECT \"DocEntry\" FROM \"ODLN\" WHERE \"DocStatus\" <> 'C' AND ";
            // The configuration decides whether the scanned number is matched against DocNum or
            // DocEntry; closed deliveries (DocStatus 'C') never match.
            if (CustomConfiguration.ReadBoolValue("ReturnScanDocNumDelivery"))
                s += $"\"DocNum\" = {docNumber}";
            else
                s += $"\"DocEntry\" = {docNumber}";
            // A result of 0, whether from a failed parse or an empty query, is treated as not
            // found.
            var deliveryId = validNumber ? conn.ExecuteScalar<int>(s) : 0;

            if (deliveryId != 0)
            {
                // A configured custom query can reject a delivery that exists; this case throws,
                // while a missing delivery returns an error response.
                if (!CustomQueryManager.Manager.ValidScannerValue(deliveryId.ToString(), conn, Request, transaction, QueryTypeEnum.ReturnDeliveryLinesBeforeExecute, item, null, null, item.UserFields))
                {
                    throw new Exception(this.Translator.Translate("Delivery not found"));
                }
                // DocEntry is stored on the item before its lines are fetched.
                item["DocEntry"] = deliveryId;
                return GetDeliveryItemListLine(item, deliveryId);
            }
            else
            {
                response = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(this.Translator.Translate("Delivery not found"));
                return response;
            }
        }
        /// <summary>
        /// Works like ScannerDelivery but looks up open return requests in ORRR, reads the same
        /// configuration key and validates with the return request query type.
        /// </summary>
        [HttpPut, Route("api/Return/Scanner/Request"), SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannerRequest(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage();
            BarcodeDecoder barcoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, base.Connection.Token, base.Connection.IsHana);
            var conn = base.Connection;
            var item = scannerData.BusinessItem;
            barcoder.Parse(scannerData.ScannerData.RawData);

            TransactionWMS transaction = (TransactionWMS)item["TransactionWMS"];
            string stringValue = barcoder.GetDocNumber();
            int docNumber;
            bool validNumber = int.TryParse(stringValue, out docNumber);
            string s = $"SELECT \"DocEntry\" FROM \"ORRR\" WHERE \"DocStatus\" <> 'C' AND ";
            if (CustomConfiguration.ReadBoolValue("ReturnScanDocNumDelivery"))
                s += $"\"DocNum\" = {docNumber}";
            else
                s += $"\"DocEntry\" = {docNumber}";
            var deliveryId = validNumber ? conn.ExecuteScalar<int>(s) : 0;

            if (deliveryId != 0)
            {
                if (!CustomQueryManager.Manager.ValidScannerValue(deliveryId.ToString(), conn, Request, transaction, QueryTypeEnum.ReturnRequestLinesBeforeExecute, item, null, null, item.UserFields))
                {
                    throw new Exception(this.Translator.Translate("Request not found"));
                }
                item["DocEntry"] = deliveryId;
                return GetRequestItemListLine(item, deliveryId);
            }
            else
            {
                response = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(this.Translator.Translate("Request not found"));
                return response;
            }
        }

        /// <summary>
        /// Resolves the scanned raw string to an item code for the item's CardCode; an unresolved
        /// code throws "Invalid barcode" before anything is added.
        /// </summary>
        [HttpPut, Route("api/Return/Scanner/AddNewItem"), SupportedScanningSegments("ItemCode")]
        public HttpResponseMessage ScannerAddNewItem(ScannerPlaceholder scannerData, string whsCode, string printerName = "")
        {
            BarcodeDecoder barcoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, base.Connection.Token, base.Connection.IsHana);
            HelperScanner helperScanner = new HelperScanner(barcoder, Connection);
            var item = scannerData.BusinessItem;

            string cardCode = item["CardCode"];
            string itemCode = helperScanner.GetItemCode(scannerData.ScannerData.RawDataString, cardCode);
            if (itemCode == null)
                throw new Exception(this.Translator.Translate("Invalid barcode"));
            return this.AddNewItem(item, itemCode, whsCode, barcoder, scannerData.ScannerData.RawDataString, printerName);
        }

        /// <summary>
        /// Expects at least two business items: the first is the document, the second holds
        /// ItemCode, WhsCode and ScanValueRawData, which go to the AddNewItem overload that takes
        /// no barcoder.
        /// </summary>
        [HttpPut, Route("api/Return/Scanner/WhsSelectNewItem")]
        public HttpResponseMessage ScannerWhsSelectNewItem(ScannerPlaceholder scannerData, string printerName = "")
        {
            BusinessItem item = scannerData.PlaceHolder.BusinessItems[0];
            BusinessItem itemAdd = scannerData.PlaceHolder.BusinessItems[1];
            return this.AddNewItem(item, itemAdd["ItemCode"], itemAdd["WhsCode"], itemAdd["ScanValueRawData"], printerName);
        }
        #endregion
    }
}
