/*
 * Validates and creates inventory transfer requests through the WMS connection's company object.
 * CheckPutAway only checks that every line in the first child collection has a destination
 * location, then returns the item unchanged. Post runs the UDF, checkpoint and signature checks,
 * builds the document header and lines from the first child collection, and adds the document
 * under a per-request lock inside a transaction. After the commit, printing runs on a background
 * task, while the response reports the new document's number read from OWTQ.
 */
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Managers;
using CylaLia.Base.UDF;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class InventoryTransferRequestController : BaseController
    {
        [HttpPut]
        [Route("api/InventoryTransferRequest/CheckPutAway")]
        public HttpResponseMessage CheckPutAway(BusinessItem value)
        {
            var wmsconn = Request.GetWMSConnection(true);
            var found = false;
            // Only the first child collection is scanned, and one empty or null ToWhsCode is
            // enough to reject the request, so the loop stops at the first hit.
            foreach (var line in value.Childs[0].Properties)
            {
                if (string.IsNullOrEmpty(line["ToWhsCode"]))
                {
                    found = true;
                    break;
                }
            }
            if (found)
            {
                // A missing destination is reported as InternalServerError, with the translated
                // message as plain text content.
                HttpResponseMessage responseMessageProblem = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                responseMessageProblem.Content = new StringContent(Translator.Translate("Not all Items have set destination location."));
                return responseMessageProblem;
            }
            // On success, the same item is echoed back as JSON with status OK.
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            responseMessage.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter()); ;
            return responseMessage;
        }
        /// <summary>
        /// printerName defaults to an empty string and is passed to the Printer unchanged after the
        /// document is added.
        /// </summary>
        public HttpResponseMessage Post(BusinessItem value,string printerName="")
        {

            var connection = Request.GetWMSConnection(true);
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.Created);
            // MorDocEntry is compared against the literal "-1" further down to decide whether the
            // line link fields are filled.
            var morDocEntry = value.Header["MorDocEntry"].ToString();
            TransactionWMS transactionWMS = (TransactionWMS)value["TransactionWMS"];

            string transferKey = "";
            // The required-field, data, checkpoint and signature checks all run before any
            // business object is created. Each check is given the header user fields under the
            // stock transfer request type.
            HelperUDF.Manager.CheckRequiredUDF(connection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.stockTransferRequest, null, ((BusinessItemBase)value).UserFields);
            UDFChecking.Manager.ValidatingUDFData(connection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.stockTransferRequest, ((BusinessItemBase)value).UserFields);
            CheckPointValidationManager.Manager.ExecuteValidation(connection, base.Request, transactionWMS, CheckPointTypeEnum.STR_inventory, value, null, null, ((BusinessItemBase)value).UserFields);
            SignatureDocumentManager.Manager.CheckRequiredSignature(connection, value);
            StockTransfer stockTransferRequest = (StockTransfer)connection.Company.GetBusinessObject(BoObjectTypes.oInventoryTransferRequest);
            DocumentsTools.SetDocumentSeries(value["Series"].ToString(), stockTransferRequest);
            // The header warehouses come from the first line only. Each line then sets its own
            // from and to codes, which may differ from the header.
            stockTransferRequest.FromWarehouse = value.Childs[0].Properties.First().Properties["WhsCode"];
            stockTransferRequest.ToWarehouse = value.Childs[0].Properties.First().Properties["ToWhsCode"];
            StockTransfer_Lines stockTransferRequestLines = stockTransferRequest.Lines;
            DocumentsTools.SetDocumentUdfs(((BusinessItemBase)value).UserFields, stockTransferRequest);
            DocumentsTools.SetDocumentRemarks(value.Header["Remarks"], stockTransferRequest);
            DocumentsTools.AddDocumentSignature(base.Connection, stockTransferRequest, value);
            foreach (var line in value.Childs[0].Properties)
            {
                DocumentsTools.SetLineUdfs(line.UserFields, stockTransferRequestLines);

                // Quantity is parsed through NumberParser, while InventoryQuantity takes the raw
                // dynamic value. The two can therefore come from different conversions of the same
                // field.
                double quantity = NumberParser.ParseToDouble(line["Quantity"].ToString());
                double inventoryQuantity = line["Quantity"];
                string itemCode = line["ItemCode"];
                string warehouseCode = line["WhsCode"];
                string toWhsCode = line["ToWhsCode"];
                string uoM = line["UoM"];
                string inventoryUoM = connection.GetInventoryUoM(itemCode);
                stockTransferRequestLines.ItemCode = itemCode;
                stockTransferRequestLines.Quantity = quantity;
                // The UoM comparison ignores case. For example, "pcs" against an inventory UoM of
                // "PCS" counts as the inventory unit, so the inventory quantity is set; any other
                // unit instead switches UseBaseUnits off.
                if (uoM.Equals(inventoryUoM, StringComparison.InvariantCultureIgnoreCase))
                    stockTransferRequestLines.InventoryQuantity = inventoryQuantity;
                stockTransferRequestLines.UoMEntry = connection.GetUomEntryByUomCode(uoM);
                if (!uoM.Equals(inventoryUoM, StringComparison.InvariantCultureIgnoreCase))
                    stockTransferRequestLines.UseBaseUnits = BoYesNoEnum.tNO;
                stockTransferRequestLines.FromWarehouseCode = warehouseCode;
                stockTransferRequestLines.WarehouseCode = toWhsCode;
                // The link fields are written only when a MorDocEntry other than "-1" was sent and
                // IsPFInstalled is true. The fields are found by scanning the line's user fields
                // by name, so a missing field is silently skipped.
                if (!morDocEntry.Equals("-1", StringComparison.InvariantCultureIgnoreCase) && connection.IsPFInstalled)
                {
                    var userFieldCount = stockTransferRequestLines.UserFields.Fields.Count;
                    for (var i = 0; i < userFieldCount; i++)
                    {
                        if (stockTransferRequestLines.UserFields.Fields.Item(i).Name.Equals("U_DocEntry"))
                            stockTransferRequestLines.UserFields.Fields.Item(i).Value = morDocEntry;
                        else if (stockTransferRequestLines.UserFields.Fields.Item(i).Name.Equals("U_LineNum"))
                            stockTransferRequestLines.UserFields.Fields.Item(i).Value = line.Properties["MorLineNum"].ToString();
                    }
                }
                // Each pass fills the current line and then calls Add, so the next item is written
                // to a fresh line.
                stockTransferRequestLines.Add();
            }
            // The lock is taken per request and covers the add, the key lookup and the commit or
            // rollback, so that GetNewObjectKey is read right after this request's own Add.
            lock (LockObject(base.Request))
            {
                connection.StartTransaction();
                try
                {
                    int success = stockTransferRequest.Add();
                    // The key is read before the result is checked, but it is used only on the
                    // success path.
                    transferKey = connection.Company.GetNewObjectKey();
                    if (success != 0)
                    {
                        // The rollback is guarded by InTransaction so that it runs only while a
                        // transaction is still open.
                        if (connection.InTransaction)
                            connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                        _log.Error("Error when saving inventory transfer request. SAP Code: {0}, SAP Message: {1}", connection.Company.GetLastErrorCode(), connection.Company.GetLastErrorDescription());
                        responseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        responseMessage.Content = new StringContent(connection.Company.GetLastErrorDescription());
                        return responseMessage;

                    }
                    else
                    {
                        connection.EndTransaction(BoWfTransOpt.wf_Commit);
                    }
                }
                catch (Exception ex)
                {
                    if (connection.InTransaction)
                        connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                    // The exception is rethrown wrapped, keeping the original as the inner
                    // exception.
                    throw new Exception(ex.Message, ex);
                }
                finally
                {
                    // The business object is disposed on the error return, the commit path and the
                    // exception path alike.
                    stockTransferRequest.Dispose();
                }
            }

            // Printing is fire-and-forget: the response does not wait for it, and any exception is
            // only logged.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Printer printer = new Printer("InventoryTransferRequest", connection, printerName, false, PrinterDataType.pdtText, null);
                    // transferKey holds the new DocEntry as text, so it is parsed to an int for
                    // printing.
                    printer.PrintAfterAddDoc(int.Parse(transferKey), "", 1, true);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, ex.Message);
                }

            });
            // The DocEntry is inserted into the query text, and the message shows the matching
            // DocNum, which is the user-facing number and can differ from the DocEntry.
            var procedure = string.Format(@"SELECT ""DocNum"" FROM ""OWTQ"" WHERE ""DocEntry"" = {0}", transferKey);
            responseMessage.Content = new StringContent(string.Format(Translator.Translate("Inventory Transfer Request {0} successfully created"), connection.ExecuteScalar<int>(procedure)));
            return responseMessage;
        }
    }
}
