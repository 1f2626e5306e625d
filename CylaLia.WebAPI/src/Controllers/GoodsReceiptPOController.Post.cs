/*
 * Creates a goods receipt PO from a posted business item. It either converts an existing draft or
 * builds a new purchase delivery note from base-document lines plus lines without a base document.
 * Before anything is written it runs UDF auto-selection and checks, checkpoint validation and the
 * signature check, and copies license plate (SU) content into the item. The document is then saved
 * under a lock in one transaction together with its SUs, inventory register rows and catch-weight
 * data, and any nonzero error code rolls all of it back. After the response text is built, a
 * negative-inventory check is started on a background task without being awaited.
 */
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
using CylaLia.Base.CatchWeight;
using CylaLia.Base;
using CylaLia.Base.DocumentExpansion.Managers;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using System.Web.Mvc;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Managers;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

using CylaLia.BaseLayer.DI;
using CylaLia.Tools;
using CylaLia.Tools.Documents;


using NLog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml.XPath;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns 201 with a text holding the new DocNum, or 500 with the error description when a
        /// save step reports an error code; exceptions from validation, parsing or the draft lookup
        /// propagate to the caller.
        /// </summary>
        public HttpResponseMessage Post(BusinessItem value, string printerName = "")
        {
            // Stays Created unless the error path replaces it with InternalServerError.
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.Created);
            var conn = Request.GetWMSConnection();

            DocumentsTools tools = new DocumentsTools();

            // Set from GetNewObjectKey right after the save, then used for the inventory register
            // and the final DocNum lookup.
            string goodsReceiptDocEntry = "";
            var suTools = new SUTools();
            suTools.Connection = Connection;
            // UseDrafts and DraftDocEntry must both be set for the draft-conversion branch;
            // otherwise a new document is built.
            bool useDrafts = value.Header["UseDrafts"];
            string draftDocEntry = value.Header["DraftDocEntry"];
            string docRemark = value.Header["Remarks"];
            DateTime docDate = value.Header["TaxDate"];
            // Holds DocNum values of the base documents, not DocEntry values, and is read only to
            // build the remark prefix.
            List<int> basedDocEntries = new List<int>();
            // Decides which table gives the DocNum: OPOR for purchase orders, OPCH for A/P
            // invoices; other types still add lines but get no remark prefix.
            var documentType = (BoObjectTypes)value["BaseDocumentType"];
            var usePurchaseUoMFromBaseDocument = CustomConfiguration.ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument");
            // Runs before the required and data checks, so any values it writes into value are
            // present when value.UserFields is checked.
            UDFAutoSelectManager.Manager.Execute(Request, conn, value, UDFConfigReader.ConfigTransactionType.GoodsReceiptPO);
            Model.Helper.HelperUDF.Manager.CheckRequiredUDF(conn, UDFConfigReader.ConfigTransactionType.GoodsReceiptPO, null, value.UserFields);
            UDFChecking.Manager.ValidatingUDFData(conn, UDFConfigReader.ConfigTransactionType.GoodsReceiptPO, value.UserFields);

            // All validation runs before a business object is created, so a failure here leaves
            // nothing written.
            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO, CheckPointTypeEnum.GoodsReceiptPO, value, null, null, value.UserFields);
            CylaLia.Base.Managers.SignatureDocumentManager.Manager.CheckRequiredSignature(conn, value);
            foreach (var licencePlates in value.LicensePlates)
            {
                ControllerTools.UpdateReqursivlyLocation(licencePlates);

                suTools.AddSUContentToDocument(licencePlates, value);
                // With the setting off, CardCode is cleared on each SU reached from this plate;
                // wrapping the plate in a one-plate BusinessItem keeps the iteration inside this
                // plate's tree.
                if (!CustomConfiguration.ReadBoolValue("SUCopyCardCodeEveryTimeNewGRPOIsAdded"))
                {
                    var businessItem = new BusinessItem();
                    businessItem.LicensePlates.Add(licencePlates);
                    DocumentsTools.IterateActionOverItemsLicencePlates(businessItem, (List<LicensePlate>)null, (stu) => { stu["CardCode"] = string.Empty; return false; });
                }
            }

            Documents Document;
            if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
            {
                Document = (Documents)conn.Company.GetBusinessObject(BoObjectTypes.oDrafts);
                // int.Parse throws on a non-numeric DraftDocEntry; a key that no longer exists
                // throws the translated message.
                if (Document.GetByKey(int.Parse(draftDocEntry)))
                {
                    DocumentsTools.SetDocumentProject(conn, Document, value, "GRPODefaultProject");
                    var DocumentLine = Document.Lines;
                    // The draft's existing lines are updated from value instead of new lines being
                    // added.
                    DocumentsTools.Draft.Manager.UpdateDocumentLines(CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO, value, Connection, DocumentLine, true, usePurchaseUoMFromBaseDocument, false);
                }
                else
                    throw new Exception(Translator.Translate("Selected draft does not exist anymore."));

            }
            else
            {
                Document = (Documents)conn.Company.GetBusinessObject(BoObjectTypes.oPurchaseDeliveryNotes);

                var DocumentLine = Document.Lines;
                DocumentsTools.SetDocumentProject(conn, Document, value, "GRPODefaultProject");
                // Lines of the first child are grouped by BaseDocEntry, so each group is one base
                // document.
                var groupedItems = value.Childs[0].Properties.GroupBy(docLine => docLine.GetValue<int>("BaseDocEntry"));
                foreach (var item in groupedItems)
                {
                    // Keys -1 and 0 mark lines without a base document; these are added at the
                    // AddDocumentLinesWithoutBaseDocumentNew call instead.
                    if (item.Key == -1 || item.Key == 0)
                        continue;
                    // Example: lines with BaseDocEntry 5, 5, 7 and 0 give two calls, for 5 and for
                    // 7, and the line with 0 is left for the no-base call.
                    tools.AddDocumentLinesForBaseDocumentWithQueries(CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO, value, conn, Document, DocumentLine, item.Key, documentType);
                    if (documentType == BoObjectTypes.oPurchaseOrders)
                        basedDocEntries.Add(conn.ExecuteScalar<int>(string.Format("SELECT \"DocNum\" FROM \"OPOR\" WHERE \"DocEntry\" = {0}", item.Key)));
                    else if (documentType == BoObjectTypes.oPurchaseInvoices)
                        basedDocEntries.Add(conn.ExecuteScalar<int>(string.Format("SELECT \"DocNum\" FROM \"OPCH\" WHERE \"DocEntry\" = {0}", item.Key)));
                }
                // Example: purchase orders with DocNum 100 and 101 and remark "abc" give the
                // translated prefix followed by "100, 101 abc".
                if (basedDocEntries.Count > 0)
                {
                    if (documentType == BoObjectTypes.oPurchaseOrders)
                        docRemark = Translator.Translate("Based On Purchase Order") + " " + string.Join(", ", basedDocEntries) + " " + docRemark;
                    else if (documentType == BoObjectTypes.oPurchaseInvoices)
                    {
                        // For A/P invoices, the Comments of the invoice whose DocNum was collected
                        // first are put before the prefix.
                        string comments = conn.ExecuteScalar<string>(string.Format("SELECT \"Comments\" FROM \"OPCH\" WHERE \"DocNum\" = {0}", basedDocEntries.First()));
                        docRemark = comments + " " + Translator.Translate("Based On A/P Invoices") + " " + string.Join(", ", basedDocEntries) + " " + docRemark;
                    }
                }
                // Runs after the base-document loop, so lines without a base document come after
                // the base-document lines.
                tools.AddDocumentLinesWithoutBaseDocumentNew(CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO, value, conn, DocumentLine, DocumentOperationType.Purchase, false);
            }

            // Header values are applied after the lines in both branches.
            Document.CardCode = value.Header["CardCode"].ToString();
            DocumentsTools.SetTaxDate(Document, docDate);
            DocumentsTools.SetNumAtCard(Document, value);
            DocumentsTools.SetDocumentRemarks(docRemark, Document);
            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), Document);

            DocumentsTools.SetDocumentUdfs(value.UserFields, Document);

            DocumentsTools.AddDocumentAttachment(Connection, Document, value);
            DocumentsTools.AddDocumentSignature(Connection, Document, value);

            if (CylaLia.Base.Branches.Branches.BranchEnabled(conn))
                CylaLia.Base.Branches.Branches.AssignBranchToDocument(conn, Document);
            // A converted draft takes the current database date as its posting date; this method
            // does not set DocDate on a new document.
            if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))  // set current date as posting date
                Document.DocDate = conn.GetDBDateTime();


            CatchWeightManager.Manager.SetCatchItems(conn, value);
            // Document save, SU saving, inventory register and catch weight all run inside one
            // transaction under LockObject(Request), so they commit or roll back together.
            lock (LockObject(Request))
            {
                conn.StartTransaction();

                try
                {
                    int RetVal;
                    if (useDrafts && !string.IsNullOrEmpty(draftDocEntry))
                    {
                        // SaveDraftToDocument runs only when UpdateDraft returned 0, and the new
                        // key is read straight after it.
                        RetVal = DocumentsTools.Draft.Manager.UpdateDraft(Document);
                        if (RetVal == 0)
                        {
                            RetVal = Document.SaveDraftToDocument();
                            goodsReceiptDocEntry = conn.Company.GetNewObjectKey();
                        }
                    }
                    else
                    {
                        RetVal = Document.Add();
                        goodsReceiptDocEntry = conn.Company.GetNewObjectKey();
                    }
                    // SUs are saved only when the document save returned 0 and the item carries
                    // license plates.
                    if (RetVal == 0 && value.LicensePlates.Count > 0)
                    {
                        var suManager = new SUManager(conn);
                        var irManager = new IRManager(conn);

                        var items = new List<SimpleBusinessItem>();
                        List<int> used = new List<int>();
                        foreach (var licensePlates in value.LicensePlates)
                        {
                            // Each plate is marked open before it is checked and saved.
                            licensePlates["Status"] = "O";

                            var businessItem = new BusinessItem();
                            businessItem.LicensePlates.Add(licensePlates);
                            // iteratedLicensePlates and licensePlateBusinessObject are passed by
                            // ref to SynchronizeInDB, so the object saved at SaveSU may be the one
                            // it swapped in.
                            List<LicensePlate> iteratedLicensePlates = DocumentsTools.IterateActionOverItemsLicencePlates(businessItem, (List<LicensePlate>)null, (stu) => { return false; });
                            suTools.CheckSUForDocument(value, licensePlates);

                            var licensePlateBusinessObject = licensePlates;

                            // True only when the FromWizzard header exists and holds true; such
                            // plates, like every plate in draft mode, skip SynchronizeInDB.
                            var hasFromWizzard = licensePlates.Header.Exists(k => k.Name.EqualsICIC("FromWizzard")) && licensePlates.Header.GetValue<bool>("FromWizzard");

                            if (!useDrafts && !hasFromWizzard)
                                SynchronizeInDB(value, suManager, licensePlates, ref businessItem, ref iteratedLicensePlates, ref licensePlateBusinessObject);


                            items.AddRange(suManager.SaveSU(licensePlateBusinessObject));
                        }

                        // Items from every plate are registered in one call against the new
                        // DocEntry with the purchase delivery note type; int.Parse throws if no
                        // key was returned.
                        irManager.SaveInventoryRegister(items, int.Parse(goodsReceiptDocEntry), (int)BoObjectTypes.oPurchaseDeliveryNotes, false);
                    }

                    // Reads the company's last error code again, so errors raised by SU or
                    // register work are also caught; catch weight runs only when it is 0.
                    RetVal = conn.Company.GetLastErrorCode();
                    if (RetVal == 0)
                    {
                        CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, value, "20").Execute();
                        RetVal = conn.Company.GetLastErrorCode();
                    }

                    // Any nonzero code rolls back if a transaction is still open, logs the code
                    // and description, and returns 500 with the description plus bin code
                    // information.
                    if (RetVal != 0)
                    {
                        if (conn.InTransaction)
                            conn.EndTransaction(BoWfTransOpt.wf_RollBack);

                        _log.Error("Error when saving goods receipt PO. SAP Code: {0}, SAP Message: {1}", conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                        result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        result.Content = new StringContent(ControllerTools.Common.Manager.AddInformationBinCode(conn, conn.Company.GetLastErrorDescription()));
                        return result;
                    }

                    // Reached only when every step ended with error code 0.
                    conn.EndTransaction(BoWfTransOpt.wf_Commit);
                }
                catch
                {
                    // Exceptions roll back and are rethrown; the finally block disposes the
                    // document on every path, including the early 500 return.
                    if (conn.InTransaction)
                        conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw;
                }
                finally
                {
                    Document.Dispose();
                }
            }

            // The DocNum shown to the user is read after the lock is released, using the key taken
            // from the save.
            string sqlQuery = string.Format("SELECT \"DocNum\" FROM \"OPDN\" WHERE \"DocEntry\" = {0}", goodsReceiptDocEntry);

            result.Content = new StringContent(string.Format(Translator.Translate("Goods Receipt PO {0} successfully created"), conn.ExecuteScalar<int>(sqlQuery)));

            // The negative-inventory check runs after the response is built and is not awaited.
            // Its failures are logged, and it takes the posting lock before using the connection.
            var postingLock = LockObject(Request);
            Task.Run(() =>
            {
                try
                {
                    lock (postingLock)
                    lock (_negativeInventoryCheckLock)
                    {
                        // Workspace warehouses decide whether the check runs at all, and give its
                        // try count, delay and which sub-checks apply.
                        var workEnv = ControllerTools.Common.Manager.GetWorkSpaceConfigurationObject(conn, true);
                        if (!NegativeInventoryCheckManager.Manager.GetForWorkSpace(conn, workEnv.FromWarehouse, workEnv.ToWarehouse))
                            return;

                        NegativeInventoryCheckManager.Manager.Execute(
                            tryNumber: NegativeInventoryCheckManager.Manager.GetCountByWorkSpace(conn, workEnv.FromWarehouse, workEnv.ToWarehouse),
                            delayMs: NegativeInventoryCheckManager.Manager.GetDelayByWorkSpace(conn, workEnv.FromWarehouse, workEnv.ToWarehouse)
                        );

                        // Bin-location and inventory checks are enabled separately, and
                        // SetDefaults runs only when the check was enabled for the workspace.
                        if (NegativeInventoryCheckManager.Manager.GetCheckBinLocationByWorkSpace(conn, workEnv.FromWarehouse, workEnv.ToWarehouse))
                            NegativeInventoryCheckManager.Manager.ExecuteBinLocations();

                        if (NegativeInventoryCheckManager.Manager.GetCheckInventoryByWorkSpace(conn, workEnv.FromWarehouse, workEnv.ToWarehouse))
                            NegativeInventoryCheckManager.Manager.ExecuteInventory();

                        NegativeInventoryCheckManager.Manager.SetDefaults();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, because no caller awaits this task.
                    _log.Error(ex, "Error during negative inventory check after goods receipt PO.");
                }
            });

            return result;
        }

        /// <summary>
        /// Static, so one lock is shared by every controller instance and request, and background
        /// checks run one at a time even when their posting locks differ.
        /// </summary>
        private static readonly object _negativeInventoryCheckLock = new object();
    }
}
