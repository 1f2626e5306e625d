/*
 * Serves production-order data over Web API. Two list endpoints build a query through the
 * custom-query manager, one for issue orders and one for receipt orders, and return one page of
 * rows with an X-Pagination header. The details endpoint turns a delimited list of order entries
 * into a direct database query over the order lines. It returns the posted item with those lines
 * attached as a single "Items" child. The reset endpoint clears DocEntry on the posted item and
 * echoes it back, and the others read the base controller's Connection and return JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools;
using static CylaLia.WebAPI.Tools.ResponseTools;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [Route("api/productionorders")]
    public partial class SAPProductionOrderController : BaseController
    {

        /// <summary>
        /// Returns one page of issue-type production orders. The query is chosen by
        /// QueryTypeEnum.ProductionOrder from the request item, its TransactionWMS entry and its
        /// user fields. The window starts at page * pageSize, so page 2 with pageSize 10 skips 20
        /// rows and takes 10.
        /// </summary>
        [HttpGet, HttpPut, Route("api/ProductionOrders/GetSAPProductionOrderIssueList", Name = "SAPProductionOrderIssueList")]
        public HttpResponseMessage GetSAPProductionOrderIssueList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var response = new HttpResponseMessage();
            var conn = Connection;
            var transactiveWmsOrder = (CylaLia.Tools.Documents.TransactionWMS)value["TransactionWMS"];
            var managerCQ = CustomQueryManager.Manager;
            var query = managerCQ.GetQuery(conn, Request, transactiveWmsOrder, QueryTypeEnum.ProductionOrder, value, null, null, value.UserFields);
            int actualRecordCount = 0, recordCount = 0;
            // ExecuteList fills both counts through ref parameters, and both are passed to the
            // pagination header built on the next lines.
            var getFinalprodQuery = Connection.ExecuteList(query, ref actualRecordCount, ref recordCount, page * pageSize, pageSize);
            var paginationHeader = GetPaginationHeaderString(Request,"SAPProductionOrderIssueList", page, pageSize, recordCount, actualRecordCount);
            response.Headers.Add("X-Pagination", paginationHeader);
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), getFinalprodQuery.ToArray(), new JsonMediaTypeFormatter());

            return response;
        }
        /// <summary>
        /// Same flow as the issue list, but the query type is ProductionOrderReceipt and the header
        /// uses the SAPProductionOrderReceiptList route name.
        /// </summary>
        [HttpGet, HttpPut, Route("api/ProductionOrders/GetSAPProductionOrderReceiptList", Name = "SAPProductionOrderReceiptList")]
        public HttpResponseMessage GetSAPProductionOrderReceiptList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var response = new HttpResponseMessage();
            var conn = Connection;
            var transactiveWmsOrder = (CylaLia.Tools.Documents.TransactionWMS)value["TransactionWMS"];
            var managerCQ = CustomQueryManager.Manager;
            var query = managerCQ.GetQuery(conn, Request, transactiveWmsOrder, QueryTypeEnum.ProductionOrderReceipt, value, null, null, value.UserFields);
            int actualRecordCount = 0, recordCount = 0;
            var getFinalprodQuery = Connection.ExecuteList(query, ref actualRecordCount, ref recordCount, page * pageSize, pageSize);

            var paginationHeader = GetPaginationHeaderString(Request, "SAPProductionOrderReceiptList", page, pageSize, recordCount, actualRecordCount);
            response.Headers.Add("X-Pagination", paginationHeader);
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), getFinalprodQuery.ToArray(), new JsonMediaTypeFormatter());

            return response;
        }
        /// <summary>
        /// Builds the line list for the orders given in prodOrders, separated by semicolons or
        /// commas. A header WhsCode other than empty or "-1" overrides each line's warehouse.
        /// </summary>
        [HttpPut, Route("api/productionorders/details", Name = "productionordersdetails")]
        public HttpResponseMessage ProductionOrdersDetails(BusinessItem value,string prodOrders="")
        {
            var response = new HttpResponseMessage();
            var conn = Connection;
            var transactionWMS = CylaLia.Base.Tools.BusinessItemTools.GetTransactionWMS(value);

            // Empty input or the "-1" marker stops the call with a 500 status and a text message
            // before any query runs.
            if (string.IsNullOrEmpty(prodOrders) || prodOrders.Equals("-1", StringComparison.InvariantCultureIgnoreCase))
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Content = new StringContent("Any Production Order must be set.");
                return response;
            }

            SubBusinessItem child = new SubBusinessItem();
            child.Id = "Items";
            prodOrders = prodOrders.Replace(';', ','); //! Para la query tienen que ir separadas por comas en vez de con puntos y comas
            // Each entry is trimmed and kept only if it parses as an int, so " 12; abc ;15"
            // becomes "12,15", and only numeric values reach the IN clause.
            prodOrders = string.Join(",", prodOrders.Split(',').Select(p => p.Trim()).Where(p => int.TryParse(p, out _)));
            string whsCode = value.Header["WhsCode"];
            // Reads the lines of the selected orders joined to item master data, keeping only
            // lines whose IssueType is 'M'. IssuedQty is exposed as Quantity and PlannedQty as
            // OpenQty.
            var query = $@"
SELECT T1.""DocEntry"", 
       T1.""LineNum"", 
       T1.""ItemCode"", 
       T2.""ItemName"", 
       T1.""wareHouse"" AS ""WhsCode"",
       T1.""IssuedQty"" AS ""Quantity"",
       T1.""PlannedQty"" AS ""OpenQty""
FROM ""OWOR"" T0 
       INNER JOIN ""WOR1"" T1 ON T0.""DocEntry"" = T1.""DocEntry"" 
       INNER JOIN ""OITM"" T2 ON T1.""ItemCode"" = T2.""ItemCode"" 
WHERE T0.""DocEntry"" IN ({prodOrders}) 
       AND T1.""IssueType"" = 'M' ";

            int recordCount = 0;
            var production_Orders_Data = Connection.ExecuteList(query, ref recordCount);

            var savedOrders = new Dictionary<int, BusinessItem>();
            var enableTmpProductionStore = this.CustomConfiguration.ReadBoolValue("ProductionReceiptEnableTmpDataStore");
            BinEnabledCached binEnabledCached = new BinEnabledCached();
            // Each returned row is copied into a new container, and rows whose DocEntry converts
            // to 0 are skipped. OpenQty is stored under both PlannedQuantity and OpenQuantity.
            production_Orders_Data.ForEach((po_data) =>
            {
                int docEntry = o2i(po_data["DocEntry"]);
                if(docEntry == 0)
                {
                    return;
                }
                int lineNum = o2i(po_data["LineNum"]);
                double plannedQuantity = o2d(po_data["OpenQty"]);

                SubBusinessItemContainer newRow = BusinessItemTools.CreateSubBusinessItemContainerCopy(po_data);
                newRow["ProductionOrderDocEntry"] = po_data["DocEntry"];
                newRow["ProductionOrderLine"] = po_data["LineNum"];
                newRow["PlannedQuantity"] = po_data["OpenQty"];
                newRow["OpenQuantity"] = po_data["OpenQty"];
                // Example: a header WhsCode of "-1" keeps each line's own warehouse, while "01"
                // replaces it on every line.
                newRow["WhsCode"] = (string.IsNullOrEmpty(whsCode) || whsCode == "-1") ? po_data["WhsCode"] : whsCode;
                child.Properties.Add(newRow);
            });
            // QuantityOnLoad keeps the issued quantity as read from the database, held apart from
            // Quantity.
            child.Properties.ForEach(k => k["QuantityOnLoad"] = k["Quantity"]);
            // Rows are sorted by Completed, then by FirstLocation, and written back into the same
            // list. The item's existing children are then replaced by this single Items child.
            var orderedChild = child.Properties.OrderBy(prp => prp.Properties["Completed"]).ThenBy(prp => prp.Properties["FirstLocation"]).ToList();
            child.Properties.Clear();
            child.Properties.AddRange(orderedChild);
            value.Childs.Clear();
            value.Childs.Add(child);

            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Returns the posted item with DocEntry set to an empty string and nothing else changed;
        /// no database call is made.
        /// </summary>
        [HttpPut, Route("api/productionorders/resetSelectedProdOrders")]
        public HttpResponseMessage ResetSelectedProdOrders(BusinessItem value)
        {
            var response = new HttpResponseMessage();
            value["DocEntry"] = string.Empty;

            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());

            return response;
        }
    }
}
