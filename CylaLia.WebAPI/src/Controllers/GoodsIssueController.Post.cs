/*
 * Creates a goods issue from a posted business item. It first runs the UDF, checkpoint and
 * signature checks, then builds an inventory-exit document (a draft of one only when
 * useActiveTransaction is set) with header fields, license-plate content and lines. The document
 * is added inside a connection transaction under a per-request lock. After a successful add it
 * saves SU and inventory register data and runs catch weight handling; any nonzero error code
 * rolls back and returns 500, otherwise it commits and reports the new DocNum. Two scanner routes
 * pick the business item and forward to a scanner overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Branches;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.Base.UDF;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services.Barcoder;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        public HttpResponseMessage Post([FromBody] CylaLia.WebAPI.Model.BusinessItem.BusinessItem value, bool noDraft = false, string printerName = "")
        {
            // The response starts as 201 Created and is replaced only on the error path, so
            // success just sets its content at the end.
            var result = new HttpResponseMessage(HttpStatusCode.Created);
           
            var _conn = Request.GetWMSConnection(true);
            // This local is never reassigned, so the draft branch below is not taken and a real
            // inventory-exit object is created.
            var useActiveTransaction = false;
            // Stays 0 if the new object key cannot be parsed, and the DocNum lookup at the end
            // uses it as is.
            int docEntry = 0;

            //check UDFAutoSelect Required
            UDFAutoSelectManager.Manager.Execute(Request, _conn, value, UDFConfigReader.ConfigTransactionType.IssueGoodsDocument);
            //check UDFRequired
            HelperUDF.Manager.CheckRequiredUDF(_conn, UDFConfigReader.ConfigTransactionType.IssueGoodsDocument, null, value.UserFields);
            // All UDF, checkpoint and signature checks run before any business object is created,
            // so none of them needs cleanup.
            UDFChecking.Manager.ValidatingUDFData(_conn, UDFConfigReader.ConfigTransactionType.IssueGoodsDocument,value.UserFields);
            //Validate Checkpoint
            CheckPointValidationManager.Manager.ExecuteValidation(_conn, Request, TransactionWMS.GoodsIssue, CheckPointTypeEnum.BeforeDocumentCompletion, value, null, null, value.UserFields);
            //signature
            SignatureDocumentManager.Manager.CheckRequiredSignature(_conn, value);

            Documents doc;
            if (useActiveTransaction)
            {
                doc =
                    _conn.Company.GetBusinessObject(BoObjectTypes.oDrafts);
                doc.DocObjectCode = BoObjectTypes.oInventoryGenExit;
            }
            else
            {
                doc = _conn.Company.GetBusinessObject(BoObjectTypes.oInventoryGenExit);
            }

            // The due date is always today, regardless of the posted header.
            doc.DocDueDate = DateTime.Today;
            string remarks = value.Header["Remarks"];

            DocumentsTools.SetDocumentUdfs(value.UserFields, doc);
            DocumentsTools.SetDocumentRemarks(remarks, doc);
            // The series is taken from the item indexer as text, so it must be present in the
            // posted item.
            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), doc);
            DocumentsTools.AddDocumentSignature(Connection, doc, value);
            DocumentsTools.SetDocumentProject(_conn, doc, value,defaultProjectConfigKey:"GoodsIssueDefaultProject");
            var docLine = doc.Lines;
            var documentsTools = RootWorkItem.Services.GetOrCreate<DocumentsTools>();

            var suManager = new SUManager(_conn);
            var suTools = new SUTools() { Connection = _conn };
            var irManager = new IRManager(_conn);

            // Plates without an SUAction header, or whose SUAction is anything but "3", have their
            // content written into the document. For example, SUAction "1" is added here, while
            // "3" is skipped and only marked closed after the add.
            foreach (var lp in value.LicensePlates.Where(s =>
                s.Header.Count(pr => pr.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase)) == 0 ||
                s.Header["SUAction"] != "3"))
            {
                suTools.AddSUContentToDocument(lp, value, "", -1, "", Session);
            }

            // Lines are added with no base document, using the Sales operation type.
            documentsTools.AddDocumentLinesWithoutBaseDocumentNew(TransactionWMS.GoodsIssue, value, _conn, docLine, CylaLia.WMS.API.BusinessObjects.BaseDocuments.DocumentOperationType.Sales,
                false);
            List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> suIrData = new List<SimpleBusinessItem>();

            if(Branches.BranchEnabled(_conn))
                Branches.AssignBranchToDocument(_conn,  doc);
            CatchWeightManager.Manager.SetCatchItems(_conn, value);
            // Serialises document adding for requests that share this lock object, so the
            // transaction below never interleaves with another.
            lock (BaseController.LockObject(Request))
            {
                try
                {
                    _conn.StartTransaction();
                    var code = doc.Add();
                    // The key is read even when Add failed. TryParse then leaves docEntry at 0
                    // instead of throwing.
                    var newKey = _conn.Company.GetNewObjectKey();
                    int.TryParse(newKey, out docEntry);
                    if (code == 0)
                    {
                        // Runs only after a successful add. Every plate is saved, including those
                        // skipped above.
                        foreach (var su in value.LicensePlates)
                        {
                            // Plates with SUAction "3" are saved with Status "C".
                            if (su.Header.Count(pr =>
                                pr.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase) &&
                                pr.Value.Equals("3", StringComparison.InvariantCultureIgnoreCase)) > 0)
                                su["Status"] = "C";
                            // SUs are saved without persisting or signing. Their register rows are
                            // collected and written in one call for the new document.
                            suIrData.AddRange(suManager.SaveSU(su, persistData: false, addDigitalSign: false, checkSign: false, skipMergeCheck: true,
                                saveInInventoryRegister:false));
                        }

                        if (suIrData.Count > 0)
                        {
                            irManager.SaveInventoryRegister(suIrData, int.Parse(newKey), 
                                (int)CylaLia.BaseLayer.DI.BoObjectTypes.oInventoryGenExit);
                        }
                            
                    }

                    // Re-reads the company error after the add and SU steps, so a failure in
                    // either one reaches the rollback check.
                    code = _conn.Company.GetLastErrorCode();

                    if (code == 0)
                    {
                        // Catch weight handling runs only when nothing has failed yet, and its
                        // error code is checked the same way.
                        CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(_conn, value, ((int)BoObjectTypes.oInventoryGenExit).ToString()).Execute();
                        code = _conn.Company.GetLastErrorCode();
                    }

                    if (code != 0)
                    {
                        // Rollback happens only if the transaction is still open. The early return
                        // still runs the finally block, which disposes the document.
                        if (_conn.InTransaction)
                            _conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        _log.Error("Error when saving delivery. SAP Code: {0}, SAP Message: {1}", _conn.Company.GetLastErrorCode(), _conn.Company.GetLastErrorDescription());
                        result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        result.Content = new StringContent(_conn.Company.GetLastErrorDescription());
                        return result;
                    }
                    // Commit is reached only when every step left error code 0.
                    _conn.EndTransaction(BoWfTransOpt.wf_Commit);
                }
                catch (Exception ex)
                {
                    // Any exception rolls back an open transaction and is rethrown, wrapped with
                    // the original as inner exception.
                    if (_conn.InTransaction)
                        _conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw new Exception(ex.Message, ex);
                }
                finally
                {
                    ((IDisposable)doc).Dispose();
                }
            }

            // Printer and serialization work start in background tasks that the response does not
            // wait for.
            Task.Run(() => SetPrinterName(printerName));
            if (Connection.IsSerializationInstalled &&
                CustomConfigurationManager.GetReader(Connection).ReadBoolValue("SerializationEnabled"))
            {
                Task.Run(() => fitnesse_serialize());
            }
            // DocNum is looked up by DocEntry after the commit, so the message shows the
            // user-facing number.
            int docNum = _conn.ExecuteScalar<Int32>(String.Format("SELECT \"DocNum\" FROM \"OIGE\" WHERE \"DocEntry\" = {0}", docEntry));

            result.Content = new StringContent(string.Format(Translator.Translate("Goods Issue '{0}' was successfully created"), docNum));

            return result;
        }

        /// <param name="scannerData">Scanner Data placeholder</param>
        [HttpPut, Route("api/goodsissue/scan/scanner"), CylaLia.WMS.API.Attributes.Barcoder.SupportedScanningSegments(
            "ItemCode",
            "BatchNumber", 
            "SerialNumber", 
            "BinOrWhs",
            "Quantity",
            "SUCode",
            "SSCC")]
        public IHttpActionResult scannerEntryPoint([FromBody]ScannerPlaceholder scannerData, string scannerValue = "",
            string printerName = "")
        {
            // Chooses a barcoder from the scanned data, the connection token and whether the
            // database is HANA.
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData,
                Connection.Token,
                Connection.IsHana);
            
            // Uses the placeholder's direct business item if set, otherwise the first of its
            // business items.
            var value = scannerData?.BusinessItem ?? scannerData.PlaceHolder.BusinessItems.FirstOrDefault();

            // The raw scanned characters become the scanner value passed on.
            return scanner(value, decoder, new string(scannerData.ScannerData.RawData), printerName);
        }
        
        [HttpPut, Route("api/goodsissue/scanner")]
        public IHttpActionResult scanner([FromBody]CylaLia.WebAPI.Model.BusinessItem.BusinessItem value, string scannerValue = "",
            string printerName = "", int wmsLineNum = -1, bool manualSelection=false, string scannerAdditionalInfo="")
        {
            // Forwards with no decoder, passing along the caller's scanner value and selection
            // flags.
            return scanner(value, null, scannerValue, printerName, manualSelection, scannerAdditionalInfo);
        }
    }
}
