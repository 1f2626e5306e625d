/*
 * Handles two requests for goods returns to vendors. RemoveItemFromList drops one line from a
 * client-held business item, but only on a second call with ignoreQuestion set; the first call
 * returns a confirmation prompt. Post runs UDF auto-selection, required-UDF, checkpoint and
 * signature checks, then fills either an existing draft or a new purchase return with lines
 * grouped by base document. It sets the header fields and adds the document inside an SAP
 * transaction, holding the lock from LockObject. After the commit it closes license plates into
 * inventory register lines, may send serialization data in the background, queues printing in the
 * background and replies with the new document number.
 */
namespace CylaLia.WebAPI.Controllers
{
    #region Using

    using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
    using CylaLia.Base.Serialization.Extensions;
    using CylaLia.Base.CatchWeight;
    using CylaLia.BaseLayer.DI;
    using CylaLia.Base.ServiceLayer;
    using CylaLia.Base.Managers;
    using CylaLia.Base.SU;
    using CylaLia.Core2.DI.Database;
    using CylaLia.Tools.CheckPointValidation.Configuration;
    using CylaLia.Base.CheckPointValidation;
    using CylaLia.Connection;
    using CylaLia.WebAPI.Model.BusinessItem;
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
    using System.Threading.Tasks;
    using System.Web.Http;
    using CylaLia.Base;
    using CylaLia.Base.Extensions.Http;
    using CylaLia.Tools.Documents;
    #endregion Using

    using CylaLia.Base.CustomConfig;

    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Only the first child collection is searched. If there are no children or no line
        /// matches, the item goes back unchanged with status 200.
        /// </summary>
        [HttpPut]
        [Route("api/ReturnPO/RemoveItemFromList")]
        public HttpResponseMessage RemoveItemFromList(BusinessItem value, int wmsLineNum, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // FirstOrDefault picks only the first line with this WMSLineNum, so if numbers repeat,
            // one call removes at most one line.
            var toRemove = value.Childs.Count > 0 ? value.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum) : null;
            if (toRemove != null)
            {
                string itenCode = toRemove["ItemCode"];
                if (!ignoreQuestion)
                {
                    var message = string.Format(base.Translator.Translate("Are you sure to delete item '{0}' from the list?"), itenCode);
                    var negativeOption = base.Translator.Translate("No");
                    var positiveOption = base.Translator.Translate("Yes");
                    // This returns early without touching value. The line goes only when the
                    // client calls again with ignoreQuestion set to true.
                    return ResponseTools.GetConfirmationResponse(message, positiveOption, negativeOption);
                }
                else
                {
                    value.Childs[0].Properties.Remove(toRemove);
                }
            }

            // The item, possibly one line shorter, is sent back as JSON so the caller can replace
            // its copy.
            response.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        #region HTTP Methods

        #region POST

        /// <summary>
        /// Add new Return PO
        /// <param name="value"></param>
        /// <response code="201">Http 201 (Created) if everything was ok.</response>
        /// <response code="500">Http 500 (Internal Server Error) if there was problem when saving document in SAP.</response>
        /// <returns>Http same as from method description</returns>
        /// </summary>
        public System.Net.Http.HttpResponseMessage Post(BusinessItem value, string printerName = "")
        {
            var conn = Request.GetWMSConnection();

            var response = new HttpResponseMessage(HttpStatusCode.Created);
            string returnDocEntry = "";
            // Remarks start with the user's text. Each base document found below puts its own
            // sentence in front of it.
            bool useDrafts = value.Header["UseDrafts"];
            string draftDocEntry = value.Header["DraftDocEntry"];
            string remarks = value.Header["Remarks"];
            var baseObjectType = (BoObjectTypes)value["BaseDocumentType"];

            // These calls run in this order before any business object is created.
            CylaLia.Base.UDF.UDFAutoSelectManager.Manager.Execute(Request, conn, value, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.PO);
            HelperUDF.Manager.CheckRequiredUDF(conn, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.PO, null, value.UserFields);
            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.ReturnGoodsPurchase, CheckPointTypeEnum.Posting, value, null, null, value.UserFields);

            SignatureDocumentManager.Manager.CheckRequiredSignature(conn, value);

            DocumentsTools docTools = new DocumentsTools();

            Documents document;
            Document_Lines documentLines;
            // The draft path needs both the flag and a non-empty key. A flag without a key falls
            // through to building a new return.
            if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
            {
                document = conn.Company.GetBusinessObject(BoObjectTypes.oDrafts);
                // int.Parse throws a FormatException for a non-numeric key. A well-formed key with
                // no matching draft ends in the translated exception below.
                if (document.GetByKey(int.Parse(draftDocEntry)))
                {
                    documentLines = document.Lines;
                    // On the draft path the existing draft lines are updated from the request. No
                    // lines are grouped or added by base document.
                    DocumentsTools.Draft.Manager.UpdateDocumentLines(TransactionWMS.ReturnGoodsPurchase, value, base.Connection, documentLines, true);
                }
                else
                {
                    throw new Exception(Translator.Translate("Selected draft does not exist anymore."));
                }
            }
            else
            {
                document = conn.Company.GetBusinessObject(BoObjectTypes.oPurchaseReturns);
                documentLines = document.Lines;
                // Grouping by BaseDocEntry lets each base document's lines be copied in one call.
                // Keys -1 and 0 mark lines with no base, and these are left for the call after the
                // loop.
                var groupedLines = value.Childs[0].Properties.GroupBy(docLine => docLine.GetValue<int>("BaseDocEntry"));
                foreach (var gl in groupedLines)
                {
                    if (gl.Key == -1 || gl.Key == 0)
                        continue;
                    int returnDocNum = -1;
                    if (baseObjectType == BoObjectTypes.oPurchaseDeliveryNotes)
                    {
                        docTools.AddDocumentLinesForBaseDocumentWithQueries(TransactionWMS.ReturnGoodsPurchase, value,
                            conn, document, documentLines, gl.Key, BoObjectTypes.oPurchaseDeliveryNotes);
                        // Each prefix goes in front of the text built so far. With receipts whose
                        // DocNums are 10 then 12, in list order, the remarks read "Based on Goods
                        // Receipt PO 12. Based on Goods Receipt PO 10. " followed by the user's
                        // text.
                        returnDocNum = conn.ExecuteScalar<int>(string.Format("SELECT \"DocNum\" FROM \"OPDN\" WHERE \"DocEntry\" = {0}", gl.Key));
                        remarks = $"{string.Format(base.Translator.Translate("Based on Goods Receipt PO {0}. "), returnDocNum)}{remarks}";
                    }
                    else if (baseObjectType == BoObjectTypes.oGoodsReturnRequest)
                    {
                        docTools.AddDocumentLinesForBaseDocumentWithQueries(TransactionWMS.ReturnGoodsPurchase, value,
                            conn, document, documentLines, gl.Key, BoObjectTypes.oGoodsReturnRequest);
                        returnDocNum = conn.ExecuteScalar<int>(string.Format("SELECT \"DocNum\" FROM \"OPRR\" WHERE \"DocEntry\" = {0}", gl.Key));
                        // The request's own Comments go in front of the "Based On" sentence, so
                        // they also become part of the return's remarks.
                        var dStatus = conn.ExecuteScalar<string>(string.Format("SELECT \"Comments\" FROM \"OPRR\" WHERE \"DocNum\" = {0}", returnDocNum));
                        remarks = dStatus + " " + string.Format(base.Translator.Translate("Based On Goods Return Request {0}. "), returnDocNum) + remarks;
                    }


                }

                // Lines without a base document are added after all based lines.
                docTools.AddDocumentLinesWithoutBaseDocumentNew(TransactionWMS.ReturnGoodsPurchase, value, conn, documentLines, DocumentOperationType.Purchase, false);
            }

            var returnPO = document;
            returnPO.CardCode = value.Header["CardCode"];
            // The due date is the server's current date, not a value from the request.
            returnPO.DocDueDate = DateTime.Today;
            CylaLia.WebAPI.Tools.DocumentsTools.SetDocumentRemarks(remarks, returnPO);
            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), returnPO);
            DocumentsTools.SetDocumentUdfs(value.UserFields, returnPO);
            DocumentsTools.AddDocumentAttachment(Connection, returnPO, value);
            DocumentsTools.AddDocumentSignature(Connection, returnPO, value);
            // A branch is assigned only when branches are enabled for this connection.
            if (CylaLia.Base.Branches.Branches.BranchEnabled(conn))
                CylaLia.Base.Branches.Branches.AssignBranchToDocument(conn, returnPO);
            CatchWeightManager.Manager.SetCatchItems(conn, value);
            int result;
            // Posting runs under the lock from LockObject(Request). The using block disposes the
            // document object on every exit, including the early 500 return.
            lock (LockObject(Request))
            {
                using (returnPO)
                {
                    try
                    {
                        conn.StartTransaction();
                        // UpdateDraft writes the changed draft first, and only a zero result turns
                        // it into a real document. If the update fails, returnDocEntry stays empty
                        // and the failure branch below handles it.
                        if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
                        {
                            result = DocumentsTools.Draft.Manager.UpdateDraft(returnPO);
                            if (result == 0)
                            {
                                result = returnPO.SaveDraftToDocument();
                                returnDocEntry = conn.Company.GetNewObjectKey();
                            }
                        }
                        else
                        {
                            result = returnPO.Add();
                            returnDocEntry = conn.Company.GetNewObjectKey();
                        }
                        // Catch-weight data is written inside the same transaction for object type
                        // "21". Its outcome is read back through GetLastErrorCode.
                        if (result == 0)
                        {
                            CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, value, "21").Execute();
                            result = conn.Company.GetLastErrorCode();
                        }
                        // Any nonzero result rolls back, logs the SAP code and message, and
                        // returns 500 with the error text after AddInformationBinCode runs on it.
                        // Printing and the success message are skipped.
                        if (result != 0)
                        {
                            if (conn.InTransaction)
                                conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                            _log.Error("Error when saving ReturnPO. SAP Code: {0}, SAP Message: {1}", conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                            response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            response.Content = new StringContent(CylaLia.WebAPI.Tools.ControllerTools.Common.Manager.AddInformationBinCode(conn, conn.Company.GetLastErrorDescription()));
                            return response;
                        }
                        else
                        {
                            // The commit comes before license plates and serialization are
                            // handled. Failures in those later steps do not undo the return.
                            conn.EndTransaction(BoWfTransOpt.wf_Commit);
                            int docKey = int.Parse(returnDocEntry);
                            List<SimpleBusinessItem> irLines = new List<SimpleBusinessItem>();
                            HashSet<BoObjectTypes> poBases = new HashSet<BoObjectTypes>() { BoObjectTypes.oPurchaseDeliveryNotes, BoObjectTypes.oGoodsReturnRequest };
                            // License plates are closed only for non-draft returns based on goods
                            // receipts or return requests. The register lines they produce are
                            // saved against the new DocEntry with type 21.
                            if (!useDrafts && poBases.Contains(baseObjectType) && value.LicensePlates.Any())
                            {
                                SUManager suMng = new SUManager(base.Connection);
                                IRManager irManager = new IRManager(base.Connection);
                                foreach (BusinessItem item in value.LicensePlates)
                                {
                                    var suData = suMng.GetSU(item["SUCode"]);
                                    irLines.AddRange(suMng.CloseSU(suData, true));
                                }
                                irManager.SaveInventoryRegister(irLines, docKey, 21, true, "", "");
                            }
                            if (Connection.IsSerializationInstalled && CustomConfigurationManager.GetReader(Connection).ReadBoolValue("SerializationEnabled"))
                            {
                                // SERIALIZATION SERVICE --->>
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        // This runs on a background task, so the response does not
                                        // wait for it. Exceptions are only logged. It reuses
                                        // irLines and docKey as they stood after the commit.
                                        ServiceLayerConnection sl = ServiceLayerConnection.GetSericeLayerConnection(conn, base.Session);
                                        // The SAP internal user id is looked up from the
                                        // connection's user name and passed to the serialization
                                        // call.
                                        int cUser = conn.ExecuteScalar<int>("SELECT \"USERID\" FROM \"OUSR\" WHERE \"USER_CODE\" = " + ParamBuilder.ParseParameter(conn.UserName));
                                        SerializationExtensions.Manager.PostSerializationDataForST(sl, value, irLines, docKey, 21.ToString(), cUser, 0);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        _log.Error(ex, ex.Message);
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the block rolls back an open transaction. It is then
                        // rethrown with the same message and the original as inner exception.
                        if (conn.InTransaction)
                            conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        throw new Exception(ex.Message, ex);
                    }
                }
            }
            // PRINTER QUEUE --->>>
            Task.Run(() =>
            {
                try
                {
                    // Printing runs after the lock is released and in the background. A failed
                    // print is only logged and does not change the 201 response.
                    Printer printer = new Printer("ReturnPO", conn, printerName);
                    printer.PrintAfterAddDoc(int.Parse(returnDocEntry));
                }
                catch (Exception ex)
                {
                    _log.Error(ex, ex.Message);
                }
            });
            // The DocNum is read from ORPD using the new DocEntry, so the message shows the number
            // users see rather than the internal key.
            var resQuery = $"SELECT \"DocNum\" FROM \"ORPD\" WHERE \"DocEntry\" = {returnDocEntry}";
            response.Content = new StringContent(string.Format(base.Translator.Translate("Goods Return {0} successfully created"), conn.ExecuteScalar<int>(resQuery)));
            return response;
        }

        #endregion POST

        #endregion HTTP Methods
    }
}
