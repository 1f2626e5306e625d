/*
 * Creates a goods receipt from a posted business item, either by converting an existing draft or
 * by adding a new inventory entry document. Post first runs the UDF auto-selection and checks, the
 * check-point validation and the signature check. It then builds the document and saves it inside
 * a transaction under the lock for the request, rolling back and returning 500 with the error
 * description on failure. After commit, background tasks post serialization data through
 * SaveSerializedItems, close the draft, print and generate batch details, while the response
 * reports the new document number.
 */
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.CatchWeight;
using CylaLia.Base;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Managers;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns 201 Created with a translated message holding the DocNum, or 500 with the error
        /// description when the save or the catch-weight step fails; printerName is passed to the
        /// Printer as given, empty by default.
        /// </summary>
        public HttpResponseMessage Post(BusinessItem value, string printerName = "")
        {
            var createResponse = new HttpResponseMessage(HttpStatusCode.Created);
            var conn = Request.GetWMSConnection(true);
            // Stays empty until a save sets it from GetNewObjectKey; the background tasks and the
            // DocNum query read it afterwards.
            string goodsReceitpDocEntry = "";

            // These checks run before any business object is created or any transaction is
            // started.
            Base.UDF.UDFAutoSelectManager.Manager.Execute(Request, conn, value, Base.UDF.UDFConfigReader.ConfigTransactionType.GoodsReceipt);
            Model.Helper.HelperUDF.Manager.CheckRequiredUDF(conn, Base.UDF.UDFConfigReader.ConfigTransactionType.GoodsReceipt, null, value.UserFields);
            Base.UDF.UDFChecking.Manager.ValidatingUDFData(conn, Base.UDF.UDFConfigReader.ConfigTransactionType.GoodsReceipt, value.UserFields);

            Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.Creation_Before_Internal_Validation, value, userFields: value.UserFields);
            CylaLia.Base.Managers.SignatureDocumentManager.Manager.CheckRequiredSignature(conn, value);

            // The draft path is taken only when UseDrafts is set and DraftDocEntry is non-empty;
            // the same condition is repeated before saving and in the background task, so all
            // three must stay in step.
            bool useDrafts = value.Header["UseDrafts"];
            string draftDocEntry = value.Header["DraftDocEntry"];
            BaseLayer.DI.Documents document;
            BaseLayer.DI.Document_Lines lines;

            if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
            {
                document = conn.Company.GetBusinessObject(BaseLayer.DI.BoObjectTypes.oDrafts);
                DocumentsTools.SetDocumentProject(conn, document, value, "GoodsReceiptDefaultProject");
                // int.Parse throws on a non-numeric DraftDocEntry before any transaction is
                // opened.
                if (document.GetByKey(int.Parse(draftDocEntry)))
                {
                    lines = document.Lines;
                    // Existing draft lines are updated from the posted item rather than rebuilt.
                    DocumentsTools.Draft.Manager.UpdateDocumentLines(CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt, value, Connection, lines, true, false, false);
                }
                else
                    throw new Exception(Translator.Translate("Selected draft does not exist anymore."));
            }
            else
            {
                document = conn.Company.GetBusinessObject(BaseLayer.DI.BoObjectTypes.oInventoryGenEntry);
                lines = document.Lines;
                DocumentsTools.SetDocumentProject(conn, document, value, "GoodsReceiptDefaultProject");
                DocumentsTools documentsTools = new DocumentsTools();
                // New lines are built from the posted item with DocumentOperationType.Sales.
                documentsTools.AddDocumentLinesWithoutBaseDocumentNew(CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt, value, conn, lines, DocumentOperationType.Sales, false);
            }

            // The due date and the fields below are set on both paths, after the lines are in
            // place.
            document.DocDueDate = DateTime.Today;
            DocumentsTools.SetDocumentRemarks(value.Header["Remarks"], document);
            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), document);
            DocumentsTools.SetDocumentUdfs(value.UserFields, document);
            DocumentsTools.AddDocumentSignature(Connection, document, value);
            if (CylaLia.Base.Branches.Branches.BranchEnabled(conn)) CylaLia.Base.Branches.Branches.AssignBranchToDocument(conn, document);
            // Catch items are set on the item before saving so the catch-weight executer after the
            // save can use them.
            CatchWeightManager.Manager.SetCatchItems(conn, value);

            lock (BaseController.LockObject(Request))
            {
                try
                {
                    try
                    {
                        conn.StartTransaction();
                        var returnValue = 0;
                        if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
                        {
                            // The draft is converted only when UpdateDraft returns 0; otherwise
                            // the nonzero code goes straight to the error branch and the doc entry
                            // stays empty.
                            returnValue = DocumentsTools.Draft.Manager.UpdateDraft(document);
                            if (returnValue == 0)
                            {
                                returnValue = document.SaveDraftToDocument();
                                goodsReceitpDocEntry = conn.Company.GetNewObjectKey();
                            }

                        }
                        else
                        {
                            returnValue = document.Add();
                            goodsReceitpDocEntry = conn.Company.GetNewObjectKey();
                        }

                        if (returnValue == 0)
                        {
                            // Runs only after a successful save; its outcome is read from
                            // GetLastErrorCode, so a catch-weight failure also rolls back the
                            // whole receipt.
                            CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, value, "59").Execute();
                            returnValue = conn.Company.GetLastErrorCode();
                        }
                        

                        // Any nonzero code rolls back if a transaction is still open and returns
                        // 500, so no background task starts for a failed receipt.
                        if (returnValue != 0)
                        {
                            if (conn.InTransaction)
                                conn.EndTransaction(BaseLayer.DI.BoWfTransOpt.wf_RollBack);
                            // The code and message are read again from the company object, which
                            // reflects the last failing call.
                            _log.Error("Error when saving Goods Receipt. SAP Code: {0}, SAP Message: {1}", conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                            createResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(Tools.ControllerTools.Common.Manager.AddInformationBinCode(conn, conn.Company.GetLastErrorDescription())) };
                            return createResponse;
                        }
                        else
                        {
                            conn.EndTransaction(BaseLayer.DI.BoWfTransOpt.wf_Commit);

                            // Fire-and-forget: the response does not wait for serialization, and
                            // its exceptions are only logged.
                            Task.Run(() =>
                            {
                                try
                                {
                                    if (conn.IsSerializationInstalled)
                                        SaveSerializedItems(value, conn, goodsReceitpDocEntry);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error(ex, ex.Message);
                                }
                            });
                        }

                    }
                    catch
                    {
                        // Any exception inside the transaction rolls it back before being rethrown
                        // to the caller.
                        if (conn.InTransaction)
                            conn.EndTransaction(BaseLayer.DI.BoWfTransOpt.wf_RollBack);
                        throw;
                    }
                }
                finally
                {
                    ((IDisposable)document).Dispose();
                }

                // Second fire-and-forget task, started only after the document was committed and
                // disposed.
                Task.Run(() =>
                {
                    try
                    {
                        if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
                        {
                            // The task runs on another thread, so it takes LockObject(Request)
                            // again before closing the draft.
                            lock (BaseController.LockObject(Request))
                            {
                                DocumentsTools.Draft.Manager.CloseDraft(conn, draftDocEntry);
                            }
                        }
                        Printer printer = new Printer("GoodsReceipt", conn, printerName);
                        // int.Parse of the new DocEntry; a failure here is caught and logged like
                        // a print failure.
                        printer.PrintAfterAddDoc(int.Parse(goodsReceitpDocEntry));
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, ex.Message);
                    }

                    // This call sits outside the try, so an exception from it is not logged by
                    // this task.
                    Tools.ControllerTools.Common.Manager.GenerateAdditionalBatchDetails(conn, goodsReceitpDocEntry, (int)BaseLayer.DI.BoObjectTypes.oInventoryGenEntry);
                });

                // Reads the user-facing DocNum for the DocEntry returned by GetNewObjectKey; the
                // value is inserted into the SQL text directly.
                string sql = string.Format("SELECT \"DocNum\" FROM \"OIGN\" WHERE \"DocEntry\" = {0}", goodsReceitpDocEntry);
                createResponse.Content = new StringContent(string.Format(Translator.Translate("Goods Receipt {0} successfully created"), conn.ExecuteScalar<int>(sql)));
                return createResponse;
            }
        }

        /// <summary>
        /// Posts serialization data and catch weights for the new receipt through the Service
        /// Layer; it is called only from the background task after commit and only when
        /// serialization is installed.
        /// </summary>
        private void SaveSerializedItems(BusinessItem value, Connection.WMSConnection conn, string goodsReceiptDocEntry)
        {
            if (!IsAnySerializedItem(value))
                return;
            // Waits five seconds (5 * 1000 ms) before opening the Service Layer connection.
            Thread.Sleep(5 * 1000);
            var slConn = ServiceLayerConnection.GetSericeLayerConnection(conn, this.Session);
            // Single quotes in the user name are doubled before it is placed in the SQL, and a
            // null user name becomes an empty string.
            var userId = Connection.ExecuteScalar<int>($"SELECT \"USERID\" FROM \"OUSR\" WHERE \"USER_CODE\" = '{(Connection.UserName ?? string.Empty).Replace("'", "''")}'");

            // Posts serialization data with an empty list of simple items, the receipt DocEntry
            // and the object type as text, then serializes catch weights for each property of the
            // first child whose SerializedItem flag is true.
            SerializationExtensions.Manager.PostSerializationData(slConn, value, new List<SimpleBusinessItem>(), Int32.Parse(goodsReceiptDocEntry), ((int)BaseLayer.DI.BoObjectTypes.oInventoryGenEntry).ToString(), userId);
            (value.Childs[0] as SubBusinessItem).Properties.Where(k => k.GetValue<bool>("SerializedItem")).ToList().ForEach(k =>
             CatchWeightManager.Manager.SerializeCatchWeightsForTransactionLine(userId, k, Int32.Parse(goodsReceiptDocEntry), (int)BaseLayer.DI.BoObjectTypes.oInventoryGenEntry, slConn));
        }

        /// <summary>
        /// True when any property of the first child has SerializedItem set; later children are not
        /// examined.
        /// </summary>
        private static bool IsAnySerializedItem(BusinessItem value)
        {
            return (value.Childs[0] as SubBusinessItem).Properties.Any(k => k.GetValue<bool>("SerializedItem"));
        }
    }
}
