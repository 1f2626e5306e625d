/*
 * Production order endpoints for receipt and issue workflows. They load receipt lines for a list
 * of order entries, match scanned document numbers and item barcodes against those lines, and set
 * UI flags for warehouse, batch and bin entry. They also write the lines to one file per order.
 * Each endpoint takes a BusinessItem whose first child holds the lines, changes it and returns it
 * as JSON, so the client carries the state from one call to the next. Item scanning therefore
 * expects Childs[0] to be filled already, usually by the receipt details or document scan call.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System.IO;
using CylaLia.WebAPI.Model.UI.Workflows.Response;
using CylaLia.WebAPI.Model.Enums;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
        [HttpPut]
        [Route("api/productionorders/receiptdetails", Name = "productionordersreceiptdetails")]
        public HttpResponseMessage ProductionOrdersReceiptDetails(BusinessItem value, string prodOrders = "")
        {
            var transactionWMS = BusinessItemTools.GetTransactionWMS(value);

            HttpResponseMessage response = new HttpResponseMessage();

            // A missing or empty list is answered with status 500 and a message, and no query is
            // run.
            if (string.IsNullOrEmpty(prodOrders))
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Content = new StringContent("Any Production Order must be set.");
                return response;
            }

            // Semicolons become commas, and each comma-separated part is parsed as one DocEntry.
            prodOrders = prodOrders.Replace(';', ',');

            // Example: "12; 15,,7" becomes "12, 15,,7", the empty part is dropped, the parts are
            // trimmed, and the list is [12, 15, 7].
            var prodOrderEntries = new List<int>();
            // A part that does not parse returns an error instead of running the query.
            foreach (var part in prodOrders.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int prodOrderEntry;
                if (!int.TryParse(part.Trim(), out prodOrderEntry))
                {
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.Content = new StringContent("Invalid Production Order.");
                    return response;
                }
                prodOrderEntries.Add(prodOrderEntry);
            }
            // Input made only of separators, such as ";;", leaves no parts, so it is rejected here
            // with the same message as empty input.
            if (prodOrderEntries.Count == 0)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Content = new StringContent("Any Production Order must be set.");
                return response;
            }
            // The IN list is rebuilt from parsed integers, so only numbers, commas and minus signs
            // reach the SQL text.
            string prodOrderList = string.Join(",", prodOrderEntries);

            // ReceiptedQty is the order's CmpltQty; it becomes each line's starting Quantity
            // below.
            string query = $@"SELECT T0.""ItemCode"", T2.""ItemName"", T0.""PlannedQty"", T0.""DocEntry"", T0.""PlannedQty"" AS ""OpenQty"", T2.""InvntryUom"" AS ""UoM""
, T0.""Warehouse"" AS ""WhsCode"", T0.""CardCode"", T0.""CmpltQty"" AS ""ReceiptedQty"", T0.""DocEntry""  FROM ""OWOR"" T0 
INNER JOIN ""OITM"" T2 ON T0.""ItemCode"" = T2.""ItemCode"" 

WHERE T0.""DocEntry"" IN ({prodOrderList}) ";
            int recordCount = 0;

            SubBusinessItem container = new SubBusinessItem();
            container.Id = "Items";

            var connection = Connection;

            var simpleBIs = Connection.ExecuteList(query, ref recordCount);

            // The label is translated once and the same text is put on every line.
            var receiptedString = Translator.Translate("Receipted");
            // One instance serves every row of this request, so a warehouse code that repeats
            // across rows goes to the same object.
            var binEnabledCached = new BinEnabledCached();
            simpleBIs.ForEach(simpleBI =>
            {
                SubBusinessItemContainer itemContainer = new SubBusinessItemContainer();
                itemContainer.Add("ItemCode", simpleBI["ItemCode"]);
                itemContainer.Add("ItemName", simpleBI["ItemName"]);
                itemContainer.Add("PlannedQty", simpleBI["PlannedQty"]);
                itemContainer.Add("DocEntry", simpleBI["DocEntry"]);
                itemContainer.Add("OpenQty", simpleBI["OpenQty"]);
                itemContainer.Add("UoM", simpleBI["UoM"]);
                itemContainer.Add("WhsCode", simpleBI["WhsCode"]);
                itemContainer.Add("CardCode", simpleBI["CardCode"]);
                // Quantity starts at the completed quantity; scannerReceiptDetails adds scanned
                // amounts to it and may check it against PlannedQty.
                itemContainer.Add("Quantity", simpleBI["ReceiptedQty"]);
                itemContainer.Add("DocEntry", simpleBI["DocEntry"]);
                itemContainer.Add("Receipted", receiptedString);

                // ShowBinEntry is set only for bin-enabled warehouses; for other warehouses the
                // key is not added at all.
                if (binEnabledCached.BinEnabled(connection, (string)simpleBI["WhsCode"]))
                {
                    itemContainer["ShowBinEntry"] = true;
                }

                container.Properties.Add(itemContainer);
            }
            );
            // Any existing children are replaced by the single "Items" container, which the scan
            // endpoints later read as Childs[0].
            value.Childs.Clear();
            value.Childs.Add(container);
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// The issue and receipt scan routes both go through scannerReceipt, so they behave the
        /// same and differ only in URL.
        /// </summary>
        [HttpPut]
        [Route("api/productionorders/issue/scanpo")]
        [SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannPOIssue([FromBody]ScannerPlaceholder scannerData, string scannerValue = "")
        {
            return scannerReceipt(scannerData, scannerValue);
        }
            
        [HttpPut]
        [Route("api/productionorders/receipt/scanpo")]
        [CylaLia.WMS.API.Attributes.Barcoder.SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannPOReceipt([FromBody]ScannerPlaceholder scannerData, string scannerValue = "")
        {
            return scannerReceipt(scannerData, scannerValue);
        }
        /// <summary>
        /// Parses an item barcode, finds the matching line in Childs[0] and adds the scanned batch
        /// and quantity to it. Returns the changed item, or an error response when the item or
        /// barcode does not match.
        /// </summary>
        [HttpPut]
        [Route("api/productionorders/receipt/scandetails")]
        public HttpResponseMessage scannerReceiptDetails([FromBody]ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var value = scannerData.BusinessItem;

            // The response is built before any changes, but it holds a reference to value, so
            // changes made below are part of the JSON that is sent.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            var decoder = Decoder;
            decoder.Parse(scannerData.ScannerData.RawDataString);

            double quantity = decoder.GetQuantity();
            string itemCode = decoder.GetItemCodeIdentifier();
            string batch = decoder.GetBatch();

            // The decoded identifier goes through Connection.GetItemCode before lookup, so lines
            // are compared against that result rather than the raw scan.
            itemCode = Connection.GetItemCode(itemCode, "");

            // Takes the first line whose ItemCode matches, ignoring case; Childs[0] must exist or
            // this throws.
            SubBusinessItemContainer line = value.Childs[0].Properties.FirstOrDefault(pr => pr["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

            if (line != null)
            {
                // Example with the flag on: Quantity 8, scanned 3, PlannedQty 10 gives 11 > 10 and
                // throws. A scan of 2 gives exactly 10 and is allowed. The decimal casts do the
                // comparison in decimal.
                if (CustomConfiguration.ReadBoolValue("ProductionReceiptDoNotAllowQtyMoreThanOnOrder"))
                {
                    double actual = line.GetValue<double>("Quantity");
                    if ((decimal)(actual + quantity) > (decimal)line.GetValue<double>("PlannedQty"))
                    {
                        // This limit is reported by throwing rather than by returning an error
                        // response as the other checks do.
                        throw new Exception(Translator.Translate("Quantity cannot be greater than planned"));
                    }
                }
                // Only when the sub-line is accepted is the line's quantity property recalculated
                // by HelperQty; a false result is reported as an invalid barcode.
                if (BusinessItemTools.AddSubLineFromScanForReceipt(Connection, line, batch, quantity))
                {
                    HelperQty helperQty = new HelperQty(value, line.Properties, Connection, itemCode, -1, null,-1, false, "", false, false, true, false);
                    helperQty.SetQuantityProperty();
                }
                else
                {
                    HttpResponseMessage err = ResponseTools.GetErrorResponse("Invalid barcode");

                    return err;
                }
            }
            else
            {
                HttpResponseMessage err = ResponseTools.GetErrorResponse("Item not found on the list");

                return err;
            }

            return response;
        }

      
        /// <summary>
        /// Resolves a scanned document number to the DocEntry of a production order with Status 'R'
        /// and hands it to ProductionOrdersDetails.
        /// </summary>
        HttpResponseMessage scannerReceipt([FromBody]ScannerPlaceholder scannerData, string scannerValue = "")
        {
            HttpResponseMessage response = new HttpResponseMessage();

            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            var connection = Connection;

            var value = scannerData.BusinessItem;
            dynamic transactionWMSRaw = value["TransactionWMS"];
            // TransactionWMS is read through dynamic and cast, because it is only passed on to the
            // scanner value validation.
            TransactionWMS transactionWMS = (TransactionWMS)transactionWMSRaw;
            decoder.Parse(scannerData.ScannerData.RawData);
            string docNumber = decoder.GetDocNumber();

            int parsedDocNumber;
            // A number that does not parse leaves 0, so the query looks for DocNum or DocEntry 0.
            int.TryParse(docNumber, out parsedDocNumber);

            string query = "SELECT \"DocEntry\" FROM \"OWOR\" WHERE \"Status\" = 'R' AND ";
            // The configuration flag decides whether the scanned number is matched against DocNum
            // or DocEntry.
            if (CustomConfiguration.ReadBoolValue("SAPProductionIssueScanDocNumBaseDocument"))
                query += string.Format("\"DocNum\" = {0}", parsedDocNumber);
            else
                query += string.Format("\"DocEntry\" = {0}", parsedDocNumber);

            // A result of 0 is treated as no matching order.
            int docEntry = connection.ExecuteScalar<int>(query);

            // A found order must also pass the custom query validation for production order
            // DocEntry scans before it is used.
            if (docEntry != 0 && CylaLia.Base.CustomQuery.CustomQueryManager.Manager.ValidScannerValue(docEntry.ToString(), connection, Request, transactionWMS, QueryTypeEnum.QMT_SAPProductionOrderDocEntryScan, value, null, null, ((BusinessItemBase)value).UserFields, false))
            {
                value["DocEntry"] = docEntry;
                // DocEntry is stored on the item before it is handed to ProductionOrdersDetails
                // with the entry as text.
                return ProductionOrdersDetails(value, docEntry.ToString());
            }
            else
            {
                response = ResponseTools.GetErrorResponse(Translator.Translate("Production Order not found"));
                return response;
            }
        }

        [HttpPut]
        [Route("api/productionorders/scanner/setIssueWorkflowType")]
        public HttpResponseMessage setIssueWorkflowTypeScanner(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var bi = scannerData.BusinessItem;

            string warehouse = bi["WhsCode"];

            // ShowBinEntry is turned on only when a warehouse is given and that warehouse is
            // bin-enabled.
            if (!string.IsNullOrEmpty(warehouse) && Connection.BinEnabled(warehouse)) bi["ShowBinEntry"] = true;

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/productionorders/setIssueWorkflowType")]
        public HttpResponseMessage setIssueWorkflowType(BusinessItem bi)
        {

            string warehouse = bi["WhsCode"];

            // A batch-managed item ("B") with a warehouse shows batches with location and a
            // quantity field. With no warehouse, the warehouse list is shown. With a warehouse but
            // another ManageType, no flag changes.
            if (!string.IsNullOrEmpty(warehouse) && bi["ManageType"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                bi["ShowBatchesWithLocation"] = true;
                bi["ShowQty"] = true;
            }
            else if (string.IsNullOrEmpty(warehouse))
            {
                bi["ShowWarehouses"] = true;
            }

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
        [HttpPut]
        [Route("api/productionorders/setbatchandlocation")]
        public HttpResponseMessage setbatchandlocation(BusinessItem bi, string batch = "", string warehouse = "", string qty = "")
        {

            // The connection comes from the request here rather than from the Connection property.
            var connection = Request.GetWMSConnection(true);
            bi["WhsCode"] = warehouse;

            if (connection.BinEnabled(warehouse))
            {
                // A result of -1 means no single bin was found for this item, batch and warehouse,
                // so the user must enter a bin. Any other value is stored as BinAbs and bin entry
                // is hidden.
                int binAbs = connection.GetIsOneBinAbsBatchNumber(((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)bi).Header.GetValue<string>("ItemCode"), batch, warehouse);
                if (binAbs != -1)
                {
                    bi["ShowBinEntry"] = false;
                    bi["BinAbs"] = binAbs;
                }
                else
                {
                    bi["ShowBinEntry"] = true;
                }
            }
            bi["DistNumber"] = batch;
            // Quantity is only ever lowered to the received amount. Example: Quantity 5 with qty
            // "3" becomes 3, while qty "7" leaves 5.
            if (!string.IsNullOrEmpty(qty))
            {
                double currentQty = (bi["Quantity"]);
                double receivedQty = NumberParser.ParseToDouble(qty);
                if (currentQty > receivedQty) bi["Quantity"] = receivedQty;
            }
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }


        [HttpPost]
        [Route("api/productionorders/savetmpdata")]
        public HttpResponseMessage SaveIssueData(BusinessItem bi)
        {
            // Lines are grouped by DocEntry, so lines from several orders in one request end up in
            // separate files.
            var docEntries = bi.Childs[0].Properties.GroupBy(pr => pr.GetValue<int>("DocEntry"));

            string dataPath = Path.Combine(FileTools.DataFolder, "SAPProductionOrder");

            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }

            foreach (var el in docEntries)
            {
                BusinessItem result = new BusinessItem();
                result.Header["DocEntry"] = el.Key;
                result.Childs.Add(new SubBusinessItem());
                result.Childs[0].Properties.AddRange(el.ToList());
                // Each file is named after its DocEntry, and WriteAllText replaces an earlier file
                // for the same order.
                string jsonPath = System.IO.Path.Combine(dataPath, $"{el.Key}.data");

                System.IO.File.WriteAllText(jsonPath, Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented));
            }
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            ActionResponse resultResponse = new ActionResponse();
            resultResponse.ShowMessage = true;
            resultResponse.Message = $"Saved data";
            resultResponse.RefreshUI = false;
            resultResponse.ContentType = ContentType.None;
            resultResponse.Status = ActionStatus.Ok;

            // The header marks the body as an ActionResponse, which carries a message and asks the
            // client not to refresh the UI.
            response.Headers.Add("WMSContentType", "ActionResponse");
            response.Content = new ObjectContent<ActionResponse>(resultResponse, new System.Net.Http.Formatting.JsonMediaTypeFormatter());


            return response;
        }
    }
}
