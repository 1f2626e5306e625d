/*
 * Handles production receipts. DoAutomaticCreation generates batch or serial numbers for one
 * receipt row and returns the updated header. Post builds a receipt document from the posted item,
 * adds it in a locked transaction, then prints it in the background. ScannerProductionOrder turns
 * a scanned number into a released production order and passes it to
 * GetDetailsFromProductionOrder. DoAutomaticCreation and Post both use the object returned by
 * LockObject(Request): the generators receive it and Post locks on it.
 */
using CylaLia.Base.Extensions.Http;

namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.BaseLayer.DI;
    using CylaLia.Tools.CheckPointValidation.Configuration;
    using CylaLia.Tools.CustomQuery.Configuration;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.Helper;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WebAPI.Model.Printer;
    using CylaLia.WebAPI.Tools;
    using static CylaLia.WebAPI.Tools.ControllerTools;
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Web.Http;
    using CylaLia.Base;
    using CylaLia.Base.Tools;
    using Base.CheckPointValidation;
    using Base.UDF;
    using NLog;
    using WMS.API.Attributes.Barcoder;
    using CylaLia.Base.Managers;
    using Base.CatchWeight;
    using Base.Branches;
    using CylaLia.Base.CustomQuery;
    using CylaLia.WMS.API.Services.Barcoder;

    public partial class SAPProductionReceiptController : Base.BaseController
    {
        [HttpPut, Route("api/SAPProductionReceipt/DoAutomaticCreation")]
        public HttpResponseMessage DoAutomaticCreation(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;
            // The placeholder must carry the document header at index 0 and the row being
            // generated at index 1.
            BusinessItem header = items.BusinessItems[0];
            BusinessItem rows = items.BusinessItems[1];

            // Both counts are checked before any numbers are generated, so a zero or negative
            // value returns an error and generates nothing.
            if ((rows.Header["Quantity"] <= 0))
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));
            if (rows.Header["NoOfCreate"] <= 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("No. Of Create must be greater than zero"));

            var ItemCode = (string)rows["ItemCode"];
            var Type = (string)rows["Type"];
            var Classification = (string)rows["Classification"];
            // NoOfCreate arrives as a double and the cast truncates it, so 2.7 becomes 2
            // creations.
            var quantity = (int)rows.Header.GetValue<double>("NoOfCreate");

            // Only the exact, case-sensitive value "BN" selects batch generation; any other Type,
            // including "bn", goes to serial generation.
            if (Type.Equals("BN"))
                BatchTools.Generator.Manager.GenerateBatchNumberAutoCreation(conn, LockObject(Request), items, ignoreQuestion,
                    (x, y, z) => ProcessItemWorkflow(x, y, z), ItemCode, quantity, Classification, printerName: printerName);
            else
                SerialTools.Generator.Manager.GenerateSerialNumberAutoCreation(conn, LockObject(Request), items, ignoreQuestion,
                    (x, y, z) => ProcessItemWorkflow(x, y, z), ItemCode, quantity, Classification, printerName: printerName);

            // Finds the line in the header's first child container whose WMSLineNum equals the
            // generated row's, so validation and recalculation act on the header's copy of the
            // line.
            var innerRow = header.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == rows["WMSLineNum"]);
            // Checkpoint validation runs after generation, and its checkpoint type is derived from
            // the same Type that chose the generator.
            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.ProductionReceipt, CheckPointValidationManager.Manager.GetCheckPointPickedType(Type), header, null, innerRow);

            // Recalculates the quantity property of the matched line from the header data for that
            // item and line number.
            var recalculatinAndValidationHelper = new HelperQty(header, innerRow.Properties, Connection, innerRow["ItemCode"], rows.Header["WMSLineNum"]);
            recalculatinAndValidationHelper.SetQuantityProperty();

            response.Content = new ObjectContent<BusinessItem>(header, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        public HttpResponseMessage Post(BusinessItem value, string printerName = "")
        {

            // Starts as 201 Created and is replaced by a 500 response only when the add or the
            // catch-weight step reports an error code.
            var response = new HttpResponseMessage(HttpStatusCode.Created);
            var conn = Request.GetWMSConnection(true);
            var sapProductionReceiptDocEntry = "";
            // UDF auto-selection, required-UDF and UDF data checks, checkpoint validation and the
            // signature check all run before the document object is created.
            UDFAutoSelectManager.Manager.Execute(Request, conn, value, UDFConfigReader.ConfigTransactionType.ProductionReceipt);
            HelperUDF.Manager.CheckRequiredUDF(conn, UDFConfigReader.ConfigTransactionType.ProductionReceipt, (SubBusinessItemContainer)null, value.UserFields);
            UDFChecking.Manager.ValidatingUDFData(conn, UDFConfigReader.ConfigTransactionType.ProductionReceipt, (BusinessProperties)value.UserFields);

            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.ProductionReceipt, CheckPointTypeEnum.Document, value, null, null, value.UserFields);

            SignatureDocumentManager.Manager.CheckRequiredSignature(conn, value);

            // oInventoryGenEntry is the goods receipt object; its lines are filled from the
            // production order below.
            Documents sapProductionReceipt = conn.Company.GetBusinessObject(BoObjectTypes.oInventoryGenEntry);
            var rows = sapProductionReceipt.Lines;
            sapProductionReceipt.DocDueDate = DateTime.Today;

            // Reference2 is set only when Ref2 is non-empty, so an empty value leaves the
            // document's own default.
            string ref2 = (string)value.Header["Ref2"];
            if (!string.IsNullOrEmpty(ref2))
                sapProductionReceipt.Reference2 = ref2;

            // The header's DocEntry is the production order's key and is used to build the receipt
            // lines.
            int orderDocEntry = value.Header.GetValue<int>("DocEntry");
            var documentTools = new DocumentsTools();
            documentTools.AddDocumentLinesForProductionOrderReceipt(value, conn, rows, orderDocEntry);

            DocumentsTools.SetDocumentRemarks(value.Header["Remarks"], sapProductionReceipt);
            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), sapProductionReceipt);
            DocumentsTools.SetDocumentUdfs(value.UserFields, sapProductionReceipt);

            DocumentsTools.AddDocumentSignature(Connection, sapProductionReceipt, value);

            if (Branches.BranchEnabled(conn))
                Branches.AssignBranchToDocument(conn, sapProductionReceipt);
            CatchWeightManager.Manager.SetCatchItems(conn, value);
            // Add, key retrieval, catch-weight execution and commit or rollback all happen under
            // one lock, so they don't interleave with other work that locks the same object.
            lock (LockObject(Request))
            {
                try
                {
                    conn.StartTransaction();
                    var addResult = sapProductionReceipt.Add();
                    // The new key is read straight after Add, before the catch-weight step runs,
                    // so it refers to the receipt.
                    sapProductionReceiptDocEntry = conn.Company.GetNewObjectKey();
                    if (addResult == 0)
                    {
                        // "59" is the numeric object type of oInventoryGenEntry, so catch-weight
                        // data is attached to the receipt just added.
                        CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, value, "59").Execute();
                        // Reusing addResult for the catch-weight outcome means a failure there
                        // also rolls back the receipt.
                        addResult = conn.Company.GetLastErrorCode();
                    }
                    if (addResult != 0)
                    {
                        if (conn.InTransaction)
                            conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        // The error code and description are read after the rollback and are
                        // logged and returned to the caller.
                        _log.Error("Error when saving SAP Production Receipt. SAP Code: {0}, SAP Message: {1}", conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent(conn.Company.GetLastErrorDescription());
                        return response;
                    }

                    conn.EndTransaction(BoWfTransOpt.wf_Commit);
                }
                catch
                {
                    // Any exception rolls back an open transaction and is then rethrown; the
                    // finally block still releases the document object.
                    if (conn.InTransaction)
                        conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw;
                }
                finally
                {
                    ((IDisposable)sapProductionReceipt).Dispose();
                }
            }

            // Printing and batch-detail generation run in the background and don't delay the
            // response. A print failure is only logged, and batch-detail generation still runs
            // after it.
            Task.Run(() =>
            {
                try
                {
                    var printer = new Printer("SAPProductionReceipt", conn, printerName, false);
                    printer.PrintAfterAddDoc(int.Parse(sapProductionReceiptDocEntry));
                }
                catch (Exception e)
                {
                    _log.Error(e, e.Message);
                }
                ControllerTools.Common.Manager.GenerateAdditionalBatchDetails(conn, sapProductionReceiptDocEntry, (int)BoObjectTypes.oInventoryGenEntry);
            });
            // The new DocEntry is turned into the user-facing DocNum for the success message.
            string getDocNumSql = string.Format("SELECT \"DocNum\" FROM \"OIGN\" WHERE \"DocEntry\" = {0}", sapProductionReceiptDocEntry);
            response.Content = new StringContent(string.Format(Translator.Translate("Production receipt {0} was successfully created"), conn.ExecuteScalar<int>(getDocNumSql)));
            return response;
        }

        [HttpPut, Route("api/SAPProductionReceipt/Scanner/ProductionOrder"), SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannerProductionOrder(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage();
            // The barcoder is chosen from the decoder, the scan data, the connection token and
            // whether the database is HANA.
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;
            var bussinesItem = scannerData.BusinessItem;
            TransactionWMS transactionWMS = (TransactionWMS)bussinesItem["TransactionWMS"];
            barcoder.Parse(scannerData.ScannerData.RawData);
            var DocNum = barcoder.GetDocNumber();
            int docNumber;
            // A scanned value that isn't an integer is reported as not found, the same as a
            // missing order.
            if (!int.TryParse(DocNum, out docNumber))
                return ResponseTools.GetErrorResponse(Translator.Translate("Production Order not found"));
            // Only production orders with status 'R' can match.
            string getDocEntrySql = "SELECT \"DocEntry\" FROM \"OWOR\" WHERE \"Status\" = 'R' AND ";
            // A configuration flag decides what the scanned number means. For example, a scan of
            // 1234 is matched against DocNum = 1234 when the flag is true and against DocEntry =
            // 1234 when it is false.
            if (CustomConfiguration.ReadBoolValue("SAPProductionReceiptScanDocNumBaseDocument"))
                getDocEntrySql += string.Format("\"DocNum\" = {0}", docNumber);
            else
                getDocEntrySql += string.Format("\"DocEntry\" = {0}", docNumber);

            // A result of 0 is treated below as "no matching order".
            Int32 DocEntry = conn.ExecuteScalar<Int32>(getDocEntrySql);

            // The order must be found and must also pass the custom scanner-value query before its
            // details are loaded.
            if (DocEntry != 0  && CustomQueryManager.Manager.ValidScannerValue(DocEntry.ToString(), conn, Request, transactionWMS, QueryTypeEnum.SAPProductionReceipt, bussinesItem, null, null, bussinesItem.UserFields))
            {
                // The found DocEntry is written into the business item, and
                // GetDetailsFromProductionOrder reads it from there.
                bussinesItem["DocEntry"] = DocEntry;
                return GetDetailsFromProductionOrder(bussinesItem);
            }
            else
            {
                response = ResponseTools.GetErrorResponse(Translator.Translate("Production Order not found"));
                return response;
            }
        }

    }
}
